/*
 * Defines the data that call analysis builds: parsed SIP message fields, an SDP audio description
 * whose codecs are keyed by payload type, per-direction RTP flow statistics and scored diagnostic
 * causes. RtpFlowStat is filled one packet at a time through AddArrival and AddSequence.
 * PacketCount is set by the caller and not by these methods, so loss and jitter markers record
 * whatever count was current at each event. The ratio methods later divide those markers by the
 * final count to place each event within the flow.
 */
using System.Net;

namespace ZalvoTia;
public sealed class SipMessage {
    public string StartLine { get; set; } = "";
    public string CallId { get; set; } = "";
    public string? Method { get; set; }
    public int? StatusCode { get; set; }
    public string? CalledNumber { get; set; }
    public string? ToNumber { get; set; }
    public string? Sdp { get; set; }
}

public sealed class MediaDescription {
    public string? AudioAddress { get; set; }
    public int AudioPort { get; set; }
    /// <summary>
    /// Keyed by RTP payload type number, so a second entry for the same type replaces the first.
    /// </summary>
    public Dictionary<int, CodecInfo> Codecs { get; } = new();
}

public sealed class CodecInfo {
    public int PayloadType { get; set; }
    public int ClockRate { get; set; }
    public string CodecName { get; set; } = "";
}

public sealed class RtpFlowStat {
    public IPEndPoint Src { get; set; } = null!;
    public IPEndPoint Dst { get; set; } = null!;
    public int PacketCount { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public string? MatchedCallId { get; set; }
    public Dictionary<int, int> PayloadTypeCount { get; } = new();
    public List<byte[]> Payloads { get; } = [];
    /// <summary>
    /// One bucket per wall-clock second of arrival, kept in time order.
    /// </summary>
    public SortedDictionary<DateTime, int> PacketsPerSecond { get; } = new();
    /// <summary>
    /// Both marker lists hold PacketCount values captured when a gap or jump was seen.
    /// </summary>
    public List<int> LossMarkers { get; } = [];
    public List<int> JitterMarkers { get; } = [];
    public int DuplicatePackets { get; private set; }
    public int ReorderedPackets { get; private set; }
    public int EstimatedLostPackets { get; private set; }
    /// <summary>
    /// Running count, sum and sum of squares of inter-arrival gaps, enough to derive a standard
    /// deviation without storing every gap.
    /// </summary>
    private DateTime? _lastArrival;
    private int _interArrivalSamples;
    private double _interArrivalSumMs;
    private double _interArrivalSumSquareMs;
    private int? _lastSeq;

    /// <summary>
    /// Records the gap from the previous arrival, then counts the packet in its second. A gap over
    /// 60 ms adds a jitter marker. A negative gap is skipped but still becomes the new baseline.
    /// </summary>
    public void AddArrival(DateTime arrival) {
        if (_lastArrival is not null) {
            var deltaMs = (arrival - _lastArrival.Value).TotalMilliseconds;
            if (deltaMs >= 0) {
                _interArrivalSamples++;
                _interArrivalSumMs += deltaMs;
                _interArrivalSumSquareMs += deltaMs * deltaMs;
                if (deltaMs > 60) JitterMarkers.Add(PacketCount);
            }
        }
        _lastArrival = arrival;
        // Drops the sub-second part but keeps Kind, so 12:00:03.750 counts under 12:00:03.
        var sec = new DateTime(arrival.Year, arrival.Month, arrival.Day, arrival.Hour, arrival.Minute, arrival.Second, arrival.Kind);
        PacketsPerSecond[sec] = PacketsPerSecond.GetValueOrDefault(sec) + 1;
    }

    /// <summary>
    /// The first call only stores a baseline. After that, the same number counts as a duplicate and
    /// a forward jump counts as loss.
    /// </summary>
    public void AddSequence(int seq) {
        if (_lastSeq is null) {
            _lastSeq = seq;
            return;
        }
        // Masked to 16 bits, so after 65535 the expected number is 0.
        var expectedSeq = (_lastSeq.Value + 1) & 0xFFFF;
        if (seq == _lastSeq.Value) DuplicatePackets++;
        else if (seq != expectedSeq) {
            // Forward distance modulo 65536. With last 100, a seq of 105 gives delta 4 lost. A seq
            // of 99 gives 65534, which counts as reordered.
            var delta = (seq - expectedSeq + 65536) & 0xFFFF;
            if (delta is > 0 and < 30000) {
                EstimatedLostPackets += delta;
                LossMarkers.Add(PacketCount);
            } else {
                ReorderedPackets++;
            }
        }
        _lastSeq = seq;
    }

    /// <summary>
    /// Population standard deviation of the gaps. Max guards against a slightly negative variance
    /// from rounding.
    /// </summary>
    public double? GetArrivalJitterMs() {
        if (_interArrivalSamples < 2) return null;
        var mean = _interArrivalSumMs / _interArrivalSamples;
        var variance = Math.Max(_interArrivalSumSquareMs / _interArrivalSamples - mean * mean, 0);
        return Math.Sqrt(variance);
    }

    /// <summary>
    /// Deduplicates and sorts the markers, then scales each by the current PacketCount into 0..1.
    /// </summary>
    public IEnumerable<double> GetLossMarkerRatios() {
        if (PacketCount <= 0) yield break;
        foreach (var item in LossMarkers.Distinct().OrderBy(x => x))
            yield return Math.Clamp(item / (double)PacketCount, 0, 1);
    }

    public IEnumerable<double> GetJitterMarkerRatios() {
        if (PacketCount <= 0) yield break;
        foreach (var item in JitterMarkers.Distinct().OrderBy(x => x))
            yield return Math.Clamp(item / (double)PacketCount, 0, 1);
    }
}

/// <summary>
/// Confidence is stored as given, with no range enforced here.
/// </summary>
public sealed class DiagnosticCause {
    public string Name { get; set; } = "";
    public int Confidence { get; set; }
    public string Evidence { get; set; } = "";
    public string Suggestion { get; set; } = "";
}
