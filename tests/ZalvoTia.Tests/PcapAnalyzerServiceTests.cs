namespace ZalvoTia;

public class PcapAnalyzerServiceTests : IDisposable
{
    private readonly PcapAnalyzerService _service = new();
    private readonly string _dir = CaptureBuilder.TempDir();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Analyze_NormalCall_HasCallIdCalledNumberCodecFlowsAndNormalVerdict()
    {
        var path = new CaptureBuilder()
            .Call("normal-1@10.0.0.1", "13800138000", 4000, [8, 0], 5000, [8])
            .RtpStream("10.0.0.1:4000", "10.0.0.2:5000", 50)
            .RtpStream("10.0.0.2:5000", "10.0.0.1:4000", 40)
            .Save(Path.Combine(_dir, "normal.pcap"));

        var report = _service.Analyze(path, null, false);

        var call = Assert.Single(report.Calls);
        Assert.Equal(1, report.FileCount);
        Assert.Equal("normal-1@10.0.0.1", call.CallId);
        Assert.Contains("13800138000", call.CalledNumbers);
        Assert.Equal(["PCMA"], call.CommonCodecs);
        Assert.Equal(50, call.RtpAtoB?.PacketCount);
        Assert.Equal(40, call.RtpBtoA?.PacketCount);
        Assert.Contains("正常", call.AudioVerdict);
        Assert.Equal(0, call.PacketLossPct);
    }

    [Fact]
    public void Analyze_Verdicts_OneWayNoCodecUnansweredRejectedNormalAndHostnameMedia()
    {
        var path = new CaptureBuilder()
            .Call("one-way", "13800000001", 4000, [8], 5000, [8])
            .RtpStream("10.0.0.1:4000", "10.0.0.2:5000", 20)
            .Call("no-codec", "13800000002", 4002, [8], 5002, [18])
            .RtpStream("10.0.0.1:4002", "10.0.0.2:5002", 5)
            .RtpStream("10.0.0.2:5002", "10.0.0.1:4002", 5)
            .Call("unanswered", "13800000003", 4004, [8], null, [])
            .Sip(CaptureBuilder.CalleeSip, CaptureBuilder.CallerSip, "SIP/2.0 200 OK", "unanswered", "13800000003", "2 CANCEL")
            .Call("rejected", "13800000004", 4006, [8], 0, [8])
            .Call("normal", "13800000005", 4008, [0], 5008, [0])
            .RtpStream("10.0.0.1:4008", "10.0.0.2:5008", 5, 0)
            .RtpStream("10.0.0.2:5008", "10.0.0.1:4008", 5, 0)
            .Sip(CaptureBuilder.CallerSip, CaptureBuilder.CalleeSip, "INVITE sip:13800000006@10.0.0.2 SIP/2.0", "hostname", "13800000006", "1 INVITE", CaptureBuilder.Sdp("media.example.com", 4010, 8))
            .Sip(CaptureBuilder.CalleeSip, CaptureBuilder.CallerSip, "SIP/2.0 200 OK", "hostname", "13800000006", "1 INVITE", CaptureBuilder.Sdp("10.0.0.2", 5010, 8))
            .Save(Path.Combine(_dir, "verdicts.pcap"));

        var calls = _service.Analyze(path, null, false).Calls.ToDictionary(c => c.CallId);
        var verdicts = calls.ToDictionary(c => c.Key, c => c.Value.AudioVerdict);

        Assert.Contains("单通", verdicts["one-way"]);
        Assert.Contains("无共同编码", verdicts["no-codec"]);
        Assert.Equal("未建立：未收到 200 OK/SDP Answer", verdicts["unanswered"]);
        Assert.DoesNotContain("仅单向RTP，疑似单通。", calls["unanswered"].Findings);
        Assert.Contains("被拒绝", verdicts["rejected"]);
        Assert.Contains("正常", verdicts["normal"]);
        Assert.Contains("双向无RTP", verdicts["hostname"]);
    }

    [Fact]
    public void Analyze_CalledFilterAndOptionsOnlyDialogs()
    {
        var path = new CaptureBuilder()
            .Call("wanted", "13800138000", 4000, [8], 5000, [8])
            .Call("other", "13900139000", 4002, [8], 5002, [8])
            .Sip(CaptureBuilder.CallerSip, CaptureBuilder.CalleeSip, "OPTIONS sip:13800138000@10.0.0.2 SIP/2.0", "keepalive", "13800138000", "1 OPTIONS")
            .Sip(CaptureBuilder.CalleeSip, CaptureBuilder.CallerSip, "SIP/2.0 200 OK", "keepalive", "13800138000", "1 OPTIONS")
            .Save(Path.Combine(_dir, "filter.pcap"));

        Assert.Equal(["wanted"], _service.Analyze(path, "0138000", false).Calls.Select(c => c.CallId));
        Assert.Equal(["wanted", "keepalive"], _service.Analyze(path, "0138000", true).Calls.Select(c => c.CallId));
        Assert.Equal(2, _service.Analyze(path, null, false).Calls.Count);
    }

    [Fact]
    public void Analyze_Folder_ReadsPcapAndPcapngRecursivelyOnly()
    {
        var capture = new CaptureBuilder().Call("in-folder", "13800138000", 4000, [8], 5000, [8]);
        capture.Save(Path.Combine(_dir, "a.pcap"));
        capture.Save(Path.Combine(_dir, "sub", "deeper", "b.PCAPNG"));
        File.WriteAllText(Path.Combine(_dir, "sub", "notes.txt"), "not a capture");

        var report = _service.Analyze(_dir, null, false);

        Assert.Equal(2, report.FileCount);
        Assert.Equal(2, report.Calls.Count(c => c.CallId == "in-folder"));
    }

    [Fact]
    public void RtpFlowStat_SequenceRules()
    {
        var flow = new RtpFlowStat();
        foreach (var seq in new[] { 65534, 65535, 0, 1, 4, 4, 2 })
        {
            flow.PacketCount++;
            flow.AddSequence(seq);
        }

        Assert.Equal(2, flow.EstimatedLostPackets);
        Assert.Equal(1, flow.DuplicatePackets);
        Assert.Equal(1, flow.ReorderedPackets);
        Assert.Equal([5 / 7.0], flow.GetLossMarkerRatios());
    }
}
