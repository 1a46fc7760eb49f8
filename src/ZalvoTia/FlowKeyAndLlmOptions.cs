/*
 * Pairs source and destination endpoints as a directional value-equality key, and holds settings
 * for a language-model chat request.
 */
using System.Net;

namespace ZalvoTia;
public readonly record struct FlowKey(IPEndPoint Source, IPEndPoint Destination);

public sealed class LlmAnalyzeOptions {
    public string ApiUrl { get; set; } = "http://llm-host.example:11555/v1/chat/completions";
    public string Model { get; set; } = "deepseek-r1:8b";
    public double Temperature { get; set; } = 0.2;
    public string? ApiKey { get; set; }
    public bool Disabled { get; set; }
}
