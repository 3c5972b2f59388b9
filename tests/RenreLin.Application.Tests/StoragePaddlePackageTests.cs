/*
 * Tests the Paddle worker package service in three ways: installing from a zip built on disk,
 * refusing a zip that has no models folder, and uninstalling. It also downloads a zip from a
 * loopback HTTP listener and installs it. Each test gets its own StorageTestHost temp folder and
 * service. Dispose uninstalls before deleting the folder, so a package installed by one test is
 * gone before the next. The DataRoot collection keeps these tests from running alongside other
 * tests that write under the shared data root.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using RenreLin.Application.Services;

namespace RenreLin.Application.Tests;

[Collection("DataRoot")]
public class StoragePaddlePackageTests : IDisposable
{
    private readonly StorageTestHost _host = new();
    private readonly PaddlePackageService _service = new();

    public void Dispose()
    {
        _service.Uninstall();
        _host.Dispose();
    }

    /// <summary>
    /// Builds a zip with one top folder holding a two-byte worker executable. When withModels is
    /// set, it also adds one model file under models/det; otherwise there is no models folder at
    /// all.
    /// </summary>
    private string MakeZip(string name, bool withModels)
    {
        var zip = Path.Combine(_host.Dir, name);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(archive.CreateEntry("paddle_worker_win-x64/" + PaddlePackageService.WorkerExecutableName).Open()))
            writer.Write("MZ");
        if (withModels)
        {
            using var writer = new StreamWriter(archive.CreateEntry("paddle_worker_win-x64/models/det/inference.pdmodel").Open());
            writer.Write("model");
        }
        return zip;
    }

    [Fact]
    public async Task Installs_from_a_local_zip_refuses_an_incomplete_one_and_uninstalls()
    {
        var incomplete = await _service.InstallFromArchiveAsync(MakeZip("incomplete.zip", withModels: false));
        Assert.False(incomplete.Success);
        Assert.Contains("models", incomplete.Message);
        Assert.False(_service.IsInstalled);

        var installed = await _service.InstallFromArchiveAsync(MakeZip("full.zip", withModels: true));
        Assert.True(installed.Success, installed.Message);
        Assert.True(_service.IsInstalled);
        // DescribeMissingParts returns null for a complete install root and a non-null description
        // once the package is uninstalled.
        Assert.Null(PaddlePackageService.DescribeMissingParts(_service.InstallRoot));

        Assert.True(_service.Uninstall().Success);
        Assert.False(_service.IsInstalled);
        Assert.NotNull(PaddlePackageService.DescribeMissingParts(_service.InstallRoot));
    }

    [Fact]
    public async Task Downloads_and_installs_the_package()
    {
        var bytes = File.ReadAllBytes(MakeZip("served.zip", withModels: true));
        // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request with the zip bytes and a matching Content-Length. Awaiting
        // serve after the download surfaces any exception thrown on the server side.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });

        var result = await _service.DownloadAndInstallAsync($"http://127.0.0.1:{port}/paddle_worker_win-x64.zip", new Progress<string>());
        await serve;

        Assert.True(result.Success, result.Message);
        Assert.True(_service.IsInstalled);
    }
}
