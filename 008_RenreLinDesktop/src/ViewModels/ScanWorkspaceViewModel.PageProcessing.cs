/*
 * Runs image processing on scanned pages for the scan workspace: resetting a page to its baseline
 * or original image, processing one page, a document's pages or a batch's non-deleted pages, and
 * queuing an auto-fix operation. The reset and process commands load fresh page entities in a new
 * DI scope on a thread-pool task, change files and save through the repository. Afterwards they
 * copy the saved state into the matching PageViewModel on the WPF dispatcher. They set IsScanning
 * and IsImageProcessing before starting and clear both in finally, and they cancel through a local
 * token source linked by CreateLinkedOperationCts. Bumping _previewVersionStamp and raising
 * PagePreviewSource then makes bound previews reload.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Views.Pages;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Reloads the page and, at Background dispatcher priority, pushes its new paths into the view
    /// model via SyncPathsAfterDirectTransform; unlike RefreshSinglePageInUIAsync it leaves
    /// statistics and selection alone, and it returns quietly when the page is gone or no WPF
    /// Application exists.
    /// </summary>
    private async Task SyncRotatedPageInUIAsync(Guid pageId)
    {
        // The scope and the repository taken from it are disposed when this method returns.
        using var scope = _scopeFactory.CreateScope();
        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
        var updatedPage = await pageRepo.GetByIdAsync(pageId);
        if (updatedPage == null)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        await dispatcher.InvokeAsync(() =>
        {
            PageViewModel? vm = null;
            // Lookup order is the document-node map, then the flat Pages list, then the selected
            // document's pages; the first match wins, so only that instance is updated.
            if (_pageToDocNodeMap.TryGetValue(pageId, out var node))
            {
                vm = node.Pages.FirstOrDefault(p => p.Id == pageId);
            }

            vm ??= Pages.FirstOrDefault(p => p.Id == pageId) ?? SelectedDocumentPages?.FirstOrDefault(p => p.Id == pageId);

            if (vm != null)
            {
                // Old view-model paths, the entity's paths and the reloaded paths are all evicted,
                // so a binding to any of them rereads the file even if the transform wrote to the
                // same path.
                ImageCacheConverter.InvalidateCache(vm.ThumbnailPath);
                ImageCacheConverter.InvalidateCache(vm.ProcessedFilePath);
                ImageCacheConverter.InvalidateCache(vm.Page.ThumbnailPath);
                ImageCacheConverter.InvalidateCache(vm.Page.ProcessedFilePath);
                ImageCacheConverter.InvalidateCache(updatedPage.ThumbnailPath);
                ImageCacheConverter.InvalidateCache(updatedPage.ProcessedFilePath);

                vm.SyncPathsAfterDirectTransform(updatedPage);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Copies the saved page into its view model, recomputes statistics and the QC-flagged list,
    /// and when the page is selected re-raises the preview properties; pass skipPreviewReload when
    /// the caller reloads the preview itself.
    /// </summary>
    private async Task RefreshSinglePageInUIAsync(Guid pageId, bool skipPreviewReload = false)
    {
        using var scope = _scopeFactory.CreateScope();
        var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
        var updatedPage = await pageRepo.GetByIdAsync(pageId);
        if (updatedPage == null)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current.Dispatcher;
        await dispatcher.InvokeAsync(() =>
        {
            PageViewModel? vm = null;
            if (_pageToDocNodeMap.TryGetValue(pageId, out var node))
            {
                vm = node.Pages.FirstOrDefault(p => p.Id == pageId);
            }

            vm ??= Pages?.FirstOrDefault(p => p.Id == pageId) ?? SelectedDocumentPages?.FirstOrDefault(p => p.Id == pageId);

            if (vm != null)
            {
                vm.UpdateFrom(updatedPage);
                vm.RaiseAllProperties();
            }

            // These run even when no view model matched, because the saved page may still change
            // batch-wide counts.
            UpdateStatistics();
            UpdateQcFlaggedPagesList();

            if (SelectedPage?.Id == pageId)
            {
                if (vm != null)
                {
                    // Points the selection at the instance just updated; the explicit
                    // notifications below refresh bindings even when it is the same instance.
                    SelectedPage = vm;
                }

                OnPropertyChanged(nameof(CurrentPageImageStatusText));
                OnPropertyChanged(nameof(SelectedPage));
                OnPropertyChanged(nameof(IsCurrentPageProcessed));

                if (!skipPreviewReload)
                {
                    // Called without await, so this callback can finish before the preview has
                    // loaded.
                    LoadPreviewImageAsync();
                }
            }
        });
    }

    /// <summary>
    /// Coalesces bursts of calls into one Background-priority refresh: the first call queues the
    /// callback, later calls return while it is pending; e.g. 50 calls before the dispatcher runs
    /// produce one statistics update.
    /// </summary>
    private void ScheduleAggregateUiRefresh()
    {
        if (_aggregateUiRefreshScheduled)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        // Set before queuing so calls made before the callback runs are dropped.
        _aggregateUiRefreshScheduled = true;
        dispatcher.InvokeAsync(() =>
        {
            // Cleared before updating, so a call made during the update queues a fresh pass
            // instead of being lost.
            _aggregateUiRefreshScheduled = false;
            UpdateStatistics();
            UpdateQcFlaggedPagesList();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }


    /// <summary>
    /// Reverts the selected page in one of three ways: copy the post-scan baseline file back if it
    /// exists; otherwise reprocess from the baseline steps (or from nothing when auto-process is
    /// on) and store the result as the new baseline; otherwise fall back to the original image and
    /// drop processed output.
    /// </summary>
    [RelayCommand]
    private async Task ResetOriginalImageAsync()
    {
        if (SelectedPage == null || SelectedProject == null || SelectedBatch == null)
        {
            return;
        }

        var pageId = SelectedPage.Id;
        // The undo entry records the steps before anything changes, so the reset itself can be
        // undone.
        PushUndoState(pageId, SelectedPage.ProcessingStepsJson);

        IsScanning = true;
        IsImageProcessing = true;
        StatusText = LocalizationService.Instance.Format("ScvI.T082", SelectedPage.PageNumber);
        // The local source is linked to the shared operation token, so either can cancel; both are
        // disposed when the method exits.
        using var localResetCts = new CancellationTokenSource();
        using var linkedResetCts = CreateLinkedOperationCts(localResetCts);
        var resetCt = linkedResetCts.Token;
        try
        {
            resetCt.ThrowIfCancellationRequested();

            // The scan profile's storage path is used only when it is set and the directory
            // exists; otherwise the project's path is used.
            var storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
                ? SelectedScanProfile.StoragePath
                : SelectedProject.StoragePath;
            var batchCode = SelectedBatch.Code;
            var procProfile = GetProcessingProfileForSelectedScanProfile();

            var processedDir = _storageService.GetProcessedPath(storagePath, batchCode);
            var thumbDir = _storageService.GetThumbnailsPath(storagePath, batchCode);
            // Created here but used inside the task only to render thumbnails.
            var pipeline = new RenreLin.Imaging.ImagePipeline();

            await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
                var imgService = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();

                var pageInScope = await pageRepo.GetByIdAsync(pageId, resetCt);
                if (pageInScope != null)
                {
                    // Captured before any branch changes them, for deleting stale files and
                    // evicting cache entries at the end.
                    var oldProc = pageInScope.ProcessedFilePath;
                    var oldThumb = pageInScope.ThumbnailPath;

                    // Every branch saves these two values, so rotation is always 0 after a reset.
                    pageInScope.ColorMode = ResolvePagePreservedColorMode(pageInScope, null);
                    pageInScope.Rotation = 0;

                    // Only the baseline steps survive a reset; later edits recorded in the JSON
                    // are dropped when these are written back.
                    var existingSteps = RenreLin.Imaging.PipelineStepPolicy.ExtractPostScanBaselineSteps(pageInScope.ProcessingStepsJson);
                    var baselineSource = ImageProcessingService.FindExistingPostScanBaselinePath(processedDir, pageInScope.OriginalFilePath);
                    if (!string.IsNullOrWhiteSpace(baselineSource) && File.Exists(baselineSource))
                    {
                        // An existing processed path is reused; otherwise, e.g. original p001.tif
                        // with a .png baseline gives processedDir/p001_proc.png.
                        var targetOut = !string.IsNullOrWhiteSpace(pageInScope.ProcessedFilePath)
                            ? pageInScope.ProcessedFilePath
                            : Path.Combine(processedDir, Path.GetFileNameWithoutExtension(pageInScope.OriginalFilePath) + "_proc" + Path.GetExtension(baselineSource));

                        Directory.CreateDirectory(processedDir);
                        // Overwrite is on, so the current processed file is replaced in place.
                        File.Copy(baselineSource, targetOut, true);

                        try
                        {
                            // Width and height come from the copied file; if reading fails, the
                            // old dimensions stay.
                            using var srcMat = OpenCvSharp.Cv2.ImRead(targetOut, OpenCvSharp.ImreadModes.Unchanged);
                            if (!srcMat.Empty())
                            {
                                pageInScope.Width = srcMat.Width;
                                pageInScope.Height = srcMat.Height;
                            }
                        }
                        catch
                        {
                        }

                        pageInScope.ProcessedFilePath = targetOut;

                        try
                        {
                            // If thumbnail generation throws, the previous thumbnail path is kept.
                            pageInScope.ThumbnailPath = pipeline.GenerateThumbnail(targetOut, thumbDir, 200);
                        }
                        catch
                        {
                        }

                        // With no baseline steps, the existing JSON is left as it was rather than
                        // cleared.
                        pageInScope.ProcessingStepsJson = existingSteps.Count > 0
                            ? System.Text.Json.JsonSerializer.Serialize(existingSteps)
                            : pageInScope.ProcessingStepsJson;

                        await pageRepo.UpdateAsync(pageInScope, resetCt);
                    }
                    else if (existingSteps.Count > 0 || (string.IsNullOrEmpty(pageInScope.ProcessingStepsJson) && IsAutoProcessEnabled))
                    {
                        // Reached when no baseline file exists but baseline steps do, or when the
                        // page has no steps and auto-processing is on; in that case the steps are
                        // null going into ProcessPageFastAsync.
                        pageInScope.ProcessingStepsJson = existingSteps.Count > 0
                            ? System.Text.Json.JsonSerializer.Serialize(existingSteps)
                            : null;

                        await imgService.ProcessPageFastAsync(pageInScope, storagePath, batchCode, procProfile, resetCt);
                        // Saved before the baseline copy, so the processed result is stored even
                        // if that copy fails.
                        await pageRepo.UpdateAsync(pageInScope, resetCt);

                        if (!string.IsNullOrWhiteSpace(pageInScope.ProcessedFilePath) && File.Exists(pageInScope.ProcessedFilePath))
                        {
                            try
                            {
                                var renderedExt = Path.GetExtension(pageInScope.ProcessedFilePath);
                                // Writing the output as the post-scan baseline means the next
                                // reset takes the copy branch instead of reprocessing.
                                var targetBaseline = ImageProcessingService.GetPostScanBaselinePath(processedDir, pageInScope.OriginalFilePath, renderedExt);
                                File.Copy(pageInScope.ProcessedFilePath, targetBaseline, true);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        // Last branch: no baseline file and nothing to reprocess, so the page
                        // shows its original image with no steps.
                        pageInScope.ProcessedFilePath = null;
                        pageInScope.ProcessingStepsJson = null;

                        try
                        {
                            if (!string.IsNullOrWhiteSpace(pageInScope.OriginalFilePath) && File.Exists(pageInScope.OriginalFilePath))
                            {
                                using var srcMat = OpenCvSharp.Cv2.ImRead(pageInScope.OriginalFilePath, OpenCvSharp.ImreadModes.Unchanged);
                                if (!srcMat.Empty())
                                {
                                    pageInScope.Width = srcMat.Width;
                                    pageInScope.Height = srcMat.Height;
                                }
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // The thumbnail is rebuilt from the original file.
                            pageInScope.ThumbnailPath = pipeline.GenerateThumbnail(pageInScope.OriginalFilePath, thumbDir, 200);
                        }
                        catch
                        {
                        }

                        await pageRepo.UpdateAsync(pageInScope, resetCt);

                        // The old processed file is deleted only after the save and never when it
                        // is the original file itself; the case-insensitive compare matches
                        // Windows path rules.
                        if (!string.IsNullOrWhiteSpace(oldProc) && !string.Equals(oldProc, pageInScope.OriginalFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                if (File.Exists(oldProc))
                                {
                                    File.Delete(oldProc);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Runs after every branch: the old thumbnail is deleted unless it is the new
                    // thumbnail or the original image.
                    if (!string.IsNullOrWhiteSpace(oldThumb) && !string.Equals(oldThumb, pageInScope.ThumbnailPath, StringComparison.OrdinalIgnoreCase) && !string.Equals(oldThumb, pageInScope.OriginalFilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            if (File.Exists(oldThumb))
                            {
                                File.Delete(oldThumb);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Old and new paths are evicted so no bound image shows a stale cached bitmap.
                    ImageCacheConverter.InvalidateCache(oldProc);
                    ImageCacheConverter.InvalidateCache(oldThumb);
                    ImageCacheConverter.InvalidateCache(pageInScope.ProcessedFilePath);
                    ImageCacheConverter.InvalidateCache(pageInScope.OriginalFilePath);
                    ImageCacheConverter.InvalidateCache(pageInScope.ThumbnailPath);
                }
            });

            // CleanupUnusedLayerOverlays is keyed by the original file's name without extension
            // inside the processed folder.
            await RefreshSinglePageInUIAsync(pageId);
            CleanupUnusedLayerOverlays(pageId, _storageService.GetProcessedPath(storagePath, batchCode), Path.GetFileNameWithoutExtension(SelectedPage.OriginalFilePath));
            // A new tick value changes PagePreviewSource so the preview binding fetches a fresh
            // image.
            _previewVersionStamp = DateTime.UtcNow.Ticks;
            OnPropertyChanged(nameof(PagePreviewSource));
            OnPropertyChanged(nameof(CurrentPageImageStatusText));
            OnPropertyChanged(nameof(IsCurrentPageProcessed));
            LoadPreviewImageAsync();
            StatusText = LocalizationService.Instance.Format("ScvI.T083", SelectedPage.PageNumber);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message; any other error shows its message; the busy flags
            // are cleared in finally either way.
            StatusText = LocalizationService.Instance["Scv.S194"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T084", ex.Message);
        }
        finally
        {
            IsScanning = false;
            IsImageProcessing = false;
        }
    }

    /// <summary>
    /// Runs the full ProcessPageAsync on the selected page with the active processing profile and
    /// the tool's color mode, then refreshes the UI and switches the preview to the processed
    /// image.
    /// </summary>
    [RelayCommand]
    private async Task ProcessCurrentPageAsync()
    {
        if (SelectedPage == null || SelectedProject == null || SelectedBatch == null)
        {
            StatusText = LocalizationService.Instance["Scv.S125"];
            return;
        }

        IsScanning = true;
        IsImageProcessing = true;
        StatusText = LocalizationService.Instance.Format("ScvI.T085", SelectedPage.PageNumber);

        using var localProcCts = new CancellationTokenSource();
        using var linkedProcCts = CreateLinkedOperationCts(localProcCts);
        var procCt = linkedProcCts.Token;

        try
        {
            procCt.ThrowIfCancellationRequested();
            var storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath) ? SelectedScanProfile.StoragePath : SelectedProject.StoragePath;
            var batchCode = SelectedBatch.Code;
            var procProfile = GetProcessingProfileForSelectedScanProfile();
            var toolColorMode = ResolveToolColorMode();
            // The undo entry is pushed after storage and profile are resolved but before any file
            // changes.
            PushUndoState(SelectedPage.Id, SelectedPage.ProcessingStepsJson);

            await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();

                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
                var imgService = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();

                var pageInScope = await pageRepo.GetByIdAsync(SelectedPage.Id, procCt);
                if (pageInScope != null)
                {
                    // A page whose preserved mode resolves to None keeps None; any other page
                    // takes the tool's color mode, e.g. tool set to grayscale turns a color page
                    // grayscale.
                    pageInScope.ColorMode = ResolvePagePreservedColorMode(pageInScope, null) == ColorMode.None ? ColorMode.None : toolColorMode;
                    await imgService.ProcessPageAsync(pageInScope, storagePath, batchCode, procProfile, true, procCt, false);
                    await pageRepo.UpdateAsync(pageInScope, procCt);
                }
            },
            procCt);

            // Evicting before the refresh makes the reloaded view model and preview read the new
            // files.
            ImageCacheConverter.InvalidateCache(SelectedPage.OriginalFilePath);
            ImageCacheConverter.InvalidateCache(SelectedPage.ProcessedFilePath);
            await RefreshSinglePageInUIAsync(SelectedPage.Id);

            // Switches the preview away from before-and-after mode so the processed result is
            // shown.
            IsShowingOriginal = false;
            _previewVersionStamp = DateTime.UtcNow.Ticks;
            OnPropertyChanged(nameof(PagePreviewSource));
            OnPropertyChanged(nameof(CurrentPageImageStatusText));
            OnPropertyChanged(nameof(IsCurrentPageProcessed));
            LoadPreviewImageAsync();
            StatusText = LocalizationService.Instance.Format("ScvI.T086", SelectedPage.PageNumber);
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["Scv.S200"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T087", ex.Message);
        }
        finally
        {
            IsScanning = false;
            IsImageProcessing = false;
        }
    }

    /// <summary>
    /// Processes all pages of the selected document; ToList takes a snapshot, so changes to the
    /// collection during processing do not affect the run.
    /// </summary>
    [RelayCommand]
    private async Task ProcessDocumentPagesAsync()
    {
        if (!EnsureFeatureAllowed("BatchProcessing"))
        {
            return;
        }

        if (SelectedDocument == null || SelectedDocumentPages == null || !SelectedDocumentPages.Any())
        {
            StatusText = LocalizationService.Instance["Scv.S054"];
            return;
        }

        var targetPages = SelectedDocumentPages.ToList();
        await ProcessPagesBatchInternalAsync(targetPages, LocalizationService.Instance.Format("ScvI.T088", SelectedDocument.Title));
    }

    [RelayCommand]
    private async Task ProcessBatchPagesAsync()
    {
        if (!EnsureFeatureAllowed("BatchProcessing"))
        {
            return;
        }

        if (!Pages.Any())
        {
            StatusText = LocalizationService.Instance["Scv.S068"];
            return;
        }

        // Deleted pages are excluded; the emptiness check runs before this filter, so an
        // all-deleted batch reaches the internal method with an empty list and ends without a
        // message.
        var targetPages = Pages.Where(p => !p.IsDeleted).ToList();
        await ProcessPagesBatchInternalAsync(targetPages, LocalizationService.Instance.Format("ScvI.T089", SelectedBatch?.Code));
    }

    /// <summary>
    /// Shared by both batch commands; repeats the feature check and returns silently when project,
    /// batch or pages are missing.
    /// </summary>
    private async Task ProcessPagesBatchInternalAsync(List<PageViewModel> targetPages, string targetDesc)
    {
        if (!EnsureFeatureAllowed("BatchProcessing"))
        {
            return;
        }

        if (SelectedProject == null || SelectedBatch == null || !targetPages.Any())
        {
            return;
        }

        IsScanning = true;
        IsImageProcessing = true;
        IsScanProgressIndeterminate = false;
        ScanProgressPercent = 0;
        ScanProgressText = LocalizationService.Instance.Format("ScvI.T090", targetPages.Count, targetDesc);

        using var localBatchCts = new CancellationTokenSource();
        using var linkedBatchCts = CreateLinkedOperationCts(localBatchCts);
        var batchCt = linkedBatchCts.Token;

        try
        {
            batchCt.ThrowIfCancellationRequested();
            var storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath) ? SelectedScanProfile.StoragePath : SelectedProject.StoragePath;
            var batchCode = SelectedBatch.Code;
            var procProfile = GetProcessingProfileForSelectedScanProfile();
            var toolColorMode = ResolveToolColorMode();

            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // Progress percent is current over total times 100, e.g. 3 of 12 gives 25; updates are
            // posted to the UI dispatcher without waiting.
            var progress = new Progress<(int current, int total, string message)>(report =>
            {
                _ = dispatcher.BeginInvoke(() =>
                {
                    ScanProgressPercent = ((double)report.current / report.total * 100);
                    ScanProgressText = report.message;
                });
            });

            await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();

                var imgService = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();
                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();

                // Pages missing from the repository are skipped, so pagesInDb can be shorter than
                // targetPages.
                var pagesInDb = new List<Page>();
                foreach (var vm in targetPages)
                {
                    batchCt.ThrowIfCancellationRequested();
                    var page = await pageRepo.GetByIdAsync(vm.Id, batchCt);
                    if (page != null)
                    {
                        page.ColorMode = ResolvePagePreservedColorMode(page, null) == ColorMode.None ? ColorMode.None : toolColorMode;
                        pagesInDb.Add(page);
                    }
                }

                // Worker count is the processor count minus one, clamped to 1..4: 8 cores gives 4,
                // 3 cores gives 2, 1 core gives 1.
                var workers = Math.Min(4, Math.Max(1, Environment.ProcessorCount - 1));
                await imgService.ProcessBatchParallelAsync(pagesInDb, storagePath, batchCode, procProfile, workers, progress, batchCt);
                // Checked again so a cancel during processing prevents the save.
                batchCt.ThrowIfCancellationRequested();
                // All processed pages are saved in a single UpdateRangeAsync call.
                await pageRepo.UpdateRangeAsync(pagesInDb, batchCt);
            },
            batchCt);

            // Each page is refreshed in turn, and each refresh rereads the repository; a cancel
            // here comes after the save, so files are already stored and only some view models are
            // refreshed.
            foreach (var vm in targetPages)
            {
                batchCt.ThrowIfCancellationRequested();
                ImageCacheConverter.InvalidateCache(vm.ThumbnailPath);
                ImageCacheConverter.InvalidateCache(vm.ProcessedFilePath);
                await RefreshSinglePageInUIAsync(vm.Id);
            }

            IsShowingOriginal = false;
            _previewVersionStamp = DateTime.UtcNow.Ticks;
            OnPropertyChanged(nameof(PagePreviewSource));
            OnPropertyChanged(nameof(CurrentPageImageStatusText));
            OnPropertyChanged(nameof(IsCurrentPageProcessed));
            LoadPreviewImageAsync();
            StatusText = LocalizationService.Instance.Format("ScvI.T091", targetPages.Count, targetDesc);
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["Scv.S199"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T092", ex.Message);
        }
        finally
        {
            IsScanning = false;
            IsImageProcessing = false;
        }
    }

    /// <summary>
    /// Needs only a selected page; which pages the auto-fix touches is decided by
    /// ApplyOperationOnScopeAsync, not here.
    /// </summary>
    [RelayCommand]
    private async Task AutoFixCurrentPageAsync()
    {
        if (SelectedPage == null)
        {
            return;
        }

        await ApplyAutoFixAsync();
    }

    [RelayCommand]
    private async Task AutoFixSelectedPagesAsync()
    {
        // Zero active selected pages shows a message and stops before any operation is queued.
        if (SelectedActiveProcessingPagesCount == 0)
        {
            StatusText = LocalizationService.Instance["Scv.S049"];
            return;
        }

        StatusText = LocalizationService.Instance.Format("ScvI.T093", SelectedActiveProcessingPagesCount);
        await ApplyAutoFixAsync();
    }

    private async Task ApplyAutoFixAsync()
    {
        // Only Type is set, so any further parameters are left to whatever consumes the operation.
        var op = new RenreLin.Imaging.PipelineOperation
        {
            Type = "AutoFix"
        };

        await ApplyOperationOnScopeAsync(op);
    }

    [RelayCommand]
    private void ToggleBeforeAfterPreview()
    {
        // Flips the preview between the original and processed image.
        IsShowingOriginal = !IsShowingOriginal;
    }
}
