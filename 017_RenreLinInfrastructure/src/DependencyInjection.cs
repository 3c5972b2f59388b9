/*
 * Registers the application's data access, application, extraction, imaging, OCR, export, signing,
 * licensing, maintenance and sync services into one IServiceCollection, driven by a database path,
 * an optional storage folder, an operation mode and a server address. Singletons hold shared
 * engines and generators, while repositories and most workflow services are scoped, so each scope
 * gets its own AppDbContext. Some registrations forward to a concrete singleton, so that interface
 * and concrete lookups reach one instance. The call must run once before the provider is built,
 * and it ends by handing the mode and server address to the sync registration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Extraction;
using RenreLin.Application.Extraction.Engines;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.License;
using RenreLin.Ocr.Abstractions;
using RenreLin.Ocr.Paddle;
using RenreLin.Ocr.Tesseract;
using RenreLin.Pdf;
using RenreLin.Persistence;
using RenreLin.Persistence.Repositories;
using RenreLin.Persistence.Services;
using RenreLin.Sync;

namespace RenreLin.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddRenreLinServices(this IServiceCollection services, string databasePath, string? storagePath = null, RenreLin.Shared.Enums.OperationMode mode = default, string? serverUrl = null)
    {
        // The interceptor is one shared instance that is attached to every scoped context built by
        // the lambda below.
        services.AddSingleton<SqlitePragmaInterceptor>();
        // With a scoped options lifetime, EF Core builds the options for each scope, so this
        // lambda runs once per scope, calling SqliteConnectionFactory.Create with databasePath
        // each time.
        services.AddDbContext<AppDbContext>((sp, options) =>
            options
                .UseSqlite(SqliteConnectionFactory.Create(databasePath))
                .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);

        // Repositories
        services.AddScoped<IProjectRepository, ProjectRepository>();
        services.AddScoped<IBatchRepository, BatchRepository>();
        services.AddScoped<IDocumentRepository, DocumentRepository>();
        services.AddScoped<IPageRepository, PageRepository>();
        services.AddScoped<IMetadataTemplateRepository, MetadataTemplateRepository>();
        services.AddScoped<IMetadataFieldDefinitionRepository, MetadataFieldDefinitionRepository>();
        // Open generic registration: IRepository<T> resolves to Repository<T> for any entity type
        // T, next to the specialised repositories above.
        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        services.AddScoped<IDocumentMetadataValueRepository, DocumentMetadataValueRepository>();
        services.AddScoped<IAutoMetadataRuleRepository, AutoMetadataRuleRepository>();
        services.AddScoped<IQcHistoryRepository, QcHistoryRepository>();
        services.AddScoped<IExportProfileRepository, ExportProfileRepository>();
        services.AddScoped<IScanProfileRepository, ScanProfileRepository>();
        services.AddScoped<IProcessingProfileRepository, ProcessingProfileRepository>();
        services.AddScoped<ISeparationProfileRepository, SeparationProfileRepository>();
        services.AddScoped<IDocumentStructureJournalRepository, DocumentStructureJournalRepository>();
        services.AddScoped<IDocumentVersionRepository, DocumentVersionRepository>();

        // Infrastructure services
        services.AddScoped<IStorageService, StorageService>();
        services.AddScoped<IAppSettingsService, AppSettingsService>();
        services.AddScoped<IAuditService, RenreLin.Application.Services.AuditService>();
        services.AddScoped<IConsentService, RenreLin.Application.Services.ConsentService>();
        services.AddScoped<IDsrService, RenreLin.Application.Services.DsrService>();
        services.AddScoped<IIncidentService, RenreLin.Application.Services.IncidentService>();
        services.AddScoped<IArchivalService, RenreLin.Application.Services.ArchivalService>();
        services.AddScoped<IOaisPackagingService, RenreLin.Application.Services.OaisPackagingService>();
        services.AddScoped<IFixityService, RenreLin.Application.Services.FixityService>();

        // IFileStorage is registered only when a storage folder is given; for a null or empty path
        // nothing is added, so GetRequiredService<IFileStorage> throws and GetService returns
        // null.
        if (!string.IsNullOrEmpty(storagePath))
        {
            services.AddSingleton<IFileStorage>(
                new LocalFileStorage(storagePath));
        }

        // Application services — scoped, per-request lifetime
        services.AddScoped<ProjectService>();
        services.AddScoped<BatchService>();
        services.AddScoped<ScannerService>();
        services.AddScoped<ScanProfileService>();
        services.AddScoped<MetadataService>();
        services.AddScoped<QcWorkflowService>();

        // The engines are registered as concrete singletons first, so that the IExtractionEngine
        // entries below can forward to the same instances.
        services.AddSingleton<SpatialAnchorExtractionEngine>();
        services.AddSingleton<OnnxLayoutExtractionEngine>();
        services.AddSingleton<ServerLlmExtractionEngine>();
        services.AddSingleton<GeminiExtractionEngine>();
        services.AddSingleton<LocalAiManager>();
        // Each forwarding factory returns the concrete singleton, so
        // IEnumerable<IExtractionEngine> yields these four shared instances in this registration
        // order, and a single IExtractionEngine lookup gets the last one.
        services.AddSingleton<IExtractionEngine>(sp => sp.GetRequiredService<SpatialAnchorExtractionEngine>());
        services.AddSingleton<IExtractionEngine>(sp => sp.GetRequiredService<OnnxLayoutExtractionEngine>());
        services.AddSingleton<IExtractionEngine>(sp => sp.GetRequiredService<ServerLlmExtractionEngine>());
        services.AddSingleton<IExtractionEngine>(sp => sp.GetRequiredService<GeminiExtractionEngine>());
        // The registry is scoped, but the engines it can receive through the container are the
        // singletons above.
        services.AddScoped<RenreLin.Application.Extraction.Engines.ExtractionEngineRegistry>();

        services.AddSingleton<ImagePipeline>();
        services.AddSingleton<BarcodeReader>();
        services.AddScoped<ImageProcessingService>();
        services.AddSingleton<PatchCodeReader>();
        services.AddScoped<SeparatorDetector>();
        services.AddScoped<StructuredTextBreakDetector>();
        services.AddScoped<PageAnalyzer>();
        services.AddSingleton<SeparationRuleEngine>();
        services.AddScoped<ScanPipeline>();
        services.AddScoped<SeparationProfileResolver>();
        services.AddScoped<IAutoProfileApplyService, AutoProfileApplyService>();
        services.AddScoped<BreakPointPipeline>();
        services.AddScoped<DocumentStructureService>();
        services.AddScoped<DocumentAssemblyService>();
        services.AddScoped<ClassificationEngine>();

        // Both OCR engines are concrete singletons because RoutingOcrEngine takes them directly in
        // its constructor.
        services.AddSingleton<TesseractOcrEngine>();
        services.AddSingleton<IPageGeometryOracle, TesseractGeometryOracle>();
        services.AddSingleton<PaddleOcrEngine>();
        // IOcrEngine resolves to the router, which gets the root provider as a singleton and opens
        // its own scopes to reach scoped services such as IAppSettingsService.
        services.AddSingleton<IOcrEngine, RenreLin.Infrastructure.Ocr.RoutingOcrEngine>();

        services.AddSingleton<PdfGenerator>();
        services.AddSingleton<RenreLin.Pdf.IPdfToWordConverter, RenreLin.Pdf.Pdf2DocxConverter>();
        services.AddSingleton<WordGenerator>();
        services.AddSingleton<TiffGenerator>();
        services.AddSingleton<ExcelDocumentGenerator>();
        services.AddScoped<OcrService>();
        services.AddSingleton<OcrQueueService>();
        services.AddSingleton<OcrJobQueueService>();
        services.AddScoped<WorkerCoordinator>();
        services.AddScoped<PdfExportService>();
        services.AddScoped<SearchService>();
        services.AddScoped<RepositoryService>();
        
        // License manager
        services.AddSingleton<LicenseManager>(sp =>
            new LicenseManager(null, logger: sp.GetService<ILogger<LicenseManager>>()));

        // Admin & Operations
        services.AddScoped<ExportService>();
        services.AddSingleton<BackupService>();
        services.AddScoped<IntegrityService>();
        services.AddScoped<ReportService>();
        services.AddScoped<StorageAnalyzerService>();
        services.AddScoped<DashboardStatisticsService>();
        services.AddScoped<SqliteMaintenanceService>();
        services.AddScoped<IScanStatisticsService, ScanStatisticsService>();

        // Digital Signing (HTTP Clients and Signer Providers)
        services.AddHttpClient("VnptSmartCaProvider");
        services.AddScoped<RenreLin.Signing.Abstractions.ILocalSigningConfigProvider, LocalSigningConfigProvider>();
        // Two ISignatureProvider registrations: IEnumerable<ISignatureProvider> returns both, and
        // a single lookup returns the later one.
        services.AddScoped<RenreLin.Signing.Abstractions.ISignatureProvider, RenreLin.Signing.Providers.VnptSmartCaProvider>();
        services.AddScoped<RenreLin.Signing.Abstractions.ISignatureProvider, RenreLin.Signing.Providers.ViettelMySignProvider>();
        services.AddSingleton<RenreLin.Signing.Abstractions.IDocumentSigner, RenreLin.Signing.Signers.PdfDocumentSigner>();
        services.AddScoped<RenreLin.Signing.Service.SigningService>();

        // Background Worker & Jobs
        services.AddSingleton<RenreLin.Worker.JobManager>();

        // The mode defaults to the enum's default value and serverUrl may be null; both go to the
        // sync registration unchanged.
        var syncOptions = new RenreLin.Shared.SyncOptions
        {
            Mode = mode,
            ServerUrl = serverUrl
        };
        services.AddRenreLinSync(syncOptions);

        // Returns the same collection so that calls can be chained.
        return services;
    }
}
