/*
 * Property-change hooks for the scan workspace, run after an observable property is set. Most
 * follow a selection chain: project, then batch and its pages, then document and document node,
 * then the selected page. Each step mirrors the selection into the active session service and
 * starts loads without awaiting them. Paired hooks set each other's properties, and equality
 * checks or guard flags stop them from looping. Other hooks copy the selected scan profile into
 * the quick scan options and write option edits back to it. The rest raise PropertyChanged for
 * computed export, preview and OCR properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
using RenreLin.Views.Pages;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The help text is refreshed even while suppressed, so it follows presets set from code. The
    /// preset is applied and the break settings marked dirty only for a non-null value while
    /// _suppressPresetHandler is off.
    /// </summary>
    partial void OnSelectedBreakPresetChanged(BreakPresetOption? value)
    {
        OnPropertyChanged(nameof(BreakPresetHelpText));
        if (_suppressPresetHandler || value is null) return;
        ApplyBreakPreset(value.Value);
        MarkBreakSettingsDirty();
    }

    /// <summary>
    /// Assigns the chosen separation profile to the current batch without awaiting it. It does
    /// nothing when there is no batch, and while _suppressProfileSelectionHandler is set so that
    /// selections made from code are not saved back.
    /// </summary>
    partial void OnSelectedSeparationProfileForSessionChanged(SeparationProfileListItem? value)
    {
        if (value is null || SelectedBatch is null) return;
        if (_suppressProfileSelectionHandler) return;
        _ = AssignSeparationProfileToBatchAsync(value);
    }

    /// <summary>
    /// Switching project reloads that project's batches. Callers do not await it.
    /// </summary>
    private Task SwitchProjectAsync(Guid projectId) => LoadBatchesAsync(projectId);

    partial void OnSelectedProjectChanged(Project? value)
    {
        // A new project becomes the session's current project and its batches load in the
        // background. The rest of the method handles clearing the project.
        if (value is not null)
        {
            _activeSessionService.CurrentProject = value;
            _ = SwitchProjectAsync(value.Id);
            return;
        }

        _activeSessionService.CurrentProject = null;
        _activeSessionService.CurrentBatch = null;
        // While this flag is set, OnSelectedBatchChanged ignores a null batch, so replacing
        // Batches does not start a separate page reload in the middle of the switch.
        _isSwitchingProjectBatches = true;
        try
        {
            Batches = new ObservableCollection<Batch>();
        }
        finally
        {
            // The finally resets the flag even if the assignment throws, so later batch changes
            // are not ignored.
            _isSwitchingProjectBatches = false;
        }

        // Clearing a still-selected batch runs OnSelectedBatchChanged with the flag already off,
        // and that loads the empty page list and refreshes the break context. Returning here
        // avoids doing that twice.
        if (SelectedBatch is not null)
        {
            SelectedBatch = null;
            return;
        }

        // With no project and no batch, pages are loaded for Guid.Empty. OnSelectedBatchChanged
        // uses the same value for "no batch".
        _ = LoadPagesAsync(Guid.Empty);
        _ = RefreshBreakContextAsync();
    }

    partial void OnSelectedBatchChanged(Batch? value)
    {
        // Undo history is cleared on every batch change, including a change to null during a
        // project switch.
        ClearUndoHistory();
        // A null batch raised while the project switch replaces Batches is left to
        // OnSelectedProjectChanged.
        if (_isSwitchingProjectBatches && value is null) return;
        if (value is not null)
        {
            _activeSessionService.CurrentBatch = value;
            _ = LoadPagesAsync(value.Id);
        }
        else
        {
            _activeSessionService.CurrentBatch = null;
            _ = LoadPagesAsync(Guid.Empty);
        }
        // The break context is refreshed after either branch, so it always matches the batch now
        // loading.
        _ = RefreshBreakContextAsync();
    }

    partial void OnPagesChanged(ObservableCollection<PageViewModel>? value)
    {
        // Runs only when a new Pages collection is assigned, not when items inside the existing
        // collection change.
        UpdateStatistics();
        UpdateScanProcessingSummary();
    }

    partial void OnSelectedDocumentChanged(Document? value)
    {
        _activeSessionService.LastSelectedDocumentId = value?.Id;

        // While the statistics collector is paused, the document it counts for follows the new
        // selection.
        if (_scanStatisticsCollector is not null && _scanStatisticsCollector.Status == RenreLin.Domain.ValueObjects.ScanStatisticsStatus.Paused)
        {
            _scanStatisticsDocumentId = value?.Id;
        }

        if (value is null)
        {
            // A null document clears the node, the metadata template, the metadata fields and the
            // validation state, so no data from the previous document stays on screen.
            SelectedDocumentNode = null;
            SelectedMetadataTemplate = null;
            MetadataFields.Clear();
            ValidationErrors.Clear();
            HasValidationErrors = false;
        }
        else
        {
            // Sync SelectedDocumentNode to the selected document
            if (SelectedDocumentNode?.Document.Id != value.Id)
            {
                // Setting the node runs OnSelectedDocumentNodeChanged. That hook finds
                // SelectedDocument already matching and does not set it again, which ends the
                // back-and-forth. The node is null if the document is not in Documents.
                SelectedDocumentNode = Documents.FirstOrDefault(d => d.Document.Id == value.Id);
                _ = LoadMetadataForDocumentAsync(value);
            }
            else
            {
                _ = LoadMetadataForDocumentAsync(value);
            }
        }
        // The page list and the latest scan statistics are refreshed for every change, including a
        // change to null.
        NotifySelectedDocumentPagesChanged();
        _ = RefreshLatestScanStatisticsAsync();
    }

    partial void OnSelectedDocumentNodeChanged(DocumentNode? value)
    {
        // Swaps the subscription to the node's Pages collection, or removes it when the node is
        // null.
        UpdateSelectedDocPagesSubscription(value?.Pages);
        if (value is null)
        {
            // Only assigns when the value differs. This is the guard that stops
            // OnSelectedDocumentChanged and this hook from calling each other forever.
            if (SelectedDocument is not null) SelectedDocument = null;
        }
        else if (SelectedDocument?.Id != value.Document.Id)
        {
            SelectedDocument = value.Document;
        }
        // Keeps exactly one tree node highlighted. The old node is cleared, the new one is set,
        // and _treeSelectedDocumentNode remembers it for the next change.
        if (_treeSelectedDocumentNode is not null && _treeSelectedDocumentNode != value)
            _treeSelectedDocumentNode.IsSelected = false;
        if (value is not null) value.IsSelected = true;
        _treeSelectedDocumentNode = value;
        NotifySelectedDocumentPagesChanged();
        RefreshEffectiveViewMode();
    }

    partial void OnShowDeletedPagesChanged(bool value)
    {
        // Toggling deleted pages reloads the current batch, or Guid.Empty when no batch is
        // selected.
        _ = LoadPagesAsync(SelectedBatch?.Id ?? Guid.Empty);
    }

    partial void OnSelectedScanProfileChanged(ScanProfile? value)
    {
        if (value == null) return;
        // Quick Scan Options: hydrate checkboxes from the selected profile.
        // Guard so OnIsAutoXxxChanged does not write back to the profile we are
        // currently reading.
        _isSyncingQuickScanOptionsFromProfile = true;
        // The finally clears the sync flag even if reading the profile throws. Without it, later
        // checkbox edits would stop being saved to the profile.
        try
        {
            // Scan source
            if (value.Source == ScanSource.Flatbed)
                SelectedScanSourceOption = LocalizationService.Instance["Scv.S071"];
            else if (value.Duplex)
                SelectedScanSourceOption = LocalizationService.Instance["Scv.S005"];
            else
                SelectedScanSourceOption = LocalizationService.Instance["Scv.S004"];

            // Page limit
            SelectedPageLimitOption = value.PageLimitMode switch
            {
                PageLimitMode.Single => LocalizationService.Instance["Scv.S028"],
                PageLimitMode.Custom => LocalizationService.Instance["Scv.S110"],
                _ => LocalizationService.Instance["Scv.S112"]
            };
            // A MaxPages of 0 or less leaves the current CustomMaxPages as it is instead of
            // copying that value in.
            if (value.MaxPages > 0) CustomMaxPages = value.MaxPages;

            // Preprocessing checkboxes
            IsAutoRotateEnabled = value.AutoRotate;
            IsAutoDespeckleEnabled = value.AutoDespeckle;
            IsAutoHolePunchRemovalEnabled = value.AutoHolePunchRemoval;
            IsAutoCornerHoleRemovalEnabled = value.AutoCornerHoleRemoval;
            IsAutoTearRemovalEnabled = value.AutoTearRemoval;
            // Quick Scan Options only represent remove-blank; preserve mark-only.
            IsAutoBlankPageRemovalEnabled = value.AutoRemoveBlankPages || value.BlankPageAction == "Remove";
        }
        finally
        {
            _isSyncingQuickScanOptionsFromProfile = false;
        }
        // Skipped while settings are loading, so restoring the saved profile at startup does not
        // save the same id again.
        if (!_isLoadingSettings)
            _ = SaveAppSettingAsync("SelectedScanProfileId", value.Id.ToString(), "Scan", "Hồ sơ quét đang chọn");
        // Protected zones and the low-confidence word count are recomputed for the new profile.
        // The count reuses the last OCR result and runs no new OCR.
        LoadProtectedZonesFromProfile(SafeGetProcessingProfileForSelectedScanProfile());
        if (_lastOcrResult != null)
        {
            OcrLowConfidenceWordCount = CountLowConfidenceWords(_lastOcrResult);
        }

        // The warm scanner session is brought in line with the newly selected profile.
        SyncWarmScannerSession(250);
    }

    /// <summary>
    /// Each quick-scan option change below is written back to the selected profile, except while
    /// the profile is being copied into the options.
    /// </summary>
    partial void OnSelectedScanSourceOptionChanged(string? value) => PersistQuickScanOptionsToSelectedProfile();

    partial void OnSelectedPageLimitOptionChanged(string? value)
    {
        // The custom page count field is shown or hidden by the page limit option, so its
        // visibility is re-read before saving.
        OnPropertyChanged(nameof(IsCustomPageLimitVisible));
        PersistQuickScanOptionsToSelectedProfile();
    }

    partial void OnCustomMaxPagesChanged(int value) => PersistQuickScanOptionsToSelectedProfile();

    partial void OnIsAutoRotateEnabledChanged(bool value) => PersistQuickScanOptionsToSelectedProfile();

    partial void OnIsAutoDespeckleEnabledChanged(bool value) => PersistQuickScanOptionsToSelectedProfile();

    partial void OnIsAutoHolePunchRemovalEnabledChanged(bool value)
    {
        // Whether corner hole and tear removal can be configured follows the hole punch switch, so
        // both are re-evaluated before saving.
        OnPropertyChanged(nameof(CanConfigureCornerHoleRemoval));
        OnPropertyChanged(nameof(CanConfigureTearRemoval));
        PersistQuickScanOptionsToSelectedProfile();
    }

    partial void OnIsAutoCornerHoleRemovalEnabledChanged(bool value) => PersistQuickScanOptionsToSelectedProfile();

    partial void OnIsAutoTearRemovalEnabledChanged(bool value) => PersistQuickScanOptionsToSelectedProfile();

    partial void OnIsAutoBlankPageRemovalEnabledChanged(bool value) => PersistQuickScanOptionsToSelectedProfile();

    partial void OnWorkspaceNamingModeOptionChanged(ScanWorkspaceViewModel.NamingModeOption? value)
    {
        // Dependent properties are refreshed every time. The rewrite that follows is skipped when
        // there is no batch or while pages are loading, so a mode set during loading does not
        // rewrite pages.
        NotifyNamingModeDependentProperties();
        if (value is null || SelectedBatch is null || _isLoadingPages) return;

        // Existing pages are renamed only when ApplyNamingModeToExistingPages is on. Otherwise
        // only a status message names the new mode.
        if (ApplyNamingModeToExistingPages)
        {
            _ = UpdateBatchPagesNamingModeAsync(value.Mode);
        }
        else
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T003", GetModeName(value.Mode));
        }
    }

    partial void OnSelectedExportScopeChanged(ExportScope value)
    {
        // The scope radio flags and the summary are derived from SelectedExportScope, so all of
        // them are re-raised together.
        OnPropertyChanged(nameof(ExportAllPages));
        OnPropertyChanged(nameof(ExportOnlySelectedPages));
        OnPropertyChanged(nameof(ExportCurrentDocument));
        OnPropertyChanged(nameof(ExportCustomPageRangeScope));
        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    partial void OnSelectedExportPackagingModeChanged(ExportPackagingMode value)
    {
        // The packaging flags, the visibility of the filename and naming rule fields, and the
        // summary are all derived from the packaging mode.
        OnPropertyChanged(nameof(ExportMergedAsSingleFile));
        OnPropertyChanged(nameof(ExportEachDocumentAsFile));
        OnPropertyChanged(nameof(ExportEachPageAsIndividualFile));
        OnPropertyChanged(nameof(IsFilenameInputVisible));
        OnPropertyChanged(nameof(IsDocumentNamingRuleVisible));
        OnPropertyChanged(nameof(IsNamingRuleVisible));
        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    partial void OnSelectedExportPresetKeyChanged(string value)
    {
        // Each preset flag compares against the preset key, so all five are re-raised when it
        // changes.
        OnPropertyChanged(nameof(IsPresetStandardSelected));
        OnPropertyChanged(nameof(IsPresetPdfASelected));
        OnPropertyChanged(nameof(IsPresetSingleMergedSelected));
        OnPropertyChanged(nameof(IsPresetOfficeSelected));
        OnPropertyChanged(nameof(IsPresetImagesSelected));
    }

    partial void OnExportCustomPageRangeChanged(string value)
    {
        // Typing a non-blank range switches the scope to CustomRange. Clearing the range does not
        // switch it back. Changing the scope runs its own hook.
        if (!string.IsNullOrWhiteSpace(value))
        {
            if (SelectedExportScope != ExportScope.CustomRange)
                SelectedExportScope = ExportScope.CustomRange;
        }

        // The matched-range text and the summary are raised here as well, for when the scope was
        // already CustomRange.
        OnPropertyChanged(nameof(CustomRangeMatchedText));
        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    partial void OnSelectedExportDocumentFormatChanged(string value)
    {
        OnPropertyChanged(nameof(ExportFileExtensionLabel));
        OnPropertyChanged(nameof(IsPdfFormatSelected));
        OnPropertyChanged(nameof(IsMergeOptionAvailable));

        // Formats whose display text contains JPEG, PNG or the localized Scv.S217 text force one
        // file per page. The match is a substring test on the display string.
        if (value.Contains(LocalizationService.Instance["Scv.S217"]) || value.Contains("JPEG") || value.Contains("PNG"))
            SelectedExportPackagingMode = ExportPackagingMode.PerPage;

        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    partial void OnSelectedExportMetadataFormatChanged(string value)
    {
        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    partial void OnPublishToRepositoryChanged(bool value) => OnPropertyChanged(nameof(ExportSummaryPreviewText));

    partial void OnExportOcrTextFilesChanged(bool value) => OnPropertyChanged(nameof(ExportSummaryPreviewText));

    partial void OnCustomExportDirectoryChanged(string value)
    {
        // Whether a custom directory is set, the directory actually used, and the summary all
        // depend on this path.
        OnPropertyChanged(nameof(HasCustomExportDirectory));
        OnPropertyChanged(nameof(EffectiveExportDirectoryDisplayText));
        OnPropertyChanged(nameof(ExportSummaryPreviewText));
    }

    partial void OnEnablePdfSecurityChanged(bool value)
    {
        // The security toggle feeds IsPdfSecurityEnabled, so bindings on that property are
        // refreshed.
        OnPropertyChanged(nameof(IsPdfSecurityEnabled));
    }

    partial void OnSelectedPageChanged(PageViewModel? value)
    {
        // Cancels the OCR fetch started for the previous selection. The new token covers only this
        // selection's fetch.
        _selectionCancellationSource?.Cancel();
        _selectionCancellationSource = new CancellationTokenSource();
        var ct = _selectionCancellationSource.Token;

        _isShowingOriginal = false;

        // A DPI below 50 is treated as missing and replaced with the profile resolution, or 300.
        // For example, a page with Dpi 0 and no profile gets 300.
        if (value is not null && value.Dpi < 50)
        {
            var defaultDpi = SelectedScanProfile?.Resolution > 0 ? SelectedScanProfile.Resolution : 300;
            value.Dpi = defaultDpi;

            // The corrected DPI is saved in the background. A failed save leaves only the
            // in-memory value changed.
            _ = Task.Run(async () =>
            {
                try
                {
                    value.Page!.Dpi = defaultDpi;
                    await _pageRepository.UpdateAsync(value.Page);
                }
                catch { }
            });
        }

        UpdateQcPanelForSelectedPage();

        OnPropertyChanged(nameof(CurrentPageImageStatusText));
        OnPropertyChanged(nameof(IsCurrentPageProcessed));

        OnPropertyChanged(nameof(PhysicalPageWidthCm));
        OnPropertyChanged(nameof(PhysicalPageHeightCm));
        OnPropertyChanged(nameof(ContentWidthCm));
        OnPropertyChanged(nameof(ContentHeightCm));

        UpdateMetadataVisualBadges();

        // Reset the previously active page's rotation so its card returns to normal
        if (SelectedDocumentPages is not null)
        {
            if (_lastActivePage is not null && _lastActivePage != value)
            {
                // The page that was active loses its active flag and its preview rotation goes
                // back to 0.
                _lastActivePage.IsActivePage = false;
                _lastActivePage.PreviewRotation = 0;
            }
            if (value is not null)
                value.IsActivePage = true;
            _lastActivePage = value;
        }

        // Sync selection to tree nodes for highlight
        if (_treeSelectedPage is not null && _treeSelectedPage != value)
            _treeSelectedPage.IsSelected = false;
        if (value is not null)
            value.IsSelected = true;
        _treeSelectedPage = value;

        if (value is not null)
        {
            // The newly selected page shows the rotation angle currently set on the rotate tool.
            value.PreviewRotation = ToolRotateAngle;
        }

        // Pages pair into spreads by index / 2. For example, indexes 4 and 5 are both spread 2.
        // The index is -1 when there is no page or the page is not in the list.
        var currentPageIndex = SelectedDocumentPages is not null && value is not null ? SelectedDocumentPages.IndexOf(value) : -1;
        var currentSpreadIndex = currentPageIndex >= 0 ? currentPageIndex / 2 : -1;
        // True only in two-page view when the selection moves to the other page of the same
        // spread. DidSpreadChange is then false, and the images are swapped instead of reloaded.
        var isSameSpreadInTwoPages = IsTwoPagesView &&
            _lastSelectedSpreadIndex >= 0 &&
            _lastSelectedSpreadIndex == currentSpreadIndex &&
            value is not null &&
            _lastSelectedPageId != value.Id;

        DidSpreadChange = !isSameSpreadInTwoPages;
        _lastSelectedSpreadIndex = currentSpreadIndex;
        _lastSelectedPageId = value?.Id;
        
        if (isSameSpreadInTwoPages)
        {
            UpdateCompanionPage();
            // Inside the same spread, the in-memory rotation comes from the page's thumbnail
            // rotation instead of being reset.
            _inMemoryPreviewRotation = value?.InMemoryThumbnailRotation ?? 0;
            OnPropertyChanged(nameof(CombinedPreviewRotation));
            
            // Swap to instantly preserve the left page's rotation visuals and zoom, avoiding any reset flashes
            var tempPreview = PreviewImageSource;
            var tempCompanion = CompanionImageSource;
            PreviewImageSource = tempCompanion;
            CompanionImageSource = tempPreview;
            EnsureLayersInitializedForCurrentPage();
        }
        else
        {
            // A new spread resets the in-memory rotation and works out the companion page before
            // its image is looked up.
            _inMemoryPreviewRotation = 0;
            OnPropertyChanged(nameof(CombinedPreviewRotation));
            UpdateCompanionPage();

            if (value is not null)
            {
                var bestPath = _isShowingOriginal ? value.OriginalFilePath : value.BestImagePath;

                // A full-size cache hit is shown at once and its layers are set up. Otherwise the
                // 800, then 1600, cached variants are used as a placeholder, and if neither exists
                // the current image stays.
                var cachedMain = ImageCacheConverter.GetCachedImage(bestPath);
                if (cachedMain is not null)
                {
                    PreviewImageSource = cachedMain;
                    EnsureLayersInitializedForCurrentPage();
                }
                else
                {
                    // Fallback to a cached thumbnail if available, otherwise keep current/blank
                    var quickLoad = ImageCacheConverter.GetCachedImage(bestPath, 800) ??
                                    ImageCacheConverter.GetCachedImage(bestPath, 1600);
                    if (quickLoad is not null)
                        PreviewImageSource = quickLoad;
                }

                // The companion image is looked up the same way and is cleared when there is no
                // two-page companion.
                if (IsTwoPagesView && CompanionPage is not null)
                {
                    var companionPath = CompanionPage.BestImagePath;
                    var cachedCompanion = ImageCacheConverter.GetCachedImage(companionPath);
                    if (cachedCompanion is not null)
                    {
                        CompanionImageSource = cachedCompanion;
                    }
                    else
                    {
                        var quickCompanion = ImageCacheConverter.GetCachedImage(companionPath, 800) ??
                                             ImageCacheConverter.GetCachedImage(companionPath, 1600);
                        if (quickCompanion is not null)
                            CompanionImageSource = quickCompanion;
                    }
                }
                else
                {
                    CompanionImageSource = null;
                }
                
                // Load high-res asynchronously
                LoadPreviewImageAsync();
                if (IsTwoPagesView && CompanionPage is not null)
                {
                    LoadCompanionImageAsync(CompanionPage.BestImagePath);
                }
            }
            else
            {
                PreviewImageSource = null;
                CompanionImageSource = null;
            }
        }

        if (value is not null)
        {
            // The page-to-node map is tried first, and the linear scan over Documents is the
            // fallback. Setting the node moves the document selection along with it.
            if (_pageToDocNodeMap.TryGetValue(value.Id, out var node))
            {
                if (SelectedDocumentNode != node)
                {
                    SelectedDocumentNode = node;
                }
            }
            else
            {
                var docNode = Documents.FirstOrDefault(d => d.Pages.Any(p => p.Id == value.Id));
                if (docNode is not null && SelectedDocumentNode != docNode)
                {
                    SelectedDocumentNode = docNode;
                }
            }
            // The background OCR lookup waits 150 ms first, so quickly flipping pages cancels the
            // lookups before they run. It then tries the in-memory cache. For completed pages it
            // next asks the OCR service and caches the result, and if that gives nothing it falls
            // back to the search service's plain text.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Short delay to avoid flooding queries on rapid page switches
                    await Task.Delay(150, ct);
                    if (ct.IsCancellationRequested) return;

                    // Fetch OCR result outside UI thread
                    string? ocrText = null;
                    OcrResult? cachedResult = null;

                    if (TryGetFromOcrCache(value.Id, out var memoryCached))
                    {
                        cachedResult = memoryCached;
                    }
                    else if (value.OcrStatus == OcrStatus.Completed)
                    {
                        try
                        {
                            if (value.Page is not null)
                            {
                                var fastResult = await _ocrService.GetPageOcrResultAsync(value.Page, ct);
                                if (fastResult is not null)
                                {
                                    AddToOcrCache(value.Id, fastResult);
                                    cachedResult = fastResult;
                                }
                            }

                            if (cachedResult is null)
                            {
                                var fallbackText = await _searchService.GetPageOcrTextAsync(value.Id, ct);
                                ocrText = fallbackText;
                            }
                        }
                        catch (Exception) { }
                    }

                    if (ct.IsCancellationRequested) return;

                    // Marshal back to UI thread to apply updates
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Checked again on the UI thread, so a lookup that finishes after a newer
                        // selection does not overwrite that selection's display.
                        if (ct.IsCancellationRequested) return;

                        OnPropertyChanged(nameof(IsShowingOriginal));

                        SelectedPageOcrStatusText = value.OcrStatus switch
                        {
                            OcrStatus.Pending => LocalizationService.Instance["Scv.S014"],
                            OcrStatus.Processing => LocalizationService.Instance["Scv.S167"],
                            OcrStatus.Failed => LocalizationService.Instance["Scv.S180"],
                            OcrStatus.Completed => LocalizationService.Instance["Scv.S048"],
                            OcrStatus.Skipped => LocalizationService.Instance["Scv.S100"],
                            _ => "—"
                        };

                        // With a full result, confidence and duration come from it. A completed
                        // page with only text shows that text, or the localized Scv.S002 text. Any
                        // other status clears the display.
                        if (cachedResult is not null)
                        {
                            ApplyOcrResultForDisplay(cachedResult);
                            SelectedPageOcrConfidence = cachedResult.MeanConfidence;
                            SelectedPageOcrDuration = $"{cachedResult.Duration.TotalSeconds:F1}s";
                        }
                        else if (value.OcrStatus == OcrStatus.Completed)
                        {
                            ApplyOcrResultForDisplay(null, ocrText ?? LocalizationService.Instance["Scv.S002"]);
                            SelectedPageOcrConfidence = 0;
                            SelectedPageOcrDuration = "—";
                        }
                        else
                        {
                            ClearOcrResultDisplay();
                            SelectedPageOcrConfidence = 0;
                            SelectedPageOcrDuration = "—";
                        }
                    });
                }
                catch (OperationCanceledException) { /* Cancelled due to rapid page switch */ }
                catch (Exception) { }
            });
        }
        else
        {
            // No page selected clears both images and every OCR display field.
            OnPropertyChanged(nameof(IsShowingOriginal));
            PreviewImageSource = null;
            CompanionImageSource = null;
            ClearOcrResultDisplay();
            SelectedPageOcrStatusText = "—";
            SelectedPageOcrConfidence = 0;
            SelectedPageOcrDuration = "—";
        }
    }

    partial void OnStatusTextChanged(string value)
    {
        // While exporting, BusyText is re-raised because it depends on the status text.
        if (IsExporting) OnPropertyChanged(nameof(BusyText));

        // Blank text and the localized Scv.S088 text hide the toast straight away. Busy states
        // after this leave it as it is.
        if (string.IsNullOrWhiteSpace(value) || value == LocalizationService.Instance["Scv.S088"])
        {
            IsStatusToastVisible = false;
            return;
        }

        // Don't show toast for busy states
        if (IsScanning || IsExporting) return;

        IsStatusToastVisible = true;
        // The timer is recreated on the dispatcher for every message, so the 5-second hide counts
        // from the latest status. The old timer is stopped, so it cannot hide the new toast early.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            _statusToastTimer?.Stop();
            _statusToastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _statusToastTimer.Tick += (s, e) =>
            {
                _statusToastTimer.Stop();
                IsStatusToastVisible = false;
            };
            _statusToastTimer.Start();
        });
    }

    partial void OnOcrResultTextChanged(string value)
    {
        // An edit made outside ApplyOcrResultForDisplay drops the structured OCR result, so it is
        // not paired with text that no longer matches it.
        if (!_isApplyingOcrResultForDisplay)
        {
            _lastOcrResult = null;
        }

        // The formatted view is marked dirty and a rebuild is queued. Opening the formatted tab
        // rebuilds at once if it is still dirty.
        _ocrFormattedDocumentDirty = true;
        QueueOcrFormattedRebuild();
    }

    partial void OnIsOcrFormattedTabSelectedChanged(bool value)
    {
        if (value && _ocrFormattedDocumentDirty)
        {
            RebuildOcrFormattedDocument();
        }
    }

    partial void OnViewModeChanged(DocumentViewMode value)
    {
        // The effective view mode combines this value with the document selection, so it is
        // recomputed here too.
        RefreshEffectiveViewMode();
    }

    partial void OnPreviewImageSourceChanged(System.Windows.Media.ImageSource? value)
    {
        // Pages with unknown size take the bitmap's pixel size. If the orientation disagrees, the
        // stored sizes are swapped. For example, a stored 2480x3508 shown as a 3508x2480 bitmap
        // becomes 3508x2480. Square bitmaps never swap.
        if (value is System.Windows.Media.Imaging.BitmapSource bmp && bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
        {
            if (SelectedPage is not null)
            {
                if (SelectedPage.Width <= 0 || SelectedPage.Height <= 0)
                {
                    SelectedPage.Width = bmp.PixelWidth;
                    SelectedPage.Height = bmp.PixelHeight;
                }
                else if (bmp.PixelWidth != bmp.PixelHeight && (SelectedPage.Width > SelectedPage.Height) != (bmp.PixelWidth > bmp.PixelHeight))
                {
                    // Orientation mismatch: swap dims to match actual bitmap
                    (SelectedPage.Width, SelectedPage.Height) = (SelectedPage.Height, SelectedPage.Width);
                }
            }
        }
        // The physical sizes and margin texts are derived from the page size, so they are
        // re-raised after any correction.
        OnPropertyChanged(nameof(PhysicalPageWidthCm));
        OnPropertyChanged(nameof(PhysicalPageHeightCm));
        OnPropertyChanged(nameof(ContentWidthCm));
        OnPropertyChanged(nameof(ContentHeightCm));
        OnPropertyChanged(nameof(AvailableContentWidthText));
        OnPropertyChanged(nameof(MarginSummaryText));
    }

    partial void OnToolRotateAngleChanged(double value)
    {
        // The rotate tool drives the selected page's preview rotation directly.
        if (SelectedPage is not null)
        {
            SelectedPage.PreviewRotation = value;
        }
    }

    partial void OnIsCropModeActiveChanged(bool value)
    {
        // Crop and erase modes share the same switching logic.
        HandleToolModeChanged(value);
    }

    partial void OnIsEraseModeActiveChanged(bool value)
    {
        HandleToolModeChanged(value);
    }

    partial void OnExpandMarginLeftChanged(double value)
    {
        // With all sides linked, the left margin value is copied to the top, right and bottom
        // margins.
        if (ExpandLinkAllSides)
        {
            ExpandMarginTop = value;
            ExpandMarginRight = value;
            ExpandMarginBottom = value;
        }
    }
}
