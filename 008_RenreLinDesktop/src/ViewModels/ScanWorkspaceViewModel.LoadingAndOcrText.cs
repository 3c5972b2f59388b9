/*
 * Handles four jobs for the scan workspace: it writes the quick-scan controls back into the
 * selected scan profile, shows the OCR text for the selected page, loads settings, profiles and
 * projects at startup, and loads one batch's documents and pages into the UI. LoadProjectsAsync
 * reads settings, then profiles, then projects, and either lets the project selection load batches
 * or calls LoadBatchesAsync itself. LoadPagesAsync queries repositories, builds pending nodes off
 * the UI, and applies them through RunOnDispatcher, using a version counter so only the newest
 * load reaches the UI. OCR display goes through ApplyOcrResultForDisplay or ClearOcrResultDisplay,
 * which raise _isApplyingOcrResultForDisplay while they change properties and hand the
 * formatted-document rebuild to QueueOcrFormattedRebuild, which merges repeated requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Services;
using RenreLin.Application.Services;
using RenreLin.Imaging;
using OpenCvSharp;
using RenreLin.Ocr.Abstractions;
using RenreLin.Ocr.Tesseract;
using RenreLin.Scanner.Twain;
using RenreLin.Infrastructure;
using RenreLin.Pdf;
using RenreLin.Persistence;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Barcode;
using RenreLin.Signing;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.PixelFormats;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Hosting;
using System.Data.Common;
using RenreLin.Sync;
using RenreLin.Signing.Abstractions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using RenreLin.Ocr;
using Application = System.Windows.Application;
using DataObject = System.Windows.DataObject;
using Microsoft.EntityFrameworkCore;
using RenreLin.License;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.ViewModels
{
    public partial class ScanWorkspaceViewModel : ObservableObject
    {
        /// <summary>
        /// Copies the quick-scan control values into the selected profile in memory, then saves
        /// them on a background task. It returns early while options are being synced from a
        /// profile, so loading a profile into the controls does not write it straight back, and
        /// also when no profile is selected.
        /// </summary>
        private void PersistQuickScanOptionsToSelectedProfile()
        {
            if (_isSyncingQuickScanOptionsFromProfile || SelectedScanProfile == null) return;

            // The in-memory profile is updated first, so the selected profile reflects the
            // controls before the warm scanner session is synced and before the background save
            // runs.
            ApplyQuickScanOptionsToProfile(SelectedScanProfile);
            SyncWarmScannerSession(200);

            // Every value is captured on the calling thread before Task.Run, so the background
            // task never reads SelectedScanProfile, which may point to another profile by the time
            // the task runs.
            var profileId = SelectedScanProfile.Id;
            var source = SelectedScanProfile.Source;
            var duplex = SelectedScanProfile.Duplex;
            var pageLimitMode = SelectedScanProfile.PageLimitMode;
            var maxPages = SelectedScanProfile.MaxPages;
            var autoRotate = SelectedScanProfile.AutoRotate;
            var autoDespeckle = SelectedScanProfile.AutoDespeckle;
            var autoHolePunchRemoval = SelectedScanProfile.AutoHolePunchRemoval;
            var autoCornerHoleRemoval = SelectedScanProfile.AutoCornerHoleRemoval;
            var autoTearRemoval = SelectedScanProfile.AutoTearRemoval;
            var autoRemoveBlankPages = SelectedScanProfile.AutoRemoveBlankPages;
            var blankPageAction = SelectedScanProfile.BlankPageAction;
            var profileSnapshot = SelectedScanProfile;

            // The task is not awaited, so the caller returns at once; the try/catch keeps any
            // exception inside the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A new DI scope gives the background save its own scoped ScanProfileService
                    // instance instead of the one this view model holds.
                    using var scope = _scopeFactory.CreateScope();
                    var profileService = scope.ServiceProvider.GetRequiredService<ScanProfileService>();
                    // The profile is reloaded by id and the captured values are written over it;
                    // if no stored profile is found, the in-memory snapshot object is updated and
                    // passed to UpdateProfileAsync instead.
                    var profile = await profileService.GetProfileByIdAsync(profileId) ?? profileSnapshot;
                    profile.Source = source;
                    profile.Duplex = duplex;
                    profile.PageLimitMode = pageLimitMode;
                    profile.MaxPages = maxPages;
                    profile.AutoRotate = autoRotate;
                    profile.AutoDespeckle = autoDespeckle;
                    profile.AutoHolePunchRemoval = autoHolePunchRemoval;
                    profile.AutoCornerHoleRemoval = autoCornerHoleRemoval;
                    profile.AutoTearRemoval = autoTearRemoval;
                    profile.AutoRemoveBlankPages = autoRemoveBlankPages;
                    profile.BlankPageAction = blankPageAction;
                    await profileService.UpdateProfileAsync(profile);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Turns the two quick-option selections into Source/Duplex and PageLimitMode/MaxPages,
        /// then copies the processing flags. The selections are compared with localized strings
        /// from LocalizationService, so a selection only matches a branch when it equals the text
        /// for that exact key.
        /// </summary>
        private void ApplyQuickScanOptionsToProfile(RenreLin.Domain.Entities.ScanProfile profile)
        {
            // Key Scv.S071 gives flatbed with duplex forced off, and Scv.S005 gives feeder with
            // duplex. Any other value, null included, falls through to feeder without duplex.
            if (SelectedScanSourceOption == LocalizationService.Instance["Scv.S071"])
            {
                profile.Source = ScanSource.Flatbed;
                profile.Duplex = false;
            }
            else if (SelectedScanSourceOption == LocalizationService.Instance["Scv.S005"])
            {
                profile.Source = ScanSource.Feeder;
                profile.Duplex = true;
            }
            else
            {
                profile.Source = ScanSource.Feeder;
                profile.Duplex = false;
            }

            // Key Scv.S028 gives a single page (MaxPages 1). Scv.S110 gives a custom limit clamped
            // to at least 1, so a CustomMaxPages of 0 or -3 becomes 1 and 12 stays 12. Anything
            // else means all pages, stored as MaxPages 0.
            if (SelectedPageLimitOption == LocalizationService.Instance["Scv.S028"])
            {
                profile.PageLimitMode = PageLimitMode.Single;
                profile.MaxPages = 1;
            }
            else if (SelectedPageLimitOption == LocalizationService.Instance["Scv.S110"])
            {
                profile.PageLimitMode = PageLimitMode.Custom;
                profile.MaxPages = Math.Max(1, CustomMaxPages);
            }
            else
            {
                profile.PageLimitMode = PageLimitMode.All;
                profile.MaxPages = 0;
            }

            profile.AutoRotate = IsAutoRotateEnabled;
            profile.AutoDespeckle = IsAutoDespeckleEnabled;
            profile.AutoHolePunchRemoval = IsAutoHolePunchRemovalEnabled;
            profile.AutoCornerHoleRemoval = IsAutoCornerHoleRemovalEnabled;
            profile.AutoTearRemoval = IsAutoTearRemovalEnabled;
            profile.AutoRemoveBlankPages = IsAutoBlankPageRemovalEnabled;
            // BlankPageAction comes from the same flag as AutoRemoveBlankPages, so the two cannot
            // disagree.
            profile.BlankPageAction = IsAutoBlankPageRemovalEnabled ? "Remove" : "Keep";
        }

        /// <summary>
        /// Fills the OCR panel for one page. It tries three sources in turn: the in-memory cache,
        /// the structured result from the OCR service (only for completed pages that have a Page
        /// entity), and plain text from the search service. After each await it checks the token,
        /// so a load for a page that is no longer selected does not overwrite newer output.
        /// </summary>
        private async Task LoadOcrTextForPageAsync(PageViewModel pageVm, CancellationToken ct = default)
        {
            // The status text is set before any lookup, so it shows even when a later step fails;
            // a status outside the listed values shows a dash.
            SelectedPageOcrStatusText = pageVm.OcrStatus switch
            {
                OcrStatus.Pending => LocalizationService.Instance["Scv.S014"],
                OcrStatus.Queued => LocalizationService.Instance["Scv.S167"],
                OcrStatus.Processing => LocalizationService.Instance["Scv.S180"],
                OcrStatus.Completed => LocalizationService.Instance["Scv.S048"],
                OcrStatus.Failed => LocalizationService.Instance["Scv.S100"],
                _ => "—"
            };

            // A cache hit skips all database access; the cache is keyed by the page view model's
            // Id.
            if (TryGetFromOcrCache(pageVm.Id, out var cachedResult))
            {
                ApplyOcrResultForDisplay(cachedResult, null);
                SelectedPageOcrConfidence = cachedResult.MeanConfidence;
                SelectedPageOcrDuration = $"{cachedResult.Duration.TotalSeconds:F1}s";
                return;
            }

            try
            {
                // The structured result is only requested for completed pages. A null result falls
                // through to the plain-text path below.
                if (pageVm.OcrStatus == OcrStatus.Completed && pageVm.Page != null)
                {
                    var richResult = await _ocrService.GetPageOcrResultAsync(pageVm.Page, ct);
                    if (ct.IsCancellationRequested) return;

                    if (richResult != null)
                    {
                        // The result is cached before it is displayed, so the next visit to this
                        // page takes the cache branch above.
                        AddToOcrCache(pageVm.Id, richResult);
                        ApplyOcrResultForDisplay(richResult, null);
                        SelectedPageOcrConfidence = richResult.MeanConfidence;
                        SelectedPageOcrDuration = $"{richResult.Duration.TotalSeconds:F1}s";
                        return;
                    }
                }

                // In the plain-text path, a null text shows the Scv.S002 string for completed
                // pages and an empty string otherwise. Confidence is reset to 0 and duration to a
                // dash, because no structured result exists.
                var legacyText = await _searchService.GetPageOcrTextAsync(pageVm.Id, ct);
                if (ct.IsCancellationRequested) return;

                ApplyOcrResultForDisplay(null, legacyText ?? (pageVm.OcrStatus == OcrStatus.Completed ? LocalizationService.Instance["Scv.S002"] : ""));
                SelectedPageOcrConfidence = 0;
                SelectedPageOcrDuration = "—";
            }
            catch (Exception)
            {
                // The display is only cleared when the exception was not caused by cancellation,
                // so a cancelled load does not blank a panel that a newer load may already fill.
                if (!ct.IsCancellationRequested)
                    ClearOcrResultDisplay();
            }
        }

        /// <summary>
        /// Chooses the text for the result view. A failed result shows "OCR Error:" followed by its
        /// message, and blank FullText shows the Scv.S003 string. A result with blocks uses the
        /// layout-formatted text when that is not blank; otherwise the raw FullText is shown.
        /// </summary>
        private static string FormatOcrResultText(OcrResult result)
        {
            if (!result.Success)
                return $"OCR Error: {result.ErrorMessage}";

            if (string.IsNullOrWhiteSpace(result.FullText))
                return LocalizationService.Instance["Scv.S003"];

            if (result.Blocks.Count > 0)
            {
                var formatted = DocumentLayoutBuilder.FormatCleanText(result, result.FullText);
                if (!string.IsNullOrWhiteSpace(formatted))
                    return formatted;
            }

            return result.FullText;
        }

        /// <summary>
        /// Counts low-confidence words and rewrites each word's NeedsReview flag in place, using
        /// the ConfidenceThreshold of the OCR profile for the selected scan profile. A word with
        /// positive confidence is low when it is below the threshold: with a threshold of 80, 79 is
        /// low and 80 is not. A word with confidence 0 or less keeps its existing NeedsReview
        /// value, so calling this again after a threshold change recomputes only the scored words.
        /// </summary>
        private int CountLowConfidenceWords(OcrResult result)
        {
            int count = 0;
            var profile = GetOcrProfileForSelectedScanProfile();
            int threshold = profile.ConfidenceThreshold;

            foreach (var block in result.Blocks)
            {
                foreach (var line in block.Lines)
                {
                    foreach (var word in line.Words)
                    {
                        bool isLow = word.Confidence > 0
                            ? word.Confidence < threshold
                            : word.NeedsReview;
                        word.NeedsReview = isLow;
                        if (isLow)
                            count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Sets _isApplyingOcrResultForDisplay for the whole update, so handlers of the properties
        /// changed here can tell the change comes from loading; the finally block resets the flag
        /// even when an exception is thrown. A null result shows the fallback text with a count of
        /// zero. Both paths replace the stored result and the review-word list, mark the formatted
        /// document dirty and queue its rebuild.
        /// </summary>
        private void ApplyOcrResultForDisplay(OcrResult? result, string? textFallback = null)
        {
            _isApplyingOcrResultForDisplay = true;
            try
            {
                _lastOcrResult = result;
                OcrReviewWords.Clear();

                if (result == null)
                {
                    OcrLowConfidenceWordCount = 0;
                    OcrResultText = textFallback ?? string.Empty;
                    _ocrFormattedDocumentDirty = true;
                    QueueOcrFormattedRebuild();
                    return;
                }

                foreach (var rw in OcrReviewWordBuilder.Build(result))
                    OcrReviewWords.Add(rw);

                // Here the low-confidence count is the number of entries OcrReviewWordBuilder
                // produced, not the value CountLowConfidenceWords returns.
                OcrLowConfidenceWordCount = OcrReviewWords.Count;
                OcrResultText = FormatOcrResultText(result);
                _ocrFormattedDocumentDirty = true;
                QueueOcrFormattedRebuild();
            }
            finally
            {
                _isApplyingOcrResultForDisplay = false;
            }
        }

        /// <summary>
        /// Resets the display the same way as a null result with empty text, under the same guard
        /// flag.
        /// </summary>
        private void ClearOcrResultDisplay()
        {
            _isApplyingOcrResultForDisplay = true;
            try
            {
                _lastOcrResult = null;
                OcrReviewWords.Clear();
                OcrLowConfidenceWordCount = 0;
                OcrResultText = string.Empty;
                _ocrFormattedDocumentDirty = true;
                QueueOcrFormattedRebuild();
            }
            finally
            {
                _isApplyingOcrResultForDisplay = false;
            }
        }

        /// <summary>
        /// Defers the rebuild to the UI dispatcher at background priority so
        /// rapid property sets coalesce into one rebuild.
        /// </summary>
        private void QueueOcrFormattedRebuild()
        {
            // While a rebuild is queued, further requests return at once. The queued callback
            // checks the dirty flag only when it runs, so it still sees every change made before
            // then.
            if (_ocrFormattedRebuildQueued)
                return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without a WPF Application there is no dispatcher to defer to, so the rebuild runs
            // synchronously on the calling thread.
            if (dispatcher == null)
            {
                RebuildOcrFormattedDocument();
                return;
            }

            _ocrFormattedRebuildQueued = true;
            _ = dispatcher.BeginInvoke(() =>
            {
                // The queued flag is cleared before rebuilding, so a change made during the
                // rebuild can queue another one. The callback returns without rebuilding if
                // _ocrFormattedDocumentDirty is already false when it runs.
                _ocrFormattedRebuildQueued = false;
                if (!_ocrFormattedDocumentDirty)
                    return;
                RebuildOcrFormattedDocument();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs in three phases: app settings, scan profiles, then projects. _isLoadingSettings is
        /// true during the first two phases so setters can tell restored values from user edits.
        /// For the boolean settings only the exact string "True" enables them, except
        /// ScanFolderIngestExisting, which is on unless it is "False", and
        /// PageOrderRequireIsolated, which is changed only when a value is stored.
        /// </summary>
        public async Task LoadProjectsAsync()
        {
            _isLoadingSettings = true;
            try
            {
                var ocrSetting = await _appSettingsService.GetValueAsync("AutoOcrEnabled");
                IsAutoOcrEnabled = ocrSetting == "True";

                // The threshold is accepted only from 50 to 100. Anything else resets it to 80, so
                // "45", "abc" or a missing value all give 80; the other numeric settings below
                // instead keep their current value when out of range.
                if (int.TryParse(await _appSettingsService.GetValueAsync("OcrConfidenceThreshold"), out var loadedOcrThreshold)
                    && loadedOcrThreshold >= 50
                    && loadedOcrThreshold <= 100)
                {
                    _globalOcrConfidenceThreshold = loadedOcrThreshold;
                }
                else
                {
                    _globalOcrConfidenceThreshold = 80;
                }

                // The flags of a result already on screen are recounted, so the displayed count
                // follows the newly loaded settings.
                if (_lastOcrResult != null)
                    OcrLowConfidenceWordCount = CountLowConfidenceWords(_lastOcrResult);

                var metadataSetting = await _appSettingsService.GetValueAsync("AutoMetadataEnabled");
                IsAutoMetadataEnabled = metadataSetting == "True";

                var processSetting = await _appSettingsService.GetValueAsync("AutoProcessEnabled");
                IsAutoProcessEnabled = processSetting == "True";

                var autoScanSetting = await _appSettingsService.GetValueAsync("AutoScanEnabled");
                IsAutoScanEnabled = autoScanSetting == "True";

                // Values outside the range (delay 2–300 seconds, timeout 0–240 minutes) or that
                // fail to parse leave the property unchanged.
                if (int.TryParse(await _appSettingsService.GetValueAsync("AutoScanIdleDelaySeconds"), out var loadedDelay)
                    && loadedDelay >= 2 && loadedDelay <= 300)
                {
                    AutoScanIdleDelaySeconds = loadedDelay;
                }

                if (int.TryParse(await _appSettingsService.GetValueAsync("AutoScanIdleTimeoutMinutes"), out var loadedAutoScanTimeout)
                    && loadedAutoScanTimeout >= 0 && loadedAutoScanTimeout <= 240)
                {
                    AutoScanIdleTimeoutMinutes = loadedAutoScanTimeout;
                }

                var folderPath = await _appSettingsService.GetValueAsync("ScanFolderPath");
                FolderWatchPath = folderPath ?? string.Empty;

                // Both indexes accept only 0 to 2, and the quiet period only 2 to 120 seconds;
                // other values keep the current setting.
                if (int.TryParse(await _appSettingsService.GetValueAsync("ScanFolderGrouping"), out var folderGrouping)
                    && folderGrouping >= 0 && folderGrouping <= 2)
                    FolderWatchGroupingIndex = folderGrouping;

                if (int.TryParse(await _appSettingsService.GetValueAsync("ScanFolderAfterImport"), out var afterImport)
                    && afterImport >= 0 && afterImport <= 2)
                    FolderWatchAfterImportIndex = afterImport;

                if (int.TryParse(await _appSettingsService.GetValueAsync("ScanFolderQuietSeconds"), out var quietSec)
                    && quietSec >= 2 && quietSec <= 120)
                    FolderWatchQuietSeconds = quietSec;

                var includeSub = await _appSettingsService.GetValueAsync("ScanFolderIncludeSubfolders");
                FolderWatchIncludeSubfolders = includeSub == "True";

                var ingestExisting = await _appSettingsService.GetValueAsync("ScanFolderIngestExisting");
                FolderWatchIngestExisting = ingestExisting != "False";

                var folderWatchEnabled = await _appSettingsService.GetValueAsync("ScanFolderEnabled");
                IsFolderWatchEnabled = folderWatchEnabled == "True";

                // The ratios are parsed with the invariant culture, so a stored "0.15" reads the
                // same under any locale. Header and footer accept 0.05–0.3, minimum detected
                // 0.1–1.0 and minimum confidence 0.3–1.0.
                if (double.TryParse(await _appSettingsService.GetValueAsync(PageOrderHeaderRatioKey),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var headerRatio)
                    && headerRatio >= 0.05
                    && headerRatio <= 0.3)
                {
                    PageOrderHeaderRatio = headerRatio;
                }

                if (double.TryParse(await _appSettingsService.GetValueAsync(PageOrderFooterRatioKey),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var footerRatio)
                    && footerRatio >= 0.05
                    && footerRatio <= 0.3)
                {
                    PageOrderFooterRatio = footerRatio;
                }

                if (double.TryParse(await _appSettingsService.GetValueAsync(PageOrderMinDetectedRatioKey),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minDetected)
                    && minDetected >= 0.1
                    && minDetected <= 1.0)
                {
                    PageOrderMinDetectedRatio = minDetected;
                }

                if (double.TryParse(await _appSettingsService.GetValueAsync(PageOrderMinConfidenceKey),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minConf)
                    && minConf >= 0.3
                    && minConf <= 1.0)
                {
                    PageOrderMinConfidence = minConf;
                }

                var requireIsolatedSetting = await _appSettingsService.GetValueAsync(PageOrderRequireIsolatedKey);
                if (requireIsolatedSetting != null)
                    PageOrderRequireIsolated = requireIsolatedSetting != "False";
            }
            catch (Exception)
            {
            }
            finally
            {
                // The auto-scan start suppression is lifted in finally, so it happens even when
                // reading settings throws.
                _suppressAutoScanAutoStart = false;
                _isLoadingSettings = false;
            }

            try
            {
                // The saved profile id is tried first, then the profile marked IsDefault, then the
                // first in the list. A saved id that matches no loaded profile therefore falls
                // back to the default profile.
                _isLoadingSettings = true;
                var profiles = await _scanProfileService.GetAllProfilesAsync();
                ScanProfiles = new System.Collections.ObjectModel.ObservableCollection<RenreLin.Domain.Entities.ScanProfile>(profiles);
                if (ScanProfiles.Count > 0)
                {
                    var lastProfileIdStr = await _appSettingsService.GetValueAsync("SelectedScanProfileId");
                    RenreLin.Domain.Entities.ScanProfile? restoredProfile = null;
                    if (Guid.TryParse(lastProfileIdStr, out var savedProfileId))
                    {
                        restoredProfile = ScanProfiles.FirstOrDefault(p => p.Id == savedProfileId);
                    }

                    SelectedScanProfile = restoredProfile ?? ScanProfiles.FirstOrDefault(p => p.IsDefault) ?? ScanProfiles[0];
                }
            }
            catch (Exception ex)
            {
                // A profile-loading failure is shown in the status bar, and the method continues
                // on to load projects.
                StatusText = LocalizationService.Instance.Format("ScvI.T019", ex.Message);
            }
            finally
            {
                _isLoadingSettings = false;
            }

            // This phase sits outside any try block, so a failure loading projects propagates to
            // the caller.
            var projects = await _projectService.GetAllProjectsAsync();
            Projects = new System.Collections.ObjectModel.ObservableCollection<RenreLin.Domain.Entities.Project>(projects);

            RenreLin.Domain.Entities.Project? target = null;
            // The session's current project is matched by Id against the freshly loaded list, so
            // the session and selection use the list instance; if it is not found, the first
            // project is used.
            if (_activeSessionService.CurrentProject != null)
            {
                target = Projects.FirstOrDefault(p => p.Id == _activeSessionService.CurrentProject.Id);
            }

            if (target == null)
            {
                target = Projects.FirstOrDefault();
            }

            if (target != null)
            {
                _activeSessionService.CurrentProject = target;
                if (SelectedProject != target)
                {
                    SelectedProject = target;
                }
                else
                {
                    // PropertyChanged won't fire — must trigger batch load manually so pages are never empty
                    await LoadBatchesAsync(target.Id);
                    await RefreshBreakContextAsync();
                }
            }
            else
            {
                // With no projects, the session, selection and batch list are cleared, and loading
                // the empty batch id empties documents and pages.
                _activeSessionService.CurrentProject = null;
                _activeSessionService.CurrentBatch = null;
                SelectedProject = null;
                Batches = new System.Collections.ObjectModel.ObservableCollection<RenreLin.Domain.Entities.Batch>();
                SelectedBatch = null;
                await LoadPagesAsync(Guid.Empty);
            }

            // The scanner refresh is started without awaiting it.
            RefreshScannersAsync();
        }

        /// <summary>
        /// Detaches every entity the shared EF Core context tracks, so the following queries
        /// materialize current database rows instead of returning instances already tracked.
        /// Exceptions from the clear are ignored.
        /// </summary>
        private void ClearStaleEntityTracking()
        {
            try
            {
                _dbContext.ChangeTracker.Clear();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Renumbers default-style titles, but only when the batch has at least one document
        /// archived by resplit. A visible title that matches StaleDefaultDocumentTitleRegex, and
        /// whose first capture group parses to a number greater than the visible count, is renamed
        /// using its 1-based position in sort order. For example, with 3 visible documents, a
        /// second document numbered 5 becomes 2, while one numbered 3 is kept.
        /// </summary>
        private async Task RepairStaleDefaultDocumentTitlesAsync(
            IReadOnlyList<RenreLin.Domain.Entities.Document> allDocs,
            IReadOnlyList<RenreLin.Domain.Entities.Document> visibleDocs)
        {
            if (visibleDocs.Count == 0)
                return;

            if (!allDocs.Any(d => d.IsArchivedByResplit))
                return;

            for (var i = 0; i < visibleDocs.Count; i++)
            {
                var doc = visibleDocs[i];
                var match = StaleDefaultDocumentTitleRegex.Match(doc.Title ?? string.Empty);
                if (!match.Success)
                    continue;

                if (!int.TryParse(match.Groups[1].Value, out var legacyDocNumber) || legacyDocNumber <= visibleDocs.Count)
                    continue;

                doc.Title = LocalizationService.Instance.Format("docsqcI.T012", i + 1);
                await _documentRepository.UpdateAsync(doc);
            }
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread: inline when already on it, through a
        /// blocking Invoke otherwise, and inline when there is no WPF Application.
        /// </summary>
        private static void RunOnDispatcher(Action action)
        {
            if (System.Windows.Application.Current?.Dispatcher is { } dispatcher)
            {
                if (dispatcher.CheckAccess())
                    action();
                else
                    dispatcher.Invoke(action);
                return;
            }

            action();
        }

        /// <summary>
        /// Each call increments _loadPagesRequestVersion with Interlocked and compares the stored
        /// value twice, before touching the UI and again before the follow-up refreshes, so only
        /// the latest call takes effect. For example, if calls 1 and 2 overlap and call 1 finishes
        /// its queries last, it sees version 2 and discards its results.
        /// </summary>
        private async Task LoadPagesAsync(Guid batchId)
        {
            var requestVersion = Interlocked.Increment(ref _loadPagesRequestVersion);
            // The empty id clears documents, selection and pages on the UI thread and skips all
            // queries.
            if (batchId == Guid.Empty)
            {
                _lastLoadedBatchId = Guid.Empty;
                RunOnDispatcher(() =>
                {
                    Documents = new ObservableCollection<DocumentNode>();
                    SelectedPage = null;
                    Pages = new ObservableCollection<PageViewModel>();
                });
                await RefreshDeletedPagesCountAsync(Guid.Empty);
                return;
            }

            // When the same batch is reloaded, expanded states, the selected page and the existing
            // PageViewModel instances are kept; a batch switch resets all of them.
            var isBatchSwitch = _lastLoadedBatchId != batchId;
            _lastLoadedBatchId = batchId;

            ClearStaleEntityTracking();

            _isLoadingPages = true;
            ClearLayersCache();
            var batchActualPagesChanged = false;

            try
            {
                var docs = await _documentRepository.GetByBatchIdAsync(batchId);
                var visibleDocs = docs.Where(d => !d.IsArchivedByResplit).ToList();
                if (visibleDocs.Count == 0)
                {
                    var doc = new RenreLin.Domain.Entities.Document
                    {
                        BatchId = batchId,
                        Code = $"DOC_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}",
                        Title = LocalizationService.Instance["Scv.S107"],
                        SortOrder = 1,
                        IsAutoGenerated = true
                    };
                    await _documentRepository.AddAsync(doc);
                    visibleDocs.Add(doc);
                }

                var orderedDocs = visibleDocs.OrderBy(d => d.SortOrder).ToList();

                await RepairStaleDefaultDocumentTitlesAsync(docs, orderedDocs);

                var prevExpandedStates = isBatchSwitch
                    ? new Dictionary<Guid, bool>()
                    : Documents.ToDictionary(d => d.Document.Id, d => d.IsExpanded);

                var pendingDocs = new List<DocumentNode>();
                var pendingPages = new List<PageViewModel>();
                var pendingLookup = new Dictionary<Guid, DocumentNode>();

                var docIds = orderedDocs.Select(d => d.Id).ToList();
                // Pages for all documents are fetched in one query and grouped by DocumentId;
                // deleted pages are included only when ShowDeletedPages is on.
                var pagesByDoc = (await _pageRepository.GetByDocumentIdsAsync(docIds, includeDeleted: ShowDeletedPages)).ToLookup(p => p.DocumentId);

                Guid? previousPageId = isBatchSwitch ? null : SelectedPage?.Id;

                var docCountFixes = new List<RenreLin.Domain.Entities.Document>();

                foreach (var doc in orderedDocs)
                {
                    var docPages = pagesByDoc[doc.Id];

                    // A document is expanded on a batch switch or when it is new to the tree;
                    // otherwise it keeps its previous state.
                    var isExpanded = isBatchSwitch || !prevExpandedStates.TryGetValue(doc.Id, out var wasExpanded) || wasExpanded;

                    var node = new DocumentNode(doc, docPages) { IsExpanded = isExpanded };
                    pendingDocs.Add(node);

                    // A stored PageCount that differs from the number of non-deleted pages is
                    // corrected, and all corrections are saved in one UpdateRangeAsync call whose
                    // failures are ignored.
                    var visiblePagesCount = docPages.Count(p => !p.IsDeleted);
                    if (doc.PageCount != visiblePagesCount)
                    {
                        doc.PageCount = visiblePagesCount;
                        docCountFixes.Add(doc);
                    }

                    foreach (var vm in node.Pages)
                    {
                        pendingPages.Add(vm);
                        pendingLookup[vm.Id] = node;
                    }
                }

                if (docCountFixes.Count > 0)
                {
                    try { await _documentRepository.UpdateRangeAsync(docCountFixes); } catch (Exception) { }
                }

                // A newer request has started, so this one returns before replacing any UI state.
                if (requestVersion != Volatile.Read(ref _loadPagesRequestVersion))
                    return;

                RunOnDispatcher(() =>
                {
                    Documents = new ObservableCollection<DocumentNode>(pendingDocs);
                    _allPages = null;

                    // On a batch switch the Pages collection is replaced. On a reload the existing
                    // page view models stay, and only those found in the new data are remapped to
                    // their new DocumentNode.
                    if (isBatchSwitch)
                    {
                        SelectedDocument = null;
                        SelectedPage = null;
                        Pages = new ObservableCollection<PageViewModel>(pendingPages);
                    }
                    else
                    {
                        foreach (var vm in Pages)
                        {
                            if (pendingLookup.TryGetValue(vm.Id, out var node))
                                _pageToDocNodeMap[vm.Id] = node;
                        }
                    }

                    _pendingDocRestore = null;
                    // The selection goes back to the previous page if it is still listed.
                    // Otherwise RestoreLastSelectedPage is tried, and then the first non-deleted
                    // page.
                    if (previousPageId is Guid prevId)
                    {
                        var restored = Pages.FirstOrDefault(p => p.Id == prevId);
                        if (restored != null)
                        {
                            SelectedPage = restored;
                        }
                        else
                        {
                            RestoreLastSelectedPage();
                            if (SelectedPage == null)
                                SelectedPage = Pages.FirstOrDefault(p => !p.IsDeleted);
                        }
                    }
                    else
                    {
                        RestoreLastSelectedPage();
                        if (SelectedPage == null)
                            SelectedPage = Pages.FirstOrDefault(p => !p.IsDeleted);
                    }

                    UpdateScanProcessingSummary();
                    NotifySelectedDocumentPagesChanged();

                    if (SelectedPage != null)
                        _lastViewedPageId = SelectedPage.Id;
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                _isLoadingPages = false;
            }

            // This second check stops a superseded load from refreshing statistics and the deleted
            // count for an outdated batch.
            if (requestVersion != Volatile.Read(ref _loadPagesRequestVersion))
                return;

            if (batchActualPagesChanged && SelectedBatch != null && SelectedBatch.Id == batchId)
            {
                try { await _batchService.UpdateBatchAsync(SelectedBatch); }
                catch (Exception) { }
            }

            RefreshLatestScanStatisticsAsync();
            await RefreshDeletedPagesCountAsync(batchId);
        }
    }
}
