// Stands in for the RenreLin licence server that LicenseManager posts to
// (POST /api/v1/license/activate, refresh, deactivate, trial). It listens on 127.0.0.1 with a free port
// and always refuses: it issues no licence, no token and no trial.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RenreLin.Stubs.LicenseServer;

public sealed class LicenseServerStub : IDisposable
{
    public const string RefusalMessage = "Licence server stand-in: no licence can be issued here.";

    private static readonly string[] Endpoints = { "activate", "refresh", "deactivate", "trial" };
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public LicenseServerStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            try
            {
                await ctx.Request.InputStream.CopyToAsync(Stream.Null);
                var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
                var known = ctx.Request.HttpMethod == "POST" &&
                            Endpoints.Any(e => path.Equals("/api/v1/license/" + e, StringComparison.OrdinalIgnoreCase));

                var body = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    success = false,
                    isValid = false,
                    status = known ? "Refused" : "NotFound",
                    message = known ? RefusalMessage : "Not found."
                });
                ctx.Response.StatusCode = known ? 403 : 404;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            catch { }
            finally
            {
                ctx.Response.Close();
            }
        }
    }

    public void Dispose() => _listener.Close();
}
