using System.Buffers.Binary;

namespace ZalvoTia;

public class AudioExporterTests : IDisposable
{
    private readonly string _dir = CaptureBuilder.TempDir();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ExportFlowToTempWav_CallFromCapture_PlaysTheSentTone()
    {
        var tone = Enumerable.Range(0, 800).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 400 * i / 8000))).ToArray();
        var capture = new CaptureBuilder().Call("tone@10.0.0.1", "13800138000", 4000, [8], 5000, [8]);
        for (var packet = 0; packet < 5; packet++)
        {
            capture.Rtp("10.0.0.1:4000", "10.0.0.2:5000", packet + 1, 8, tone[(packet * 160)..((packet + 1) * 160)].Select(EncodeALaw).ToArray());
        }

        var call = Assert.Single(new PcapAnalyzerService().Analyze(capture.Save(Path.Combine(_dir, "tone.pcap")), null, false).Calls);
        var path = AudioExporter.ExportFlowToTempWav(call.RtpAtoB, call.CommonCodecs[0], call.CallId);

        try
        {
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
            Assert.StartsWith("tone@10.0.0.1_", Path.GetFileName(path));
            var samples = ReadSamples(File.ReadAllBytes(path));
            Assert.Equal(tone.Length, samples.Length);
            Assert.All(tone.Zip(samples), p => Assert.InRange(p.Second - p.First, -Math.Abs(p.First) / 16 - 16, Math.Abs(p.First) / 16 + 16));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ExportFlowToWav_WritesPcmHeaderAndG711Samples()
    {
        var flow = new RtpFlowStat();
        flow.Payloads.Add([0xD5, 0x55]);
        flow.Payloads.Add([0x2A, 0xE5]);
        var alaw = File.ReadAllBytes(AudioExporter.ExportFlowToWav(flow, "pcma", Path.Combine(_dir, "a.wav")));
        var mulaw = File.ReadAllBytes(AudioExporter.ExportFlowToWav(flow, "PT0", Path.Combine(_dir, "u.wav")));

        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(alaw, 0, 4));
        Assert.Equal(36 + 8, BinaryPrimitives.ReadInt32LittleEndian(alaw.AsSpan(4)));
        Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(alaw, 8, 8));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(alaw.AsSpan(20)));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(alaw.AsSpan(22)));
        Assert.Equal(8000, BinaryPrimitives.ReadInt32LittleEndian(alaw.AsSpan(24)));
        Assert.Equal(16, BinaryPrimitives.ReadInt16LittleEndian(alaw.AsSpan(34)));
        Assert.Equal("data", System.Text.Encoding.ASCII.GetString(alaw, 36, 4));
        Assert.Equal(8, BinaryPrimitives.ReadInt32LittleEndian(alaw.AsSpan(40)));
        Assert.Equal([8, -8, -32256, 1056], ReadSamples(alaw));
        Assert.Equal([716, -716, -5372, 292], ReadSamples(mulaw));
    }

    [Fact]
    public void ExportFlowToWav_UnknownCodecOrMissingFlowThrows()
    {
        var flow = new RtpFlowStat();
        flow.Payloads.Add([1, 2]);

        var unknown = Assert.Throws<NotSupportedException>(() => AudioExporter.ExportFlowToWav(flow, "G729", Path.Combine(_dir, "x.wav")));
        Assert.Contains("G729", unknown.Message);
        Assert.Throws<InvalidOperationException>(() => AudioExporter.ExportFlowToWav(null, "PCMA", Path.Combine(_dir, "x.wav")));
        Assert.Throws<InvalidOperationException>(() => AudioExporter.ExportFlowToTempWav(new RtpFlowStat(), "PCMU", "empty"));
    }

    private static short[] ReadSamples(byte[] wav)
    {
        return Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + i * 2))).ToArray();
    }

    private static byte EncodeALaw(short sample)
    {
        var sign = sample >= 0 ? 0x80 : 0;
        var magnitude = Math.Min(Math.Abs((int)sample), 32767) >> 3;
        var exponent = 0;
        while (magnitude >= 32 << exponent && exponent < 7)
        {
            exponent++;
        }

        var mantissa = exponent == 0 ? magnitude >> 1 : (magnitude >> exponent) & 0x0F;
        return (byte)((sign | (exponent << 4) | mantissa) ^ 0x55);
    }
}
