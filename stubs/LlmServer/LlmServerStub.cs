// Stands in for the Ollama server (api/tags, api/pull, api/generate) and Google Gemini's
// generateContent endpoint that RenreLin's extraction engines call. No model runs behind it:
// generation answers with an empty JSON object, so the engines' request, parsing and fallback code runs.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RenreLin.Stubs.LlmServer;

public sealed class LlmServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _models = new();
    private readonly Task _loop;

    public LlmServerStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{Port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public int Port { get; }

    public string BaseUrl { get; }

    /// <summary>Requests received, as "METHOD /path" followed by the body.</summary>
    public List<(string Request, string Body)> Requests { get; } = new();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            try
            {
                await HandleAsync(ctx);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await WriteAsync(ctx, new { error = ex.Message });
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync();
        lock (Requests) Requests.Add(($"{ctx.Request.HttpMethod} {path}", body));

        if (path == "/api/tags" && ctx.Request.HttpMethod == "GET")
        {
            string[] names;
            lock (_models) names = _models.ToArray();
            // Lists every name pulled so far, each with a fixed size of 1024 × 1024 bytes and the
            // current time, whereas Ollama reports the models it actually holds.
            await WriteAsync(ctx, new { models = names.Select(n => new { name = n, model = n, size = 1024L * 1024, modified_at = DateTime.UtcNow }) });
        }
        else if (path == "/api/pull" && ctx.Request.HttpMethod == "POST")
        {
            var name = JsonDocument.Parse(body).RootElement.GetProperty("name").GetString()!;
            ctx.Response.ContentType = "application/x-ndjson";
            var lines = new object[]
            {
                new { status = "pulling manifest" },
                new { status = $"pulling {name}", digest = "sha256:0", total = 100L, completed = 50L },
                new { status = $"pulling {name}", digest = "sha256:0", total = 100L, completed = 100L },
                new { status = "success" }
            };
            var ndjson = string.Concat(lines.Select(l => JsonSerializer.Serialize(l) + "\n"));
            // Any name is recorded after canned progress lines, whereas Ollama would download the
            // model and fail on a name it cannot find.
            lock (_models) if (!_models.Contains(name)) _models.Add(name);
            await WriteRawAsync(ctx, ndjson);
        }
        else if (path == "/api/generate" && ctx.Request.HttpMethod == "POST")
        {
            var model = JsonDocument.Parse(body).RootElement.GetProperty("model").GetString();
            // Answers with one JSON object for any model, pulled or not, even though Ollama
            // streams generate replies unless told not to.
            await WriteAsync(ctx, new { model, created_at = DateTime.UtcNow, response = "{}", done = true });
        }
        else if (path.StartsWith("/v1beta/models/") && path.EndsWith(":generateContent") && ctx.Request.HttpMethod == "POST")
        {
            var key = ctx.Request.Headers["x-goog-api-key"] ?? ctx.Request.QueryString["key"];
            // Any non-empty key passes, and only a missing one gets Gemini's permission error.
            if (string.IsNullOrEmpty(key))
            {
                ctx.Response.StatusCode = 403;
                await WriteAsync(ctx, new { error = new { code = 403, message = "Method doesn't allow unregistered callers.", status = "PERMISSION_DENIED" } });
                return;
            }
            await WriteAsync(ctx, new
            {
                candidates = new[] { new { content = new { parts = new[] { new { text = "{}" } }, role = "model" }, finishReason = "STOP" } }
            });
        }
        else
        {
            ctx.Response.StatusCode = 404;
            await WriteAsync(ctx, new { error = $"no route {path}" });
        }
    }

    private static Task WriteAsync(HttpListenerContext ctx, object value)
    {
        ctx.Response.ContentType = "application/json";
        return WriteRawAsync(ctx, JsonSerializer.Serialize(value));
    }

    private static async Task WriteRawAsync(HttpListenerContext ctx, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}
