/*
 * Reads pcap or pcapng captures, rebuilds SIP calls from UDP and TCP payloads, and gathers RTP
 * packet statistics per directed UDP endpoint pair. Analyze walks each capture file through
 * AnalyzeFile, which feeds every IP packet to ProcessUdp or ProcessTcp. SIP text is parsed into a
 * per-Call-ID CallContext with SDP offer and answer media, while RTP-looking UDP updates a
 * per-file flow table. Only after the whole file is read are flows matched to each call's
 * negotiated endpoints, quality figures averaged and findings, a verdict and root causes written.
 * The calls are then filtered by method and called number.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace ZalvoTia;

public sealed class PcapAnalyzerService
{
    /// <summary>
    /// Codec names from offer and answer are deduplicated and intersected case-insensitively, so
    /// "pcma" and "PCMA" count as one codec.
    /// </summary>
    private static readonly StringComparer CodecComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Captures the user part after "sip:", stopping at '@', ';', '&gt;' or whitespace.
    /// </summary>
    private static readonly Regex UserInSipUriRegex = new("sip:(?<user>[^@;>\\s]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches an 11-digit number starting with 1 and then 3–9, only when it is not embedded in a
    /// longer digit run.
    /// </summary>
    private static readonly Regex ChinaMobileRegex = new("(?<!\\d)(1[3-9]\\d{9})(?!\\d)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a standalone run of 7 to 15 digits; a run of 16 or more digits yields no match at
    /// all, because the lookarounds forbid taking part of it.
    /// </summary>
    private static readonly Regex DigitsRegex = new("(?<!\\d)(\\d{7,15})(?!\\d)", RegexOptions.Compiled);

    /// <summary>
    /// Collects calls from one capture file or from every capture under a directory into a single
    /// report; FileCount is the number of files found, not the number that produced calls.
    /// </summary>
    public AnalyzeReport Analyze(string inputPath, string? calledFilter, bool includeOptionsOnly)
    {
        var report = new AnalyzeReport
        {
            SourcePath = inputPath
        };

        var files = EnumeratePcapFiles(inputPath).ToList();
        report.FileCount = files.Count;

        foreach (var file in files)
        {
            // AnalyzeFile is a lazy iterator; AddRange enumerates it fully, so the file is read
            // and closed here, one file at a time.
            var calls = AnalyzeFile(file, calledFilter, includeOptionsOnly);
            report.Calls.AddRange(calls);
        }

        return report;
    }

    /// <summary>
    /// Call-IDs are matched case-insensitively, and RTP statistics are kept only for this file, so
    /// media in one file is never linked to signalling in another. Because this is an iterator, the
    /// capture stays open until enumeration ends.
    /// </summary>
    private IEnumerable<CallContext> AnalyzeFile(string pcapPath, string? calledFilter, bool includeOptionsOnly)
    {
        var calls = new Dictionary<string, CallContext>(StringComparer.OrdinalIgnoreCase);
        var rtpFlows = new Dictionary<FlowKey, RtpFlowStat>();

        using var device = new CaptureFileReaderDevice(pcapPath);
        // Opens the capture with no special device mode and a 1000 ms read timeout; reading stops
        // at the first status other than PacketRead, including end of file.
        device.Open(DeviceModes.None, 1000);
        while (device.GetNextPacket(out var packetCapture) == GetPacketStatus.PacketRead)
        {
            var raw = packetCapture.GetPacket();
            var packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
            var ip = packet.Extract<IPPacket>();
            if (ip == null)
            {
                continue;
            }

            // UDP is tried before TCP, and a UDP packet is never looked at as TCP.
            var udp = packet.Extract<UdpPacket>();
            if (udp != null)
            {
                ProcessUdp(ip, udp, raw.Timeval.Date, calls, rtpFlows);
                continue;
            }

            var tcp = packet.Extract<TcpPacket>();
            if (tcp != null)
            {
                ProcessTcp(ip, tcp, raw.Timeval.Date, calls);
            }
        }

        // Evaluation must come after the whole file is read, because RTP flows are matched against
        // SDP that may appear in any packet of the call.
        foreach (var call in calls.Values)
        {
            EvaluateRtpForCall(call, rtpFlows);
            BuildFindings(call);

            // A call whose only recorded methods are OPTIONS is dropped unless includeOptionsOnly
            // is set; its findings are still built first. A call with no recorded methods, such as
            // one seen only through responses, is kept.
            if (call.Methods.Count > 0 && call.Methods.All(m => string.Equals(m, "OPTIONS", StringComparison.OrdinalIgnoreCase)))
            {
                if (!includeOptionsOnly)
                {
                    continue;
                }
            }

            // The filter is applied after the OPTIONS check, so with a filter set a kept call must
            // also contain the filter as a substring of one of its collected numbers.
            if (!string.IsNullOrWhiteSpace(calledFilter) && !IsCalledNumberMatch(call, calledFilter))
            {
                continue;
            }

            yield return call;
        }
    }

    /// <summary>
    /// SIP detection is tried before RTP, so a payload that starts like a SIP message is never
    /// counted as media.
    /// </summary>
    private static void ProcessUdp(IPPacket ip, UdpPacket udp, DateTime ts, IDictionary<string, CallContext> calls, IDictionary<FlowKey, RtpFlowStat> rtpFlows)
    {
        var payload = udp.PayloadData;
        if (payload == null || payload.Length == 0)
        {
            return;
        }

        var src = new IPEndPoint(ip.SourceAddress, udp.SourcePort);
        var dst = new IPEndPoint(ip.DestinationAddress, udp.DestinationPort);

        if (LooksLikeSip(payload))
        {
            var text = TryDecode(payload);
            if (text != null)
            {
                ProcessSipText(text, src, dst, ts, calls);
            }

            return;
        }

        if (!LooksLikeRtp(payload))
        {
            return;
        }

        // Flows are keyed by source and destination endpoint in that order, so each direction of a
        // conversation keeps separate statistics.
        var flow = new FlowKey(src, dst);
        if (!rtpFlows.TryGetValue(flow, out var stat))
        {
            stat = new RtpFlowStat { Src = src, Dst = dst, FirstSeen = ts };
            rtpFlows[flow] = stat;
        }

        stat.LastSeen = ts;
        stat.PacketCount++;
        stat.AddArrival(ts);

        // The RTP sequence number is bytes 2–3 in big-endian order; bytes 0x01 and 0x2C give 300.
        var seq = (payload[2] << 8) | payload[3];
        stat.AddSequence(seq);

        // The mask drops the marker bit, so a second byte of 0x88 gives payload type 8.
        var pt = payload[1] & 0x7f;
        stat.PayloadTypeCount[pt] = stat.PayloadTypeCount.GetValueOrDefault(pt) + 1;

        // Only the bytes after the fixed 12-byte header are kept as payload, and a header-only
        // packet stores nothing.
        if (payload.Length > 12)
        {
            stat.Payloads.Add(payload[12..]);
        }
    }

    /// <summary>
    /// Each TCP segment's payload is treated as one complete SIP message on its own; non-SIP TCP
    /// traffic is ignored.
    /// </summary>
    private static void ProcessTcp(IPPacket ip, TcpPacket tcp, DateTime ts, IDictionary<string, CallContext> calls)
    {
        var payload = tcp.PayloadData;
        if (payload == null || payload.Length == 0 || !LooksLikeSip(payload))
        {
            return;
        }

        var text = TryDecode(payload);
        if (text == null)
        {
            return;
        }

        var src = new IPEndPoint(ip.SourceAddress, tcp.SourcePort);
        var dst = new IPEndPoint(ip.DestinationAddress, tcp.DestinationPort);
        ProcessSipText(text, src, dst, ts, calls);
    }

    /// <summary>
    /// Messages without a Call-ID are dropped. The first message for an ID creates the CallContext
    /// that all later messages with that ID update.
    /// </summary>
    private static void ProcessSipText(string sipText, IPEndPoint src, IPEndPoint dst, DateTime ts, IDictionary<string, CallContext> calls)
    {
        if (!TryParseSipMessage(sipText, out var parsed))
        {
            return;
        }

        if (!calls.TryGetValue(parsed.CallId, out var call))
        {
            call = new CallContext { CallId = parsed.CallId };
            calls[parsed.CallId] = call;
        }

        // The stored raw text uses "\n" line endings and has no trailing whitespace.
        call.SipMessages.Add(new SipObservedMessage
        {
            StartLine = parsed.StartLine,
            RawText = sipText.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd(),
            Source = src,
            Destination = dst,
            Timestamp = ts
        });

        if (parsed.Method != null)
        {
            call.Methods.Add(parsed.Method);
        }

        // Only the first INVITE time is kept, so retransmissions and re-INVITEs do not move it.
        if (string.Equals(parsed.Method, "INVITE", StringComparison.OrdinalIgnoreCase) && call.InviteTime == null)
        {
            call.InviteTime = ts;
        }

        // Records the first 200 response seen once the call has an INVITE; a 200 arriving before
        // any INVITE is ignored here.
        if (parsed.StatusCode is 200 && call.Methods.Contains("INVITE") && call.Ok200Time == null)
        {
            call.Ok200Time = ts;
        }

        // Numbers come from both the request URI and the To header, so one call can carry several
        // candidates for the called-number filter.
        if (!string.IsNullOrWhiteSpace(parsed.CalledNumber))
        {
            call.CalledNumbers.Add(parsed.CalledNumber);
        }

        if (!string.IsNullOrWhiteSpace(parsed.ToNumber))
        {
            call.CalledNumbers.Add(parsed.ToNumber);
        }

        if (parsed.Sdp == null)
        {
            return;
        }

        var media = ParseSdp(parsed.Sdp);

        // SDP in an INVITE builds the offer, and SDP in a 200 after an INVITE builds the answer;
        // SDP in any other message is ignored.
        if (parsed.Method == "INVITE")
        {
            call.Offer ??= new MediaDescription();
            MergeMedia(call.Offer, media, src);
        }
        else if (parsed.StatusCode is 200 && call.Methods.Contains("INVITE"))
        {
            call.Answer ??= new MediaDescription();
            MergeMedia(call.Answer, media, src);
        }
    }

    /// <summary>
    /// Folds one SDP into the accumulated media. A positive port replaces the stored one, the
    /// address is set only once, falling back to the packet's source address when the SDP has no c=
    /// line, and codecs with the same payload type are replaced by the later SDP.
    /// </summary>
    private static void MergeMedia(MediaDescription target, MediaDescription source, IPEndPoint sourceEndpoint)
    {
        if (source.AudioPort > 0)
        {
            target.AudioPort = source.AudioPort;
        }

        target.AudioAddress ??= source.AudioAddress ?? sourceEndpoint.Address.ToString();

        foreach (var codec in source.Codecs.Values)
        {
            target.Codecs[codec.PayloadType] = codec;
        }
    }

    /// <summary>
    /// Leaves the call without RTP data unless both offer and answer have a parseable address and a
    /// positive port. A is the offer endpoint and B the answer endpoint, and only flows between
    /// exactly those endpoints are linked.
    /// </summary>
    private static void EvaluateRtpForCall(CallContext call, IDictionary<FlowKey, RtpFlowStat> rtpFlows)
    {
        if (call.Offer?.AudioAddress == null || call.Answer?.AudioAddress == null || call.Offer.AudioPort <= 0 || call.Answer.AudioPort <= 0
            || !IPAddress.TryParse(call.Offer.AudioAddress, out var offerAddress) || !IPAddress.TryParse(call.Answer.AudioAddress, out var answerAddress))
        {
            return;
        }

        var a = new IPEndPoint(offerAddress, call.Offer.AudioPort);
        var b = new IPEndPoint(answerAddress, call.Answer.AudioPort);

        if (rtpFlows.TryGetValue(new FlowKey(a, b), out var ab))
        {
            call.RtpAtoB = ab;
        }

        if (rtpFlows.TryGetValue(new FlowKey(b, a), out var ba))
        {
            call.RtpBtoA = ba;
        }

        // FirstRtpTime becomes the earlier of the two flows' first packets; with no linked flow
        // the default value is produced and nothing is set.
        var firstRtp = new[] { call.RtpAtoB?.FirstSeen, call.RtpBtoA?.FirstSeen }.Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(default).Min();
        if (firstRtp != default)
        {
            call.FirstRtpTime = firstRtp;
        }
    }

    /// <summary>
    /// Appends findings in a fixed order and sets the loss, reorder, duplicate and jitter figures,
    /// the verdict and the setup delay. Because the first finding becomes AnalysisItem, reordering
    /// these checks changes the summary.
    /// </summary>
    private static void BuildFindings(CallContext call)
    {
        var issues = call.Findings;

        if (!call.Methods.Contains("INVITE"))
        {
            issues.Add("未抓到 INVITE，可能未覆盖主叫侧信令。");
        }

        if (call.Answer == null)
        {
            issues.Add("未抓到 200 OK/SDP Answer。");
        }

        if (call.Offer?.AudioPort == 0 || call.Answer?.AudioPort == 0)
        {
            issues.Add("SDP端口为0，媒体被拒绝。");
        }

        if (call.Offer != null && call.Answer != null)
        {
            // Payload types without an rtpmap line compare under their "PTn" placeholder names, so
            // PT0 in both offer and answer counts as a shared codec.
            call.CommonCodecs = call.Offer.Codecs.Values.Select(v => v.CodecName).Distinct(CodecComparer)
                .Intersect(call.Answer.Codecs.Values.Select(v => v.CodecName).Distinct(CodecComparer), CodecComparer)
                .ToList();

            if (call.CommonCodecs.Count == 0)
            {
                issues.Add("Offer/Answer 无共同语音编码。");
            }
        }

        var rtpAtoB = call.RtpAtoB?.PacketCount ?? 0;
        var rtpBtoA = call.RtpBtoA?.PacketCount ?? 0;
        // Jitter is the mean of the directions that report a value; with none it becomes 0, never
        // null.
        call.JitterMs = new[] { call.RtpAtoB?.GetArrivalJitterMs(), call.RtpBtoA?.GetArrivalJitterMs() }
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .DefaultIfEmpty()
            .Average();

        // Both-directions-silent is reported only when offer and answer exist. The XOR branch
        // fires when exactly one direction has packets: 120 and 0 qualify, 0 and 0 do not.
        if (rtpAtoB == 0 && rtpBtoA == 0 && call.Offer != null && call.Answer != null)
        {
            issues.Add("协商后双向无RTP，可能NAT/防火墙/端口问题。");
        }
        else if (rtpAtoB == 0 ^ rtpBtoA == 0)
        {
            issues.Add("仅单向RTP，疑似单通。");
        }

        // Loss uses received plus estimated lost as the base: 97 received and 3 lost gives 3 * 100
        // / 100 = 3%. Each figure averages only the directions that yield a value.
        var avgLoss = AvgMetric(call.RtpAtoB, call.RtpBtoA, f => Percent(f.EstimatedLostPackets, f.PacketCount + f.EstimatedLostPackets));
        var avgReorder = AvgMetric(call.RtpAtoB, call.RtpBtoA, f => Percent(f.ReorderedPackets, f.PacketCount));
        var avgDup = AvgMetric(call.RtpAtoB, call.RtpBtoA, f => Percent(f.DuplicatePackets, f.PacketCount));

        call.PacketLossPct = avgLoss;
        call.ReorderPct = avgReorder;
        call.DuplicatePct = avgDup;

        if (avgLoss > 5)
        {
            issues.Add($"RTP估算丢包较高（{avgLoss:0.00}%）。");
        }

        if (call.JitterMs > 30)
        {
            issues.Add($"RTP抖动偏高（{call.JitterMs:0.00}ms）。");
        }

        if (avgReorder > 2)
        {
            issues.Add($"RTP乱序偏高（{avgReorder:0.00}%）。");
        }

        if (issues.Count == 0)
        {
            issues.Add("未发现明显异常。");
        }

        // The first matching condition wins, in this order: no answer, a zero port, no shared
        // codec, no RTP, one-way RTP, otherwise normal.
        call.AudioVerdict = call.Answer == null ? "未建立：未收到 200 OK/SDP Answer"
            : call.Offer?.AudioPort == 0 || call.Answer.AudioPort == 0 ? "未建立：媒体被拒绝（SDP端口为0）"
            : call.CommonCodecs.Count == 0 ? "异常：无共同编码（大概率无声）"
            : rtpAtoB == 0 && rtpBtoA == 0 ? "异常：双向无RTP（无声）"
            : rtpAtoB == 0 || rtpBtoA == 0 ? "异常：单向RTP（单通）"
            : "正常：双向RTP存在（应可通话）";

        // Setup delay is measured from INVITE to 200 when both are known. Only without an INVITE
        // time does it fall back to the gap from 200 to the first RTP packet.
        if (call.InviteTime.HasValue && call.Ok200Time.HasValue)
        {
            call.NetworkDelayMs = (call.Ok200Time.Value - call.InviteTime.Value).TotalMilliseconds;
        }
        else if (call.Ok200Time.HasValue && call.FirstRtpTime.HasValue)
        {
            call.NetworkDelayMs = (call.FirstRtpTime.Value - call.Ok200Time.Value).TotalMilliseconds;
        }

        // There is always at least one finding here, because the fallback message is added when no
        // check fired.
        call.AnalysisItem = issues[0];
        BuildRootCauses(call);
    }

    /// <summary>
    /// Clearing first means calling this again for the same call replaces the causes instead of
    /// piling them up.
    /// </summary>
    private static void BuildRootCauses(CallContext call)
    {
        call.RootCauses.Clear();
        call.Recommendations.Clear();

        if (call.Answer?.AudioPort == 0 || call.Offer?.AudioPort == 0)
        {
            call.RootCauses.Add(new DiagnosticCause
            {
                Name = "SDP端口为0（媒体被拒绝）",
                Confidence = 95,
                Evidence = $"Offer:{call.Offer?.AudioPort ?? -1}, Answer:{call.Answer?.AudioPort ?? -1}",
                Suggestion = "检查被叫网关/软交换策略，确认是否主动拒绝媒体。"
            });
        }

        if (call.CommonCodecs.Count == 0 && call.Offer != null && call.Answer != null)
        {
            call.RootCauses.Add(new DiagnosticCause
            {
                Name = "编解码不兼容",
                Confidence = 90,
                Evidence = $"Offer编码数:{call.Offer.Codecs.Count}, Answer编码数:{call.Answer.Codecs.Count}, 共同编码:0",
                Suggestion = "统一两端启用PCMA/PCMU，核对payload type映射。"
            });
        }

        // Silence in both directions is reported only once an answer exists. Otherwise the XOR
        // checks whether exactly one direction has zero packets.
        if ((call.RtpAtoB?.PacketCount ?? 0) == 0 && (call.RtpBtoA?.PacketCount ?? 0) == 0 && call.Answer != null)
        {
            call.RootCauses.Add(new DiagnosticCause
            {
                Name = "协商后双向无RTP",
                Confidence = 85,
                Evidence = $"A->B:{call.RtpAtoB?.PacketCount ?? 0}, B->A:{call.RtpBtoA?.PacketCount ?? 0}",
                Suggestion = "排查NAT/ACL/防火墙端口放行与SIP ALG改写。"
            });
        }
        else if ((call.RtpAtoB?.PacketCount ?? 0) == 0 ^ (call.RtpBtoA?.PacketCount ?? 0) == 0)
        {
            call.RootCauses.Add(new DiagnosticCause
            {
                Name = "单向媒体流",
                Confidence = 80,
                Evidence = $"A->B:{call.RtpAtoB?.PacketCount ?? 0}, B->A:{call.RtpBtoA?.PacketCount ?? 0}",
                Suggestion = "检查单侧NAT回流、对称RTP配置与回包路由。"
            });
        }

        // Null loss or jitter counts as 0, so a call without RTP statistics never triggers this
        // cause.
        if ((call.PacketLossPct ?? 0) > 5 || (call.JitterMs ?? 0) > 30)
        {
            call.RootCauses.Add(new DiagnosticCause
            {
                Name = "网络质量劣化",
                Confidence = 72,
                Evidence = $"丢包:{call.PacketLossPct:0.00}% 抖动:{call.JitterMs:0.00}ms",
                Suggestion = "检查链路拥塞、QoS优先级、跨网段路由抖动。"
            });
        }

        // Up to three suggestions are taken, highest confidence first; OrderByDescending is
        // stable, so equal confidences keep the order in which they were added.
        foreach (var cause in call.RootCauses.OrderByDescending(x => x.Confidence).Take(3))
        {
            call.Recommendations.Add(cause.Suggestion);
        }
    }

    /// <summary>
    /// Applies the metric to each non-null flow and averages the values it returns; with no flow or
    /// no value the result is null.
    /// </summary>
    private static double? AvgMetric(RtpFlowStat? a, RtpFlowStat? b, Func<RtpFlowStat, double?> metric)
    {
        var values = new[] { a, b }.Where(v => v != null).Select(v => metric(v!)).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>
    /// Returns null instead of dividing when the denominator is zero or negative.
    /// </summary>
    private static double? Percent(int numerator, int denominator)
    {
        return denominator <= 0 ? null : (double)numerator * 100 / denominator;
    }

    /// <summary>
    /// Returns false when the start line is blank or there is no Call-ID or compact "i" header. A
    /// response's code is parsed from its second token, while a request's method is upper-cased and
    /// its URI mined for a number.
    /// </summary>
    private static bool TryParseSipMessage(string text, out SipMessage parsed)
    {
        parsed = new SipMessage();

        var normalized = text.Replace("\r\n", "\n");
        var lines = normalized.Split('\n');
        if (lines.Length == 0)
        {
            return false;
        }

        var startLine = lines[0].Trim();
        if (startLine.Length == 0)
        {
            return false;
        }

        parsed.StartLine = startLine;

        if (startLine.StartsWith("SIP/2.0 ", StringComparison.OrdinalIgnoreCase))
        {
            var statusParts = startLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (statusParts.Length >= 2 && int.TryParse(statusParts[1], out var code))
            {
                parsed.StatusCode = code;
            }
        }
        else
        {
            var reqParts = startLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            parsed.Method = reqParts.FirstOrDefault()?.ToUpperInvariant();
            if (reqParts.Length >= 2)
            {
                parsed.CalledNumber = ExtractCalledNumber(reqParts[1]);
            }
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var bodyStart = 1;
        // Header lines run up to the first blank line; a later duplicate header overwrites an
        // earlier one, and lines without a colon, or starting with one, are skipped.
        for (; bodyStart < lines.Length; bodyStart++)
        {
            var line = lines[bodyStart];
            if (string.IsNullOrWhiteSpace(line))
            {
                // Steps past the blank separator line so the body starts on the line after it.
                bodyStart++;
                break;
            }

            var index = line.IndexOf(':');
            if (index > 0)
            {
                headers[line[..index].Trim()] = line[(index + 1)..].Trim();
            }
        }

        if (!headers.TryGetValue("Call-ID", out var callId) && !headers.TryGetValue("i", out callId))
        {
            return false;
        }

        parsed.CallId = callId;

        if (headers.TryGetValue("To", out var toHeader) || headers.TryGetValue("t", out toHeader))
        {
            parsed.ToNumber = ExtractCalledNumber(toHeader);
        }

        // Everything after the headers is joined and trimmed as the SDP; an empty body leaves Sdp
        // null, so ProcessSipText skips media handling.
        if (bodyStart < lines.Length)
        {
            var sdp = string.Join("\n", lines.Skip(bodyStart)).Trim();
            parsed.Sdp = sdp.Length > 0 ? sdp : null;
        }

        return true;
    }

    /// <summary>
    /// Reads only IPv4 c= lines, m=audio lines and a=rtpmap lines; when several c= lines appear,
    /// the last one wins.
    /// </summary>
    private static MediaDescription ParseSdp(string sdp)
    {
        var result = new MediaDescription();

        foreach (var line in sdp.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = line.Trim();
            if (t.StartsWith("c=IN IP4 ", StringComparison.OrdinalIgnoreCase))
            {
                result.AudioAddress = t["c=IN IP4 ".Length..].Trim();
                continue;
            }

            if (t.StartsWith("m=audio ", StringComparison.OrdinalIgnoreCase))
            {
                // For "m=audio 4000 RTP/AVP 0 8" the port is 4000, and payload types 0 and 8 get
                // placeholder names PT0 and PT8 at 8000 Hz until an rtpmap renames them.
                var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && int.TryParse(parts[1], out var port))
                {
                    result.AudioPort = port;
                }

                for (var i = 3; i < parts.Length; i++)
                {
                    if (int.TryParse(parts[i], out var pt))
                    {
                        result.Codecs[pt] = new CodecInfo { PayloadType = pt, CodecName = $"PT{pt}", ClockRate = 8000 };
                    }
                }

                continue;
            }

            if (t.StartsWith("a=rtpmap:", StringComparison.OrdinalIgnoreCase))
            {
                var rest = t["a=rtpmap:".Length..];
                var sep = rest.IndexOf(' ');
                if (sep > 0)
                {
                    var ptText = rest[..sep].Trim();
                    if (!int.TryParse(ptText, out var pt))
                    {
                        continue;
                    }

                    // "PCMA/8000" gives name PCMA and clock 8000; "opus/48000/2" gives 48000,
                    // ignoring the channel count; a missing or unparseable rate stays 8000.
                    var codecPart = rest[(sep + 1)..].Trim();
                    var codecSlash = codecPart.IndexOf('/');
                    var name = codecSlash > 0 ? codecPart[..codecSlash] : codecPart;
                    var clock = 8000;
                    if (codecSlash > 0)
                    {
                        var afterSlash = codecPart[(codecSlash + 1)..];
                        var clockText = afterSlash.Split('/')[0];
                        if (int.TryParse(clockText, out var c))
                        {
                            clock = c;
                        }
                    }

                    result.Codecs[pt] = new CodecInfo { PayloadType = pt, CodecName = name, ClockRate = clock };
                }
            }
        }

        return result;
    }

    private static bool IsCalledNumberMatch(CallContext call, string filter)
    {
        return call.CalledNumbers.Any(n => n.Contains(filter, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries ChinaMobileRegex on the whole text, then the SIP user part, first with
    /// ChinaMobileRegex and then with the digit-run pattern, and finally digit runs in the whole
    /// text. For "sip:8613812345678@host" the 11-digit pattern fails because a digit precedes the
    /// 1, so the 13-digit user "8613812345678" is returned.
    /// </summary>
    private static string? ExtractCalledNumber(string text)
    {
        var cnMatch = ChinaMobileRegex.Match(text);
        if (cnMatch.Success)
        {
            return cnMatch.Groups[1].Value;
        }

        var userMatch = UserInSipUriRegex.Match(text);
        if (userMatch.Success)
        {
            var user = userMatch.Groups["user"].Value.Trim();
            var userCnMatch = ChinaMobileRegex.Match(user);
            if (userCnMatch.Success)
            {
                return userCnMatch.Groups[1].Value;
            }

            var userDigitsMatch = DigitsRegex.Match(user);
            return userDigitsMatch.Success ? userDigitsMatch.Value : null;
        }

        var match = DigitsRegex.Match(text);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Recognises only INVITE, ACK, BYE and OPTIONS requests and SIP/2.0 responses; other methods
    /// are not treated as SIP.
    /// </summary>
    private static bool LooksLikeSip(byte[] payload)
    {
        var text = TryDecode(payload);
        return text != null && (text.StartsWith("INVITE ", StringComparison.OrdinalIgnoreCase)
                                || text.StartsWith("ACK ", StringComparison.OrdinalIgnoreCase)
                                || text.StartsWith("BYE ", StringComparison.OrdinalIgnoreCase)
                                || text.StartsWith("OPTIONS ", StringComparison.OrdinalIgnoreCase)
                                || text.StartsWith("SIP/2.0 ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts any payload of at least 12 bytes whose top two bits give version 2, so a first byte
    /// of 0x80 qualifies.
    /// </summary>
    private static bool LooksLikeRtp(byte[] payload)
    {
        if (payload.Length < 12)
        {
            return false;
        }

        var version = (payload[0] >> 6) & 0x03;
        return version == 2;
    }

    /// <summary>
    /// Decodes as UTF-8, falling back to ASCII and then to null if decoding throws.
    /// </summary>
    private static string? TryDecode(byte[] payload)
    {
        try
        {
            return Encoding.UTF8.GetString(payload);
        }
        catch
        {
            try
            {
                return Encoding.ASCII.GetString(payload);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// An existing file path is returned as is, whatever its extension. Otherwise the path is
    /// searched as a directory, including every subdirectory, for .pcap and .pcapng files in any
    /// letter case.
    /// </summary>
    private static IEnumerable<string> EnumeratePcapFiles(string inputPath)
    {
        if (File.Exists(inputPath))
        {
            return new[] { inputPath };
        }

        return Directory.EnumerateFiles(inputPath, "*.*", SearchOption.AllDirectories)
            .Where(p => p.EndsWith(".pcap", StringComparison.OrdinalIgnoreCase) ||
                         p.EndsWith(".pcapng", StringComparison.OrdinalIgnoreCase));
    }
}
