/*
 * Builds the application's full service container the way the desktop app does and checks two
 * things. First, a fixed list of services the program resolves must come out of a graph that
 * passes scope and build validation. Second, the OCR routing engine must enforce licensing and
 * fall back to Tesseract when Paddle is selected but its worker is not installed. A module
 * initializer points the data-root variable at a fresh temp folder before any test in the assembly
 * runs. Each instance has its own temp directory for the database and data folders.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Interfaces;
using RenreLin.Infrastructure.Ocr;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence;
using RenreLin.Shared;
using RenreLin.Shared.Enums;
using RenreLin.Imaging;
using RenreLin.Sync.Interfaces;
using RenreLin.Sync.Services;
using RenreLin.Worker;
using SkiaSharp;

namespace RenreLin.Infrastructure.Tests;

internal static class TestDataRoot
{
    // AppPaths resolves the data root once per process: point it at a fresh temp folder before any test runs.
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", Directory.CreateTempSubdirectory("renrelin-data").FullName);
}

public class CompositionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renrelin-composition").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // As App.xaml.cs builds its host; the generic host validates scopes and the graph in Development.
    private ServiceProvider BuildProvider()
    {
        var services = new ServiceCollection().AddLogging();
        // The database file and data folder live under this instance's temp directory. The Local
        // mode is the one under which ISyncService must resolve to NoOpSyncService.
        DependencyInjection.AddRenreLinServices(services, Path.Combine(_dir, "renrelin.db"), Path.Combine(_dir, "data"), OperationMode.Local);
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
    }

    [Fact]
    public async Task Services_the_program_resolves_come_out_of_a_valid_service_graph()
    {
        await using var provider = BuildProvider();
        using var scope = provider.CreateScope();
        var sp = scope.ServiceProvider;

        Type[] resolved =
        [
            typeof(AppDbContext), typeof(IProjectRepository), typeof(IBatchRepository), typeof(IDocumentRepository), typeof(IPageRepository),
            typeof(ProjectService), typeof(BatchService), typeof(ScannerService), typeof(MetadataService), typeof(OcrService),
            typeof(SearchService), typeof(ExportService), typeof(BackupService), typeof(ReportService), typeof(DashboardStatisticsService),
            typeof(SqliteMaintenanceService), typeof(LicenseManager), typeof(IPageGeometryOracle), typeof(JobManager),
        ];
        // Assert.All checks every type and reports all failures together, not just the first.
        Assert.All(resolved, t => Assert.NotNull(sp.GetRequiredService(t)));
        Assert.IsType<RoutingOcrEngine>(sp.GetRequiredService<IOcrEngine>());
        Assert.IsType<NoOpSyncService>(sp.GetRequiredService<ISyncService>());
    }

    [Fact]
    public async Task Routing_engine_refuses_without_licence_and_with_a_trial_falls_back_from_uninstalled_Paddle_to_Tesseract()
    {
        await using var provider = BuildProvider();
        using (var scope = provider.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreatedAsync();
            await scope.ServiceProvider.GetRequiredService<IAppSettingsService>().SetValueAsync("OcrEngineType", "PaddleOCR");
        }
        var engine = provider.GetRequiredService<IOcrEngine>();
        // Needs Tesseract data at this Linux system path, and later one of two Linux font files to
        // draw the page.
        await engine.InitializeAsync("/usr/share/tesseract-ocr/5/tessdata");
        var image = Path.Combine(_dir, "page.png");
        await File.WriteAllBytesAsync(image, DrawPage("Scanned archive record 2026"));
        var profile = new OcrProfile { Languages = "eng" };

        // Clearing trial state first means the first recognition runs with no licence. It must
        // fail with the same reason LicenseManager gives for the basic OCR feature.
        TrialTracker.ResetTrialForTesting();
        var licenseManager = provider.GetRequiredService<LicenseManager>();
        var refused = await engine.RecognizeAsync(image, profile);
        Assert.False(refused.Success);
        Assert.Equal(licenseManager.GetFeatureLockReason(LicenseFeature.OcrBasic), refused.ErrorMessage);

        var (activated, message) = await licenseManager.ActivateTrialAsync();
        Assert.True(activated, message);
        // With a trial active and no Paddle worker executable under the worker root, the Paddle
        // request must still succeed and return the drawn text.
        Assert.False(File.Exists(Path.Combine(AppPaths.PaddleWorkerRoot, PaddlePackageService.WorkerExecutableName)));
        var result = await engine.RecognizeAsync(image, profile);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Contains("archive record 2026", result.FullText);
    }

    private static byte[] DrawPage(string text)
    {
        using var bitmap = new SKBitmap(1000, 200);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            var fontFile = new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf" }.First(File.Exists);
            using var typeface = SKTypeface.FromFile(fontFile);
            using var font = new SKFont(typeface, 36);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            canvas.DrawText(text, 60, 110, SKTextAlign.Left, font, paint);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
