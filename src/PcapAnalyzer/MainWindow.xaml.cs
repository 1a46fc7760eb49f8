using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Shapes;
using Path = System.IO.Path;
namespace ZalvoTia;

public partial class MainWindow : Window
{
    private sealed class CallRow
    {
        public required CallContext Context { get; init; }
        public string SessionTimeText { get; init; } = "-";
        public string CallId { get; init; } = "";
        public string CalledText { get; init; } = "";
        public string AudioVerdict { get; init; } = "";
        public string VerdictTag { get; init; } = "";
        public Brush VerdictBg { get; init; } = Brushes.Transparent;
        public Brush VerdictFg { get; init; } = Brushes.Black;
    }

    private readonly ObservableCollection<CallRow> _rows = new();
    private readonly List<CallRow> _allRows = [];
    private readonly PcapAnalyzerService _analyzer = new();
    private AnalyzeReport? _report;
    private string? _lastWav;
    private CallContext? _selectedCall;
    private string _activeFilter = "ALL";

    public MainWindow()
    {
        InitializeComponent();
        CallsGrid.ItemsSource = _rows;
        InputPathBox.Text = Path.Combine(AppContext.BaseDirectory, "pacp");
        LoadLlmConfigToUi();
        ApplyFilter("ALL");
        Loaded += (_, _) => RenderStatusChart();
        SizeChanged += (_, _) =>
        {
            RenderStatusChart();
            if (_selectedCall is not null)
            {
                RenderRateChart(_selectedCall);
                RenderQualityChart(_selectedCall);
            }
        };
    }

    // ─── 导航栏按钮 ───
    private void NavAnalyzeButton_Click(object sender, RoutedEventArgs e)
    {
        LlmSettingsGroup.Visibility = Visibility.Collapsed;
        StatusText.Text = "分析面板";
    }

    private void NavSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        LlmSettingsGroup.Visibility = LlmSettingsGroup.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        StatusText.Text = LlmSettingsGroup.Visibility == Visibility.Visible
            ? "已展开设置面板"
            : "已收起设置面板";
    }

    // ─── 路径浏览 ───
    private void BrowseFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择抓包文件",
            Filter = "抓包文件 (*.pcap;*.pcapng)|*.pcap;*.pcapng|所有文件 (*.*)|*.*",
            CheckFileExists = true
        };
        if (dlg.ShowDialog(this) == true)
            InputPathBox.Text = dlg.FileName;
    }

    private void BrowseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择抓包目录（将递归查找 .pcap/.pcapng）",
            ShowNewFolderButton = false
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            InputPathBox.Text = dlg.SelectedPath;
    }

    // ─── LLM 配置 ───
    private void LoadLlmConfigToUi()
    {
        var opts = LlmAnalyzer.LoadOptions();
        LlmApiUrlBox.Text = opts.ApiUrl;
        LlmModelBox.Text = opts.Model;
        LlmApiKeyBox.Text = opts.ApiKey ?? "";
        LlmDisabledCheck.IsChecked = opts.Disabled;
    }

    private void SaveLlmConfigButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var opts = new LlmAnalyzeOptions
            {
                ApiUrl = LlmApiUrlBox.Text.Trim(),
                Model = LlmModelBox.Text.Trim(),
                ApiKey = LlmApiKeyBox.Text.Trim(),
                Temperature = LlmAnalyzer.LoadOptions().Temperature,
                Disabled = LlmDisabledCheck.IsChecked == true
            };
            LlmAnalyzer.SaveOptions(opts);
            StatusText.Text = "LLM配置已保存到本地 appsettings.json。";
            MessageBox.Show(StatusText.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存配置失败: {ex.Message}");
        }
    }

    // ─── 分析 ───
    private async void AnalyzeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = InputPathBox.Text.Trim();
            var includeOptions = IncludeOptionsCheck.IsChecked == true;
            if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            {
                MessageBox.Show("请输入有效抓包路径。");
                return;
            }

            SetBusy(true, "正在分析抓包...");
            var filter = CalledFilterBox.Text.Trim();
            _report = await Task.Run(() =>
                _analyzer.Analyze(path, filter, includeOptions));

            _allRows.Clear();
            _rows.Clear();
            foreach (var c in _report.Calls
                .OrderBy(c => SeverityRank(c.AudioVerdict))
                .ThenBy(c => c.CallId, StringComparer.OrdinalIgnoreCase))
            {
                var tag = GetVerdictTag(c.AudioVerdict);
                var row = new CallRow
                {
                    Context = c,
                    SessionTimeText = FormatSessionTimeOfDay(c),
                    CallId = c.CallId,
                    CalledText = c.CalledNumbers.Count == 0 ? "-" : string.Join("/", c.CalledNumbers),
                    AudioVerdict = c.AudioVerdict,
                    VerdictTag = tag.Tag,
                    VerdictBg = tag.Bg,
                    VerdictFg = tag.Fg
                };
                _allRows.Add(row);
            }
            ApplyFilter(_activeFilter);

            StatusText.Text = $"完成: 文件 {_report.FileCount} 个，会话 {_rows.Count} 条。";
            RenderStatusChart();
            if (_rows.Count > 0)
                CallsGrid.SelectedIndex = 0;
            else
            {
                SequenceList.ItemsSource = null;
                SetDetailsDocument(new FlowDocument(new Paragraph(new Run("未命中会话。"))));
                ClearChart(RateChartCanvas);
                ClearChart(QualityChartCanvas);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"分析失败: {ex.Message}");
            StatusText.Text = "分析失败";
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    private void CallsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CallsGrid.SelectedItem is not CallRow row) return;
        var c = row.Context;

        _selectedCall = c;
        SequenceList.ItemsSource = c.SipMessages
            .OrderBy(x => x.Timestamp)
            .Take(200)
            .Select(x => $"{x.Timestamp:HH:mm:ss.fff}  {x.Source} -> {x.Destination}  {x.StartLine}")
            .ToList();

        SetDetailsDocument(BuildDetailsDocument(c, null));
        RenderRateChart(c);
        RenderQualityChart(c);
    }

    private void OpenSequenceDiagramMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (CallsGrid.SelectedItems.Count == 0)
        {
            MessageBox.Show(this, "请先选择一条或多条会话，然后在右键菜单中选择「打开 SIP 时序图」。");
            return;
        }

        var contexts = CallsGrid.SelectedItems
            .Cast<CallRow>()
            .Select(r => r.Context)
            .GroupBy(c => c.CallId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        try
        {
            var window = new SipSequenceDiagramWindow(contexts)
            {
                Owner = this
            };
            window.Show();
            StatusText.Text = contexts.Count == 1
                ? "已打开 SIP 时序图窗口。"
                : $"已打开 SIP 时序图（合并 {contexts.Count} 个会话）。";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"打开时序图失败: {ex.Message}");
        }
    }

    private async void LlmButton_Click(object sender, RoutedEventArgs e)
    {
        if (CallsGrid.SelectedItem is not CallRow row)
        {
            MessageBox.Show("请先选择一个会话。");
            return;
        }

        try
        {
            SetBusy(true, "LLM诊断中...");
            var opts = LlmAnalyzer.LoadOptions();
            var text = await LlmAnalyzer.AnalyzeCallAsync(row.Context, opts);
            SetDetailsDocument(BuildDetailsDocument(row.Context, text));
            StatusText.Text = "LLM诊断完成";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"LLM诊断失败: {ex.Message}");
            StatusText.Text = "LLM诊断失败";
        }
        finally
        {
            SetBusy(false, StatusText.Text);
        }
    }

    // ─── 音频导出/播放 ───
    private void ExportAudioButton_Click(object sender, RoutedEventArgs e)
    {
        if (CallsGrid.SelectedItem is not CallRow row)
        {
            MessageBox.Show("请先选择会话。");
            return;
        }

        try
        {
            var codec = row.Context.CommonCodecs.FirstOrDefault() ?? "PCMA";
            var flow = (row.Context.RtpAtoB?.PacketCount ?? 0) >= (row.Context.RtpBtoA?.PacketCount ?? 0)
                ? row.Context.RtpAtoB
                : row.Context.RtpBtoA;

            var dlg = new SaveFileDialog
            {
                Title = "导出音频",
                Filter = "WAV音频 (*.wav)|*.wav",
                FileName = $"{row.Context.CallId}_{DateTime.Now:yyyyMMdd_HHmmss}.wav",
                InitialDirectory = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "audio_output"))
                    ? Path.Combine(AppContext.BaseDirectory, "audio_output")
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != true)
                return;

            _lastWav = AudioExporter.ExportFlowToWav(flow, codec, dlg.FileName);
            StatusText.Text = $"已导出音频: {_lastWav}";
            MessageBox.Show(StatusText.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导出失败: {ex.Message}");
        }
    }

    private void PlayAudioButton_Click(object sender, RoutedEventArgs e)
    {
        if (CallsGrid.SelectedItem is not CallRow row)
        {
            MessageBox.Show("请先选择会话。");
            return;
        }

        try
        {
            var codec = row.Context.CommonCodecs.FirstOrDefault() ?? "PCMA";
            var flow = (row.Context.RtpAtoB?.PacketCount ?? 0) >= (row.Context.RtpBtoA?.PacketCount ?? 0)
                ? row.Context.RtpAtoB
                : row.Context.RtpBtoA;

            var path = AudioExporter.ExportFlowToTempWav(flow, codec, row.Context.CallId);
            var lossRatios = flow?.GetLossMarkerRatios().ToList() ?? [];
            var jitterRatios = flow?.GetJitterMarkerRatios().ToList() ?? [];
            var player = new AudioPlayerWindow(path, lossRatios, jitterRatios, deleteOnClose: true) { Owner = this };
            player.Show();
            StatusText.Text = "已从 RTP 解码到临时文件并打开播放（关闭播放窗口后自动删除临时 wav）。";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"播放失败: {ex.Message}");
        }
    }

    private static FlowDocument BuildDetailsDocument(CallContext c, string? llmText)
    {
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(8),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
        };

        doc.Blocks.Add(SectionTitle("基础信息"));
        doc.Blocks.Add(Kv("Call-ID", c.CallId));
        doc.Blocks.Add(Kv("被叫", c.CalledNumbers.Count == 0 ? "-" : string.Join("/", c.CalledNumbers)));
        doc.Blocks.Add(Kv("SIP方法", string.Join(", ", c.Methods)));

        doc.Blocks.Add(SectionTitle("媒体协商"));
        doc.Blocks.Add(MediaKv("Offer", c.Offer));
        doc.Blocks.Add(MediaKv("Answer", c.Answer));
        doc.Blocks.Add(Kv("共同编码", c.CommonCodecs.Count == 0 ? "-" : string.Join("/", c.CommonCodecs)));

        doc.Blocks.Add(SectionTitle("质量指标"));
        doc.Blocks.Add(Kv("RTP A->B包数", (c.RtpAtoB?.PacketCount ?? 0).ToString()));
        doc.Blocks.Add(Kv("RTP B->A包数", (c.RtpBtoA?.PacketCount ?? 0).ToString()));
        doc.Blocks.Add(Kv("抖动(ms)", c.JitterMs?.ToString("0.00") ?? "-"));
        doc.Blocks.Add(Kv("网络延时(ms)", c.NetworkDelayMs?.ToString("0.00") ?? "-"));
        doc.Blocks.Add(Kv("丢包率(%)", c.PacketLossPct?.ToString("0.00") ?? "-"));
        doc.Blocks.Add(Kv("乱序率(%)", c.ReorderPct?.ToString("0.00") ?? "-"));
        doc.Blocks.Add(Kv("重复率(%)", c.DuplicatePct?.ToString("0.00") ?? "-"));

        var verdict = new Run(c.AudioVerdict)
        {
            Foreground = c.AudioVerdict.Contains("正常", StringComparison.OrdinalIgnoreCase)
                ? new SolidColorBrush(Color.FromRgb(22, 101, 52))
                : new SolidColorBrush(Color.FromRgb(185, 28, 28)),
            FontWeight = FontWeights.SemiBold
        };
        var verdictPara = new Paragraph();
        verdictPara.Inlines.Add(new Run("语音判定: ") { FontWeight = FontWeights.SemiBold });
        verdictPara.Inlines.Add(verdict);
        verdictPara.Margin = new Thickness(0, 0, 0, 4);
        doc.Blocks.Add(verdictPara);
        doc.Blocks.Add(Kv("分析项", c.AnalysisItem));

        doc.Blocks.Add(SectionTitle("诊断结论"));
        foreach (var f in c.Findings)
        {
            doc.Blocks.Add(new Paragraph(new Run("• " + f))
            {
                Margin = new Thickness(0, 0, 0, 2)
            });
        }
        if (c.RootCauses.Count > 0)
        {
            doc.Blocks.Add(SectionTitle("根因优先级（规则引擎）"));
            foreach (var rc in c.RootCauses.OrderByDescending(x => x.Confidence).Take(3))
            {
                var p = new Paragraph
                {
                    Margin = new Thickness(0, 0, 0, 4)
                };
                p.Inlines.Add(new Run($"[{rc.Confidence}%] {rc.Name}")
                {
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28))
                });
                p.Inlines.Add(new LineBreak());
                p.Inlines.Add(new Run("证据: " + rc.Evidence));
                p.Inlines.Add(new LineBreak());
                p.Inlines.Add(new Run("建议: " + rc.Suggestion)
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175))
                });
                doc.Blocks.Add(p);
            }
        }

        if (c.Recommendations.Count > 0)
        {
            doc.Blocks.Add(SectionTitle("建议动作"));
            foreach (var r in c.Recommendations.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                doc.Blocks.Add(new Paragraph(new Run("• " + r))
                {
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
        }

        if (!string.IsNullOrWhiteSpace(llmText))
        {
            doc.Blocks.Add(SectionTitle("LLM诊断"));
            foreach (var line in llmText.Split('\n'))
            {
                var text = line.TrimEnd();
                if (text.Length == 0) continue;
                doc.Blocks.Add(new Paragraph(new Run(text))
                {
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
        }

        return doc;
    }

    private static Paragraph SectionTitle(string text)
    {
        return new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 8, 0, 4),
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175))
        };
    }

    private static Paragraph Kv(string key, string value)
    {
        var p = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 2)
        };
        p.Inlines.Add(new Run(key + ": ") { FontWeight = FontWeights.SemiBold });
        p.Inlines.Add(new Run(value));
        return p;
    }

    private static Paragraph MediaKv(string key, MediaDescription? m)
    {
        var p = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 2)
        };

        p.Inlines.Add(new Run(key + ": ") { FontWeight = FontWeights.SemiBold });

        if (m is null)
        {
            p.Inlines.Add(new Run("-"));
            return p;
        }

        var ipPort = $"{m.AudioAddress}:{m.AudioPort}";
        var codecs = m.Codecs.Count == 0
            ? "-"
            : string.Join(", ", m.Codecs.Values
                .OrderBy(x => x.PayloadType)
                .Select(x => $"PT{x.PayloadType}:{x.CodecName}/{x.ClockRate}"));

        p.Inlines.Add(new Run(ipPort)
        {
            Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
            FontWeight = FontWeights.SemiBold
        });
        p.Inlines.Add(new Run(", 编码[" + codecs + "]"));
        return p;
    }

    private void SetDetailsDocument(FlowDocument document)
    {
        DetailsBox.Document = document;
    }

    private void RenderRateChart(CallContext c)
    {
        var a = c.RtpAtoB?.PacketsPerSecond ?? new();
        var b = c.RtpBtoA?.PacketsPerSecond ?? new();

        ClearChart(RateChartCanvas);
        var w = RateChartCanvas.ActualWidth;
        var h = RateChartCanvas.ActualHeight;
        if (w < 100 || h < 56)
            return;

        var keys = a.Keys
            .Concat(b.Keys)
            .Distinct()
            .OrderBy(t => t)
            .ToList();

        const double padLeft = 52;
        const double padRight = 12;
        const double padTop = 14;
        const double padBottom = 36;
        var plotW = w - padLeft - padRight;
        var plotH = h - padTop - padBottom;

        var axis = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        var label = new SolidColorBrush(Color.FromRgb(71, 85, 105));

        if (keys.Count == 0)
        {
            AddChartText(RateChartCanvas, "无 RTP 按秒统计（需抓到 RTP 包）", 8, 8, label, 12, null);
            return;
        }

        if (plotW < 24 || plotH < 24)
            return;

        var first = keys[0];
        keys = Enumerable.Range(0, (int)(keys[^1] - first).TotalSeconds + 1).Select(i => first.AddSeconds(i)).ToList();
        var ya = keys.Select(k => (double)a.GetValueOrDefault(k)).ToList();
        var yb = keys.Select(k => (double)b.GetValueOrDefault(k)).ToList();
        var max = Math.Max(ya.Max(), yb.Max());
        if (max <= 0)
            max = 1;

        var t0 = keys[0];
        var t1 = keys[^1];
        var tSpanSec = Math.Max(0, (t1 - t0).TotalSeconds);
        if (tSpanSec < 1e-6)
            tSpanSec = 0;

        RateChartCanvas.Children.Add(new Line
        {
            X1 = padLeft,
            Y1 = padTop,
            X2 = padLeft,
            Y2 = padTop + plotH,
            Stroke = axis,
            StrokeThickness = 1
        });
        RateChartCanvas.Children.Add(new Line
        {
            X1 = padLeft,
            Y1 = padTop + plotH,
            X2 = padLeft + plotW,
            Y2 = padTop + plotH,
            Stroke = axis,
            StrokeThickness = 1
        });

        AddChartText(RateChartCanvas, "包/秒", 4, padTop - 6, label, 10);
        AddChartText(RateChartCanvas, $"{max:0}", 48, padTop - 2, label, 10, rightAlignTo: padLeft);
        AddChartText(RateChartCanvas, $"{max * 0.5:0}", 48, padTop + plotH / 2 - 7, label, 10, rightAlignTo: padLeft);
        AddChartText(RateChartCanvas, "0", 48, padTop + plotH - 10, label, 10, rightAlignTo: padLeft);
        AddChartText(RateChartCanvas, "0 s", padLeft - 2, padTop + plotH + 4, label, 10);
        if (tSpanSec >= 1)
        {
            var mid = tSpanSec * 0.5;
            AddChartText(RateChartCanvas, $"{mid:0} s", padLeft + plotW * 0.5 - 12, padTop + plotH + 4, label, 10);
            AddChartText(RateChartCanvas, $"{tSpanSec:0} s", padLeft + plotW - 20, padTop + plotH + 4, label, 10);
        }
        else
        {
            var tmid = t0.ToString("HH:mm:ss");
            AddChartText(RateChartCanvas, tmid, padLeft + plotW * 0.5 - 20, padTop + plotH + 4, label, 10);
        }
        AddChartText(RateChartCanvas, "蓝:A→B  红:B→A", padLeft + plotW - 110, padTop - 2, new SolidColorBrush(Color.FromRgb(51, 65, 85)), 10);

        DrawRatePolyline(RateChartCanvas, ya, padLeft, padTop, plotW, plotH, max,
            new SolidColorBrush(Color.FromRgb(37, 99, 235)));
        DrawRatePolyline(RateChartCanvas, yb, padLeft, padTop, plotW, plotH, max,
            new SolidColorBrush(Color.FromRgb(220, 38, 38)));
    }

    /// <param name="rightAlignTo">若指定，则将文本右边对齐至该横坐标。</param>
    private static void AddChartText(Canvas canvas, string text, double left, double top, Brush brush, double fontSize, double? rightAlignTo = null)
    {
        var tb = new TextBlock { Text = text, FontSize = fontSize, Foreground = brush };
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (rightAlignTo is { } right)
            left = right - tb.DesiredSize.Width;
        Canvas.SetLeft(tb, left);
        Canvas.SetTop(tb, top);
        canvas.Children.Add(tb);
    }

    private static void DrawRatePolyline(Canvas canvas, IList<double> values, double padL, double padT, double plotW, double plotH, double max, Brush color)
    {
        if (values.Count == 1)
        {
            var m = values[0];
            var ym = padT + plotH - (m / max) * plotH;
            canvas.Children.Add(new Line
            {
                X1 = padL,
                X2 = padL + plotW,
                Y1 = ym,
                Y2 = ym,
                Stroke = color,
                StrokeThickness = 2
            });
            return;
        }
        if (values.Count < 2)
            return;

        var pl = new Polyline
        {
            Stroke = color,
            StrokeThickness = 2
        };
        for (var i = 0; i < values.Count; i++)
        {
            var x = padL + i * plotW / Math.Max(1, values.Count - 1);
            var y = padT + plotH - (values[i] / max) * plotH;
            pl.Points.Add(new Point(x, y));
        }

        canvas.Children.Add(pl);
    }

    private void RenderQualityChart(CallContext c)
    {
        ClearChart(QualityChartCanvas);
        var w = QualityChartCanvas.ActualWidth;
        var h = QualityChartCanvas.ActualHeight;
        if (w < 60 || h < 40)
            return;

        var items = new List<(string Name, double Value, Brush Color)>
        {
            ("丢包", c.PacketLossPct ?? 0, new SolidColorBrush(Color.FromRgb(220, 38, 38))),
            ("抖动", c.JitterMs ?? 0, new SolidColorBrush(Color.FromRgb(245, 158, 11))),
            ("乱序", c.ReorderPct ?? 0, new SolidColorBrush(Color.FromRgb(37, 99, 235))),
            ("重复", c.DuplicatePct ?? 0, new SolidColorBrush(Color.FromRgb(107, 114, 128)))
        };

        var max = items.Max(x => x.Value);
        if (max <= 0) max = 1;
        var barWidth = Math.Max(20, w / (items.Count * 1.8));
        var gap = (w - barWidth * items.Count) / (items.Count + 1);

        for (var i = 0; i < items.Count; i++)
        {
            var left = gap + i * (barWidth + gap);
            var barHeight = Math.Max(2, (items[i].Value / max) * (h - 20));
            var bar = new Rectangle
            {
                Width = barWidth,
                Height = barHeight,
                Fill = items[i].Color,
                RadiusX = 3,
                RadiusY = 3
            };
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, h - barHeight - 14);
            QualityChartCanvas.Children.Add(bar);

            var tb = new TextBlock
            {
                Text = items[i].Name,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85))
            };
            Canvas.SetLeft(tb, left);
            Canvas.SetTop(tb, h - 13);
            QualityChartCanvas.Children.Add(tb);
        }
    }

    private void RenderStatusChart()
    {
        ClearChart(StatusChartCanvas);
        var w = StatusChartCanvas.ActualWidth;
        var h = StatusChartCanvas.ActualHeight;
        if (w < 80 || h < 40 || _allRows.Count == 0)
            return;

        var abnormal = _allRows.Count(x => x.AudioVerdict.Contains("异常", StringComparison.OrdinalIgnoreCase));
        var oneWay = _allRows.Count(x =>
            x.AudioVerdict.Contains("单向", StringComparison.OrdinalIgnoreCase) ||
            x.AudioVerdict.Contains("单通", StringComparison.OrdinalIgnoreCase));
        var normal = _allRows.Count(x => x.AudioVerdict.Contains("正常", StringComparison.OrdinalIgnoreCase));
        var pending = _allRows.Count(x =>
            x.AudioVerdict.Contains("未建立", StringComparison.OrdinalIgnoreCase) ||
            x.AudioVerdict.Contains("被拒绝", StringComparison.OrdinalIgnoreCase));

        var items = new[]
        {
            ("异常", abnormal, new SolidColorBrush(Color.FromRgb(220, 38, 38))),
            ("单通", oneWay, new SolidColorBrush(Color.FromRgb(245, 158, 11))),
            ("正常", normal, new SolidColorBrush(Color.FromRgb(22, 163, 74))),
            ("未建立", pending, new SolidColorBrush(Color.FromRgb(100, 116, 139)))
        };

        var total = Math.Max(1, items.Sum(x => x.Item2));
        double x0 = 0;
        const double barHeight = 18;
        foreach (var (name, count, color) in items)
        {
            var bw = count * 1.0 / total * w;
            if (bw <= 1)
                continue;
            var rect = new Rectangle
            {
                Width = bw,
                Height = barHeight,
                Fill = color
            };
            Canvas.SetLeft(rect, x0);
            Canvas.SetTop(rect, 4);
            StatusChartCanvas.Children.Add(rect);
            x0 += bw;
        }

        double ty = 28;
        foreach (var (name, count, color) in items)
        {
            var tb = new TextBlock
            {
                Text = $"{name}: {count}",
                FontSize = 11,
                Foreground = color
            };
            Canvas.SetLeft(tb, 2);
            Canvas.SetTop(tb, ty);
            StatusChartCanvas.Children.Add(tb);
            ty += 16;
        }
    }

    private static void ClearChart(Canvas canvas)
    {
        canvas.Children.Clear();
    }

    private static string DescribeMedia(MediaDescription? m)
    {
        if (m is null)
            return "-";

        var codecs = m.Codecs.Count == 0
            ? "-"
            : string.Join(", ", m.Codecs.Values
                .OrderBy(x => x.PayloadType)
                .Select(x => $"PT{x.PayloadType}:{x.CodecName}/{x.ClockRate}"));

        return $"{m.AudioAddress}:{m.AudioPort}, 编码[{codecs}]";
    }

    private void FilterAllButton_Click(object sender, RoutedEventArgs e) => ApplyFilter("ALL");
    private void FilterErrorButton_Click(object sender, RoutedEventArgs e) => ApplyFilter("ERROR");
    private void FilterOneWayButton_Click(object sender, RoutedEventArgs e) => ApplyFilter("ONEWAY");
    private void FilterNormalButton_Click(object sender, RoutedEventArgs e) => ApplyFilter("NORMAL");
    private void FilterPendingButton_Click(object sender, RoutedEventArgs e) => ApplyFilter("PENDING");

    private static int SeverityRank(string verdict)
    {
        if (verdict.Contains("异常", StringComparison.OrdinalIgnoreCase)) return 0;
        if (verdict.Contains("未建立", StringComparison.OrdinalIgnoreCase) ||
            verdict.Contains("被拒绝", StringComparison.OrdinalIgnoreCase)) return 1;
        return 2;
    }

    private void ApplyFilter(string kind)
    {
        _activeFilter = kind;
        _rows.Clear();
        IEnumerable<CallRow> filtered = _allRows;
        filtered = kind switch
        {
            "ERROR" => filtered.Where(r => r.AudioVerdict.Contains("异常", StringComparison.OrdinalIgnoreCase)),
            "ONEWAY" => filtered.Where(r =>
                r.AudioVerdict.Contains("单向", StringComparison.OrdinalIgnoreCase) ||
                r.AudioVerdict.Contains("单通", StringComparison.OrdinalIgnoreCase)),
            "NORMAL" => filtered.Where(r => r.AudioVerdict.Contains("正常", StringComparison.OrdinalIgnoreCase)),
            "PENDING" => filtered.Where(r =>
                r.AudioVerdict.Contains("未建立", StringComparison.OrdinalIgnoreCase) ||
                r.AudioVerdict.Contains("被拒绝", StringComparison.OrdinalIgnoreCase)),
            _ => filtered
        };

        foreach (var r in filtered)
            _rows.Add(r);

        UpdateFilterButtons();
        StatusText.Text = $"筛选: {FilterName(kind)}，显示 {_rows.Count}/{_allRows.Count} 条会话。";
        if (_rows.Count > 0 && CallsGrid.SelectedItem is null)
            CallsGrid.SelectedIndex = 0;
    }

    private static string FilterName(string kind) => kind switch
    {
        "ERROR" => "异常",
        "ONEWAY" => "单通",
        "NORMAL" => "正常",
        "PENDING" => "未建立",
        _ => "全部"
    };

    private void UpdateFilterButtons()
    {
        SetFilterButtonState(FilterAllButton, _activeFilter == "ALL");
        SetFilterButtonState(FilterErrorButton, _activeFilter == "ERROR");
        SetFilterButtonState(FilterOneWayButton, _activeFilter == "ONEWAY");
        SetFilterButtonState(FilterNormalButton, _activeFilter == "NORMAL");
        SetFilterButtonState(FilterPendingButton, _activeFilter == "PENDING");
    }

    private static void SetFilterButtonState(Button button, bool active)
    {
        if (active)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            button.Foreground = Brushes.White;
            button.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            button.Background = new SolidColorBrush(Color.FromRgb(226, 232, 240));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            button.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            button.FontWeight = FontWeights.Normal;
        }
    }

    private static (string Tag, Brush Bg, Brush Fg) GetVerdictTag(string verdict)
    {
        if (verdict.Contains("单向", StringComparison.OrdinalIgnoreCase) ||
            verdict.Contains("单通", StringComparison.OrdinalIgnoreCase))
            return ("单通", new SolidColorBrush(Color.FromRgb(255, 237, 213)),
                        new SolidColorBrush(Color.FromRgb(194, 65, 12)));

        if (verdict.Contains("正常", StringComparison.OrdinalIgnoreCase))
            return ("正常", new SolidColorBrush(Color.FromRgb(220, 252, 231)),
                        new SolidColorBrush(Color.FromRgb(22, 101, 52)));

        if (verdict.Contains("未建立", StringComparison.OrdinalIgnoreCase) ||
            verdict.Contains("被拒绝", StringComparison.OrdinalIgnoreCase))
            return ("未建立", new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                        new SolidColorBrush(Color.FromRgb(71, 85, 105)));

        if (verdict.Contains("异常", StringComparison.OrdinalIgnoreCase))
            return ("异常", new SolidColorBrush(Color.FromRgb(254, 226, 226)),
                        new SolidColorBrush(Color.FromRgb(153, 27, 27)));

        return ("未知", new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                        new SolidColorBrush(Color.FromRgb(51, 65, 85)));
    }

    private void SetBusy(bool isBusy, string text)
    {
        AnalyzeButton.IsEnabled = !isBusy;
        ExportAudioButton.IsEnabled = !isBusy;
        PlayAudioButton.IsEnabled = !isBusy;
        LlmButton.IsEnabled = !isBusy;
        StatusText.Text = text;
    }

    /// <summary>会话建立时刻的本地时间（优先 INVITE 或首条 SIP，再退到 200/RTP）。仅输出时分秒，不含日期与 Call-ID。</summary>
    private static string FormatSessionTimeOfDay(CallContext c)
    {
        var t = c.InviteTime
             ?? c.SipMessages.OrderBy(m => m.Timestamp).Select<SipObservedMessage, DateTime?>(m => m.Timestamp).FirstOrDefault()
             ?? c.Ok200Time
             ?? c.FirstRtpTime;

        if (t is null)
            return "-";

        var u = t.Value;
        if (u.Kind == DateTimeKind.Utc)
            u = u.ToLocalTime();

        return u.ToString("HH:mm:ss");
    }
}
