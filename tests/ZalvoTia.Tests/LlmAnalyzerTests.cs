using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ZalvoTia;

public class LlmAnalyzerTests
{
    [Fact]
    public void SaveOptions_ThenLoadOptions_GivesTheSameValues()
    {
        var saved = new LlmAnalyzeOptions { ApiUrl = "http://127.0.0.1:9/v1/chat/completions", Model = "qwen2.5:7b", Temperature = 0.7, ApiKey = "k-1", Disabled = true };

        LlmAnalyzer.SaveOptions(saved);
        var loaded = LlmAnalyzer.LoadOptions();
        File.Delete(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));

        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public async Task AnalyzeCallAsync_PostsTheCallAndReturnsTheReply()
    {
        var dir = CaptureBuilder.TempDir();
        var path = new CaptureBuilder()
            .Call("llm-call@10.0.0.1", "13800138000", 4000, [8], 5000, [8])
            .RtpStream("10.0.0.1:4000", "10.0.0.2:5000", 10)
            .Save(Path.Combine(dir, "llm.pcap"));
        var call = Assert.Single(new PcapAnalyzerService().Analyze(path, null, false).Calls);
        Directory.Delete(dir, true);
        using var server = new OneShotServer(HttpStatusCode.OK, """{"choices":[{"message":{"role":"assistant","content":"单通：检查回程NAT"}}]}""");

        var text = await LlmAnalyzer.AnalyzeCallAsync(call, new LlmAnalyzeOptions { ApiUrl = server.Url, Model = "m-test", Temperature = 0.4, ApiKey = "secret" });

        Assert.Equal("单通：检查回程NAT", text);
        Assert.Equal("Bearer secret", server.Authorization);
        using var request = JsonDocument.Parse(server.Body!);
        Assert.Equal("m-test", request.RootElement.GetProperty("model").GetString());
        Assert.Equal(0.4, request.RootElement.GetProperty("temperature").GetDouble());
        var messages = request.RootElement.GetProperty("messages");
        Assert.Equal("system", messages[0].GetProperty("role").GetString());
        var user = messages[1].GetProperty("content").GetString();
        Assert.Contains("llm-call@10.0.0.1", user);
        Assert.Contains("仅单向RTP，疑似单通。", user);
        Assert.Contains("INVITE sip:13800138000@10.0.0.2 SIP/2.0", user);
    }

    [Fact]
    public async Task AnalyzeCallAsync_FailedStatusThrowsAndDisabledSendsNothing()
    {
        using var server = new OneShotServer(HttpStatusCode.Unauthorized, "bad key");
        var call = new CallContext { CallId = "c1" };

        var failed = await Assert.ThrowsAsync<HttpRequestException>(() => LlmAnalyzer.AnalyzeCallAsync(call, new LlmAnalyzeOptions { ApiUrl = server.Url }));
        Assert.Contains("401", failed.Message);
        Assert.Contains("bad key", failed.Message);

        using var unused = new OneShotServer(HttpStatusCode.OK, "{}");
        await Assert.ThrowsAsync<InvalidOperationException>(() => LlmAnalyzer.AnalyzeCallAsync(call, new LlmAnalyzeOptions { ApiUrl = unused.Url, Disabled = true }));
        Assert.Null(unused.Body);
    }

    /// <summary>Answers the first request on a free 127.0.0.1 port and keeps what it carried.</summary>
    private sealed class OneShotServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public OneShotServer(HttpStatusCode status, string reply)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/v1/chat/completions";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                var context = await _listener.GetContextAsync();
                Authorization = context.Request.Headers["Authorization"];
                Body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = (int)status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            });
        }

        public string Url { get; }
        public string? Authorization { get; private set; }
        public string? Body { get; private set; }

        public void Dispose() => _listener.Close();
    }
}
