using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace ZalvoTia;

/// <summary>Writes a classic pcap file of Ethernet/IPv4/UDP packets carrying SIP and RTP.</summary>
internal sealed class CaptureBuilder
{
    public const string CallerSip = "10.0.0.1:5060";
    public const string CalleeSip = "10.0.0.2:5060";

    private static readonly Dictionary<int, string> CodecNames = new() { [0] = "PCMU", [8] = "PCMA", [18] = "G729" };
    private readonly List<(DateTime Time, IPEndPoint Src, IPEndPoint Dst, byte[] Payload)> _packets = [];
    private DateTime _clock = new(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);

    public CaptureBuilder Udp(string src, string dst, byte[] payload)
    {
        _clock = _clock.AddMilliseconds(20);
        _packets.Add((_clock, IPEndPoint.Parse(src), IPEndPoint.Parse(dst), payload));
        return this;
    }

    public CaptureBuilder Sip(string src, string dst, string startLine, string callId, string to, string cseq, string? sdp = null)
    {
        var text = $"{startLine}\r\nVia: SIP/2.0/UDP {src}\r\nFrom: <sip:1001@10.0.0.1>;tag=a\r\nTo: <sip:{to}@10.0.0.2>\r\n" +
                   $"Call-ID: {callId}\r\nCSeq: {cseq}\r\nContent-Length: {sdp?.Length ?? 0}\r\n\r\n{sdp}";
        return Udp(src, dst, Encoding.UTF8.GetBytes(text));
    }

    public static string Sdp(string host, int port, params int[] payloadTypes)
    {
        var rtpmaps = string.Concat(payloadTypes.Select(pt => $"a=rtpmap:{pt} {CodecNames[pt]}/8000\r\n"));
        return $"v=0\r\no=- 1 1 IN IP4 {host}\r\ns=-\r\nc=IN IP4 {host}\r\nt=0 0\r\nm=audio {port} RTP/AVP {string.Join(' ', payloadTypes)}\r\n{rtpmaps}";
    }

    /// <summary>INVITE with an offer from 10.0.0.1:offerPort, and a 200 OK with the answer from 10.0.0.2:answerPort unless answerPort is null.</summary>
    public CaptureBuilder Call(string callId, string to, int offerPort, int[] offerCodecs, int? answerPort, int[] answerCodecs)
    {
        Sip(CallerSip, CalleeSip, $"INVITE sip:{to}@10.0.0.2 SIP/2.0", callId, to, "1 INVITE", Sdp("10.0.0.1", offerPort, offerCodecs));
        return answerPort is { } port
            ? Sip(CalleeSip, CallerSip, "SIP/2.0 200 OK", callId, to, "1 INVITE", Sdp("10.0.0.2", port, answerCodecs))
            : this;
    }

    public CaptureBuilder Rtp(string src, string dst, int seq, int payloadType, byte[] payload)
    {
        var packet = new byte[12 + payload.Length];
        packet[0] = 0x80;
        packet[1] = (byte)payloadType;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)seq);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), (uint)(seq * payload.Length));
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), 0x1234);
        payload.CopyTo(packet, 12);
        return Udp(src, dst, packet);
    }

    public CaptureBuilder RtpStream(string src, string dst, int count, int payloadType = 8)
    {
        for (var seq = 1; seq <= count; seq++)
        {
            Rtp(src, dst, seq, payloadType, new byte[160]);
        }

        return this;
    }

    public string Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        w.Write(0xa1b2c3d4u);
        w.Write((ushort)2);
        w.Write((ushort)4);
        w.Write(0L);
        w.Write(65535);
        w.Write(1);
        foreach (var (time, src, dst, payload) in _packets)
        {
            var frame = new byte[14 + 20 + 8 + payload.Length];
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(12), 0x0800);
            var ip = frame.AsSpan(14);
            ip[0] = 0x45;
            BinaryPrimitives.WriteUInt16BigEndian(ip[2..], (ushort)(20 + 8 + payload.Length));
            ip[8] = 64;
            ip[9] = 17;
            src.Address.GetAddressBytes().CopyTo(ip[12..]);
            dst.Address.GetAddressBytes().CopyTo(ip[16..]);
            BinaryPrimitives.WriteUInt16BigEndian(ip[20..], (ushort)src.Port);
            BinaryPrimitives.WriteUInt16BigEndian(ip[22..], (ushort)dst.Port);
            BinaryPrimitives.WriteUInt16BigEndian(ip[24..], (ushort)(8 + payload.Length));
            payload.CopyTo(ip[28..]);

            var ticks = time - DateTime.UnixEpoch;
            w.Write((uint)ticks.TotalSeconds);
            w.Write((uint)(ticks.Ticks % TimeSpan.TicksPerSecond / 10));
            w.Write(frame.Length);
            w.Write(frame.Length);
            w.Write(frame);
        }

        return path;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalvotia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
