/*
 * Scanner discovery, page import, page deletion and trash, page reordering and an emergency stop
 * for the scan workspace view model. A refresh resolves devices through the scan service host and
 * activates a remembered, single or fallback scanner, retrying discovery whenever the host accepts
 * a recovery for the exception raised. Long-running work such as file import takes its token from
 * a source linked to the shared emergency source, so the emergency stop can cancel it. Page
 * commands write through the page and document repositories, then reload the batch's pages so the
 * UI reflects the stored state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Scanner.Abstractions;
using RenreLin.Shared;
using RenreLin.Signing;
using RenreLin.Signing.Abstractions;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{

    public ObservableCollection<PageViewModel> SelectedDocumentPages { get; } = [];
    /// <summary>
    /// True while any long-running operation flag is set; the emergency stop uses it to choose
    /// between only reporting, a scan-only cancel and a full reset.
    /// </summary>
    public bool IsBusy => IsOcrRunning || IsScanning || IsImportingFiles || IsExporting || IsImageProcessing;
    /// <summary>
    /// Backs the CanExecute of the emergency stop command, so the command is enabled while work
    /// runs or while an image-editing tool is active.
    /// </summary>
    public bool CanEmergencyStop => IsBusy || HasActiveTool;

    /// <summary>
    /// A non-blank statusOverride replaces the status message the refresh would write on success.
    /// The loop retries discovery whenever activation throws and the host accepts a recovery for
    /// that exception; any other exception propagates to the caller.
    /// </summary>
    private async Task RefreshScannersCoreAsync(string? statusOverride = null)
    {
        var loc = LocalizationService.Instance;

        // An unparsable or missing stored preference falls back to Auto.
        if (!Enum.TryParse<ScanServiceBackend>(_settingsService.Current.ScanServicePreference, out var preference))
            preference = ScanServiceBackend.Auto;

        AvailableScanServiceBackends = _scanServiceHost.GetAvailableBackends();

        // A stored backend that is no longer available is reset to Auto and written back into the
        // current settings object.
        if (!AvailableScanServiceBackends.Contains(preference))
        {
            preference = ScanServiceBackend.Auto;
            _settingsService.Current.ScanServicePreference = preference.ToString();
        }

        SelectedScanServiceBackend = preference;

        // The in-memory selection wins over the persisted last scanner, so a refresh keeps the
        // device the user is using now.
        var preferredDeviceId = SelectedScanner?.Id ?? _settingsService.Current.LastScannerDeviceId;
        var preferredDeviceName = SelectedScanner?.Name ?? _settingsService.Current.LastScannerName;
        var preferredDriverKind = SelectedScanner?.Interface ?? _settingsService.Current.LastScannerDriverKind;
        // Only when an override message is given and there is neither a remembered name nor a
        // driver kind is the host asked to drop its preferred device; this applies to the first
        // pass only.
        var clearPreferredDevice = !string.IsNullOrWhiteSpace(statusOverride) && preferredDeviceName is null && preferredDriverKind is null;
        var recoverySummary = new System.Text.StringBuilder();

        while (true)
        {
            var resolutionResult = await _scanServiceHost.ResolveDevicesAsync(
                preference,
                preferredDeviceId: preferredDeviceId,
                preferredDeviceName: preferredDeviceName,
                preferredDriverKind: preferredDriverKind,
                clearPreferredDevice: clearPreferredDevice);
            var resolution = resolutionResult.Selection;
            // Later passes only clear the preferred device when a failed remembered activation
            // sets this again.
            clearPreferredDevice = false;

            AvailableScanners = [.. resolution.Devices];
            ActiveScanServiceBackend = resolution.ActiveBackend;

            // The diagnostics scope supplies the session and correlation ids shared by every
            // enumeration and selection log scope opened in this pass.
            using var enumerationDiagnostics = ScannerDiagnosticsScope.CreateForScanServiceDiscovery(
                resolution.PreferredBackend,
                resolution.ActiveBackend,
                resolution.Fallback,
                resolution.Attempts);
            using var enumerationScope = ScanLogScope.Create(
                sessionId: enumerationDiagnostics.SessionId,
                correlationId: enumerationDiagnostics.CorrelationId,
                driverKind: resolution.ActiveBackend.ToString(),
                stage: "Enumerating");
            foreach (var attempt in resolution.Attempts)
            {
                // A recoverable attempt is logged as skipped, because the host moved on to another
                // backend; any other attempt is logged as accepted.
                var attemptStatus = attempt.IsRecoverable ? "skipped" : "completed";
                using var attemptScope = ScanLogScope.Create(
                    sessionId: enumerationDiagnostics.SessionId,
                    correlationId: enumerationDiagnostics.CorrelationId,
                    driverKind: attempt.Backend.ToString(),
                    stage: "Enumerating",
                    outcome: attempt.IsRecoverable ? ScanLogOutcomes.Skipped : ScanLogOutcomes.Accepted);

                _logWriter.LogInformation(
                    "ScanServiceHost enumeration attempt: backend={Backend}, status={Status}, devices={DeviceCount}, readiness={Readiness}, failure={Failure}, outcome={Outcome}, message={Message}.",
                    attempt.Backend,
                    attemptStatus,
                    attempt.DeviceCount,
                    attempt.ReadinessBackend,
                    attempt.FailureCategory,
                    attempt.Outcome,
                    attempt.Reason ?? string.Empty);
            }
            using var chosenScope = ScanLogScope.Create(
                sessionId: enumerationDiagnostics.SessionId,
                correlationId: enumerationDiagnostics.CorrelationId,
                driverKind: resolution.ActiveBackend.ToString(),
                stage: "Selecting",
                outcome: ScanLogOutcomes.Selected);
            _logWriter.LogInformation(
                "ScanServiceHost backend selection: preference={Preference}, chosen={Chosen}, reason={Reason}, fallback={Fallback}.",
                resolution.PreferredBackend,
                resolution.ActiveBackend,
                resolution.Fallback?.Message ?? "none",
                resolution.Fallback is not null);

            var rememberedDevice = resolution.PreferredDevice;

            // With no devices the selection is cleared without saving anything, and the status
            // shows the host's recovery message or a generic text.
            if (AvailableScanners.Count == 0)
            {
                StatusText = resolutionResult.Recovery?.Message ?? loc["Scv.S037"];
                try
                {
                    await ActivateScannerAsync(null, adoptProfileSettings: false, applyRememberedDeviceSettings: false);
                }
                catch (Exception ex)
                {
                    if (!_scanServiceHost.TryApplyRecovery(ex, preference))
                    throw;
                    AppendScanServiceStartupRecovery(recoverySummary, ex);
                    continue;
                }

                // The SelectedScanner change notification is raised again at Loaded priority,
                // after the current binding pass, so bound controls pick up the final selection.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SelectedScanner)), System.Windows.Threading.DispatcherPriority.Loaded);
                break;
            }

            if (rememberedDevice is not null)
            {
                // Index of the first listed scanner matching the remembered id, name and driver
                // kind, or -1 when none matches.
                var matchedIndex = AvailableScanners
                    .Select((scanner, index) => new { scanner, index })
                    .Where(x => MatchesRememberedScanner(x.scanner, preferredDeviceId, preferredDeviceName, preferredDriverKind))
                    .Select(x => x.index)
                    .DefaultIfEmpty(-1)
                    .First();

                AppLogger.Info($"[ScanWorkspaceViewModel] RefreshScannersAsync rememberedScanner matchedIndex={matchedIndex} preferredDeviceName={preferredDeviceName} preferredDriverKind={preferredDriverKind}");

                if (matchedIndex >= 0)
                {
                    try
                    {
                        AppLogger.Info($"[ScanWorkspaceViewModel] RefreshScannersAsync ActivateScannerAsync starting");
                        await ActivateScannerAsync(AvailableScanners[matchedIndex], adoptProfileSettings: false);
                        AppLogger.Info($"[ScanWorkspaceViewModel] RefreshScannersAsync ActivateScannerAsync finished");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Info($"[ScanWorkspaceViewModel] RefreshScannersAsync remembered activation exception: {ex}");
                        // After a failed remembered activation the device id is dropped and the
                        // next resolve clears the preferred device, so the retry does not keep
                        // choosing the same device.
                        if (!_scanServiceHost.TryApplyRecovery(ex, preference))
                            throw;
                        AppendScanServiceStartupRecovery(recoverySummary, ex);
                        preferredDeviceId = null;
                        clearPreferredDevice = true;
                        continue;
                    }

                    // Reached only after a successful activation; the default status combines the
                    // number of scanners found with the remembered device's label.
                    StatusText = statusOverride ?? loc.Format("Scv.S191", [AvailableScanners.Count, rememberedDevice.DisplayLabel]);
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SelectedScanner)), System.Windows.Threading.DispatcherPriority.Loaded);
                    break;
                }

                AppLogger.Info($"[ScanWorkspaceViewModel] RefreshScannersAsync rememberedScanner not matched, falling back to ResolvePreferredScannerFixedAsync");
                // The status names the remembered device even though it was not matched; the
                // actual choice is left to the post-discovery rule.
                StatusText = statusOverride ?? loc.Format("Scv.S191", [AvailableScanners.Count, rememberedDevice.DisplayLabel]);
                try
                {
                    await ResolvePreferredScannerFixedAsync();
                }
                catch (Exception ex)
                {
                    if (!_scanServiceHost.TryApplyRecovery(ex, preference))
                        throw;
                    AppendScanServiceStartupRecovery(recoverySummary, ex);
                    continue;
                }

                System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SelectedScanner)), System.Windows.Threading.DispatcherPriority.Loaded);
                break;
            }

            // First run case: nothing remembered in settings and exactly one online scanner, so it
            // is chosen and, through the default argument, saved as the remembered scanner.
            if (string.IsNullOrWhiteSpace(_settingsService.Current.LastScannerName)
                && string.IsNullOrWhiteSpace(_settingsService.Current.LastScannerDriverKind)
                && AvailableScanners.Count == 1
                && AvailableScanners[0].IsOnline)
            {
                StatusText = statusOverride ?? loc.Format("Scv.S191", [AvailableScanners.Count, AvailableScanners[0].DisplayLabel]);
                try
                {
                    await ActivateScannerAsync(AvailableScanners[0], adoptProfileSettings: false);
                }
                catch (Exception ex)
                {
                    if (!_scanServiceHost.TryApplyRecovery(ex, preference))
                        throw;
                    AppendScanServiceStartupRecovery(recoverySummary, ex);
                    continue;
                }

                System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SelectedScanner)), System.Windows.Threading.DispatcherPriority.Loaded);
                break;
            }

            // AvailableScanners holds at least one device here, because the empty case has already
            // left the loop.
            StatusText = statusOverride ?? loc.Format("Scv.S191", [AvailableScanners.Count, AvailableScanners[0].DisplayLabel]);
            try
            {
                await ResolvePreferredScannerFixedAsync();
            }
            catch (Exception ex)
            {
                if (!_scanServiceHost.TryApplyRecovery(ex, preference))
                    throw;
                AppendScanServiceStartupRecovery(recoverySummary, ex);
                continue;
            }

            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => OnPropertyChanged(nameof(SelectedScanner)), System.Windows.Threading.DispatcherPriority.Loaded);
            break;
        }
    }

    // Dịch vụ quét: giao thức (backend) ưu tiên, giao thức đang dùng, máy quét đã nhớ.
    public IReadOnlyList<ScanServiceBackend> AvailableScanServiceBackends { get; private set; } = [];
    public ScanServiceBackend SelectedScanServiceBackend { get; private set; }
    public ScanServiceBackend ActiveScanServiceBackend { get; private set; }

    /// <summary>
    /// Created lazily on first access with the backing field, so the host and settings service are
    /// built only when a refresh or activation needs them.
    /// </summary>
    private ScanServiceHost _scanServiceHost => field ??= new(_scannerService);
    private ScannerSettingsService _settingsService => field ??= new(_appSettingsService);
    private ILogger _logWriter
    {
        get
        {
            if (field is null)
            {
                // The logger is resolved once from a short-lived scope and cached in the backing
                // field for every later call.
                using var scope = _scopeFactory.CreateScope();
                field = scope.ServiceProvider.GetRequiredService<ILogger<ScanWorkspaceViewModel>>();
            }
            return field;
        }
    }

    /// <summary>
    /// Chọn máy quét cho không gian quét. adoptProfileSettings: áp hồ sơ quét đang chọn cho máy ngay;
    /// applyRememberedDeviceSettings: ghi nhớ máy này cho lần mở sau.
    /// </summary>
    private async Task ActivateScannerAsync(ScannerInfo? scanner, bool adoptProfileSettings, bool applyRememberedDeviceSettings = true)
    {
        if (!IsScanning && SelectedScanner is not null && !SelectedScanner.IsSameDeviceAs(scanner))
            _scannerService.Disconnect();

        SelectedScanner = scanner;
        _scannerStatusService?.ApplyDiscovery(AvailableScanners, SelectedScanner);
        if (adoptProfileSettings)
            SyncWarmScannerSession(0);

        // A null scanner or a caller that disables remembering stops here, so the persisted last
        // scanner stays as it was.
        if (scanner is null || !applyRememberedDeviceSettings)
            return;

        var settings = _settingsService.Current;
        settings.LastScannerDeviceId = scanner.Id;
        settings.LastScannerName = scanner.Name;
        settings.LastScannerDriverKind = scanner.Interface;
        await _settingsService.SaveRememberedScannerAsync();
    }

    // Không khớp máy đã nhớ: chọn như sau một lần dò (giữ máy đang chọn nếu còn, nếu không lấy máy local đang bật).
    private Task ResolvePreferredScannerFixedAsync()
        => ActivateScannerAsync(
            ScannerService.SelectScannerAfterDiscovery(AvailableScanners, SelectedScanner ?? _lastKnownSelectedScanner),
            adoptProfileSettings: false);

    /// <summary>
    /// Returns false when both id and name are null. Otherwise it builds a probe ScannerInfo,
    /// filling missing parts with empty strings, and defers to IsSameDeviceAs for the comparison.
    /// </summary>
    internal static bool MatchesRememberedScanner(ScannerInfo scanner, string? deviceId, string? name, string? driverKind)
        => (deviceId ?? name) is not null
           && scanner.IsSameDeviceAs(new ScannerInfo(deviceId ?? string.Empty, name ?? string.Empty, string.Empty, driverKind ?? string.Empty, false));

    /// <summary>
    /// Collects the exception message into the run's summary and logs the warning before the caller
    /// retries discovery.
    /// </summary>
    private void AppendScanServiceStartupRecovery(StringBuilder summary, Exception ex)
    {
        summary.AppendLine(ex.Message);
        _logWriter.LogWarning(ex, "ScanServiceHost recovery: retrying scanner discovery without the remembered device.");
    }


    [RelayCommand]
    private void CancelScan()
    {
        // Cancelling a scan goes through the same routine as the emergency stop, so scan-only and
        // full-reset handling are shared.
        EmergencyStop();
    }

    /// <summary>
    /// Emergency stop: cancels ALL active operations and resets image-modification
    /// mode flags (crop / erase / split) so the workspace returns to a clean state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEmergencyStop))]
    private void EmergencyStop()
    {
        var loc = LocalizationService.Instance;

        // Nothing running and no tool active: only a status message is shown.
        if (!IsBusy && !HasActiveTool)
        {
            StatusText = loc["Scv.S058"];
            return;
        }

        // Scan-only case. A scan source exists that is either not yet cancelled or no longer
        // scanning, and no other operation or tool is active. Only the scan token is cancelled and
        // auto-scan is stopped; the emergency source and the other flags are left untouched.
        if (_scanCts != null && (!_scanCts.IsCancellationRequested || !IsScanning))
        {
            if (!IsOcrRunning && !IsExporting && !IsImportingFiles && !IsImageProcessing && !HasActiveTool)
            {
                try
                {
                    _scanCts.Cancel();
                }
                catch
                {
                }

                IsAutoScanEnabled = false;
                RequestAutoScanStop();
                ScanProgressText = loc["scanstop.S001"];
                StatusText = loc["scanstop.S001"];
                return;
            }
        }

        // Full reset. Each cancel is wrapped on its own, so one source that throws, for example
        // because it was already disposed, does not stop the others from being cancelled.
        try { _emergencyCts.Cancel(); } catch { }
        try { _scanCts?.Cancel(); } catch { }
        try { _selectionCancellationSource?.Cancel(); } catch { }
        try { _reSplitDebounceCts?.Cancel(); } catch { }
        IsAutoScanEnabled = false;
        RequestAutoScanStop();

        try { DisposeBreakPointSession(); } catch { }

        try { CancelActiveTool(); } catch { }

        // The flags are cleared directly, without waiting for the cancelled operations to unwind.
        IsScanning = false;
        IsOcrRunning = false;
        IsExporting = false;
        IsImportingFiles = false;
        IsImageProcessing = false;
        ScanProgressText = string.Empty;
        OcrProgressText = string.Empty;
        StatusText = loc["Scv.S195"];

        // The emergency and selection sources are replaced after cancelling them. Tokens linked
        // later through CreateLinkedOperationCts then start uncancelled, while operations that are
        // already running keep the old, cancelled token.
        try { _emergencyCts.Dispose(); } catch { }
        _emergencyCts = new CancellationTokenSource();
        try { _selectionCancellationSource?.Dispose(); } catch { }
        _selectionCancellationSource = new CancellationTokenSource();
        RefreshBusyState();
    }

    /// <summary>
    /// Releases the scanner connection on user request.
    /// Best-effort; never throws.
    /// </summary>
    public void ReleaseScannerOnUserRequest()
    {
        // Errors from resetting the connection are swallowed, so the caller never sees an
        // exception.
        try
        {
            _scannerService.ResetConnection();
        }
        catch
        {
        }
    }

    /// <summary>
    /// True while crop, erase, split or the selector tool is active.
    /// </summary>
    private bool HasActiveTool => IsCropModeActive || IsEraseModeActive || IsSplitModeActive || IsSelectorToolActive;

    /// <summary>
    /// The returned source is cancelled by the emergency stop and, when given, by the caller's
    /// local source. It must be created after any earlier emergency stop, because it links to the
    /// _emergencyCts instance that exists at that moment.
    /// </summary>
    private CancellationTokenSource CreateLinkedOperationCts(CancellationTokenSource? localCts = null)
    {
        return localCts is null
            ? CancellationTokenSource.CreateLinkedTokenSource(_emergencyCts.Token)
            : CancellationTokenSource.CreateLinkedTokenSource(_emergencyCts.Token, localCts.Token);
    }

    private static string GetInnermostMessage(Exception ex) => RenreLin.Shared.ExceptionDiagnostics.GetInnermostMessage(ex);

    [RelayCommand]
    private async Task ImportPageFromFileAsync(object? parameter = null)
    {
        // Stops early when the Scan feature is not allowed or no project and batch are selected.
        if (!EnsureFeatureAllowed("Scan"))
        {
            return;
        }

        if (SelectedProject == null || SelectedBatch == null)
        {
            StatusText = LocalizationService.Instance["Scv.S123"];
            return;
        }

        // Determine import target
        Document? targetDoc = null;
        if (parameter is DocumentNode dn)
        {
            targetDoc = dn.Document;
            SelectedDocument = dn.Document;
            SelectedDocumentNode = dn;
        }
        else if (parameter is Document doc)
        {
            targetDoc = doc;
            SelectedDocument = doc;
            SelectedDocumentNode = Documents.FirstOrDefault(d => d.Document.Id == doc.Id);
        }
        else if (SelectedDocument != null)
        {
            targetDoc = SelectedDocument;
        }

        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = LocalizationService.Instance["Scv.S114"],
            Title = targetDoc != null ? LocalizationService.Instance.Format("ScvI.T033", targetDoc.Title) : LocalizationService.Instance["Scv.S029"],
            Multiselect = true
        };

        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        var selectedFiles = openFileDialog.FileNames;
        if (selectedFiles == null || selectedFiles.Length == 0)
        {
            return;
        }

        // Sorted naturally: "1.png" before "10.png".
        var sortedFiles = selectedFiles
            .OrderBy(f => Regex.Replace(Path.GetFileName(f), @"\d+", m => m.Value.PadLeft(10, '0')),
                     StringComparer.OrdinalIgnoreCase)
            .ToList();

        var preparedDocs = new List<PreparedScanDocument>();
        var skippedReasons = new List<string>();
        var filesToImport = new List<string>();
        var importedFromPdf = false;

        try
        {
            IsImportingFiles = true;
            ImportOverlayIsIndeterminate = true;
            ImportProgressPercent = 0;
            StatusText = LocalizationService.Instance["Scv.S165"];

            using var localImportCts = new CancellationTokenSource();
            using var linkedImportCts = CreateLinkedOperationCts(localImportCts);
            var importCt = linkedImportCts.Token;

            var tempRoot = AppPaths.TempRoot;
            Directory.CreateDirectory(tempRoot);

            foreach (var file in sortedFiles)
            {
                importCt.ThrowIfCancellationRequested();
                var displayName = Path.GetFileName(file);
                ImportProgressText = LocalizationService.Instance.Format("ScanWorkspace.PdfImportExtracting", displayName);
                StatusText = ImportProgressText;

                // Each selected file is prepared into one or more page files; a PDF can produce
                // several. A failed file is disposed at once and recorded with its reason instead
                // of aborting the import.
                var prepared = await IncomingScanFilePreparer.PrepareAsync(file, tempRoot, importCt);
                if (!prepared.Success)
                {
                    skippedReasons.Add($"{displayName}: {prepared.FailureReason}");
                    prepared.Dispose();
                    continue;
                }

                preparedDocs.Add(prepared);
                filesToImport.AddRange(prepared.PageFiles);
                // Any PDF among the inputs forces the later break analysis even when automatic
                // document break is off.
                if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    importedFromPdf = true;
                }
            }

            // When nothing usable remains, the status shows at most the first two skip reasons
            // joined by " | ".
            if (filesToImport.Count == 0)
            {
                StatusText = skippedReasons.Count > 0
                    ? string.Join(" | ", skippedReasons.Take(2))
                    : LocalizationService.Instance["Scv.S069"];
                return;
            }

            var activeStoragePath = ResolveActiveStoragePath();
            var originalsDir = _storageService.GetOriginalsPath(activeStoragePath, SelectedBatch.Code);
            Directory.CreateDirectory(originalsDir);

            // If no target document selected, find or create one
            if (targetDoc is null)
            {
                var existingDocs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id, importCt);
                targetDoc = existingDocs.OrderBy(d => d.SortOrder).LastOrDefault();

                if (targetDoc is null)
                {
                    var newDoc = new Document
                    {
                        Code = $"DOC_{DateTime.Now:yyyyMMdd}_{SelectedBatch.Code}_{Guid.NewGuid().ToString("N")[..6]}",
                        BatchId = SelectedBatch.Id,
                        Title = LocalizationService.Instance["Scv.S107"],
                        DocumentType = SelectedScanProfile?.MetadataTemplate is not null ? SelectedScanProfile.MetadataTemplate.DocumentType : "CCCD",
                        IsAutoGenerated = true
                    };
                    targetDoc = await _documentRepository.AddAsync(newDoc, importCt);
                }

                SelectedDocument = targetDoc;
                SelectedDocumentNode = Documents.FirstOrDefault(d => d.Document.Id == targetDoc.Id);
            }

            // Now import pages sequentially with progress tracking
            var total = filesToImport.Count;
            var successCount = 0;
            var failCount = 0;
            var importedPages = new List<Page>();

            // One UTC timestamp is shared by every file name in this import run.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");

            for (var i = 0; i < total; i++)
            {
                importCt.ThrowIfCancellationRequested();

                var file = filesToImport[i];
                ImportOverlayIsIndeterminate = false;
                // The percentage before a file is i*100/total and after it is (i+1)*100/total. For
                // example, with four files the second file moves the bar from 25 to 50.
                ImportProgressPercent = total > 0 ? (i * 100.0 / total) : 0;

                var progressMsg = total > 1
                    ? LocalizationService.Instance.Format("ScvI.T034", i + 1, total, Path.GetFileName(file))
                    : LocalizationService.Instance.Format("ScvI.T035", Path.GetFileName(file));
                ImportProgressText = progressMsg;
                StatusText = progressMsg;

                try
                {
                    // A file whose header ImageSharp cannot identify counts as failed and is not
                    // copied.
                    var info = await SixLabors.ImageSharp.Image.IdentifyAsync(file, importCt);
                    if (info is null)
                    {
                        failCount++;
                        continue;
                    }

                    var ext = Path.GetExtension(file);
                    var shortGuid = Guid.NewGuid().ToString("N")[..6];
                    // The copy is named import_<timestamp>_<1-based index as three digits>_<6 hex
                    // chars><original extension>, so files from one run sort by their import
                    // order.
                    var newFileName = $"import_{timestamp}_{i + 1:D3}_{shortGuid}{ext}";
                    var destPath = Path.Combine(originalsDir, newFileName);
                    File.Copy(file, destPath, overwrite: true);

                    // The first successful page of this run is flagged for the page registration
                    // step.
                    var isFirstPage = successCount == 0;
                    var width = info.Width;
                    var height = info.Height;
                    var stampedDpi = SelectedScanProfile?.Resolution > 0 ? SelectedScanProfile.Resolution : 300;
                    // Resolution is read from the file metadata; files without it, or with
                    // values outside 50-2400 DPI, fall back to the profile resolution (300 when unset).
                    var horizontalDpi = info.Metadata.HorizontalResolution * info.Metadata.ResolutionUnits switch
                    {
                        SixLabors.ImageSharp.Metadata.PixelResolutionUnit.PixelsPerMeter => 0.0254,
                        SixLabors.ImageSharp.Metadata.PixelResolutionUnit.PixelsPerCentimeter => 2.54,
                        _ when ext.Equals(".png", StringComparison.OrdinalIgnoreCase) => 0, // PNG không có pHYs: ImageSharp báo 96 mặc định
                        _ => 1
                    };
                    // An AspectRatio unit or a result outside 50 to 2400 falls back to the profile
                    // DPI. PNG files in non-metric units yield 0 and therefore always fall back.
                    var detectedDpi = info.Metadata.ResolutionUnits != SixLabors.ImageSharp.Metadata.PixelResolutionUnit.AspectRatio
                        && horizontalDpi >= 50
                        && horizontalDpi <= 2400
                        ? (int)Math.Round(horizontalDpi)
                        : stampedDpi;

                    var vm = await ProcessAndRegisterPageAsync(destPath, newFileName, targetDoc, isFirstPage, width, height, detectedDpi, importCt, true);
                    if (vm is not null)
                    {
                        importedPages.Add(vm.Page);
                    }
                    // Counted as a success even when registration returns no view model; such a
                    // page is then not passed to the break analysis.
                    successCount++;

                    // Update progress to show completion for this file
                    ImportProgressPercent = (i + 1) * 100.0 / total;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    failCount++;
                }
            }

            importCt.ThrowIfCancellationRequested();

            // After successful import, trigger document separation if breaks were detected
            if ((IsAutoDocumentBreakEnabled || importedFromPdf) && importedPages.Count > 0)
            {
                await AnalyzeAndSplitImportedPagesAsync(importedPages, importCt, parameter == null);
            }
            else if (parameter == null && IsAutoDocumentBreakEnabled && successCount > 0)
            {
                importCt.ThrowIfCancellationRequested();
                await RunDocumentSeparationAsync();
            }

            // Reached when cancellation arrived during the separation step without an exception,
            // so the status shows how many of the total pages were imported.
            if (importCt.IsCancellationRequested)
            {
                StatusText = LocalizationService.Instance.Format("ScvI.T036", successCount, total);
            }
            else if (failCount > 0)
            {
                StatusText = LocalizationService.Instance.Format("ScvI.T037", successCount, total, targetDoc.Title, failCount);
            }
            else
            {
                StatusText = total == 1
                    ? LocalizationService.Instance.Format("ScvI.T038", targetDoc.Title)
                    : LocalizationService.Instance.Format("ScvI.T039", successCount, targetDoc.Title);
            }

            // The skip note is appended to whichever result message was chosen, using the first
            // skip reason.
            if (skippedReasons.Count > 0)
            {
                StatusText += " " + LocalizationService.Instance.Format(
                    "ScanWorkspace.ImportSkippedFiles",
                    skippedReasons.Count,
                    skippedReasons[0]);
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["Scv.S196"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T040", ex.Message);
        }
        finally
        {
            IsImportingFiles = false;
            ImportOverlayIsIndeterminate = true;
            ImportProgressPercent = 0;
            ImportProgressText = string.Empty;
            foreach (var prepared in preparedDocs)
            {
                prepared.Dispose();
            }
        }
    }

    [RelayCommand]
    private async Task DeletePageAsync(object? parameter = null)
    {
        if (SelectedBatch is null)
        {
            return;
        }

        var loc = LocalizationService.Instance;
        var pagesToProcess = new List<PageViewModel>();

        if (parameter is PageViewModel pVm)
        {
            pagesToProcess.Add(pVm);
        }
        else if (parameter is Page page)
        {
            // Entities without a loaded view model are skipped.
            var matchedVm = FindPageViewModel(page.Id);
            if (matchedVm != null)
                pagesToProcess.Add(matchedVm);
        }
        else if (parameter is System.Collections.IList list)
        {
            foreach (var item in list)
            {
                if (item is PageViewModel itemVm)
                {
                    pagesToProcess.Add(itemVm);
                }
                else if (item is Page itemPage)
                {
                    var matchedVm = FindPageViewModel(itemPage.Id);
                    if (matchedVm != null)
                        pagesToProcess.Add(matchedVm);
                }
            }
        }
        else
        {
            var selectedPagesList = SelectedDocumentPages?
                .Where(p => p.IsSelectedForProcessing)
                .ToList() ?? [];

            if (selectedPagesList.Count > 0)
            {
                pagesToProcess.AddRange(selectedPagesList);
            }
            else if (SelectedPage is not null)
            {
                pagesToProcess.Add(SelectedPage);
            }
        }

        if (pagesToProcess.Count == 0)
        {
            return;
        }

        var pagesToTrash = pagesToProcess.Where(p => !p.IsDeleted).ToList();
        var pagesToPurge = pagesToProcess.Where(p => p.IsDeleted).ToList();
        var trashIdsForUndo = pagesToTrash.Select(p => p.Id).ToList();
        var undoBatchId = SelectedBatch.Id;

        // The confirmation text depends on the mix: purge plus trash, purge only, several pages to
        // trash, or a single page.
        string message;
        if (pagesToPurge.Count > 0 && pagesToTrash.Count > 0)
        {
            message = loc.Format("ScanWorkspace.ConfirmPurgeAndDeleteSelected", pagesToPurge.Count, pagesToTrash.Count);
        }
        else if (pagesToPurge.Count > 0)
        {
            message = loc.Format("ScanWorkspace.ConfirmPurgeSelected", pagesToPurge.Count);
        }
        else if (pagesToTrash.Count > 1)
        {
            message = loc.Format("ScvI.T041", pagesToTrash.Count);
        }
        else
        {
            message = loc["ScanWorkspace.ConfirmDeletePageMessage"];
        }

        var confirm = System.Windows.MessageBox.Show(
            message,
            loc["ScanWorkspace.ConfirmDeletePageTitle"],
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        foreach (var targetVm in pagesToTrash)
        {
            // These deletes keep the rows, since the undo below restores the same ids by clearing
            // IsDeleted.
            await _pageRepository.DeleteAsync(targetVm.Id);
        }

        var purged = 0;
        if (pagesToPurge.Count > 0)
        {
            foreach (var purgeVm in pagesToPurge)
            {
                // Files are removed before the database rows of the purged pages.
                TryDeletePageFiles(purgeVm.Page);
            }

            var purgeIds = pagesToPurge.Select(p => p.Id).ToList();
            purged = await _pageRepository.PurgeDeletedByIdsAsync(purgeIds);
        }

        await LoadPagesAsync(SelectedBatch.Id);
        UpdateSelectedProcessingPagesState();

        // Undo is offered only when the action purged nothing, because purged rows and files
        // cannot be restored. The batch id is captured so undo and redo still reach the right
        // batch after the selection changes.
        if (trashIdsForUndo.Count > 0 && pagesToPurge.Count == 0)
        {
            PushStructuralUndo(
                loc["ScanWorkspace.UndoActionDeletePages"],
                undo: async () =>
                {
                    var docs = await _documentRepository.GetByBatchIdAsync(undoBatchId);
                    var docIds = docs.Select(d => d.Id).ToList();
                    if (docIds.Count > 0)
                    {
                        // Deleted rows are included so the trashed pages can be found and
                        // restored.
                        var allPages = await _pageRepository.GetByDocumentIdsAsync(docIds, includeDeleted: true);
                        foreach (var id in trashIdsForUndo)
                        {
                            var ent = allPages.FirstOrDefault(p => p.Id == id);
                            if (ent != null)
                            {
                                ent.IsDeleted = false;
                                ent.DeletedAt = null;
                                await _pageRepository.UpdateAsync(ent);
                            }
                        }
                    }
                    await LoadPagesAsync(undoBatchId);
                    UpdateSelectedProcessingPagesState();
                },
                redo: async () =>
                {
                    foreach (var id in trashIdsForUndo)
                    {
                        await _pageRepository.DeleteAsync(id);
                    }
                    await LoadPagesAsync(undoBatchId);
                    UpdateSelectedProcessingPagesState();
                });
        }

        // The purge count takes priority in the status; otherwise the message depends on whether
        // one or several pages were trashed.
        StatusText = purged > 0
            ? loc.Format("ScanWorkspace.PurgeSelectedDone", purged)
            : (pagesToTrash.Count > 1
                ? loc.Format("ScvI.T042", pagesToTrash.Count)
                : loc["Scv.S212"]);
    }

    /// <summary>
    /// Permanently removes the trashed pages of the selected batch: database rows plus image and thumbnail files.
    /// </summary>
    [RelayCommand]
    private async Task EmptyDeletedPagesTrashAsync()
    {
        if (SelectedBatch is null)
        {
            return;
        }

        var loc = LocalizationService.Instance;

        List<Page> allDeleted;
        // Collects every trashed page across the documents of the selected batch; a batch without
        // documents yields an empty list.
        var batchDocIds = (await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id)).Select(d => d.Id).ToList();
        if (batchDocIds.Count == 0)
            allDeleted = [];
        else
        {
            var pagesInBatch = await _pageRepository.GetByDocumentIdsAsync(batchDocIds, includeDeleted: true);
            allDeleted = pagesInBatch.Where(p => p.IsDeleted).ToList();
        }
        // An empty trash only resets the counter and reports it, without asking for confirmation.
        if (allDeleted.Count == 0)
        {
            DeletedPagesCount = 0;
            StatusText = loc["ScanWorkspace.TrashEmpty"];
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            loc.Format("ScanWorkspace.ConfirmEmptyTrash", allDeleted.Count),
            loc["ScanWorkspace.EmptyTrash"],
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The purge is scoped by the documents that hold trashed pages, not by page ids.
        var affectedDocIds = allDeleted
            .Select(p => p.DocumentId)
            .Distinct()
            .ToList();

        var deletedFiles = 0;
        // Files are deleted before the rows are purged. If the purge throws, the status shows the
        // innermost exception message and the page list is not reloaded.
        foreach (var page in allDeleted)
        {
            deletedFiles += TryDeletePageFiles(page);
        }

        int purged;
        try
        {
            purged = await _pageRepository.PurgeDeletedAsync(affectedDocIds);
        }
        catch (Exception ex)
        {
            StatusText = loc.Format("ScanWorkspace.EmptyTrashError", GetInnermostMessage(ex));
            return;
        }

        await LoadPagesAsync(SelectedBatch.Id);
        UpdateSelectedProcessingPagesState();

        StatusText = loc.Format("ScanWorkspace.EmptyTrashDone", purged);
        _ = deletedFiles;
    }

    /// <summary>
    /// Tries the original, processed and thumbnail paths and returns how many existing files were
    /// removed (0 to 3). Blank paths are skipped, and an error on one file is ignored so the
    /// remaining files are still attempted.
    /// </summary>
    private static int TryDeletePageFiles(Page page)
    {
        var candidates = new[]
        {
            page.OriginalFilePath,
            page.ProcessedFilePath,
            page.ThumbnailPath
        };

        var deleted = 0;
        foreach (var filePath in candidates)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                continue;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    deleted++;
                }
            }
            catch (Exception)
            {
            }
        }

        return deleted;
    }

    [RelayCommand]
    private async Task MoveUpAsync()
    {
        if (SelectedPage is null || SelectedBatch is null)
        {
            return;
        }

        // Index 0 or a page that is not in Pages leaves the order unchanged.
        var index = Pages.IndexOf(SelectedPage);
        if (index <= 0)
        {
            return;
        }

        // The move is applied to the observable collection first, then the whole collection is
        // passed on so the new order is persisted.
        Pages.Move(index, index - 1);
        await ReorderPagesAsync(Pages);
    }

    [RelayCommand]
    private async Task MoveDownAsync()
    {
        if (SelectedPage is null || SelectedBatch is null)
        {
            return;
        }

        var index = Pages.IndexOf(SelectedPage);
        // A page that is not in the list, or is already the last one, is not moved.
        if (index < 0 || index >= Pages.Count - 1)
        {
            return;
        }

        Pages.Move(index, index + 1);
        await ReorderPagesAsync(Pages);
    }
}
