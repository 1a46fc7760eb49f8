using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ZalvoTia;

/// <summary>
/// 播放从 RTP 解码出的 WAV，并在进度条上标出丢包（红）与抖动（橙）位置。
/// </summary>
public partial class AudioPlayerWindow : Window
{
    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly string _path;
    private readonly IReadOnlyList<double> _lossRatios;
    private readonly IReadOnlyList<double> _jitterRatios;
    private readonly bool _deleteOnClose;
    private bool _playing;
    private bool _updatingPosition;

    public AudioPlayerWindow(string path, IReadOnlyList<double> lossRatios, IReadOnlyList<double> jitterRatios, bool deleteOnClose)
    {
        InitializeComponent();

        _path = path;
        _lossRatios = lossRatios;
        _jitterRatios = jitterRatios;
        _deleteOnClose = deleteOnClose;

        Title = $"音频播放 — {System.IO.Path.GetFileName(path)}";
        FileText.Text = path;
        LegendText.Text = $"红色: 丢包 {lossRatios.Count} 处  ·  橙色: 抖动 {jitterRatios.Count} 处";

        _player.MediaOpened += (_, _) =>
        {
            if (_player.NaturalDuration.HasTimeSpan)
            {
                PositionSlider.Maximum = _player.NaturalDuration.TimeSpan.TotalSeconds;
            }

            UpdatePosition();
        };
        _player.MediaEnded += (_, _) => StopPlayback();
        _timer.Tick += (_, _) => UpdatePosition();
        Closed += (_, _) => OnWindowClosed();

        _player.Open(new Uri(path, UriKind.Absolute));
    }

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_playing)
        {
            _player.Pause();
            _timer.Stop();
            _playing = false;
            PlayPauseButton.Content = "播放";
        }
        else
        {
            _player.Play();
            _timer.Start();
            _playing = true;
            PlayPauseButton.Content = "暂停";
        }
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) => StopPlayback();

    private void StopPlayback()
    {
        _player.Stop();
        _timer.Stop();
        _playing = false;
        PlayPauseButton.Content = "播放";
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        _updatingPosition = true;
        PositionSlider.Value = _player.Position.TotalSeconds;
        _updatingPosition = false;
        TimeText.Text = $"{_player.Position:mm\\:ss} / {TimeSpan.FromSeconds(PositionSlider.Maximum):mm\\:ss}";
    }

    private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingPosition)
        {
            return;
        }

        _player.Position = TimeSpan.FromSeconds(e.NewValue);
        UpdatePosition();
    }

    private void MarkerCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        MarkerCanvas.Children.Clear();
        DrawMarkers(_jitterRatios, Color.FromRgb(245, 158, 11));
        DrawMarkers(_lossRatios, Color.FromRgb(220, 38, 38));
    }

    private void DrawMarkers(IEnumerable<double> ratios, Color color)
    {
        var brush = new SolidColorBrush(color);
        foreach (var ratio in ratios)
        {
            var x = ratio * MarkerCanvas.ActualWidth;
            MarkerCanvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = 0,
                Y2 = MarkerCanvas.ActualHeight,
                Stroke = brush,
                StrokeThickness = 2
            });
        }
    }

    private void OnWindowClosed()
    {
        _timer.Stop();
        _player.Stop();
        _player.Close();
        if (_deleteOnClose)
        {
            try
            {
                File.Delete(_path);
            }
            catch (IOException)
            {
            }
        }
    }
}
