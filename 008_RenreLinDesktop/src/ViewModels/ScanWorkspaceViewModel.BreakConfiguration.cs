/*
 * These commands and helpers manage how scanned pages are split into documents within the scan
 * workspace view model. They generate a separator sheet image signed with the profile's HMAC key,
 * save the break settings as a new version of the project's default separation profile or as a
 * JSON override on one batch, and run imported pages through a break-point pipeline and an
 * optional re-split. Resolved profiles are shared through _activeBreakProfile and the
 * SelectedProject/SelectedBatch state. Database work runs in a fresh DI scope per operation. Break
 * markers are mapped onto page items on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.License;
using RenreLin.Scanner.Abstractions;
using RenreLin.Shared;

namespace RenreLin.ViewModels
{
    public partial class ScanWorkspaceViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a command from this method. It stops early when the license does
        /// not allow the barcode feature or no project is selected; both cases leave a message in
        /// StatusText.
        /// </summary>
        [RelayCommand]
        private async Task GenerateSeparatorSheetsAsync()
        {
            if (!_licenseManager.IsFeatureAllowed("Barcode"))
            {
                StatusText = _licenseManager.GetFeatureLockReason("Barcode");
                System.Windows.MessageBox.Show(StatusText, LocalizationService.Instance["Bp.S057"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (SelectedProject == null)
            {
                StatusText = LocalizationService.Instance["Bp.S056"];
                return;
            }

            // Break-point services are prepared before the profile is resolved and the sheet is
            // rendered.
            EnsureBreakPointServices();
            try
            {
                StatusText = LocalizationService.Instance["Bp.S082"];
                var resolution = await ResolveSeparationProfileAsync();
                var profile = resolution.Profile;

                // A profile without a key gets one generated here. The key is written to storage
                // before rendering, so the key placed on the sheet is the one stored with the
                // profile; if saving fails, the command stops without writing an image.
                if (string.IsNullOrWhiteSpace(profile.SeparatorHmacKey))
                {
                    profile.SeparatorHmacKey = SeparationProfileResolver.GenerateSeparatorHmacKey();
                    var persisted = await PersistSeparatorKeyAsync(profile, profile.SeparatorHmacKey);
                    if (!persisted)
                    {
                        StatusText = LocalizationService.Instance["Bp.S096"] + LocalizationService.Instance["Bp.S066"];
                        return;
                    }
                    StatusText = LocalizationService.Instance["Bp.S097"];
                }

                // The resolved profile becomes the active one, and the two key-warning properties
                // are raised so bound UI re-reads them against this profile.
                _activeBreakProfile = profile;
                OnPropertyChanged(nameof(IsBreakQrKeyMissing));
                OnPropertyChanged(nameof(BreakQrKeyWarningText));
                // Sheets go under the data root in a subfolder named by the project code.
                // CreateDirectory does nothing if the folder already exists.
                var folder = Path.Combine(AppPaths.DataRoot, "separator-sheets", SelectedProject.Code);
                Directory.CreateDirectory(folder);
                // With no scan profile or template document type, the literal "HO_SO" is used. It
                // feeds both the request and the file name.
                var docType = SelectedScanProfile?.MetadataTemplate?.DocumentType ?? "HO_SO";
                var request = new SeparatorSheetRequest
                {
                    ProjectCode = SelectedProject.Code,
                    Action = SeparatorAction.StartDocument,
                    DocumentType = docType,
                    HmacKey = profile.SeparatorHmacKey ?? "",
                    Title = LocalizationService.Instance.Format("BpI.T035", SelectedProject.Name),
                    Instructions = LocalizationService.Instance["Bp.S100"] + LocalizationService.Instance["Bp.S021"],
                    CopiesPerPage = 1,
                };
                // The name repeats for each project and document type. For code "P1" and the
                // fallback type this gives separator_P1_HO_SO.png, and a later run writes to the
                // same path.
                var path = Path.Combine(folder, $"separator_{SelectedProject.Code}_{docType}.png");
                await SeparatorSheetRenderer.RenderToFileAsync(request, path);
                StatusText = LocalizationService.Instance.Format("BpI.T036", Path.GetFileName(path));
                try
                {
                    // Explorer is opened with /select so the new file is highlighted in its
                    // folder.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{path}\"",
                        UseShellExecute = true,
                    });
                }
                catch
                {
                    // Không chặn workflow nếu Windows Explorer từ chối mở thư mục.
                }
            }
            catch (Exception ex)
            {
                // Any failure from profile resolution, key saving or rendering ends up here as a
                // formatted status message.
                StatusText = LocalizationService.Instance.Format("BpI.T037", ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the key was stored. First, if the profile has an Id that exists in the
        /// repository, only that row's key is updated. Otherwise the profile is inserted as a new
        /// row tied to the selected project and made the project default. Returns false with no
        /// project or on any exception.
        /// </summary>
        private async Task<bool> PersistSeparatorKeyAsync(SeparationProfile resolvedProfile, string key)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<ISeparationProfileRepository>();
                if (resolvedProfile.Id != Guid.Empty)
                {
                    var existing = await repo.GetByIdAsync(resolvedProfile.Id);
                    if (existing != null)
                    {
                        existing.SeparatorHmacKey = key;
                        await repo.UpdateAsync(existing);
                        return true;
                    }
                }

                // A project is needed only on the insert path, because the new profile is attached
                // to it.
                if (SelectedProject == null) return false;
                var toPersist = resolvedProfile;
                // A profile with an empty Id gets a new Guid before insert. A non-empty Id that
                // was not found in the repository is kept as it is.
                if (toPersist.Id == Guid.Empty)
                {
                    toPersist.Id = Guid.NewGuid();
                }

                toPersist.ProjectId = SelectedProject.Id;
                toPersist.SeparatorHmacKey = key;
                var created = await repo.AddAsync(toPersist);
                // The profile returned by AddAsync, not the input, becomes the project default and
                // the active profile.
                SelectedProject.DefaultSeparationProfileId = created.Id;
                _activeBreakProfile = created;
                await PersistProjectDefaultProfileAsync(created.Id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the current break settings as the project's default profile. With no stored
        /// default, it creates a profile with a fresh key. Otherwise the repository creates a new
        /// version of the existing default. Either way, the UI settings are applied and the result
        /// becomes the project default.
        /// </summary>
        [RelayCommand]
        private async Task SaveBreakConfigurationAsync()
        {
            if (SelectedProject == null) return;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<ISeparationProfileRepository>();
                // A default id that no longer resolves is handled like no id, so a new profile is
                // created.
                var baseProfile = SelectedProject.DefaultSeparationProfileId.HasValue
                    ? await repo.GetByIdAsync(SelectedProject.DefaultSeparationProfileId.Value)
                    : null;

                if (baseProfile == null)
                {
                    var created = SeparationProfileResolver.CreateProjectDefaultProfile(
                        SelectedProject.Name, SeparationProfileResolver.GenerateSeparatorHmacKey());
                    created.ProjectId = SelectedProject.Id;
                    created.IsDefault = true;
                    ApplyBreakSettingsToProfile(created);
                    var newProfile = await repo.AddAsync(created);
                    SelectedProject.DefaultSeparationProfileId = newProfile.Id;
                    _activeBreakProfile = newProfile;
                    await PersistProjectDefaultProfileAsync(newProfile.Id);
                }
                else
                {
                    // The existing profile is versioned, not edited in place. The clone then gets
                    // the settings and is saved with UpdateAsync.
                    var clone = await repo.CreateNewVersionAsync(baseProfile, LocalizationService.Instance["Bp.S011"]);
                    clone.ProjectId = SelectedProject.Id;
                    clone.IsDefault = true;
                    ApplyBreakSettingsToProfile(clone);
                    await repo.UpdateAsync(clone);
                    SelectedProject.DefaultSeparationProfileId = clone.Id;
                    _activeBreakProfile = clone;
                    await PersistProjectDefaultProfileAsync(clone.Id);
                }

                StatusText = LocalizationService.Instance.Format("BpI.T038", SelectedProject.Name);
                // After saving, the active break profile is resolved again so it reflects the
                // saved version.
                await ResolveBreakProfileAsync();
            }
            catch (Exception ex)
            {
                StatusText = LocalizationService.Instance.Format("BpI.T039", ex.Message);
            }
        }

        /// <summary>
        /// Records profileId as the project's default and saves the project. Failures from the
        /// project service are swallowed, so callers continue as if it succeeded, with the
        /// in-memory value already changed.
        /// </summary>
        private async Task PersistProjectDefaultProfileAsync(Guid profileId)
        {
            if (SelectedProject == null) return;
            try
            {
                SelectedProject.DefaultSeparationProfileId = profileId;
                await _projectService.UpdateProjectAsync(SelectedProject);
            }
            catch { }
        }

        /// <summary>
        /// Stores the current break settings as a JSON override on the selected batch only, leaving
        /// the project profile untouched.
        /// </summary>
        [RelayCommand]
        private async Task SaveBreakOverrideForBatchAsync()
        {
            if (SelectedBatch == null) return;
            try
            {
                // Values are normalised before storing. For example, a blank-page count of 0
                // becomes 1. A fixed page count is 0 when disabled, or at least 1 when enabled. A
                // split threshold of 0.3 becomes 0.50, and a keep threshold of 0.7 becomes 0.50.
                var profile = new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["EnableQrSeparator"] = IsBreakByQrSeparatorEnabled,
                    ["EnablePatchCodeSeparator"] = IsBreakByPatchCodeEnabled,
                    ["EnableStructuredBarcodeSeparator"] = IsBreakByBarcodeRuleEnabled,
                    ["EnableTextSeparator"] = IsBreakByTextRuleEnabled,
                    ["BlankPageAsSeparator"] = IsBreakByBlankPageEnabled,
                    ["BlankPageConsecutiveCount"] = Math.Max(1, BreakBlankPageConsecutiveCount),
                    ["BlankPageDuplexGuard"] = BreakBlankPageDuplexGuard,
                    ["BarcodeSeparatorPattern"] = string.IsNullOrWhiteSpace(BreakBarcodePattern) ? null : BreakBarcodePattern.Trim(),
                    ["FixedPageCount"] = IsBreakByFixedCountEnabled ? Math.Max(1, BreakFixedPageCount) : 0,
                    ["AutoSplitThreshold"] = Math.Clamp(BreakAutoSplitThreshold, 0.50, 0.99),
                    ["AutoKeepThreshold"] = Math.Clamp(BreakAutoKeepThreshold, 0.01, 0.50),
                    ["MaxPagesPerDocument"] = Math.Max(0, BreakMaxPagesPerDocument),
                    ["MinPagesPerDocument"] = Math.Max(1, BreakMinPagesPerDocument),
                };

                // The dictionary is serialised as compact JSON, and the batch is saved through the
                // batch service.
                SelectedBatch.SeparationOverrideJson = System.Text.Json.JsonSerializer.Serialize(profile, new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
                await _batchService.UpdateBatchAsync(SelectedBatch);
                StatusText = LocalizationService.Instance.Format("BpI.T040", SelectedBatch.Code);
            }
            catch (Exception ex)
            {
                StatusText = LocalizationService.Instance.Format("BpI.T041", ex.Message);
            }
        }

        /// <summary>
        /// Removes the batch's JSON override, saves the batch, and then re-resolves the active
        /// profile now that the override is gone.
        /// </summary>
        [RelayCommand]
        private async Task ClearBreakOverrideForBatchAsync()
        {
            if (SelectedBatch == null) return;
            try
            {
                SelectedBatch.SeparationOverrideJson = null;
                await _batchService.UpdateBatchAsync(SelectedBatch);
                await ResolveBreakProfileAsync();
                StatusText = LocalizationService.Instance.Format("BpI.T042", SelectedBatch.Code);
            }
            catch (Exception ex)
            {
                StatusText = LocalizationService.Instance.Format("BpI.T043", ex.Message);
            }
        }

        /// <summary>
        /// True when any barcode-based separator kind is enabled or a barcode pattern is set,
        /// meaning splitting depends on barcode results.
        /// </summary>
        private static bool ProfileNeedsBarcodeEvidence(SeparationProfile profile) =>
            profile.EnableQrSeparator ||
            profile.EnablePatchCodeSeparator ||
            profile.EnableBarcodeSeparator ||
            profile.EnableStructuredBarcodeSeparator ||
            !string.IsNullOrWhiteSpace(profile.BarcodeSeparatorPattern);

        /// <summary>
        /// Answers whether any raw page behind the batch's non-archived documents has had a barcode
        /// scan performed.
        /// </summary>
        private async Task<bool> BatchHasBarcodeEvidenceAsync(Guid batchId, CancellationToken ct = default)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // Both queries stay as IQueryable, so Entity Framework nests them into the final
                // query, and AnyAsync issues a single database round trip.
                var docIds = db.Documents
                    .Where(d => d.BatchId == batchId && !d.IsArchivedByResplit)
                    .Select(d => d.Id);

                var rawIds = db.Pages
                    .Where(p => docIds.Contains(p.DocumentId) && p.RawPageId != null)
                    .Select(p => p.RawPageId!.Value);

                return await db.RawPages
                    .Where(r => rawIds.Contains(r.Id) && r.BarcodeScanPerformed)
                    .AnyAsync(ct);
            }
            catch
            {
                // Fail-safe: nếu không truy vấn được thì không chặn thao tác gốc.
                return true;
            }
        }

        /// <summary>
        /// Returns the Id of the batch's most recently started scan session. It is null when the
        /// batch has none or the query fails.
        /// </summary>
        private async Task<Guid?> GetLatestSessionIdAsync(Guid batchId)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var session = await db.ScanSessions
                    .Where(s => s.BatchId == batchId)
                    .OrderByDescending(s => s.StartedAt)
                    .FirstOrDefaultAsync();
                return session?.Id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets each page item's break marker and document ordinal. With changedMarker, only the
        /// page on that marker's right side is updated. Without it, all pages are recomputed from
        /// BreakPointMarkers.
        /// </summary>
        public void ApplyBreakMarkersToPages(BreakPointMarker? changedMarker = null)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Calls from other threads are re-posted to the dispatcher with BeginInvoke and return
            // at once, so the update happens later on the UI thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => ApplyBreakMarkersToPages(changedMarker));
                return;
            }

            if (changedMarker != null)
            {
                // Only the page whose raw page id equals the marker's right page is updated. Its
                // ordinal still counts across all markers.
                var firstPage = Pages.FirstOrDefault(p =>
                    p.Page.RawPageId.HasValue &&
                    p.Page.RawPageId.Value == changedMarker.RightRawPageId);
                firstPage?.SetBreakMarker(changedMarker, DocumentOrdinalOf(changedMarker));
                return;
            }

            // Markers with an empty right page are skipped. If several markers share a right page,
            // the one with the highest BoundaryIndex wins.
            var byRightPage = BreakPointMarkers
                .Where(m => m.RightRawPageId != Guid.Empty)
                .GroupBy(m => m.RightRawPageId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(m => m.BoundaryIndex).First());

            var documentOrdinal = new Dictionary<Guid, int>();
            var ordinal = 0;
            // Split markers are numbered in boundary order. With splits at index 1 (right page A)
            // and 5 (right page C), and a non-split at 3 (right page B), A gets 1 and C gets 2. B
            // is not numbered.
            foreach (var marker in BreakPointMarkers.OrderBy(m => m.BoundaryIndex))
            {
                if (marker.IsSplit && marker.RightRawPageId != Guid.Empty)
                    documentOrdinal[marker.RightRawPageId] = ++ordinal;
            }

            // Every page is reset. Pages without a marker receive null and ordinal 0, which clears
            // any earlier marker.
            foreach (var page in Pages)
            {
                var rawId = page.Page.RawPageId;
                BreakPointMarker? marker = rawId.HasValue && byRightPage.TryGetValue(rawId.Value, out var m) ? m : null;
                var docOrd = marker != null && rawId.HasValue
                    ? documentOrdinal.GetValueOrDefault(rawId.Value, 0)
                    : 0;
                page.SetBreakMarker(marker, docOrd);
            }

            // The selected document's page list is raised as changed, so views bound to it
            // refresh.
            OnPropertyChanged(nameof(SelectedDocumentPages));
        }

        /// <summary>Số thứ tự tài liệu (đang chờ/đã tách) kể từ điểm tách đầu tiên.</summary>
        private int DocumentOrdinalOf(BreakPointMarker marker)
        {
            // Counts split markers with a BoundaryIndex at or below this one. For the split at
            // index 5 above, the splits at 1 and 5 give 2.
            if (!marker.IsSplit) return 0;
            return BreakPointMarkers.Count(m => m.IsSplit && m.BoundaryIndex <= marker.BoundaryIndex);
        }

        /// <summary>
        /// Resolves the break profile, then streams the imported pages through a break-point
        /// pipeline session. With applyStructure, the batch is re-split into documents; without it,
        /// pages and markers are only reloaded. Nothing happens without a selected batch or pages,
        /// or when the structure service is unavailable.
        /// </summary>
        private async Task AnalyzeAndSplitImportedPagesAsync(
            IReadOnlyList<RenreLin.Domain.Entities.Page> pages,
            CancellationToken ct,
            bool applyStructure = true)
        {
            if (SelectedBatch == null || pages.Count == 0) return;
            BreakPointPipeline? pipeline = null;
            IServiceScope? scope = null;
            try
            {
                EnsureBreakPointServices();
                if (_structureService == null) return;

                StatusText = LocalizationService.Instance.Format("BpI.T044", pages.Count);

                // The resolved profile is overlaid with the current UI break settings, and its QR
                // key is ensured, before the pipeline session starts with it.
                var resolution = await ResolveSeparationProfileAsync(ct);
                _activeBreakProfile = resolution.Profile;
                BreakProfileSourceText = resolution.SourceDisplay;
                ApplyBreakSettingsToProfile(_activeBreakProfile);
                await EnsureQrSeparatorKeyAsync();

                // The pipeline comes from its own scope that lives for the whole method. The
                // finally block disposes the pipeline and then that scope.
                scope = _scopeFactory.CreateScope();
                pipeline = scope.ServiceProvider.GetRequiredService<BreakPointPipeline>();
                await pipeline.StartSessionAsync(
                    SelectedBatch.Id,
                    _activeBreakProfile,
                    SelectedProject?.Code,
                    LocalizationService.Instance["Bp.S036"],
                    false,
                    256,
                    ct);

                // The stored side of each page is read in one query keyed by raw page id.
                var existingSides = new Dictionary<Guid, string>();
                var rawIds = pages.Where(p => p.RawPageId.HasValue).Select(p => p.RawPageId!.Value).Distinct().ToList();
                if (rawIds.Count > 0)
                {
                    using var sideScope = _scopeFactory.CreateScope();
                    var db = sideScope.ServiceProvider.GetRequiredService<AppDbContext>();
                    existingSides = await db.RawPages
                        .Where(r => rawIds.Contains(r.Id))
                        .ToDictionaryAsync(r => r.Id, r => r.Side, ct);
                }

                // Pages are enqueued in list order with a running sequence starting at 0. A page
                // with no raw page id, or no stored side, is sent as "Front".
                var sequence = 0;
                foreach (var page in pages)
                {
                    await pipeline.EnqueueAsync(new PageIngestItem
                    {
                        PageId = page.Id,
                        ImageFilePath = page.OriginalFilePath,
                        ScanSequence = sequence++,
                        Width = page.Width,
                        Height = page.Height,
                        Dpi = page.Dpi,
                        Side = page.RawPageId.HasValue && existingSides.TryGetValue(page.RawPageId.Value, out var side)
                            ? side
                            : "Front"
                    }, ct);
                }

                // Finishing uses CancellationToken.None, so results gathered so far are completed
                // even if ct was cancelled after enqueuing.
                var result = await pipeline.FinishAsync(CancellationToken.None);
                BreakPendingReviewCount = result.BoundariesNeedingReview;

                // In analysis-only mode, page loading runs through RunOnUiThreadAsync and markers
                // are refreshed without changing document structure.
                if (!applyStructure)
                {
                    await RunOnUiThreadAsync(() => LoadPagesAsync(SelectedBatch.Id));
                    await RefreshBreakPointMarkersAsync();
                    StatusText = LocalizationService.Instance.Format("BpI.T051", pages.Count);
                    return;
                }

                // The re-split uses the same overlaid profile and also cannot be cancelled by ct.
                var split = await _structureService.ReSplitBatchAsync(
                    SelectedBatch.Id,
                    _activeBreakProfile,
                    Environment.UserName,
                    LocalizationService.Instance["Bp.S055"],
                    CancellationToken.None,
                    false,
                    true);

                // On success, pages, document count and markers are reloaded, and undo of the
                // document structure is enabled. The progress text mentions the review count only
                // when it is above 0.
                if (split.Success)
                {
                    await LoadPagesAsync(SelectedBatch.Id);
                    var docCount = await CountBatchDocumentsAsync(SelectedBatch.Id);
                    BreakDocumentCount = docCount;
                    CanUndoDocumentStructure = true;
                    await RefreshBreakPointMarkersAsync();

                    BreakProgressText = result.BoundariesNeedingReview > 0
                        ? LocalizationService.Instance.Format("BpI.T045", BreakDocumentCount, result.BoundariesNeedingReview)
                        : LocalizationService.Instance.Format("BpI.T046", BreakDocumentCount);
                    StatusText = split.NoChanges
                        ? LocalizationService.Instance["Bp.S095"]
                        : LocalizationService.Instance.Format("BpI.T047", pages.Count, split.DocumentsCreated) +
                          LocalizationService.Instance.Format("BpI.T048", split.PagesMoved);
                    return;
                }

                // A re-split that needs confirmation and has an error shows that error on its own.
                // Other failures use the formatted message with the page count.
                StatusText = split.RequiresConfirmation && !string.IsNullOrEmpty(split.Error)
                    ? split.Error!
                    : LocalizationService.Instance.Format("BpI.T049", pages.Count, split.Error);
            }
            catch (Exception ex)
            {
                StatusText = LocalizationService.Instance.Format("BpI.T050", ex.Message);
            }
            finally
            {
                pipeline?.Dispose();
                scope?.Dispose();
            }
        }

        /// <summary>
        /// Read-only view of the page-loading flag.
        /// </summary>
        public bool IsLoadingPages => _isLoadingPages;
    }
}
