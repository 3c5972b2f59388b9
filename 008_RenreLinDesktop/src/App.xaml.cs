/*
 * Boots the WPF desktop application and prepares its SQLite database before any window appears.
 * The constructor installs exception handlers, runs the Velopack hook and probes a named mutex so
 * that a second process skips the data-folder migration. It then reads the data paths and builds
 * the generic host with every service, view model and page. OnStartup claims the same mutex and
 * applies the chosen culture. It opens the database with retries, rewrites legacy paths and runs a
 * long chain of additive schema upgrades, falling back to a backed-up reset when a guarded step
 * fails. Last it starts OCR, search and maintenance best-effort, applies theme and scale, and
 * shows the main window; OnExit releases the mutex and stops the host.
 */
using System.IO;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenreLin.Persistence;
using RenreLin.Infrastructure;
using RenreLin.Scanner.Twain;
using RenreLin.Services;
using RenreLin.ViewModels;
using RenreLin.Views;
using RenreLin.Views.Pages;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using RenreLin.Ocr.Abstractions;
using RenreLin.Ocr.Tesseract;
using RenreLin.Imaging;
using RenreLin.Domain.Interfaces;
using System.Globalization;
using RenreLin.Application.Services;
using System.Diagnostics;
using RenreLin.Shared;

namespace RenreLin;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Built once in the constructor. Its service provider supplies every scope and singleton that
    /// OnStartup resolves, and OnExit stops and disposes it, so no service should be resolved from
    /// it after OnExit has run.
    /// </summary>
    private readonly IHost _host;
    /// <summary>
    /// Database file path captured from AppPaths after the legacy migration step. It is passed into
    /// the DI registration, shown in the open-failure message and copied, with its -wal and -shm
    /// siblings, by BackupDatabaseBeforeReset.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Data root captured once in the constructor. OnStartup compares it case-insensitively with
    /// the old LocalApplicationData default to decide whether stored paths must be rewritten, and
    /// it is passed to the DI registration.
    /// </summary>
    private readonly string _dataRoot;
    /// <summary>
    /// Non-null only when AppPaths reported a problem with the data folder. OnStartup shows it in a
    /// modal warning just before the main window appears, so the user sees it before working with
    /// the data.
    /// </summary>
    private readonly string? _dataRootWarning;
    /// <summary>
    /// Owning handle on the single-instance mutex. It stays null until OnStartup creates it, is
    /// kept for the whole session so the name stays taken, and is released, disposed and nulled in
    /// OnExit.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Stays false until the main window has been shown at the end of OnStartup. The dispatcher
    /// exception handler reads it: an unhandled UI exception during startup ends the process with
    /// exit code 1, while one after startup only shows the incident message.
    /// </summary>
    private bool _startupCompleted;

    /// <summary>
    /// Everything in the constructor runs before OnStartup, so nothing here may depend on XAML
    /// resources or on the database; it only sets paths, handlers and the service container.
    /// </summary>
    public App()
    {
        // Bộ bắt lỗi tập trung — bắt mọi exception chưa được xử lý thay vì để ứng dụng
        // đóng/bật lại một cách không rõ nguyên nhân (xem Trace.TraceError để kiểm tra nguyên nhân).
        DispatcherUnhandledException += (s, e) =>
        {
            // "N" formats the GUID as 32 hex digits with no dashes; the first 8 are kept and
            // upper-cased, giving an id such as "3F2A9C1B". The same id is written to the trace
            // and shown to the user, so a reported code can be matched to its stack trace.
            var incidentId = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            Trace.TraceError($"[Incident #{incidentId}] {e.Exception}");
            MessageBox.Show($"Ứng dụng gặp sự cố không mong muốn.\n\nMã sự cố: #{incidentId}\nVui lòng gửi mã này cho bộ phận kỹ thuật để được hỗ trợ.", "Lỗi ứng dụng", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled stops WPF from tearing the process down. After startup
            // the application keeps running once the user dismisses the message.
            e.Handled = true;
            // While startup is unfinished the database, host or window may be half-initialised, so
            // continuing would leave the user with a broken session; exit code 1 ends the process
            // instead.
            if (!_startupCompleted)
            {
                Shutdown(1);
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
        };
        // Runs when a faulted task's exception was never observed, such as a fire-and-forget task
        // that was collected without its result being read.
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            // SetObserved marks the exception as observed so the runtime does not escalate it
            // under its unobserved-task policy.
            e.SetObserved();
        };

        // Khởi tạo Velopack TRƯỚC MỌI THỨ khác, kể cả trước khi kiểm tra single-instance.
        Velopack.VelopackApp.Build().Run();

        // Nếu đã có một cửa sổ VHDoc đang chạy thì tiến trình trùng này không được chạy
        // migration thư mục dữ liệu (OnStartup sẽ báo cho người dùng và thoát).
        try
        {
            // The probe is created without ownership, and WaitOne(0) tries to take it without
            // blocking. The name must match the one in OnStartup exactly, otherwise a running
            // instance would not be detected and both processes could migrate the data folder.
            using var probeMutex = new Mutex(false, "Local\\RenreLin.DocumentOcr.SingleInstance");
            // WaitOne(0) returns false when another process already owns the mutex, which happens
            // once a running instance has passed its own OnStartup. The flag must be set before
            // TryMigrateLegacyDataIfNeeded runs below, because that call reads it.
            if (!probeMutex.WaitOne(0))
            {
                // Tells AppPaths not to move legacy data, so this duplicate process leaves the
                // folder alone while the running instance has the database open; OnStartup then
                // reports the duplicate and exits.
                AppPaths.SuppressLegacyMigration = true;
            }
            else
            {
                // Releasing straight away matters: the probe only tests whether the name is free,
                // and OnStartup creates its own owning handle later, so this handle must not keep
                // ownership when it is disposed at the end of the block.
                probeMutex.ReleaseMutex();
            }
        }
        catch { }

        // Di chuyển dữ liệu cũ (cũ ở %LocalAppData%\VHDoc) sang vị trí mới.
        AppPaths.TryMigrateLegacyDataIfNeeded();
        // Runs before the culture is read in OnStartup and before LocalizationService.Instance is
        // put into DI and Application.Resources, so the instance those consumers share already has
        // the external packs loaded.
        LocalizationService.LoadExternalLanguagePacks();

        // These values are read only after TryMigrateLegacyDataIfNeeded, so they describe the data
        // root that is in use after any migration, not the one that existed before it.
        _dataRoot = AppPaths.DataRoot;
        _dataRootWarning = AppPaths.DataRootWarning;
        _dbPath = AppPaths.DatabasePath;
        // Creating the database directory here lets SQLite create the file on first start in
        // OnStartup; without it EnsureCreatedAsync would fail on a fresh data root and use up all
        // five retries.
        Directory.CreateDirectory(AppPaths.DatabaseDirectory);

        // ConfigureServices runs inside Build() below, so the lambda sees the values already
        // assigned to _dbPath and _dataRoot; moving those assignments after this call would pass
        // null paths into the registration.
        _host = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging =>
            {
                // Removing the default providers leaves the debug output as the only logging
                // target for the whole host.
                logging.ClearProviders();
                logging.AddDebug();
            })
            .ConfigureServices((context, services) =>
            {
                // Registers the application, persistence and domain services for the given
                // database file and data root in local operation mode; the DbContext, settings,
                // search, OCR and maintenance services resolved later in OnStartup come from here
                // or from the lines below.
                DependencyInjection.AddRenreLinServices(services, _dbPath, _dataRoot, Shared.Enums.OperationMode.Local);
                // The same interface is registered three times. Resolving IEnumerable of
                // IScannerProvider yields all three in registration order, while a plain single
                // resolve returns the last one, IsisScannerProvider.
                services.AddTransient<RenreLin.Scanner.Abstractions.IScannerProvider, TwainScannerProvider>();
                services.AddTransient<RenreLin.Scanner.Abstractions.IScannerProvider, WiaScannerProvider>();
                services.AddTransient<RenreLin.Scanner.Abstractions.IScannerProvider, IsisScannerProvider>();
                // The page provider builds navigation pages from the container, which is why every
                // page type is registered below; a page missing from that list could not be
                // navigated to.
                services.AddSingleton<INavigationViewPageProvider, ServiceProviderPageProvider>();
                services.AddSingleton<INavigationService, NavigationService>();
                services.AddSingleton<IContentDialogService, ContentDialogService>();
                services.AddSingleton<ActiveSessionService>();
                services.AddSingleton<ScannerStatusService>();
                services.AddSingleton<TessdataInitializer>();
                services.AddSingleton<UiScaleService>();
                services.AddSingleton<RenreLin.Application.Services.PaddlePackageService>();
                services.AddSingleton<ThemeService>();
                services.AddSingleton<RenreLin.Services.UpdateService>();
                // Registers the existing static instance rather than letting DI construct one, so
                // injected consumers and the XAML {StaticResource LocalizationService} binding
                // share one object and see the same language changes.
                services.AddSingleton<LocalizationService>(LocalizationService.Instance);

                // View models are transient: each resolve creates a fresh instance, so state that
                // must outlive a page lives in the singletons above, such as ActiveSessionService
                // or ScannerStatusService.
                services.AddTransient<MainWindowViewModel>();
                services.AddTransient<DashboardViewModel>();
                services.AddTransient<ProjectListViewModel>();
                services.AddTransient<ScanWorkspaceViewModel>();
                services.AddTransient<SearchViewModel>();
                services.AddTransient<SettingsViewModel>();
                services.AddTransient<DocumentsViewModel>();
                services.AddTransient<JobsViewModel>();
                services.AddTransient<ReportsViewModel>();
                services.AddTransient<MetadataManagementViewModel>();
                services.AddTransient<ScanProfilesViewModel>();
                services.AddTransient<SeparationProfilesViewModel>();

                // Pages are transient as well; the page provider gets a new page, and with it a
                // new view model, on each resolve.
                services.AddTransient<DashboardPage>();
                services.AddTransient<ProjectListPage>();
                services.AddTransient<ScanWorkspacePage>();
                services.AddTransient<SearchPage>();
                services.AddTransient<SettingsPage>();
                services.AddTransient<DocumentsPage>();
                services.AddTransient<JobsPage>();
                services.AddTransient<ReportsPage>();
                services.AddTransient<MetadataManagementPage>();
                services.AddTransient<ScanProfilesPage>();
                services.AddTransient<SeparationProfilesPage>();

                // MainWindow is a singleton, so the window shown at the end of OnStartup is the
                // same instance any later consumer resolves.
                services.AddSingleton<MainWindow>();
            })
            .Build();

        // Binary license enforcement. Wire the MetadataService and BarcodeBreakRules static
        // feature gates to the license subsystem so the service layer can self-protect without
        // taking a hard DI dependency on License.LicenseManager.
        try
        {
            // GetRequiredService throws if the license manager cannot be built; the catch then
            // leaves both static gates at whatever value they already hold.
            var licenseManager = _host.Services.GetRequiredService<License.LicenseManager>();
            // The method group becomes a delegate, so MetadataService and BarcodeBreakRules both
            // call IsFeatureAllowed on this one manager instance without taking it as a
            // constructor dependency.
            RenreLin.Application.Services.MetadataService.FeatureGate = licenseManager.IsFeatureAllowed;
            RenreLin.Application.Services.BarcodeBreakRules.FeatureGate = licenseManager.IsFeatureAllowed;
        }
        catch
        {
            /* DI may not have resolved — fall through to default-allow */
        }

        // Đăng ký LocalizationService vào Application.Resources để markup tìm thấy service này
        // qua {StaticResource LocalizationService}.
        Resources["LocalizationService"] = LocalizationService.Instance;
    }

    /// <summary>
    /// async void: WPF calls this without awaiting it, and each await returns to the dispatcher. An
    /// exception escaping after an await is raised through the dispatcher and reaches the handler
    /// set up in the constructor, which shuts down because _startupCompleted is still false.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Bảo đảm LocalizationService resource luôn được đăng ký TRƯỚC khi bất kỳ XAML nào được
        // parse — trong OnStartup thì App đã được khởi tạo xong nên Application.Resources sẵn sàng.
        Resources["LocalizationService"] = LocalizationService.Instance;

        bool createdNew;
        // Requests initial ownership under the same name as the constructor probe. createdNew is
        // false when another process already created the name; ownership is then not granted, and
        // the duplicate must not go on to use the database.
        _singleInstanceMutex = new Mutex(true, "Local\\RenreLin.DocumentOcr.SingleInstance", out createdNew);
        if (!createdNew)
        {
            // Shows the message before the host is started or the database is touched, so the
            // duplicate process leaves no trace on the shared data.
            MessageBox.Show("VHDoc đang chạy ở một cửa sổ khác trên máy này.\n\nVui lòng dùng cửa sổ đang mở để tránh tranh chấp cơ sở dữ liệu.",
                "VHDoc đang chạy", MessageBoxButton.OK, MessageBoxImage.Information);
            // Shutdown(1) followed by return skips every later step. OnExit still runs, and its
            // ReleaseMutex on a handle this process never owned is caught there.
            Shutdown(1);
            return;
        }

        // Đồng bộ ngôn ngữ ứng dụng sang CurrentCulture + CurrentUICulture để chuỗi, ngày giờ
        // và số hiển thị đúng theo ngôn ngữ người dùng đã chọn.
        var currentLang = LocalizationService.Instance.CurrentLanguage;
        // A CultureInfo built from a name has a writable DateTimeFormat, unlike the shared
        // read-only instances, which is what lets the Vietnamese patterns below be changed.
        var cultureInfo = new CultureInfo(currentLang);
        // Tiếng Việt sử dụng định dạng ngày DD/MM/YYYY và giờ 24h trong toàn bộ ứng dụng —
        // DateTime.Now.ToString("d"/"t"/"g") mặc định sẽ tuân theo culture này nên sửa
        // ở một chỗ (cultureInfo.DateTimeFormat) đủ để toàn bộ UI đồng nhất.
        if (currentLang == "vi-VN")
        {
            // For vi-VN the long date pattern is set to the short one, so both "d" and "D" print
            // day/month/year with two-digit day and month and a four-digit year.
            cultureInfo.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
            cultureInfo.DateTimeFormat.LongDatePattern = "dd/MM/yyyy";
            // "HH" is the 24-hour clock, so an afternoon hour prints as, for example, 14:07 rather
            // than 2:07; the long time pattern adds seconds.
            cultureInfo.DateTimeFormat.ShortTimePattern = "HH:mm";
            cultureInfo.DateTimeFormat.LongTimePattern = "HH:mm:ss";
        }
        // The Default* properties apply to threads created afterwards, such as thread-pool work
        // started with Task.Run, while the two CurrentThread lines below cover the UI thread,
        // which already exists.
        CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
        CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        // The UI thread's culture has to be set directly, because the defaults above only affect
        // threads that have not yet picked up a culture.
        Thread.CurrentThread.CurrentCulture = cultureInfo;
        Thread.CurrentThread.CurrentUICulture = cultureInfo;
        // Force mọi FrameworkElement mới sử dụng culture của người dùng cho Language.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(currentLang)));
        // The host starts only after the culture is set, so hosted services format text with the
        // user's language; the database is checked after this point, not before.
        await _host.StartAsync();

        // Đảm bảo schema database đã được tạo; khi SQLite không mở được file (antivirus lock,
        // máy ảo, ổ mạng) thì ghi log, giải phóng pool kết nối và thử lại sau 500ms, tối đa 5 lần.
        Exception? lastError = null;
        // Up to 5 attempts with a 500 ms pause only between them: a file that never opens costs
        // four pauses, 2000 ms in all, plus the time of the five calls before the error dialog
        // appears.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                // Each attempt gets a new scope and so a new AppDbContext; a context whose
                // connection just failed is never reused.
                using var attemptScope = _host.Services.CreateScope();
                // EnsureCreatedAsync creates the file and schema from the EF model when the
                // database does not exist and does nothing to an existing one, so upgrades of
                // existing files rely on the column checks further down.
                var context = attemptScope.ServiceProvider.GetRequiredService<AppDbContext>();
                await context.Database.EnsureCreatedAsync();
                // Clearing lastError on success is what lets the check after the loop go on; it
                // stays set only when every attempt threw.
                lastError = null;
                break;
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                // Only SqliteException is retried. Any other exception leaves the loop and this
                // async void method, reaches the dispatcher handler and shuts the application
                // down.
                lastError = ex;
                // Records both the primary and the extended SQLite error code, because the primary
                // code alone often does not tell apart which open or lock step failed.
                var diag = $"attempt {attempt}/{5} failed: SQLiteErrorCode={ex.SqliteErrorCode}, Extended={ex.SqliteExtendedErrorCode}: {ex.Message}";
                try
                {
                    var logsDir = AppPaths.LogsRoot;
                    Directory.CreateDirectory(logsDir);
                    // Appends a timestamped line to startup-db.log in the logs folder; the legacy
                    // path rewrite and the schema upgrade write to the same file, so one file
                    // holds the whole database startup history.
                    File.AppendAllText(Path.Combine(logsDir, "startup-db.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {diag}{Environment.NewLine}");
                }
                catch { /* ignore log write errors */ }
                // ClearAllPools closes pooled connections, so the next attempt opens a new handle
                // on the file instead of reusing a connection from the failed one.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                if (attempt < 5) await Task.Delay(500);
            }
        }
        // Reached with lastError set only when all 5 attempts failed; on the first success the
        // loop breaks with it cleared.
        if (lastError is not null)
        {
            // The dialog combines the path, the last SQLite message and DescribeDbEnvironment, so
            // the cause can be read from a single screenshot of the message.
            MessageBox.Show(
                $"Không mở được database SQLite sau {5} lần thử.\n\n" +
                $"Đường dẫn: {_dbPath}\nLỗi: {lastError.Message}\n\n" +
                DescribeDbEnvironment(),
                "Lỗi database", MessageBoxButton.OK, MessageBoxImage.Error);
            // Returns without showing the main window; every later step needs a database that
            // opens.
            Shutdown(1);
            return;
        }

        // When the data root is the old default path (%LocalAppData%\VHDoc) and traces of the
        // legacy data root remain (folder, migrated-from record or migration marker), rewrite
        // the paths stored in the database from the legacy root to the current data root.
        try
        {
            // Rebuilds the old default data root as LocalApplicationData plus its folder name, so
            // it can be compared with the root that is in use now.
            var oldDefaultRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VHDoc");
            var hasOldFolder = Directory.Exists(AppPaths.LegacyDataRoot);
            var hasMigratedFrom = !string.IsNullOrWhiteSpace(AppPaths.DataRootMigratedFrom);
            var hasMigrationMarker = AppPaths.HasLegacyMigrationMarker;
            // The rewrite runs only when the active root is that old default and at least one
            // trace remains: the legacy folder, a recorded migrated-from path or the migration
            // marker. If none is found, the stored paths are left as they are.
            if (string.Equals(_dataRoot, oldDefaultRoot, StringComparison.OrdinalIgnoreCase)
                && (hasOldFolder || hasMigratedFrom || hasMigrationMarker))
            {
                // A separate scope gives the migrator its own AppDbContext, independent of the
                // context used by the schema upgrade below.
                using var migrateScope = _host.Services.CreateScope();
                var db = migrateScope.ServiceProvider.GetRequiredService<AppDbContext>();
                // Rewrites stored paths that start with the legacy root so they point under
                // _dataRoot; any failure lands in the catch below, is logged and does not stop
                // startup.
                await RenreLin.Persistence.Services.LegacyDataRootPathMigrator.MigrateAsync(db, AppPaths.LegacyDataRoot, _dataRoot);
            }
        }
        catch (Exception ex)
        {
            // The log write sits in its own try so that a failure to write the log cannot escape
            // into the startup path.
            try
            {
                var logsDir = AppPaths.LogsRoot;
                Directory.CreateDirectory(logsDir);
                File.AppendAllText(Path.Combine(logsDir, "startup-db.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} migrate path error: {ex.Message}{Environment.NewLine}");
            }
            catch { }
        }

        // Nâng cấp schema của database đã có qua kết nối của AppDbContext.
        {
        // This scope and its dbContext live until the closing brace of the block, covering both
        // the upgrade and the reset that may follow; the reset uses the same context whose
        // connection the upgrade opened.
        using var newScope = _host.Services.CreateScope();
        var dbContext = newScope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Once set, every later step guarded by !needDbReset is skipped, and the reset after the
        // try block runs. The EnsureColumnExistsAsync calls never set it, because they swallow
        // their own errors.
        bool needDbReset = false;
        try
        {
            using var conn = dbContext.Database.GetDbConnection();
            await conn.OpenAsync();

            // Thiếu bảng MetadataTemplates nghĩa là schema quá cũ — cần reset database.
            using (var cmd = conn.CreateCommand())
            {
                // ExecuteScalarAsync returns null when the query yields no row, that is, when the
                // table is missing; a database without MetadataTemplates is treated as too old to
                // upgrade in place.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='MetadataTemplates';";
                var exists = await cmd.ExecuteScalarAsync();
                if (exists == null)
                {
                    needDbReset = true;
                }
            }

            // Với bảng ScanProfiles, đảm bảo các cột mở rộng tồn tại.
            if (!needDbReset)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(ScanProfiles);";
                    bool hasOcrConfig = false;
                    bool hasMaxPages = false;
                    bool hasPageLimitMode = false;
                    bool hasProcessingConfig = false;
                    bool hasInterPageDelay = false;
                    bool hasStabilizationDelay = false;
                    bool hasMetadataTemplateId = false;
                    bool hasAutoRotate = false;
                    bool hasAutoDespeckle = false;
                    bool hasAutoHolePunchRemoval = false;
                    bool hasAutoCornerHoleRemoval = false;
                    bool hasAutoTearRemoval = false;
                    bool hasAutoRemoveBlankPages = false;
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // This comparison is exact and case-sensitive, unlike
                            // EnsureColumnExistsAsync, which ignores case; a column stored under a
                            // different case would not be seen here, and the ALTER would then fail
                            // and set needDbReset.
                            var name = reader.GetString(1);
                            if (name == "OcrConfigJson") hasOcrConfig = true;
                            if (name == "MaxPages") hasMaxPages = true;
                            if (name == "PageLimitMode") hasPageLimitMode = true;
                            if (name == "ProcessingConfigJson") hasProcessingConfig = true;
                            if (name == "InterPageDelayMs") hasInterPageDelay = true;
                            if (name == "StabilizationDelayMs") hasStabilizationDelay = true;
                            if (name == "MetadataTemplateId") hasMetadataTemplateId = true;
                            if (name == "AutoRotate") hasAutoRotate = true;
                            if (name == "AutoDespeckle") hasAutoDespeckle = true;
                            if (name == "AutoHolePunchRemoval") hasAutoHolePunchRemoval = true;
                            if (name == "AutoCornerHoleRemoval") hasAutoCornerHoleRemoval = true;
                            if (name == "AutoTearRemoval") hasAutoTearRemoval = true;
                            if (name == "AutoRemoveBlankPages") hasAutoRemoveBlankPages = true;
                        }
                    }
                    // Each missing column gets its own ALTER. The first failure sets needDbReset,
                    // and the !needDbReset guard on every later check skips the rest of the chain.
                    if (!hasOcrConfig)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN OcrConfigJson TEXT;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasMaxPages && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            // SQLite requires a default for a NOT NULL column added with ADD
                            // COLUMN; existing rows get 0 here.
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN MaxPages INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasPageLimitMode && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN PageLimitMode INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasProcessingConfig && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN ProcessingConfigJson TEXT;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasInterPageDelay && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            // Existing profiles get 500 ms for this delay, the same value new rows
                            // receive when they do not supply one.
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN InterPageDelayMs INTEGER NOT NULL DEFAULT 500;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasStabilizationDelay && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            // Like the inter-page delay above, existing rows start at 500 ms for
                            // the stabilization delay.
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN StabilizationDelayMs INTEGER NOT NULL DEFAULT 500;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasMetadataTemplateId && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN MetadataTemplateId TEXT;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasAutoRotate && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            // The Auto* columns default to 1, so profiles that existed before the
                            // upgrade come out with each automatic cleanup step switched on.
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN AutoRotate INTEGER NOT NULL DEFAULT 1;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasAutoDespeckle && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN AutoDespeckle INTEGER NOT NULL DEFAULT 1;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasAutoHolePunchRemoval && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN AutoHolePunchRemoval INTEGER NOT NULL DEFAULT 1;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasAutoCornerHoleRemoval && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN AutoCornerHoleRemoval INTEGER NOT NULL DEFAULT 1;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasAutoTearRemoval && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN AutoTearRemoval INTEGER NOT NULL DEFAULT 1;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasAutoRemoveBlankPages && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE ScanProfiles ADD COLUMN AutoRemoveBlankPages INTEGER NOT NULL DEFAULT 1;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            // Bổ sung các cột đặt tên, ghi chú, bước xử lý và độ tin cậy OCR cho bảng Pages
            if (!needDbReset)
            {
                // Same pattern for Pages: read the column list once, then add each missing column,
                // stopping at the first failure.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Pages);";
                    bool hasNamingMode = false;
                    bool hasCustomName = false;
                    bool hasNotes = false;
                    bool hasProcessingSteps = false;
                    bool hasOcrConfidence = false;
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var name = reader.GetString(1);
                            if (name == "NamingMode") hasNamingMode = true;
                            if (name == "CustomName") hasCustomName = true;
                            if (name == "Notes") hasNotes = true;
                            if (name == "ProcessingStepsJson") hasProcessingSteps = true;
                            if (name == "OcrConfidence") hasOcrConfidence = true;
                        }
                    }
                    // No !needDbReset in this first test, because the whole block is entered only
                    // while the flag is still false.
                    if (!hasNamingMode)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Pages ADD COLUMN NamingMode INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasCustomName && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Pages ADD COLUMN CustomName TEXT;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasNotes && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Pages ADD COLUMN Notes TEXT;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasProcessingSteps && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Pages ADD COLUMN ProcessingStepsJson TEXT;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasOcrConfidence && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Pages ADD COLUMN OcrConfidence REAL;";
                            // OcrConfidence is a nullable REAL with no default, so existing pages
                            // get NULL rather than a score.
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            // Bổ sung cột trạng thái quét/xử lý cho bảng Batches
            if (!needDbReset)
            {
                // Batches gets two status columns; existing batches start at 0 in both.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Batches);";
                    bool hasCaptureStatus = false;
                    bool hasProcessingStatus = false;
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var name = reader.GetString(1);
                            if (name == "CaptureStatus") hasCaptureStatus = true;
                            if (name == "ProcessingStatus") hasProcessingStatus = true;
                        }
                    }
                    if (!hasCaptureStatus)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Batches ADD COLUMN CaptureStatus INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasProcessingStatus && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Batches ADD COLUMN ProcessingStatus INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            // Bổ sung cột trạng thái quét/xử lý cho bảng Documents
            if (!needDbReset)
            {
                // Documents receives the same two status columns, with the same default of 0, in
                // its own check.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Documents);";
                    bool hasCaptureStatus = false;
                    bool hasProcessingStatus = false;
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var name = reader.GetString(1);
                            if (name == "CaptureStatus") hasCaptureStatus = true;
                            if (name == "ProcessingStatus") hasProcessingStatus = true;
                        }
                    }
                    if (!hasCaptureStatus)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Documents ADD COLUMN CaptureStatus INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasProcessingStatus && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Documents ADD COLUMN ProcessingStatus INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            // Tạo bảng ProcessingProfiles nếu chưa tồn tại
            if (!needDbReset)
            {
                using (var cmd = conn.CreateCommand())
                {
                    // The table is created only when sqlite_master has no entry for it; an
                    // existing table is left as it is, and its later columns are added by
                    // EnsureColumnExistsAsync further down.
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='ProcessingProfiles';";
                    var exists = await cmd.ExecuteScalarAsync();
                    if (exists == null)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            // The table is created with the image-processing columns already in
                            // place, so the EnsureColumnExistsAsync calls for those columns find
                            // them present and do nothing.
                            alterCmd.CommandText = @"
                                        CREATE TABLE IF NOT EXISTS ProcessingProfiles (
                                            Id TEXT PRIMARY KEY,
                                            CreatedAt TEXT NOT NULL,
                                            UpdatedAt TEXT,
                                            IsDeleted INTEGER NOT NULL,
                                            DeletedAt TEXT,
                                            Name TEXT NOT NULL,
                                            Description TEXT,
                                            EnabledSteps INTEGER NOT NULL,
                                            BlankPageThreshold INTEGER NOT NULL,
                                            BlankPageAction INTEGER NOT NULL,
                                            SeparationMethod INTEGER NOT NULL,
                                            FixedPageCount INTEGER NOT NULL,
                                            BarcodePattern TEXT,
                                            OcrRulePattern TEXT,
                                            MaxDeskewAngle REAL NOT NULL,
                                            DenoiseStrength INTEGER NOT NULL,
                                            ContrastAlpha REAL NOT NULL,
                                            ContrastBeta REAL NOT NULL,
                                            BinarizationMethod TEXT NOT NULL,
                                            BinarizationThreshold INTEGER NOT NULL,
                                            MinAcceptableDpi INTEGER NOT NULL,
                                            BlurThreshold REAL NOT NULL,
                                            BlankPageDeleteThreshold REAL NOT NULL DEFAULT 98.5,
                                            ScanDpi INTEGER NOT NULL DEFAULT 300,
                                            OrientationMinConfidence REAL NOT NULL DEFAULT 0.85,
                                            DespeckleMaxAreaAt300Dpi INTEGER NOT NULL DEFAULT 25,
                                            DespeckleMaxDimAt300Dpi INTEGER NOT NULL DEFAULT 7,
                                            HoleDiameterMmMin REAL NOT NULL DEFAULT 5.0,
                                            HoleDiameterMmMax REAL NOT NULL DEFAULT 12.0,
                                            HoleMarginMm REAL NOT NULL DEFAULT 15.0,
                                            IsDefault INTEGER NOT NULL
                                        );";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            // Bổ sung cột Tags và RepositoryStatus cho bảng Documents
            if (!needDbReset)
            {
                // Documents is read again because this check is independent of the status block
                // above; a table that already has both columns adds nothing.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA table_info(Documents);";
                    bool hasTags = false;
                    bool hasRepositoryStatus = false;
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var name = reader.GetString(1);
                            if (name == "Tags") hasTags = true;
                            if (name == "RepositoryStatus") hasRepositoryStatus = true;
                        }
                    }
                    if (!hasTags)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Documents ADD COLUMN Tags TEXT;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                    if (!hasRepositoryStatus && !needDbReset)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = "ALTER TABLE Documents ADD COLUMN RepositoryStatus INTEGER NOT NULL DEFAULT 0;";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            // Kiểm tra bảng/cột mới của V1.2.2 (DocumentVersions, DocumentVersionFiles)
            if (!needDbReset)
            {
                using (var cmd = conn.CreateCommand())
                {
                    // DocumentVersions is created before DocumentVersionFiles, whose foreign key
                    // refers to it.
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='DocumentVersions';";
                    var exists = await cmd.ExecuteScalarAsync();
                    if (exists == null)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = @"
                                        CREATE TABLE IF NOT EXISTS DocumentVersions (
                                            Id TEXT PRIMARY KEY,
                                            CreatedAt TEXT NOT NULL,
                                            UpdatedAt TEXT,
                                            IsDeleted INTEGER NOT NULL,
                                            DeletedAt TEXT,
                                            DocumentId TEXT NOT NULL,
                                            VersionNumber INTEGER NOT NULL,
                                            Comment TEXT,
                                            CreatedBy TEXT,
                                            MetadataJson TEXT,
                                            IsCurrent INTEGER NOT NULL,
                                            FOREIGN KEY(DocumentId) REFERENCES Documents(Id) ON DELETE CASCADE
                                        );";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            if (!needDbReset)
            {
                using (var cmd = conn.CreateCommand())
                {
                    // This check runs only if the DocumentVersions step above did not set
                    // needDbReset.
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='DocumentVersionFiles';";
                    var exists = await cmd.ExecuteScalarAsync();
                    if (exists == null)
                    {
                        try
                        {
                            using var alterCmd = conn.CreateCommand();
                            alterCmd.CommandText = @"
                                        CREATE TABLE IF NOT EXISTS DocumentVersionFiles (
                                            Id TEXT PRIMARY KEY,
                                            CreatedAt TEXT NOT NULL,
                                            UpdatedAt TEXT,
                                            IsDeleted INTEGER NOT NULL,
                                            DeletedAt TEXT,
                                            DocumentVersionId TEXT NOT NULL,
                                            FileName TEXT NOT NULL,
                                            FilePath TEXT NOT NULL,
                                            FileType TEXT NOT NULL,
                                            FileSize INTEGER NOT NULL,
                                            FOREIGN KEY(DocumentVersionId) REFERENCES DocumentVersions(Id) ON DELETE CASCADE
                                        );";
                            await alterCmd.ExecuteNonQueryAsync();
                        }
                        catch
                        {
                            needDbReset = true;
                        }
                    }
                }
            }

            // Kiểm tra bảng/cột mới của V1.3
            if (!needDbReset)
            {
                using (var cmd = conn.CreateCommand())
                {
                    // One command carries several CREATE TABLE IF NOT EXISTS statements, which
                    // Microsoft.Data.Sqlite runs in sequence; IF NOT EXISTS makes the batch a
                    // no-op on databases that already have these tables.
                    cmd.CommandText = @"
                                CREATE TABLE IF NOT EXISTS Workstations (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL,
                                    DeletedAt TEXT,
                                    Name TEXT NOT NULL,
                                    MachineId TEXT NOT NULL,
                                    IpAddress TEXT,
                                    ApiKey TEXT NOT NULL,
                                    LastHeartbeat TEXT NOT NULL,
                                    IsOnline INTEGER NOT NULL,
                                    Notes TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0
                                );
                                CREATE TABLE IF NOT EXISTS DocumentLocks (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL,
                                    DeletedAt TEXT,
                                    DocumentId TEXT NOT NULL,
                                    WorkstationId TEXT NOT NULL,
                                    LockOwner TEXT NOT NULL,
                                    LockTime TEXT NOT NULL,
                                    LockExpiry TEXT NOT NULL,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    FOREIGN KEY(DocumentId) REFERENCES Documents(Id) ON DELETE CASCADE,
                                    FOREIGN KEY(WorkstationId) REFERENCES Workstations(Id) ON DELETE CASCADE
                                );
                                CREATE TABLE IF NOT EXISTS SyncRecords (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL,
                                    DeletedAt TEXT,
                                    EntityId TEXT NOT NULL,
                                    EntityType TEXT NOT NULL,
                                    ChangeType TEXT NOT NULL,
                                    SyncStatus INTEGER NOT NULL DEFAULT 0,
                                    WorkstationId TEXT NOT NULL,
                                    DataJson TEXT,
                                    RetryCount INTEGER NOT NULL DEFAULT 0,
                                    LastError TEXT,
                                    LastAttemptAt TEXT,
                                    SyncedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0
                                );
                                CREATE TABLE IF NOT EXISTS ProcessingJobs (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL,
                                    DeletedAt TEXT,
                                    JobType TEXT NOT NULL,
                                    EntityId TEXT,
                                    EntityType TEXT,
                                    ParametersJson TEXT,
                                    Priority INTEGER NOT NULL DEFAULT 0,
                                    Status INTEGER NOT NULL DEFAULT 0,
                                    Progress INTEGER NOT NULL DEFAULT 0,
                                    ResultJson TEXT,
                                    ErrorMessage TEXT,
                                    AssignedWorkerId TEXT,
                                    StartedAt TEXT,
                                    CompletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0
                                );";
                    // A failure sets needDbReset, but the second batch and the column calls that
                    // follow in this block are not guarded by it and still run before the reset.
                    try { await cmd.ExecuteNonQueryAsync(); } catch { needDbReset = true; }
                }

                // Các bảng tách tài liệu, phiên quét, phân loại, phản hồi, chữ ký số và thống kê quét.
                using (var cmd = conn.CreateCommand())
                {
                    // Second batch: separation profiles, scan sessions, raw pages, boundaries,
                    // tentative documents, journals, classification, feedback, signatures and scan
                    // statistics, along with their indexes; each statement is skipped when its
                    // table or index already exists.
                    cmd.CommandText = @"
                                CREATE TABLE IF NOT EXISTS SeparationProfiles (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    Name TEXT NOT NULL,
                                    Description TEXT,
                                    ProfileVersion INTEGER NOT NULL DEFAULT 1,
                                    IsActive INTEGER NOT NULL DEFAULT 1,
                                    IsDefault INTEGER NOT NULL DEFAULT 0,
                                    MethodType INTEGER NOT NULL DEFAULT 0,
                                    EnableQrSeparator INTEGER NOT NULL DEFAULT 1,
                                    EnableBarcodeSeparator INTEGER NOT NULL DEFAULT 0,
                                    EnablePatchCodeSeparator INTEGER NOT NULL DEFAULT 0,
                                    SeparatorDisposition INTEGER NOT NULL DEFAULT 0,
                                    SeparatorHmacKey TEXT,
                                    SeparatorRoiJson TEXT,
                                    BlankPageAsSeparator INTEGER NOT NULL DEFAULT 0,
                                    BlankPageThreshold INTEGER NOT NULL DEFAULT 97,
                                    BlankPageConsecutiveCount INTEGER NOT NULL DEFAULT 1,
                                    BlankPageDuplexGuard INTEGER NOT NULL DEFAULT 1,
                                    AutoKeepThreshold REAL NOT NULL DEFAULT 0.15,
                                    AutoSplitThreshold REAL NOT NULL DEFAULT 0.85,
                                    MinOcrConfidenceForSignal REAL NOT NULL DEFAULT 60.0,
                                    HardSplitRulesJson TEXT,
                                    HardKeepRulesJson TEXT,
                                    SoftSignalWeightsJson TEXT,
                                    ConflictPolicy TEXT NOT NULL DEFAULT 'review',
                                    IdentityFieldsJson TEXT,
                                    DocumentTypeOverridesJson TEXT,
                                    ReviewFirstBoundary INTEGER NOT NULL DEFAULT 0,
                                    ReviewIfPagesExceed INTEGER NOT NULL DEFAULT 0,
                                    AutoAcceptAll INTEGER NOT NULL DEFAULT 0,
                                    AiModelName TEXT,
                                    AiModelVersion TEXT,
                                    AiModelPath TEXT,
                                    ProjectId TEXT,
                                    FOREIGN KEY(ProjectId) REFERENCES Projects(Id) ON DELETE CASCADE
                                );
                                CREATE TABLE IF NOT EXISTS ScanSessions (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    BatchId TEXT NOT NULL,
                                    SeparationProfileId TEXT,
                                    SeparationProfileVersion INTEGER NOT NULL DEFAULT 0,
                                    Status INTEGER NOT NULL DEFAULT 0,
                                    StartedAt TEXT NOT NULL,
                                    EndedAt TEXT,
                                    TotalPagesReceived INTEGER NOT NULL DEFAULT 0,
                                    PagesProcessed INTEGER NOT NULL DEFAULT 0,
                                    BoundariesResolved INTEGER NOT NULL DEFAULT 0,
                                    BoundariesPendingReview INTEGER NOT NULL DEFAULT 0,
                                    TentativeDocumentsCreated INTEGER NOT NULL DEFAULT 0,
                                    DocumentsCommitted INTEGER NOT NULL DEFAULT 0,
                                    LastError TEXT,
                                    LastCheckpointPageIndex INTEGER NOT NULL DEFAULT -1,
                                    ScannerName TEXT,
                                    IsDuplex INTEGER NOT NULL DEFAULT 0,
                                    FOREIGN KEY(BatchId) REFERENCES Batches(Id) ON DELETE CASCADE,
                                    FOREIGN KEY(SeparationProfileId) REFERENCES SeparationProfiles(Id) ON DELETE SET NULL
                                );
                                CREATE TABLE IF NOT EXISTS RawPages (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    ScanSessionId TEXT NOT NULL,
                                    ScanSequence INTEGER NOT NULL DEFAULT 0,
                                    OriginalFilePath TEXT NOT NULL,
                                    ThumbnailPath TEXT,
                                    FileHash TEXT,
                                    Width INTEGER NOT NULL DEFAULT 0,
                                    Height INTEGER NOT NULL DEFAULT 0,
                                    Dpi INTEGER NOT NULL DEFAULT 0,
                                    FileSize INTEGER NOT NULL DEFAULT 0,
                                    ColorMode INTEGER NOT NULL DEFAULT 0,
                                    Side TEXT NOT NULL DEFAULT 'Front',
                                    IsBlankPage INTEGER NOT NULL DEFAULT 0,
                                    BlankScore REAL,
                                    BarcodeResultsJson TEXT,
                                    IsSeparatorSheet INTEGER NOT NULL DEFAULT 0,
                                    SeparatorPayloadJson TEXT,
                                    QuickOcrText TEXT,
                                    OcrConfidence REAL,
                                    LayoutHash TEXT,
                                    ExtractedIdentifiersJson TEXT,
                                    IsAnalyzed INTEGER NOT NULL DEFAULT 0,
                                    IsFullOcrCompleted INTEGER NOT NULL DEFAULT 0,
                                    FullOcrText TEXT,
                                    FOREIGN KEY(ScanSessionId) REFERENCES ScanSessions(Id) ON DELETE CASCADE
                                );
                                CREATE TABLE IF NOT EXISTS PageBoundaries (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    ScanSessionId TEXT NOT NULL,
                                    LeftRawPageId TEXT NOT NULL,
                                    RightRawPageId TEXT NOT NULL,
                                    BoundaryIndex INTEGER NOT NULL DEFAULT 0,
                                    Status INTEGER NOT NULL DEFAULT 0,
                                    IsSplit INTEGER,
                                    SplitProbability REAL,
                                    DecisionSource INTEGER NOT NULL DEFAULT 0,
                                    SignalsJson TEXT,
                                    Reason TEXT,
                                    ConfirmedBy TEXT,
                                    ConfirmedAt TEXT,
                                    PreviousDecision INTEGER,
                                    PreviousStatus INTEGER,
                                    SecondaryAnalysisCompleted INTEGER NOT NULL DEFAULT 0,
                                    SecondaryAnalysisJson TEXT,
                                    FOREIGN KEY(ScanSessionId) REFERENCES ScanSessions(Id) ON DELETE CASCADE,
                                    FOREIGN KEY(LeftRawPageId) REFERENCES RawPages(Id) ON DELETE RESTRICT,
                                    FOREIGN KEY(RightRawPageId) REFERENCES RawPages(Id) ON DELETE RESTRICT
                                );
                                CREATE TABLE IF NOT EXISTS TentativeDocuments (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    ScanSessionId TEXT NOT NULL,
                                    SequenceInSession INTEGER NOT NULL DEFAULT 0,
                                    Status INTEGER NOT NULL DEFAULT 0,
                                    SuggestedDocumentType TEXT,
                                    SeparatorMetadataJson TEXT,
                                    FirstPageIndex INTEGER NOT NULL DEFAULT 0,
                                    LastPageIndex INTEGER NOT NULL DEFAULT 0,
                                    PageCount INTEGER NOT NULL DEFAULT 0,
                                    CommittedDocumentId TEXT,
                                    CommittedAt TEXT,
                                    FOREIGN KEY(ScanSessionId) REFERENCES ScanSessions(Id) ON DELETE CASCADE,
                                    FOREIGN KEY(CommittedDocumentId) REFERENCES Documents(Id) ON DELETE SET NULL
                                );
                                CREATE TABLE IF NOT EXISTS TentativeDocumentPages (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    TentativeDocumentId TEXT NOT NULL,
                                    RawPageId TEXT NOT NULL,
                                    PageOrder INTEGER NOT NULL DEFAULT 0,
                                    IncludeInOutput INTEGER NOT NULL DEFAULT 1,
                                    FOREIGN KEY(TentativeDocumentId) REFERENCES TentativeDocuments(Id) ON DELETE CASCADE,
                                    FOREIGN KEY(RawPageId) REFERENCES RawPages(Id) ON DELETE RESTRICT
                                );
                                CREATE TABLE IF NOT EXISTS DocumentStructureJournals (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    BatchId TEXT NOT NULL,
                                    ScanSessionId TEXT,
                                    OperationType INTEGER NOT NULL DEFAULT 0,
                                    AppliedBy TEXT,
                                    Reason TEXT,
                                    BeforeJson TEXT,
                                    AfterJson TEXT,
                                    IsUndone INTEGER NOT NULL DEFAULT 0,
                                    UndoneByJournalId TEXT,
                                    PagesMoved INTEGER NOT NULL DEFAULT 0,
                                    DocumentsCreated INTEGER NOT NULL DEFAULT 0,
                                    DocumentsArchived INTEGER NOT NULL DEFAULT 0,
                                    FOREIGN KEY(BatchId) REFERENCES Batches(Id) ON DELETE CASCADE
                                );
                                CREATE INDEX IF NOT EXISTS IX_DocumentStructureJournals_BatchId_CreatedAt
                                    ON DocumentStructureJournals(BatchId, CreatedAt);
                                CREATE TABLE IF NOT EXISTS ClassificationResults (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    DocumentId TEXT NOT NULL,
                                    ProfileId TEXT,
                                    PredictedDocumentType TEXT,
                                    PredictedLabels TEXT,
                                    Confidence INTEGER NOT NULL DEFAULT 0,
                                    ConfidenceScore REAL,
                                    ClassificationMethod TEXT,
                                    ReasoningJson TEXT,
                                    ExtractedMetadataJson TEXT,
                                    IsConfirmed INTEGER NOT NULL DEFAULT 0,
                                    ConfirmedBy TEXT,
                                    ConfirmedAt TEXT,
                                    PreviousDocumentType TEXT,
                                    NeedsReview INTEGER NOT NULL DEFAULT 0,
                                    FOREIGN KEY(DocumentId) REFERENCES Documents(Id) ON DELETE CASCADE
                                );
                                CREATE TABLE IF NOT EXISTS FeedbackRecords (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    ScanSessionId TEXT,
                                    BatchId TEXT,
                                    ProjectId TEXT,
                                    FeedbackType TEXT NOT NULL,
                                    TargetEntityId TEXT NOT NULL,
                                    TargetEntityType TEXT NOT NULL,
                                    OldValueJson TEXT,
                                    NewValueJson TEXT,
                                    SystemPredictionJson TEXT,
                                    OperatorName TEXT,
                                    IsExported INTEGER NOT NULL DEFAULT 0,
                                    ExportedAt TEXT,
                                    TrainingContextJson TEXT
                                );
                                CREATE TABLE IF NOT EXISTS SignatureAppearanceProfiles (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    ProfileName TEXT NOT NULL,
                                    VisibilityMode TEXT NOT NULL DEFAULT 'Invisible',
                                    SignaturePage INTEGER,
                                    X REAL,
                                    Y REAL,
                                    Width REAL NOT NULL DEFAULT 200,
                                    Height REAL NOT NULL DEFAULT 60,
                                    SignatureImagePath TEXT,
                                    ShowSignerName INTEGER NOT NULL DEFAULT 1,
                                    ShowSignedDate INTEGER NOT NULL DEFAULT 1,
                                    DefaultReason TEXT,
                                    DefaultLocation TEXT,
                                    IsDefault INTEGER NOT NULL DEFAULT 0
                                );
                                CREATE TABLE IF NOT EXISTS SignatureRecords (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    DocumentVersionFileId TEXT NOT NULL,
                                    SignedAt TEXT NOT NULL,
                                    SignedByUser TEXT NOT NULL,
                                    ProviderName TEXT NOT NULL,
                                    CertificateThumbprint TEXT NOT NULL,
                                    SignerName TEXT,
                                    TransactionId TEXT,
                                    SignedFilePath TEXT NOT NULL,
                                    IsVerified INTEGER NOT NULL DEFAULT 1,
                                    FOREIGN KEY(DocumentVersionFileId) REFERENCES DocumentVersionFiles(Id) ON DELETE CASCADE
                                );
                                CREATE TABLE IF NOT EXISTS SignatureUserMappings (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    UserName TEXT NOT NULL,
                                    ProviderName TEXT NOT NULL,
                                    CaIdentifier TEXT NOT NULL,
                                    IsVerified INTEGER NOT NULL DEFAULT 0,
                                    LastVerifiedAt TEXT,
                                    IsActive INTEGER NOT NULL DEFAULT 1
                                );
                                CREATE TABLE IF NOT EXISTS ScanStatisticsSessions (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    ScanSessionId TEXT,
                                    ProjectId TEXT,
                                    BatchId TEXT,
                                    ProjectCode TEXT,
                                    BatchCode TEXT,
                                    ScannerName TEXT,
                                    IsDuplex INTEGER NOT NULL DEFAULT 0,
                                    Dpi INTEGER NOT NULL DEFAULT 0,
                                    Status INTEGER NOT NULL DEFAULT 0,
                                    StartedAt TEXT NOT NULL,
                                    ScanCompletedAt TEXT,
                                    ProcessingCompletedAt TEXT,
                                    OcrCompletedAt TEXT,
                                    ScanDurationMs INTEGER NOT NULL DEFAULT 0,
                                    ProcessingDurationMs INTEGER NOT NULL DEFAULT 0,
                                    OcrDurationMs INTEGER NOT NULL DEFAULT 0,
                                    TotalDurationMs INTEGER NOT NULL DEFAULT 0,
                                    PrepareDurationMs INTEGER NOT NULL DEFAULT 0,
                                    ProcessingTailDurationMs INTEGER NOT NULL DEFAULT 0,
                                    OtherDurationMs INTEGER NOT NULL DEFAULT 0,
                                    AnalysisDurationMs INTEGER NOT NULL DEFAULT 0,
                                    ReSplitDurationMs INTEGER NOT NULL DEFAULT 0,
                                    QueueWaitTotalMs INTEGER NOT NULL DEFAULT 0,
                                    ProcessingPageMsTotal INTEGER NOT NULL DEFAULT 0,
                                    OcrPageMsTotal INTEGER NOT NULL DEFAULT 0,
                                    PagesReceived INTEGER NOT NULL DEFAULT 0,
                                    PagesProcessed INTEGER NOT NULL DEFAULT 0,
                                    PagesFailed INTEGER NOT NULL DEFAULT 0,
                                    PagesBlank INTEGER NOT NULL DEFAULT 0,
                                    PagesOcrCompleted INTEGER NOT NULL DEFAULT 0,
                                    PagesOcrFailed INTEGER NOT NULL DEFAULT 0,
                                    AverageOcrConfidence REAL,
                                    ErrorSummary TEXT,
                                    StepsJson TEXT
                                );
                                CREATE INDEX IF NOT EXISTS IX_ScanStatisticsSessions_StartedAt
                                    ON ScanStatisticsSessions(StartedAt);
                                CREATE INDEX IF NOT EXISTS IX_ScanStatisticsSessions_ProjectId
                                    ON ScanStatisticsSessions(ProjectId);
                                CREATE INDEX IF NOT EXISTS IX_ScanStatisticsSessions_BatchId
                                    ON ScanStatisticsSessions(BatchId);
                                CREATE TABLE IF NOT EXISTS ScanStatisticsPages (
                                    Id TEXT PRIMARY KEY,
                                    CreatedAt TEXT NOT NULL,
                                    UpdatedAt TEXT,
                                    IsDeleted INTEGER NOT NULL DEFAULT 0,
                                    DeletedAt TEXT,
                                    Version INTEGER NOT NULL DEFAULT 0,
                                    SessionId TEXT NOT NULL,
                                    Sequence INTEGER NOT NULL DEFAULT 0,
                                    PageId TEXT,
                                    PageNumber INTEGER,
                                    ScanDurationMs INTEGER NOT NULL DEFAULT 0,
                                    QueueWaitMs INTEGER NOT NULL DEFAULT 0,
                                    ProcessingDurationMs INTEGER NOT NULL DEFAULT 0,
                                    OcrDurationMs INTEGER NOT NULL DEFAULT 0,
                                    ProcessingSucceeded INTEGER,
                                    OcrSucceeded INTEGER,
                                    OcrConfidence REAL,
                                    IsBlank INTEGER NOT NULL DEFAULT 0,
                                    FailureStage TEXT,
                                    FOREIGN KEY(SessionId) REFERENCES ScanStatisticsSessions(Id) ON DELETE CASCADE
                                );
                                CREATE INDEX IF NOT EXISTS IX_ScanStatisticsPages_SessionId_Sequence
                                    ON ScanStatisticsPages(SessionId, Sequence);";
                    // As with the first batch, a failure only sets the flag; the column backfill
                    // below still runs.
                    try { await cmd.ExecuteNonQueryAsync(); } catch { needDbReset = true; }
                }

                // Bổ sung các cột version và separation vào schema cũ
                await EnsureColumnExistsAsync(conn, "Projects", "DefaultSeparationProfileId", "TEXT");
                // EnsureColumnExistsAsync skips tables that do not exist and swallows its own
                // errors, so none of these calls can trigger a reset, and a missing table simply
                // means nothing is added.
                await EnsureColumnExistsAsync(conn, "Projects", "AssignedWorkstationId", "TEXT");
                await EnsureColumnExistsAsync(conn, "Projects", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Batches", "AssignedWorkstationId", "TEXT");
                await EnsureColumnExistsAsync(conn, "Batches", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Documents", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Pages", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Pages", "RawPageId", "TEXT");
                await EnsureColumnExistsAsync(conn, "Pages", "ScanSessionId", "TEXT");
                await EnsureColumnExistsAsync(conn, "Pages", "BlankScore", "REAL");
                await EnsureColumnExistsAsync(conn, "Pages", "IsBlankPage", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Pages", "Rotation", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Pages", "OcrStatus", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Pages", "QcStatus", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "Version", "INTEGER NOT NULL DEFAULT 0");
                // Additive schema migration for the text break and structured barcode
                // separator columns on SeparationProfiles.
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "EnableTextSeparator", "INTEGER NOT NULL DEFAULT 0");
                // Both separator switches default to 0, so existing profiles keep the text and
                // structured barcode separators off after the upgrade.
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "EnableStructuredBarcodeSeparator", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "TextBreakRulesJson", "TEXT");
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "StructuredBarcodeRulesJson", "TEXT");
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "BarcodeSeparatorPattern", "TEXT");
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "FixedPageCount", "INTEGER NOT NULL DEFAULT 0");
                // Page-count limits per document; the defaults keep the historical
                // ≥1-page, unlimited, gap-1 behavior.
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "MinPagesPerDocument", "INTEGER NOT NULL DEFAULT 1");
                // A maximum of 0 stands for no upper limit, and together with a minimum of 1 and a
                // gap of 1 existing profiles keep separating as before.
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "MaxPagesPerDocument", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "MinSeparationBetweenBreaks", "INTEGER NOT NULL DEFAULT 1");
                // These two columns are already in the CREATE statement above, so the calls only
                // matter for SeparationProfiles tables made before those columns existed.
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "BlankPageConsecutiveCount", "INTEGER NOT NULL DEFAULT 1");
                await EnsureColumnExistsAsync(conn, "SeparationProfiles", "BlankPageDuplexGuard", "INTEGER NOT NULL DEFAULT 1");
                // The ScanProfiles and Batches references to a separation profile are plain TEXT
                // columns with no foreign key, since ADD COLUMN here adds no constraint.
                await EnsureColumnExistsAsync(conn, "Batches", "SeparationProfileId", "TEXT");
                await EnsureColumnExistsAsync(conn, "Batches", "SeparationOverrideJson", "TEXT");
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "SeparationProfileId", "TEXT");
                await EnsureColumnExistsAsync(conn, "Documents", "SourceSessionId", "TEXT");
                await EnsureColumnExistsAsync(conn, "Documents", "SourceGroupKey", "TEXT");
                await EnsureColumnExistsAsync(conn, "Documents", "IsAutoGenerated", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "Documents", "IsArchivedByResplit", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "ScanSessions", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "RawPages", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "PageBoundaries", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "TentativeDocuments", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "TentativeDocumentPages", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "ClassificationResults", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "FeedbackRecords", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "SignatureAppearanceProfiles", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "SignatureRecords", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "SignatureUserMappings", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "Version", "INTEGER NOT NULL DEFAULT 0");
                // Auto-* flags must apply to both new rows and existing rows of an
                // upgraded database, so they default to 1 here as well.
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "AutoRotate", "INTEGER NOT NULL DEFAULT 1");
                // On a database that went through the ScanProfiles ALTER chain above these are
                // no-ops, because the columns were added there with the same defaults.
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "AutoDespeckle", "INTEGER NOT NULL DEFAULT 1");
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "AutoHolePunchRemoval", "INTEGER NOT NULL DEFAULT 1");
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "AutoCornerHoleRemoval", "INTEGER NOT NULL DEFAULT 1");
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "AutoTearRemoval", "INTEGER NOT NULL DEFAULT 1");
                await EnsureColumnExistsAsync(conn, "ScanProfiles", "AutoRemoveBlankPages", "INTEGER NOT NULL DEFAULT 1");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "Version", "INTEGER NOT NULL DEFAULT 0");
                // Image-processing columns, so an upgraded database stays in sync with AppDbContext.
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "BlankPageDeleteThreshold", "REAL NOT NULL DEFAULT 98.5");
                // These defaults match the CREATE statement for ProcessingProfiles, so upgraded
                // and newly created tables give old rows the same values.
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "ScanDpi", "INTEGER NOT NULL DEFAULT 300");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "OrientationMinConfidence", "REAL NOT NULL DEFAULT 0.85");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "DespeckleMaxAreaAt300Dpi", "INTEGER NOT NULL DEFAULT 25");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "DespeckleMaxDimAt300Dpi", "INTEGER NOT NULL DEFAULT 7");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "HoleDiameterMmMin", "REAL NOT NULL DEFAULT 5.0");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "HoleDiameterMmMax", "REAL NOT NULL DEFAULT 12.0");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "HoleMarginMm", "REAL NOT NULL DEFAULT 15.0");
                // Existing profiles get the text 'Both' for HoleScope.
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "HoleScope", "TEXT NOT NULL DEFAULT 'Both'");
                await EnsureColumnExistsAsync(conn, "ProcessingProfiles", "ProtectedZonesJson", "TEXT");
                await EnsureColumnExistsAsync(conn, "ExportProfiles", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "MetadataTemplates", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "MetadataTemplates", "SpatialFingerprintJson", "TEXT");
                // The schema migrator runs at this point in the chain, so the version columns
                // below are checked against whatever tables exist once it has finished.
                await SqliteSchemaMigrator.MigrateAsync(conn);
                await EnsureColumnExistsAsync(conn, "MetadataFieldDefinitions", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "DocumentMetadataValues", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "AutoMetadataRules", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "QcHistories", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "ActivityLogs", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "AppSettings", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "DocumentVersions", "Version", "INTEGER NOT NULL DEFAULT 0");
                await EnsureColumnExistsAsync(conn, "DocumentVersionFiles", "Version", "INTEGER NOT NULL DEFAULT 0");

                // Đảm bảo các partial unique index tồn tại.
                await SqliteSchemaMigrator.EnsureAllPartialUniqueIndexesAsync(conn, message =>
                {
                });

                // Đảm bảo các index hiệu năng tồn tại trên database đã nâng cấp.
                await SqliteSchemaMigrator.EnsurePerformanceIndexesAsync(conn, message =>
                {
                });

                // Đối chiếu model EF với schema thực tế và bổ sung (chỉ ADD) các cột còn thiếu.
                try
                {
                    // Compares the EF model with the live schema and only adds missing columns; it
                    // runs last, so the explicit defaults chosen above are already in place before
                    // any column is added generically.
                    var reconcileResult = await RenreLin.Persistence.ModelSchemaReconciler.ReconcileAsync(dbContext, conn,
                        message => { });
                    // The ColumnsAdded count is read and then discarded; the delegate passed in
                    // also drops every message.
                    _ = reconcileResult.ColumnsAdded;
                }
                catch (Exception)
                {
                    /* Swallow - the EnsureColumnExistsAsync backfills above still cover the known cases. */
                }
            }

            // The connection is closed before the reset step, which needs the file free to copy
            // and delete it.
            conn.Close();
        }
        catch (Exception ex)
        {
            try
            {
                var logsDir = AppPaths.LogsRoot;
                Directory.CreateDirectory(logsDir);
                File.AppendAllText(Path.Combine(logsDir, "startup-db.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} schema upgrade error: {ex.Message}{Environment.NewLine}");
            }
            catch { }
        }

        // Thực hiện reset nếu cần
        if (needDbReset)
        {
            try
            {
                // Closes the EF connection and clears the pools so that no open handle blocks
                // copying or deleting the file.
                dbContext.Database.CloseConnection();
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // The reset goes ahead only when a backup path comes back; a null result, from a
                // missing file or a failed copy, leaves the database untouched.
                var backupPath = BackupDatabaseBeforeReset();
                if (backupPath is not null)
                {
                    // EnsureDeletedAsync deletes the file and EnsureCreatedAsync builds a fresh
                    // schema from the EF model; the old rows survive only in the .bak copy.
                    await dbContext.Database.EnsureDeletedAsync();
                    await dbContext.Database.EnsureCreatedAsync();
                }
                // else: không thao tác nếu không thể backup thành công
            }
            catch (Exception) { }
        }
        } // end required database startup

        try
        {
            // OCR setup is best-effort: when the trained data is not ready the engine is never
            // initialised, and any exception in this block is swallowed so the window still opens.
            var tessdataInit = _host.Services.GetRequiredService<TessdataInitializer>();
            var ensureResult = await tessdataInit.EnsureTessdataAsync();
            if (ensureResult.IsReady)
            {
                var ocrEngine = _host.Services.GetRequiredService<IOcrEngine>();
                // The engine and the geometry oracle below get the same data path from the
                // initializer.
                await ocrEngine.InitializeAsync(tessdataInit.TessdataPath);
                var oracle = _host.Services.GetRequiredService<IPageGeometryOracle>();
                // Only the Tesseract implementation receives the data path and the settings;
                // another IPageGeometryOracle implementation is left as it is.
                if (oracle is TesseractGeometryOracle tessOracle)
                {
                    tessOracle.DataPath = tessdataInit.TessdataPath;
                    // Apply the user-controlled enabled flag, fastMode and poolSize from AppSettings.
                    try
                    {
                        using var scope = _host.Services.CreateScope();
                        var settings = scope.ServiceProvider.GetRequiredService<IAppSettingsService>();
                        var enabledStr = await settings.GetValueAsync("UseOcrGeometryOracle");
                        // Enabled unless the stored value is "False" in any case. A missing or
                        // null value, or "false", "yes" or "0", gives: missing and "yes" enable
                        // it, "false" disables it, and "0" enables it, since only the word False
                        // is checked.
                        tessOracle.Enabled = !string.Equals(enabledStr, "False", StringComparison.OrdinalIgnoreCase);
                        var fastModeStr = await settings.GetValueAsync("OcrGeometryFastMode");
                        // FastMode is the opposite rule: on only when the value is "True" in any
                        // case, so a missing setting leaves fast mode off.
                        tessOracle.FastMode = string.Equals(fastModeStr, "True", StringComparison.OrdinalIgnoreCase);
                        var poolStr = await settings.GetValueAsync("OcrGeometryEnginePoolSize");
                        // Only a positive integer replaces the pool size: "4" sets 4, while "0",
                        // "-2" or "abc" keep the current value.
                        if (int.TryParse(poolStr, out var poolSize) && poolSize > 0)
                            tessOracle.PoolSize = poolSize;
                    }
                    catch { /* defaults stand if settings read fails */ }
                }
            }
        }
        catch (Exception) { }

        // Full-text search index initialisation; best-effort. A background rebuild is started
        // for small corpora when a reindex is needed.
        try
        {
            // The FTS initialisation uses its own scope, disposed when this try block ends.
            using var searchScope = _host.Services.CreateScope();
            var searchService = searchScope.ServiceProvider.GetRequiredService<SearchService>();
            await searchService.InitializeFtsAsync();
            // The automatic rebuild runs only when a reindex is needed and there are at most
            // 10,000 legacy rows: 10,000 rebuilds, 10,001 is left for later.
            if (searchService.NeedsReindex && searchService.LegacyRowCount <= 10_000)
            {
                // The rebuild is fire-and-forget and opens its own scope, because searchScope is
                // disposed as soon as this block exits while the task may still be running.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var reindexScope = _host.Services.CreateScope();
                        var s = reindexScope.ServiceProvider.GetRequiredService<SearchService>();
                        await s.RebuildFromOcrFilesAsync();
                    }
                    catch (Exception) { /* ignored — main app continues */ }
                });
            }
        }
        catch (Exception) { /* ignored — main app continues */ }

        // Bảo trì SQLite lúc khởi động; best-effort.
        try
        {
            using var maintenanceScope = _host.Services.CreateScope();
            // Startup maintenance runs in its own scope and any exception is swallowed, so it can
            // delay the window but never stop it from opening.
            var maintenanceService = maintenanceScope.ServiceProvider.GetRequiredService<SqliteMaintenanceService>();
            await maintenanceService.RunStartupMaintenanceAsync();
        }
        catch (Exception) { }

        // Resolving the singleton window only after the database is ready means its view model and
        // services are built against the upgraded schema.
        var mainWindow = _host.Services.GetRequiredService<MainWindow>();

        // Load and apply saved theme before the first window is shown
        var themeService = _host.Services.GetRequiredService<ThemeService>();
        // The theme is applied before Show so the window never appears in the default theme first;
        // this call is outside any try, so a failure goes to the dispatcher handler and ends
        // startup.
        await themeService.InitializeThemeAsync(mainWindow);

        // Áp dụng tỷ lệ hiển thị (scale) đã lưu.
        try
        {
            var uiScaleService = _host.Services.GetRequiredService<UiScaleService>();
            // A failure here is swallowed and the window opens at the default scale.
            await uiScaleService.InitializeAsync();
        }
        catch (Exception) { /* an toàn nếu service lỗi — ứng dụng tiếp tục ở 100% */ }

        // Chỉ hiển thị MainWindow sau khi theme và cảnh báo thư mục dữ liệu đã xong.
        if (_dataRootWarning is not null)
        {
            // The modal warning blocks until it is dismissed, so the main window appears only
            // after the user has seen the data-folder problem and the process diagnostics.
            MessageBox.Show(
                $"{_dataRootWarning}\n\nThư mục dữ liệu đang dùng:\n{_dataRoot}\n\n" +
                $"--- Chẩn đoán tiến trình ---\n" +
                RenreLin.Shared.ProcessDiagnostics.DescribeCurrentToken(),
                "Cảnh báo thư mục dữ liệu", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The window is shown first and the flag set second; from this point an unhandled
        // exception no longer ends the process.
        mainWindow.Show();
        _startupCompleted = true;
        // base.OnStartup raises the Startup event only after the main window is visible.
        base.OnStartup(e);
    }

    /// <summary>
    /// Thêm cột <paramref name="columnName"/> vào bảng <paramref name="tableName"/> nếu bảng tồn tại
    /// và chưa có cột đó. Mọi lỗi đều được bỏ qua.
    /// </summary>
    private static async Task EnsureColumnExistsAsync(System.Data.Common.DbConnection conn, string tableName, string columnName, string columnDef)
    {
        // Every failure is swallowed, so a caller can never tell an added column from a skipped or
        // failed one; only a later read of the schema reveals the outcome.
        try
        {
            using (var checkCmd = conn.CreateCommand())
            {
                checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=$name;";
                var nameParam = checkCmd.CreateParameter();
                nameParam.ParameterName = "$name";
                nameParam.Value = (object?)tableName ?? DBNull.Value;
                checkCmd.Parameters.Add(nameParam);
                var exists = await checkCmd.ExecuteScalarAsync();
                // A missing table returns quietly, which is why the backfill list can name tables
                // that older databases do not have yet.
                if (exists == null) return;
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + QuoteIdentifier(tableName) + ");";
            bool columnExists = false;
            using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // The match ignores case, so "version" already in the table counts as the
                    // column "Version" and no duplicate ADD COLUMN is tried.
                    if (reader.GetString(1).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        columnExists = true;
                        // Stops reading at the first match; the reader is disposed before the
                        // ALTER below runs on the same connection.
                        break;
                    }
                }
            }
            if (!columnExists)
            {
                using var alterCmd = conn.CreateCommand();
                // Table and column names are quoted, but columnDef is appended as written, because
                // it is a type clause such as "INTEGER NOT NULL DEFAULT 0".
                alterCmd.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN {QuoteIdentifier(columnName)} {columnDef};";
                await alterCmd.ExecuteNonQueryAsync();
            }
        }
        catch (Exception) { /* Bỏ qua nếu bảng hoặc cột đã tồn tại */ }
    }

    private static string QuoteIdentifier(string identifier)
    {
        // Doubles any embedded double quote and wraps the result in quotes: My"Tab becomes
        // "My""Tab", which SQLite reads back as the original name.
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Collects the environment details worth reporting when SQLite cannot open its file:
    /// the exact process/elevation, pointer width, temp folder and a write-test of every
    /// candidate database folder. Lets us diagnose data-folder failures remotely from a
    /// user's screenshot instead of guessing from logs.
    /// </summary>
    private static string DescribeDbEnvironment()
    {
        // Builds the text appended to the open-failure dialog; each line is independent, so a
        // failing probe costs only its own line.
        var sb = new System.Text.StringBuilder();
        // Reading the user or domain name can throw, so that line alone is wrapped and simply left
        // out on failure.
        try { sb.AppendLine($"Tiến trình: {Environment.UserDomainName}\\{Environment.UserName}"); } catch { }
        sb.AppendLine($"Độ rộng bit: {(Environment.Is64BitProcess ? "64-bit" : "32-bit")}");
        sb.AppendLine($"Thư mục dữ liệu đang dùng: {AppPaths.DataRoot}");
        sb.AppendLine($"Temp: {Path.GetTempPath()}");
        sb.AppendLine("--- Kiểm tra ghi ---");
        // Each candidate folder gets a write test; blank paths are skipped, and a failing folder
        // lists the access error returned through the out parameter.
        foreach (var (label, dir) in AppPaths.DiagnosticsCandidates())
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            sb.AppendLine(AppPaths.IsDirectoryWritable(dir, out var accessError)
                ? $"{label}: ghi được"
                : $"{label}: KHÔNG ghi được ({accessError})");
        }

        sb.AppendLine("--- Chẩn đoán tiến trình ---");
        // Ends with the same process-token description that the data-folder warning in OnStartup
        // uses.
        sb.Append(RenreLin.Shared.ProcessDiagnostics.DescribeCurrentToken());
        return sb.ToString();
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        try
        {
            // ReleaseMutex throws when the current thread does not own the mutex, for example in a
            // duplicate instance that never got ownership, so the call sits in a try.
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch { /* ignored — best-effort cleanup, app is shutting down anyway */ }
        // Dispose runs whether or not the release succeeded, and the field is nulled afterwards.
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;

        // async void: the host is stopped and disposed before base.OnExit runs, and the process
        // may exit while StopAsync is still awaiting.
        await _host.StopAsync();
        _host.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Tạo bản sao .bak của database hiện tại trước khi xoá và tạo lại schema
    /// khi phát hiện lệch giữa database đã có và model EF Core. Trả về null
    /// nếu backup thất bại hoặc database chưa tồn tại — caller dùng tín hiệu
    /// này để bỏ qua bước EnsureDeleted/EnsureCreated và tránh xoá file không
    /// thể phục hồi.
    /// </summary>
    private string? BackupDatabaseBeforeReset()
    {
        try
        {
            // A missing database file returns null, and the caller then skips the reset entirely.
            if (!File.Exists(_dbPath)) return null;
            var dir = Path.GetDirectoryName(_dbPath);
            // A path with no directory part cannot hold a sibling backup, so it returns null as
            // well.
            if (string.IsNullOrEmpty(dir)) return null;
            var stem = Path.GetFileNameWithoutExtension(_dbPath);
            // The timestamp uses UTC and the invariant culture, so for a file named data.db the
            // copy is data.pre_reset_ followed by the yyyyMMdd_HHmmss stamp and .bak, in the same
            // folder.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var backupFile = Path.Combine(dir, $"{stem}.pre_reset_{stamp}.bak");
            // overwrite: true means two resets within the same second reuse one backup name, and
            // the later copy replaces the earlier one.
            File.Copy(_dbPath, backupFile, overwrite: true);
            // Sao chép kèm file WAL/SHM nếu tồn tại để khôi phục nguyên trạng.
            foreach (var ext in new[] { "-wal", "-shm" })
            {
                var companion = _dbPath + ext;
                if (File.Exists(companion))
                {
                    try
                    {
                        // A failed copy of the -wal or -shm file is ignored; the main backup still
                        // counts, and its path is returned.
                        File.Copy(companion, backupFile + ext, overwrite: true);
                    }
                    catch { }
                }
            }
            // A non-null return is the signal OnStartup needs before it deletes and recreates the
            // database.
            return backupFile;
        }
        catch (Exception) { return null; }
    }
}
