/*
 * Rescans one page, refreshes the scanner list and resolves the separation profile for this
 * workspace view model. ScanAsync passes quota and scanner-hardware checks, applies the scan
 * profile as single-page and keeps only the first streamed image. It saves that image as a new
 * original with a thumbnail, updates the existing page row in place, deletes the page's old files
 * and queues the page for background processing. RefreshAvailableScannersAsync rebuilds the
 * scanner list, restores the selection and disconnects when the selected device changes.
 * ResolveSeparationProfileAsync picks a profile from the selected scan profile, the organisation
 * or a batch-level fallback. IsScanning, StatusText and the progress properties are shared between
 * these methods.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Scanner.Abstractions;
using RenreLin.Worker;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The page comes from a PageViewModel, a Page or, failing both, the selected page. The method
    /// returns silently when a page, scanner, project or batch is missing. The checks before the
    /// try never set IsScanning, so the finally block only resets state set from this point on.
    /// </summary>
    private async Task ScanAsync(object? parameter)
    {
        if (!EnsureFeatureAllowed("Scan")) return;

        // The quota check runs before any device work. The dialog is shown only when a WPF
        // Application exists; the status text is always set.
        if (!_licenseManager.ValidatePhysicalPageQuota(out var quotaMessage))
        {
            StatusText = quotaMessage!;
            if (System.Windows.Application.Current != null)
            {
                MessageBox.Show(quotaMessage!, LocalizationService.Instance["Scv.S096"], MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        Page? page = null;
        if (parameter is PageViewModel pvm) page = pvm.Page;
        else if (parameter is Page p) page = p;
        else page = SelectedPage?.Page;

        if (page == null || SelectedScanner == null || SelectedProject == null || SelectedBatch == null) return;

        // The first hardware check uses the serial number and name of the scanner picked in the
        // UI, before any connection is made.
        var (isHardwareAuth, hardwareErrorMsg) = _licenseManager.ValidateScannerHardware(SelectedScanner?.SerialNumber, SelectedScanner?.Name);
        if (!isHardwareAuth)
        {
            StatusText = hardwareErrorMsg;
            MessageBox.Show(hardwareErrorMsg, LocalizationService.Instance["Scv.S096"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Progress state is set just before the try, so the finally block resets it on every path
        // that reaches it.
        IsScanning = true;
        ScanProgressPercent = 0;
        ScanProgressText = LocalizationService.Instance["Scv.S169"];
        StatusText = LocalizationService.Instance["Scv.S172"];

        using var actionCts = new CancellationTokenSource();
        // ct comes from the linked source built around actionCts and cancels connecting and the
        // scan stream; it does not stop the save or database steps, which use
        // CancellationToken.None.
        using var linkedCts = CreateLinkedOperationCts(actionCts);
        var ct = linkedCts.Token;

        try
        {
            // 1. Scanner pairing & configuration
            var device = await _scannerService.ConnectAsync(SelectedScanner, ct);
            // The second check uses what the connected device reports about itself. It is skipped
            // when the device or its Info is null. On failure the device is disposed before
            // returning.
            if (device?.Info != null)
            {
                var (isConnHardwareAuth, connHardwareErrorMsg) = _licenseManager.ValidateScannerHardware(device.Info.SerialNumber, device.Info.Name);
                if (!isConnHardwareAuth)
                {
                    device.Dispose();
                    StatusText = connHardwareErrorMsg;
                    MessageBox.Show(connHardwareErrorMsg, LocalizationService.Instance["Scv.S096"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // SelectedScanProfile is shared, so PageLimitMode is forced to Single only while the
            // profile is applied and restored in finally, even if ApplyProfileAsync throws.
            var profile = SelectedScanProfile ?? new ScanProfile();

            var originalLimit = profile.PageLimitMode;
            profile.PageLimitMode = PageLimitMode.Single;
            try
            {
                await device!.ApplyProfileAsync(profile, CancellationToken.None);
            }
            finally
            {
                profile.PageLimitMode = originalLimit;
            }

            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // newFilePath also acts as a flag: once set, every later streamed image is discarded.
            string? newFilePath = null;

            // 2. Streaming processing
            await foreach (var scanned in device!.ScanAsync(ct))
            {
                ct.ThrowIfCancellationRequested();
                // Extra images still have their temporary files deleted, with delete errors
                // ignored, and the loop keeps draining the stream.
                if (!string.IsNullOrEmpty(newFilePath))
                {
                    // unlikely for single scan to have multiple pages, but keep guard
                    if (!string.IsNullOrEmpty(scanned.FilePath) && File.Exists(scanned.FilePath))
                    {
                        try
                        {
                            File.Delete(scanned.FilePath);
                        }
                        catch { }
                    }
                    continue;
                }

                // The hardware is checked again for each image. On failure that image's temporary
                // file is removed before the device is disposed.
                if (device?.Info != null)
                {
                    var (isInnerHardwareAuth, innerHardwareErrorMsg) = _licenseManager.ValidateScannerHardware(device.Info.SerialNumber, device.Info.Name);
                    if (!isInnerHardwareAuth)
                    {
                        if (!string.IsNullOrEmpty(scanned.FilePath) && File.Exists(scanned.FilePath))
                        {
                            try
                            {
                                File.Delete(scanned.FilePath);
                            }
                            catch { }
                        }
                        device.Dispose();
                        StatusText = innerHardwareErrorMsg;
                        MessageBox.Show(innerHardwareErrorMsg, LocalizationService.Instance["Scv.S096"], MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                var storagePath = SelectedProject.StoragePath;
                var originals = _storageService.GetOriginalsPath(storagePath, SelectedBatch.Code);
                var thumbDir = _storageService.GetThumbnailsPath(storagePath, SelectedBatch.Code);
                // The profile's colour mode wins over the page's, and ImagePipeline chooses the
                // file extension for that mode.
                var scanColorMode = SelectedScanProfile?.ColorMode ?? page.ColorMode;
                var scanExt = ImagePipeline.GetOptimalScanExtension(scanColorMode);
                var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // The name joins a UTC timestamp, the page number padded to three digits (page 7
                // gives 007) and the first six characters of a new GUID. Two rescans of one page
                // within the same second therefore still get different names.
                var newFileName = $"rescan_{timestamp}_{page.PageNumber:D3}_{Guid.NewGuid().ToString()[..6]}{scanExt}";
                newFilePath = Path.Combine(originals, newFileName);

                var tempPipeline = new ImagePipeline();
                string? rescanThumbPath = null;
                // A file on disk is preferred over in-memory bytes. If neither exists, newFilePath
                // is still set but nothing is written, and the File.Exists check after the loop
                // catches that.
                bool hasRawBytes = !string.IsNullOrEmpty(scanned.FilePath) && File.Exists(scanned.FilePath);
                bool hasInMemoryBytes = scanned.ImageData.Length > 0;

                if (hasRawBytes || hasInMemoryBytes)
                {
                    var tempFile = scanned.FilePath;
                    var rawBytes = scanned.ImageData;
                    // Saving runs on the thread pool with CancellationToken.None, so a save that
                    // has started finishes before the temporary file is deleted.
                    await Task.Run(() =>
                    {
                        if (hasRawBytes)
                        {
                            tempPipeline.SaveScannedOriginalAndThumbnail(tempFile, [], newFilePath!, thumbDir, scanColorMode, out rescanThumbPath);
                        }
                        else
                        {
                            tempPipeline.SaveScannedOriginalAndThumbnail(string.Empty, rawBytes!, newFilePath!, thumbDir, scanColorMode, out rescanThumbPath);
                        }
                    }, CancellationToken.None);

                    if (hasRawBytes)
                    {
                        try { File.Delete(tempFile); } catch (Exception) { }
                    }
                }
            }

            // An empty stream or an unwritten file leaves the page untouched and only sets a
            // status message.
            if (string.IsNullOrEmpty(newFilePath) || !File.Exists(newFilePath))
            {
                StatusText = LocalizationService.Instance["Scv.S060"];
                return;
            }

            // 3. Replace old page details with a single update (avoids orphan page rows)
            var oldOriginal = page.OriginalFilePath;
            var oldProcessed = page.ProcessedFilePath;
            var oldThumb = page.ThumbnailPath;

            // The expected thumbnail name is the new file name plus "_thumb.jpg". If that file is
            // missing, the page's thumbnail path points at the new original image instead.
            var newThumbCandidate = Path.Combine(
                _storageService.GetThumbnailsPath(SelectedProject.StoragePath, SelectedBatch.Code),
                Path.GetFileNameWithoutExtension(newFilePath) + "_thumb.jpg");

            // The existing row is reused, processed output is cleared, and the OCR and QC states
            // are reset so those stages run again on the new image.
            page.OriginalFilePath = newFilePath;
            page.ProcessedFilePath = null;
            page.ThumbnailPath = File.Exists(newThumbCandidate) ? newThumbCandidate : newFilePath;
            page.ColorMode = SelectedScanProfile?.ColorMode ?? page.ColorMode;
            page.OcrStatus = OcrStatus.NotStarted;
            page.QcStatus = QcStatus.Pending;

            // Old files are deleted only after this update. If the update throws, the old files
            // remain on disk.
            await _pageRepository.UpdateAsync(page, CancellationToken.None);

            // Paths are de-duplicated case-insensitively. Blank paths and any path the page still
            // references are skipped, so the new files are never deleted.
            foreach (var oldPath in new[] { oldOriginal, oldProcessed, oldThumb }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(oldPath) || string.Equals(oldPath, page.OriginalFilePath, StringComparison.OrdinalIgnoreCase) || string.Equals(oldPath, page.ThumbnailPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try { if (File.Exists(oldPath)) File.Delete(oldPath); } catch (Exception) { }
            }

            // Exactly one physical page is counted, and only after the page row was updated.
            _licenseManager.RecordPhysicalPagesScanned(1);

            // 4. Background processing
            var storagePathForBg = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
                ? SelectedScanProfile!.StoragePath
                : SelectedProject.StoragePath;
            var batchCodeForBg = SelectedBatch.Code;
            var rescanColorMode = ResolveToolColorMode();
            // This token is linked only to _emergencyCts, not to ct, so background processing
            // continues after ScanAsync returns but stops on an emergency cancel.
            var linkedRescanBgCts = CancellationTokenSource.CreateLinkedTokenSource(_emergencyCts.Token);

            // Fire-and-forget: the DI scope lives until QueuePageAsync completes, and its
            // exceptions are swallowed without changing the status.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var bgScope = _scopeFactory.CreateScope();
                    var workerCoordinator = bgScope.ServiceProvider.GetRequiredService<WorkerCoordinator>();
                    await workerCoordinator.QueuePageAsync(page.Id, batchCodeForBg, storagePathForBg, bgScope, rescanColorMode, linkedRescanBgCts.Token);
                }
                catch { }
            });

            // The batch's pages are reloaded so the list shows the replaced files.
            await LoadPagesAsync(SelectedBatch.Id);
            StatusText = LocalizationService.Instance.Format("ScvI.T066", page.DisplayName);
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["Scv.S197"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T067", ex.Message);
        }
        finally
        {
            IsScanning = false;
            ScanProgressPercent = 0;
            ScanProgressText = string.Empty;
        }
    }

    /// <summary>
    /// A non-null statusOverride replaces every status message this method would otherwise set,
    /// including error messages.
    /// </summary>
    private async Task RefreshAvailableScannersAsync(string? statusOverride = null)
    {
        IsRefreshingScanners = true;
        if (statusOverride == null) StatusText = LocalizationService.Instance["Scv.S175"];

        // The previous list is taken from this view model when it has entries, otherwise from the
        // status service. SelectScannerAfterDiscovery uses it together with previousSelection to
        // match the old device in the new list.
        var scannersBefore = AvailableScanners.Count > 0
            ? AvailableScanners.ToList()
            : _scannerStatusService?.Devices.ToList();
        var previousSelection = SelectedScanner ?? _scannerStatusService?.SelectedScanner ?? _lastKnownSelectedScanner;

        try
        {
            var result = await _scannerService.DiscoverScannersAsync();
            // The collection is replaced rather than mutated, so bindings see a new instance.
            AvailableScanners = new ObservableCollection<ScannerInfo>(result.Scanners);

            // Warnings are joined with "; " after a localized prefix and appended to whichever
            // status message is chosen.
            var warningsText = result.Warnings is { Count: > 0 }
                ? LocalizationService.Instance["Scv.S001"] + string.Join("; ", result.Warnings)
                : string.Empty;

            if (AvailableScanners.Count > 0)
            {
                SelectedScanner = ScannerService.SelectScannerAfterDiscovery(
                    AvailableScanners,
                    previousSelection,
                    scannersBefore);

                // The connection is dropped when the selection was lost or now points at a
                // different device, but never during a scan.
                if (!IsScanning && previousSelection != null
                    && (SelectedScanner == null || !SelectedScanner.IsSameDeviceAs(previousSelection)))
                {
                    _scannerService.Disconnect();
                }

                StatusText = statusOverride
                    ?? (result.Note != null
                        ? result.Note + warningsText
                        : LocalizationService.Instance.Format("ScvI.T031", AvailableScanners.Count, warningsText));

                _scannerStatusService?.ApplyDiscovery(AvailableScanners, SelectedScanner);
            }
            else
            {
                // With no scanners found, the connection is dropped unless a scan is running, and
                // the selection is cleared.
                if (!IsScanning)
                    _scannerService.Disconnect();

                SelectedScanner = null;
                StatusText = statusOverride
                    ?? ((result.Note ?? LocalizationService.Instance["Scv.S064"]) + warningsText);

                _scannerStatusService?.ApplyDiscovery(AvailableScanners, SelectedScanner);
            }
        }
        catch (Exception ex)
        {
            // A discovery failure empties the list, clears the selection and still pushes that
            // state to the status service.
            StatusText = statusOverride ?? LocalizationService.Instance.Format("ScvI.T032", ex.Message);
            AvailableScanners = [];
            SelectedScanner = null;
            _scannerStatusService?.ApplyDiscovery(AvailableScanners, null);
        }
        finally
        {
            IsRefreshingScanners = false;
        }
    }

    /// <summary>
    /// One DI scope serves the call, and every repository is resolved up front even when the
    /// scan-profile branch returns first.
    /// </summary>
    private async Task<ResolvedSeparationProfile> ResolveSeparationProfileAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var orgRepo = scope.ServiceProvider.GetRequiredService<IRepository<Organization>>();
        var defRepo = scope.ServiceProvider.GetRequiredService<IRepository<BatchDefinition>>();
        var layoutRepo = scope.ServiceProvider.GetRequiredService<IRepository<SeparationLayout>>();
        var rulesRepo = scope.ServiceProvider.GetRequiredService<IRepository<SeparationRule>>();
        var clientRepo = scope.ServiceProvider.GetRequiredService<IRepository<OrganizationClient>>();
        var empRepo = scope.ServiceProvider.GetRequiredService<IRepository<OrganizationEmployee>>();
        var mergeRepo = scope.ServiceProvider.GetRequiredService<IRepository<MergeGroup>>();
        var mergeDocRepo = scope.ServiceProvider.GetRequiredService<IRepository<RenreLin.Domain.Entities.MergeDocument>>();
        var profileRepo = scope.ServiceProvider.GetRequiredService<IRepository<ScanProfile>>();
        var defaultProfileRepo = scope.ServiceProvider.GetRequiredService<IRepository<DefaultSeparationProfile>>();
        var autoApply = scope.ServiceProvider.GetRequiredService<IAutoProfileApplyService>();

        // This branch runs only for a selected scan profile with a non-empty Id. The organisation
        // is ActiveOrganizationId when it parses, otherwise the first active organisation. With no
        // organisation it falls through to the later rules.
        if (SelectedScanProfile?.Id is { } applyProfileId && applyProfileId != Guid.Empty)
        {
            var orgsForProfile = await orgRepo.QueryAsync(o => o.IsActive, ct);
            var orgIdForProfile = !string.IsNullOrWhiteSpace(ActiveOrganizationId)
                && Guid.TryParse(ActiveOrganizationId, out var gProfile)
                    ? gProfile
                    : (orgsForProfile.FirstOrDefault()?.Id ?? Guid.Empty);

            if (orgIdForProfile != Guid.Empty)
            {
                var isDefault = await autoApply.IsDefaultScanProfileAsync(orgIdForProfile, applyProfileId, ct);
                // A profile that is the organisation's default is resolved as a scan job with no
                // extra keys and tagged with the current status text. Any other profile is built
                // directly from the scan profile.
                return isDefault
                    ? (await autoApply.ResolveForScanJobAsync(orgIdForProfile, null, null, ct))
                        .ToResolvedProfile(StatusText ?? string.Empty)
                    : await autoApply.BuildFromScanProfileAsync(applyProfileId, ct);
            }
        }

        // No organisation applies: the batch's override or profile, the project's, else the default break configuration.
        if (SelectedOrganization is null && (await orgRepo.QueryAsync(o => o.IsActive, ct)).Count == 0)
            return await ResolveSeparationProfileForBatchOpenAsync(ct);

        // Otherwise ProfileService resolves from all repositories, passing the selected
        // organisation's Id (which may be null) and the auto-approve and exclude-unknowns flags.
        return await ProfileService.ResolveAsync(orgRepo, defRepo, layoutRepo, rulesRepo,
            clientRepo, empRepo, mergeRepo, mergeDocRepo, profileRepo, defaultProfileRepo, SelectedOrganization?.Id, autoApprove: IsAutoApprove, excludeUnknowns: ExcludeUnknowns, ct: ct);
    }
}
