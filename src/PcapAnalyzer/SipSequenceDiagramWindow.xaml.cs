/*
 * Builds a time-ordered table of SIP messages from one or more calls. The constructor flattens
 * every call's messages into one list sorted by timestamp and collects the distinct source and
 * destination endpoints as participants. It then numbers the calls by Call-ID and adds one grid
 * row per message. Selecting a row shows that message's full text in the raw text box.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Windows;

namespace ZalvoTia;

/// <summary>
/// 单个或合并会话的 DataGrid 式时序图。会话合并后共用同一套 IP:端口参与者列。
/// </summary>
public partial class SipSequenceDiagramWindow : Window
{
    private readonly ObservableCollection<SequenceStepRow> _steps = new();

    public SipSequenceDiagramWindow(IReadOnlyList<CallContext> calls)
    {
        InitializeComponent();

        // With no calls, only the title and raw text are set, and the grid gets no ItemsSource.
        if (calls.Count == 0)
        {
            Title = "SIP 时序图（无会话）";
            RawTextBox.Text = "未传入会话。";
            return;
        }

        Title = calls.Count == 1
            ? $"SIP 时序图 — {ShortCallId(calls[0].CallId)}"
            : $"SIP 时序图 — 已合并 {calls.Count} 个会话";

        // Messages from all calls are interleaved. OrderBy is a stable sort, so equal timestamps
        // keep call order, then message order.
        var merged = calls
            .SelectMany(c => c.SipMessages.Select(m => (Call: c, Msg: m)))
            .OrderBy(x => x.Msg.Timestamp)
            .ToList();

        if (merged.Count == 0)
        {
            TitleHint.Text = "所选会话中没有解析到 SIP 消息。";
            StepsGrid.ItemsSource = _steps;
            return;
        }

        // The list is sorted, so t0 is the earliest timestamp and the first row always shows
        // 0.000000 seconds.
        var t0 = merged[0].Msg.Timestamp;
        // The case-insensitive set removes duplicate endpoints. Null endpoints are skipped, so "—"
        // never appears as a participant.
        var participants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in merged)
        {
            var m = row.Msg;
            if (m.Source is not null)
            {
                participants.Add(FormatEp(m.Source));
            }

            if (m.Destination is not null)
            {
                participants.Add(FormatEp(m.Destination));
            }
        }

        ParticipantsText.Text = "参与者（IP:端口）: " +
            string.Join("  ·  ", participants.OrderBy(s => s, StringComparer.Ordinal));

        // Calls are numbered by Call-ID order, not by time, and a repeated Call-ID keeps its first
        // number: calls "abc", "abc", "xyz" give abc→1, xyz→2.
        var sessionOrd = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var seq = 1;
        foreach (var c in calls.OrderBy(c => c.CallId, StringComparer.OrdinalIgnoreCase))
        {
            if (!sessionOrd.ContainsKey(c.CallId))
            {
                sessionOrd[c.CallId] = seq++;
            }
        }

        foreach (var tuple in merged)
        {
            var call = tuple.Call;
            var msg = tuple.Msg;
            var elapsed = msg.Timestamp - t0;
            // A blank raw text falls back to the start line, so the raw pane is never empty when a
            // start line exists.
            var rawFull = string.IsNullOrWhiteSpace(msg.RawText)
                ? msg.StartLine
                : msg.RawText;

            _steps.Add(new SequenceStepRow
            {
                RelativeSec = elapsed.TotalSeconds.ToString("0.000000", CultureInfo.InvariantCulture),
                WallTime = FormatWallTime(msg.Timestamp),
                FlowDirection = $"{FormatEp(msg.Source)} → {FormatEp(msg.Destination)}",
                Summary = SummarizeStartLine(msg.StartLine),
                SessionTag = calls.Count > 1
                    ? $"#{sessionOrd.GetValueOrDefault(call.CallId)} {ShortCallId(call.CallId)}"
                    : ShortCallId(call.CallId),
                RawText = rawFull
            });
        }

        StepsGrid.ItemsSource = _steps;
        if (_steps.Count > 0)
        {
            StepsGrid.SelectedIndex = 0;
        }
    }

    private void StepsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (StepsGrid.SelectedItem is SequenceStepRow row)
        {
            RawTextBox.Text = row.RawText;
        }
    }

    private static string FormatEp(IPEndPoint? ep) => ep?.ToString() ?? "—";

    private static string FormatWallTime(DateTime ts)
    {
        // Only UTC timestamps are converted; Local and Unspecified values are shown unchanged.
        var local = ts.Kind == DateTimeKind.Utc ? ts.ToLocalTime() : ts;
        return local.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    private static string ShortCallId(string callId)
    {
        if (string.IsNullOrEmpty(callId))
        {
            return "—";
        }

        // A 20-character Call-ID becomes its first 16 characters plus "…".
        return callId.Length <= 16 ? callId : callId[..16] + "…";
    }

    private static string SummarizeStartLine(string startLine)
    {
        if (string.IsNullOrEmpty(startLine))
        {
            return "—";
        }

        var t = startLine.Trim();
        // Trimmed lines over 96 characters are cut to 93 plus "…", so a 120-character line becomes
        // 94 characters.
        return t.Length <= 96 ? t : t[..93] + "…";
    }

    /// <summary>
    /// One grid row per message; all values are preformatted strings set once at creation.
    /// </summary>
    private sealed class SequenceStepRow
    {
        public string RelativeSec { get; init; } = "";
        public string WallTime { get; init; } = "";
        public string FlowDirection { get; init; } = "";
        public string Summary { get; init; } = "";
        public string SessionTag { get; init; } = "";
        public string RawText { get; init; } = "";
    }
}
