/*
 * Builds the application's service container for tests in a fresh temporary folder that holds a
 * SQLite database file and a storage tree. It also gives helpers that tests call in order: create
 * a project, batch and document, add pages from PNG bytes, and optionally activate a trial licence
 * against a local stub server. Each helper opens its own DI scope through InScopeAsync, so scoped
 * services such as the database context live only for that call, while singletons persist across
 * calls. DrawPage renders text lines into a PNG to use as OCR input. Dispose releases the
 * container, clears SQLite pools and removes the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Infrastructure;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Ocr.Tesseract;
using RenreLin.Persistence;
using RenreLin.Shared.Enums;
using RenreLin.Stubs.LicenseServer;
using SkiaSharp;

namespace RenreLin.Application.Tests;

// The services as App.xaml.cs builds them (017's AddRenreLinServices) on a temp database and storage; the OCR
// engine and the geometry oracle are pointed at Debian's tessdata as App.xaml.cs does. The oracle reads English
// in its fast mode (the OcrGeometryFastMode setting) to keep the tests short.
public sealed class ServicesTestHost : IDisposable
{
    /// <summary>
    /// Tessdata folder handed to the OCR engine's InitializeAsync and to the geometry oracle; the
    /// language data must be installed at this path.
    /// </summary>
    public const string Tessdata = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>
    /// A GUID in "N" format (32 hex digits, no dashes) gives each host instance its own folder, so
    /// tests do not share a database or storage.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "rl-services-" + Guid.NewGuid().ToString("N"));
    public string StoragePath => Path.Combine(Dir, "storage");
    public ServiceProvider Services { get; }

    /// <summary>
    /// Runs once per process, before the first host is built, and sets VHDOC_DATA_DIR only when it
    /// is unset or empty, so a value given by the environment wins.
    /// </summary>
    static ServicesTestHost()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VHDOC_DATA_DIR")))
            Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", Path.Combine(Path.GetTempPath(), "rl-app-data"));
    }

    public ServicesTestHost()
    {
        // Creating the storage folder also creates Dir itself, where the database file and licence
        // file are placed.
        Directory.CreateDirectory(StoragePath);
        var databasePath = Path.Combine(Dir, "digitization.db");

        var services = new ServiceCollection().AddLogging();
        DependencyInjection.AddRenreLinServices(services, databasePath, StoragePath, OperationMode.Local);
        // The licence file of this host (the program keeps it under its data folder).
        services.AddSingleton<LicenseManager>(_ => new LicenseManager(Path.Combine(Dir, "app.lic")));
        // ValidateScopes makes the provider throw when a scoped service is resolved from the root
        // or injected into a singleton, so repositories and the context are resolved only inside
        // scopes here.
        Services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });

        using var scope = Services.CreateScope();
        // EnsureCreated builds the schema on the empty database; it has to run before any helper
        // writes rows.
        scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
        // Constructors cannot await, so the initialization is waited on synchronously.
        Services.GetRequiredService<IOcrEngine>().InitializeAsync(Tessdata).GetAwaiter().GetResult();
        // The cast throws InvalidCastException if the registered oracle is another type; its
        // settings are assigned after resolution.
        var oracle = (TesseractGeometryOracle)Services.GetRequiredService<IPageGeometryOracle>();
        (oracle.DataPath, oracle.Languages, oracle.FastMode) = (Tessdata, "eng", true);
    }

    /// <summary>
    /// The scope is disposed only after the returned task completes, because the await sits inside
    /// the using.
    /// </summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Wraps the action to return a dummy 0 so the generic overload can be reused.
    /// </summary>
    public Task InScopeAsync(Func<IServiceProvider, Task> action)
        => InScopeAsync(async sp => { await action(sp); return 0; });

    /// <summary>A project on the temp storage with one batch and one document.</summary>
    public async Task<(Project Project, Batch Batch, Document Document)> CreateDocumentAsync(string code = "HS-01")
    {
        // The batch and document take their parent's Id before anything is saved, which relies on
        // Id having a value from construction.
        var project = new Project { Code = "PRJ-" + code, Name = "Dự án " + code, StoragePath = StoragePath };
        var batch = new Batch { ProjectId = project.Id, Code = "LO-" + code };
        var document = new Document { BatchId = batch.Id, Code = code, Title = "Hồ sơ " + code };
        // Rows are added parent first, then child, within one scope.
        await InScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IProjectRepository>().AddAsync(project);
            await sp.GetRequiredService<IBatchRepository>().AddAsync(batch);
            await sp.GetRequiredService<IDocumentRepository>().AddAsync(document);
        });
        return (project, batch, document);
    }

    /// <summary>Pages of the document whose originals are the given PNGs, copied into the batch's originals folder.</summary>
    public async Task<List<Page>> AddPagesAsync(Batch batch, Document document, params byte[][] pngs)
    {
        var pages = new List<Page>();
        await InScopeAsync(async sp =>
        {
            // CreateDirectory does nothing if the originals folder already exists.
            var originals = sp.GetRequiredService<IStorageService>().GetOriginalsPath(StoragePath, batch.Code);
            Directory.CreateDirectory(originals);
            for (int i = 0; i < pngs.Length; i++)
            {
                // File names are the document code plus a 1-based page number padded to three
                // digits: the first page of HS-01 becomes HS-01_001.png.
                var path = Path.Combine(originals, $"{document.Code}_{i + 1:D3}.png");
                await File.WriteAllBytesAsync(path, pngs[i]);
                // PageNumber matches the file suffix, FileSize is the PNG's byte length, and Dpi
                // is fixed at 300 whatever the image is.
                pages.Add(await sp.GetRequiredService<IPageRepository>().AddAsync(new Page
                {
                    DocumentId = document.Id,
                    PageNumber = i + 1,
                    OriginalFilePath = path,
                    FileSize = pngs[i].Length,
                    Dpi = 300,
                }));
            }
        });
        // Entities are returned as the repository's AddAsync gave them, in the order of pngs.
        return pages;
    }

    public async Task ActivateTrialAsync()
    {
        TrialTracker.ResetTrialForTesting();
        // The stub server lives only for this call, and its URL is passed as the activation
        // endpoint.
        using var server = new LicenseServerStub();
        var (success, message) = await Services.GetRequiredService<LicenseManager>().ActivateTrialAsync(7, server.Url);
        // Fails the test with the manager's message when activation is refused.
        Assert.True(success, message);
    }

    /// <summary>
    /// Candidates in order; DrawPage uses the first one that exists, and First throws
    /// InvalidOperationException when none does.
    /// </summary>
    private static readonly string[] Fonts =
    {
        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
    };

    /// <summary>PNG of black lines of text on a white page.</summary>
    public static byte[] DrawPage(params string[] lines)
    {
        // On a 1200 by 800 page, lines start at x 80 with baselines 80 pixels apart from 150, so
        // the third line sits at 310 and at most nine baselines fall inside the page.
        using var bitmap = new SKBitmap(1200, 800);
        // The canvas is disposed in its own block, so drawing is finished before the bitmap is
        // encoded.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var typeface = SKTypeface.FromFile(Fonts.First(File.Exists));
            using var font = new SKFont(typeface, 40);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            for (int i = 0; i < lines.Length; i++)
                canvas.DrawText(lines[i], 80, 150 + i * 80, SKTextAlign.Left, font, paint);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public void Dispose()
    {
        Services.Dispose();
        // Disposing the provider first releases contexts. Clearing the SQLite pools then closes
        // pooled connections that could keep the database file open and make the folder delete
        // fail. Delete errors are swallowed so that cleanup never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
