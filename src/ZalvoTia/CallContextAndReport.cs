/*
 * Groups analysis results by call. The report lists one CallContext per Call-ID. Each context
 * collects that call's SIP traffic, SDP offer and answer, one RTP statistics object per direction,
 * and the derived timings, metrics, findings and causes.
 */
using System.Net;

namespace ZalvoTia;
public sealed class AnalyzeReport {
    public string SourcePath { get; set; } = "";
    public int FileCount { get; set; }
    public List<CallContext> Calls { get; } = [];
}

public sealed class CallContext {
    public string CallId { get; set; } = "";
    /// <summary>
    /// Case-insensitive sets, so "invite" and "INVITE" collapse into a single entry.
    /// </summary>
    public HashSet<string> Methods { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> CalledNumbers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<SipObservedMessage> SipMessages { get; } = [];
    public MediaDescription? Offer { get; set; }
    public MediaDescription? Answer { get; set; }
    public RtpFlowStat? RtpAtoB { get; set; }
    public RtpFlowStat? RtpBtoA { get; set; }
    /// <summary>
    /// "-" marks a verdict or item that has not been assigned.
    /// </summary>
    public string AudioVerdict { get; set; } = "-";
    public string AnalysisItem { get; set; } = "-";
    public List<string> CommonCodecs { get; set; } = [];
    public DateTime? InviteTime { get; set; }
    public DateTime? Ok200Time { get; set; }
    public DateTime? FirstRtpTime { get; set; }
    /// <summary>
    /// Null means the metric was not derived for this call, which is different from zero.
    /// </summary>
    public double? JitterMs { get; set; }
    public double? NetworkDelayMs { get; set; }
    public double? PacketLossPct { get; set; }
    public double? ReorderPct { get; set; }
    public double? DuplicatePct { get; set; }
    public List<string> Findings { get; } = [];
    public List<DiagnosticCause> RootCauses { get; } = [];
    public List<string> Recommendations { get; } = [];
}

public sealed class SipObservedMessage {
    public string StartLine { get; set; } = "";
    public string RawText { get; set; } = "";
    public IPEndPoint? Source { get; set; }
    public IPEndPoint? Destination { get; set; }
    public DateTime Timestamp { get; set; }
}
