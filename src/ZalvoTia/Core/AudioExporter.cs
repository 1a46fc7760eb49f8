namespace ZalvoTia;

/// <summary>
/// 把一路 RTP 的 G.711 负载解码成 8kHz/16bit/单声道 PCM WAV。
/// </summary>
public static class AudioExporter
{
    private const int SampleRate = 8000;

    public static string ExportFlowToWav(RtpFlowStat? flow, string codec, string path)
    {
        var decode = GetDecoder(codec);
        if (flow == null || flow.Payloads.Count == 0)
        {
            throw new InvalidOperationException("所选会话没有可导出的 RTP 语音负载。");
        }

        var dataSize = flow.Payloads.Sum(p => p.Length) * 2;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + dataSize);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataSize);
        foreach (var payload in flow.Payloads)
        {
            foreach (var b in payload)
            {
                writer.Write(decode(b));
            }
        }

        return path;
    }

    public static string ExportFlowToTempWav(RtpFlowStat? flow, string codec, string callId)
    {
        var name = string.Concat(callId.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var path = Path.Combine(Path.GetTempPath(), $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
        return ExportFlowToWav(flow, codec, path);
    }

    private static Func<byte, short> GetDecoder(string codec)
    {
        return codec.ToUpperInvariant() switch
        {
            "PCMA" or "PT8" => DecodeALaw,
            "PCMU" or "PT0" => DecodeMuLaw,
            _ => throw new NotSupportedException($"不支持的编码: {codec}（仅支持 G.711 PCMA/PCMU）")
        };
    }

    private static short DecodeALaw(byte value)
    {
        var a = value ^ 0x55;
        var exponent = (a >> 4) & 0x07;
        var mantissa = a & 0x0F;
        var magnitude = exponent == 0
            ? (mantissa << 4) + 8
            : ((mantissa << 4) + 0x108) << (exponent - 1);
        return (short)((a & 0x80) != 0 ? magnitude : -magnitude);
    }

    private static short DecodeMuLaw(byte value)
    {
        var u = ~value & 0xFF;
        var exponent = (u >> 4) & 0x07;
        var mantissa = u & 0x0F;
        var magnitude = (((mantissa << 3) + 0x84) << exponent) - 0x84;
        return (short)((u & 0x80) != 0 ? -magnitude : magnitude);
    }
}
