// 本地替身：代替真实的 LLM 服务（OpenAI 风格的 POST /v1/chat/completions），不在解决方案内。
// 它不做推理，只把收到的请求整理成回答：模型名、Call-ID、语音判定和用户消息里的诊断条目（以 "- " 开头的行）。
// 启动: dotnet run --project stubs/LlmEndpoint -- <端口>，只监听 127.0.0.1。
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 11555;
var app = WebApplication.Create();

app.MapPost("/v1/chat/completions", (JsonElement request) =>
{
    var model = request.GetProperty("model").GetString();
    var user = request.GetProperty("messages").EnumerateArray()
        .Where(m => m.GetProperty("role").GetString() == "user")
        .Select(m => m.GetProperty("content").GetString() ?? "")
        .LastOrDefault() ?? "";
    var lines = user.Split('\n').Select(l => l.TrimEnd()).ToList();
    var facts = lines.Where(l => l.StartsWith("Call-ID:") || l.StartsWith("语音判定:"));
    var findings = lines.Where(l => l.StartsWith("- "));
    var content = $"[{model}] 依据收到的抓包事实：\n{string.Join("\n", facts)}\n需要排查：\n{string.Join("\n", findings)}";

    return Results.Json(new
    {
        id = $"chatcmpl-{Guid.NewGuid():N}",
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model,
        choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } }
    });
});

app.Run($"http://127.0.0.1:{port}");
