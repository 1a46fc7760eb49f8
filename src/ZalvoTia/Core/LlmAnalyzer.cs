using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZalvoTia;

/// <summary>
/// LLM 诊断：配置存于程序目录的 appsettings.json，请求走 OpenAI 风格的 chat/completions 接口。
/// </summary>
public static class LlmAnalyzer
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static LlmAnalyzeOptions LoadOptions()
    {
        if (!File.Exists(SettingsPath))
        {
            return new LlmAnalyzeOptions();
        }

        return JsonSerializer.Deserialize<LlmAnalyzeOptions>(File.ReadAllText(SettingsPath)) ?? new LlmAnalyzeOptions();
    }

    public static void SaveOptions(LlmAnalyzeOptions options)
    {
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(options, JsonOptions));
    }

    public static async Task<string> AnalyzeCallAsync(CallContext call, LlmAnalyzeOptions options)
    {
        if (options.Disabled)
        {
            throw new InvalidOperationException("LLM 已在设置中禁用，未发送请求。");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, options.ApiUrl)
        {
            Content = JsonContent.Create(new
            {
                model = options.Model,
                temperature = options.Temperature,
                messages = new[]
                {
                    new { role = "system", content = "你是 SIP/RTP 语音通话故障诊断专家。根据给出的抓包事实，判断通话是否正常、单通或无声的原因，按可能性给出根因和排查建议，用中文简洁回答。" },
                    new { role = "user", content = BuildPrompt(call) }
                }
            })
        };
        if (!string.IsNullOrWhiteSpace(options.ApiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiKey);
        }

        using var response = await Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        }

        using var json = JsonDocument.Parse(body);
        return json.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    private static string BuildPrompt(CallContext c)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Call-ID: {c.CallId}");
        sb.AppendLine($"被叫: {string.Join("/", c.CalledNumbers)}");
        sb.AppendLine($"SIP方法: {string.Join(", ", c.Methods)}");
        sb.AppendLine($"Offer: {DescribeMedia(c.Offer)}");
        sb.AppendLine($"Answer: {DescribeMedia(c.Answer)}");
        sb.AppendLine($"共同编码: {string.Join("/", c.CommonCodecs)}");
        sb.AppendLine($"RTP A->B包数: {c.RtpAtoB?.PacketCount ?? 0}");
        sb.AppendLine($"RTP B->A包数: {c.RtpBtoA?.PacketCount ?? 0}");
        sb.AppendLine($"抖动(ms): {c.JitterMs?.ToString("0.00") ?? "-"}");
        sb.AppendLine($"网络延时(ms): {c.NetworkDelayMs?.ToString("0.00") ?? "-"}");
        sb.AppendLine($"丢包率(%): {c.PacketLossPct?.ToString("0.00") ?? "-"}");
        sb.AppendLine($"乱序率(%): {c.ReorderPct?.ToString("0.00") ?? "-"}");
        sb.AppendLine($"重复率(%): {c.DuplicatePct?.ToString("0.00") ?? "-"}");
        sb.AppendLine($"语音判定: {c.AudioVerdict}");
        sb.AppendLine("诊断结论:");
        foreach (var f in c.Findings)
        {
            sb.AppendLine($"- {f}");
        }

        sb.AppendLine("根因（规则引擎）:");
        foreach (var rc in c.RootCauses)
        {
            sb.AppendLine($"- [{rc.Confidence}%] {rc.Name}，证据: {rc.Evidence}");
        }

        sb.AppendLine("SIP信令:");
        foreach (var m in c.SipMessages.OrderBy(x => x.Timestamp))
        {
            sb.AppendLine($"{m.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)}  {m.Source} -> {m.Destination}  {m.StartLine}");
        }

        return sb.ToString();
    }

    private static string DescribeMedia(MediaDescription? m)
    {
        if (m is null)
        {
            return "-";
        }

        var codecs = string.Join(", ", m.Codecs.Values.OrderBy(x => x.PayloadType).Select(x => $"PT{x.PayloadType}:{x.CodecName}/{x.ClockRate}"));
        return $"{m.AudioAddress}:{m.AudioPort}, 编码[{codecs}]";
    }
}
