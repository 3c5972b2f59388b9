/*
 * Handles three page-image flows of the scan workspace: saving a rescanned verso image for the
 * current page, applying a pipeline step such as a rotation to one or more pages, and loading a
 * saved page back into its view models. Each flow does its disk and repository work in a new DI
 * scope off the UI thread, then sends view-model changes back through the dispatcher. The rescan
 * and edit flows both end in ImageProcessingService.ProcessPageAsync. The edit flow then calls
 * ReloadPageById so thumbnails, previews and size readouts match what was written. Cancellation
 * comes from the shared _cts, plus a 120-second timeout for rescan background work and
 * _autoSaveCts for edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Application.Services;
using RenreLin.Imaging;

namespace RenreLin.ViewModels
{
    public partial class ScanWorkspaceViewModel : ObservableObject
    {
        /// <summary>
        /// Saves the rescanned bytes as the current page's new original and thumbnail and points
        /// the page at them. It then starts unawaited background work that reprocesses the page and
        /// may run OCR, so the method returns once the files are saved, not when processing ends.
        /// </summary>
        private async Task RescanCurrentPageAsync(byte[] rawBytes)
        {
            // An empty buffer, an already cancelled workspace or no current page ends the rescan
            // without writing any file, and _versoFlowCts is cancelled if it is set.
            if (rawBytes.Length == 0 || _cts.IsCancellationRequested || page == null)
            {
                _versoFlowCts?.Cancel();
                return;
            }

            // Falls back to Data/Scans under the working directory when no storage path is set.
            // Both subfolders are created up front; CreateDirectory does nothing for folders that
            // already exist.
            string thumbDir = storagePath ?? Path.Combine(Directory.GetCurrentDirectory(), "Data", "Scans");
            foreach (var pageDir in new[] { "Originals", "logs" }) Directory.CreateDirectory(Path.Combine(thumbDir, pageDir));

            // The first 8 hex digits of a GUID in N format (no hyphens) are shared by the temp
            // name and the final name, e.g. verso_temp_1a2b3c4d.png and
            // batch_X_verso_1a2b3c4d.png.
            var randomSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);

            // Only PNG keeps .png; every other rescan format is named .jpg.
            var tempExt = rescanFormat == ImageFormat.PNG ? ".png" : ".jpg";
            var tempFile = Path.Combine(thumbDir, "Originals", $"verso_temp_{randomSuffix}{tempExt}");
            // The raw bytes go to disk first, so the pipeline receives both a file path and the
            // in-memory buffer.
            await File.WriteAllBytesAsync(tempFile, rawBytes, _cts.Token);

            var newFilePath = Path.Combine(thumbDir, "Originals", $"batch_{batchCode}_verso_{randomSuffix}{tempExt}");

            var scanColorMode = rescanColorMode;
            string rescanThumbPath = string.Empty;

            using (var scope = _scopeFactory.CreateScope())
            {
                var rescanPipeline = scope.ServiceProvider.GetRequiredService<ImagePipeline>();

                // Saving runs on the thread pool. rescanThumbPath is passed by ref from inside the
                // lambda, so it lives in the closure and the thumbnail path set by the pipeline
                // can be read after the await.
                await Task.Run(() =>
                {
                    rescanPipeline.SaveScannedOriginalAndThumbnail(
                        tempFile,
                        rawBytes,
                        newFilePath,
                        thumbDir,
                        scanColorMode,
                        ref rescanThumbPath,
                        200);
                });
            }

            // The temp copy is removed and any error is ignored, so a locked or missing file does
            // not stop the page update.
            try { File.Delete(tempFile); } catch { }

            // The in-memory page now points at the new files; the background task below reads the
            // page again by Id from the repository.
            page.OriginalFilePath = newFilePath;
            page.ThumbnailPath = rescanThumbPath;

            // Background work gets at most 120 seconds and also stops when _cts is cancelled,
            // through the linked source.
            _rescanBgCts = new CancellationTokenSource();
            _rescanBgCts.CancelAfter(TimeSpan.FromSeconds(120));
            var linkedRescanBgCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, _rescanBgCts.Token);

            // Fire-and-forget: every exception and cancellation is caught inside, so no caller
            // sees a failure of reprocessing or OCR.
            _ = Task.Run(async () =>
            {
                // The using gives the task ownership of the linked source and disposes it when the
                // task body finishes.
                using var rescanCts = linkedRescanBgCts;
                var token = linkedRescanBgCts.Token;
                // Records whether WaitAsync succeeded, so the finally block releases only a slot
                // this task holds.
                bool semaphoreAcquired = false;

                try 
                {
                    // Waiting for the processing semaphore can be cut short by the timeout or by
                    // _cts.
                    await _processingSemaphore.WaitAsync(token);
                    semaphoreAcquired = true;
                    token.ThrowIfCancellationRequested();
                    using var scope = _scopeFactory.CreateScope();
                    var imagePipeline = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();
                    var ocrService = scope.ServiceProvider.GetRequiredService<OcrService>();
                    // A fresh copy from the repository is processed rather than the in-memory
                    // page; if the page no longer exists, nothing else happens.
                    var freshPage = await scope.ServiceProvider.GetRequiredService<IPageRepository>().GetByIdAsync(page.Id, token);
                    
                    if (freshPage != null)
                    {
                        var procProfile = GetProcessingProfileForSelectedScanProfile();
                        // Reads rescanColorMode at processing time, not the scanColorMode captured
                        // earlier, so a change made in between is used here.
                        freshPage.ColorMode = this.rescanColorMode;
                        await imagePipeline.ProcessPageAsync(freshPage, this.storagePath, this.batchCode, procProfile, true, token);
                        
                        // OCR runs only when auto-OCR is on and at least one of the two OCR
                        // features is licensed. An OCR failure is ignored and does not skip the UI
                        // refresh that follows.
                        if (IsAutoOcrEnabled && (_licenseManager.IsFeatureAllowed("OcrBasic") || _licenseManager.IsFeatureAllowed("OcrPaddle")))
                        {
                            token.ThrowIfCancellationRequested();
                            var ocrProfile = GetOcrProfileForSelectedScanProfile();
                            try
                            {
                                var ocrResult = await ocrService.RecognizePageAsync(freshPage, ocrProfile, SelectedProject.Code, SelectedBatch.Code, token);
                                // The OCR result is cached under the page's Id.
                                AddToOcrCache(page.Id, ocrResult);
                            }
                            catch (OperationCanceledException) { }
                            catch { }
                        }
                        
                        // Runs on the dispatcher so bound state is refreshed from the UI thread.
                        await _dispatcher.InvokeAsync(RefreshAllDistributedStateFields);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
                finally 
                { 
                    // SemaphoreFullException is ignored so an extra Release cannot throw out of
                    // the finally block.
                    if (semaphoreAcquired) { try { _processingSemaphore.Release(); } catch (SemaphoreFullException) { } }
                }
            }, linkedRescanBgCts.Token);
        }

        /// <summary>
        /// Applies one pipeline operation of any type, not only rotation, to the target pages. It
        /// first shows an immediate preview on the UI thread. Then, on the thread pool, it adds or
        /// replaces the step in each page's stored ProcessingStepsJson and reprocesses the page.
        /// Finally it reloads the first page and the info box. visualDelta is the preview rotation
        /// in degrees.
        /// </summary>
        private async Task RotatePageByQuarterTurnImpactAsync(string pipelineOperationType, double visualDelta, PipelineOperation opForPipeline = null, List<PageViewModel> targetPages = null, bool isCumulativeSingleStep = false)
        {
            // With no explicit list, only the selected page is targeted; with neither, the method
            // does nothing.
            targetPages ??= (SelectedPage != null ? new List<PageViewModel> { SelectedPage } : new List<PageViewModel>());
            if (targetPages.Count == 0) return;

            // The processing profile comes from the first page's document, or from the selected
            // document, and is used for every target page.
            var docNode = targetPages[0].DocumentRef ?? SelectedDocument;
            if (docNode?.ProcessingProfile == null) return;

            // A passed-in operation is changed in place: its Type is overwritten with
            // pipelineOperationType.
            var opToApply = opForPipeline ?? new PipelineOperation();
            opToApply.Type = pipelineOperationType;

            // =================================================================
            // PHASE A: Optimistic visual preview — pure WPF, zero I/O
            // =================================================================
            bool appliedInMemoryPreview = false;

            // The preview rotation is added up only for single-step Rotate calls; other operations
            // get only the size swap and the property notifications.
            if (isCumulativeSingleStep && pipelineOperationType == "Rotate")
            {
                appliedInMemoryPreview = true;
            }

            var targetVm = targetPages[0];
            // True for deltas of ±90 and ±270: e.g. 270 % 180 = 90, and -90 % 180 = -90, whose
            // absolute value is 90; a delta of 180 gives 0.
            bool isQuarterTurn = Math.Abs(visualDelta % 180) == 90;
            bool previewCommitted = false;

            void CommitPreview()
            {
                // Makes sure the preview is applied only once, even if this local function is
                // called again.
                if (previewCommitted) return;
                previewCommitted = true;

                // A quarter turn swaps the width and height of the first target only, and only
                // when both are known.
                if (isQuarterTurn && targetVm.Width > 0 && targetVm.Height > 0)
                {
                    (targetVm.Width, targetVm.Height) = (targetVm.Height, targetVm.Width);
                }

                if (appliedInMemoryPreview)
                {
                    // Keeps the rotation in [0, 360) even for negative deltas: 0 + -90 = -90, -90
                    // % 360 = -90, -90 + 360 = 270, 270 % 360 = 270.
                    _inMemoryPreviewRotation = ((_inMemoryPreviewRotation + visualDelta) % 360 + 360) % 360;
                    OnPropertyChanged(nameof(CombinedPreviewRotation));
                }

                // These size and margin readouts depend on the swapped width and height.
                OnPropertyChanged(nameof(PhysicalPageWidthCm));
                OnPropertyChanged(nameof(PhysicalPageHeightCm));
                OnPropertyChanged(nameof(ContentWidthCm));
                OnPropertyChanged(nameof(ContentHeightCm));
                OnPropertyChanged(nameof(AvailableContentWidthText));
                OnPropertyChanged(nameof(MarginSummaryText));

                // Sync current metadata indicators and preview on UI thread
                if (appliedInMemoryPreview)
                {
                    EnsureLayersInitializedForCurrentPage();
                    UpdateMetadataVisualBadges();
                }
            }

            // The preview is committed on the dispatcher and awaited through this completion
            // source, so saving starts only after the UI shows the change.
            var animTcs = new TaskCompletionSource<bool>();
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CommitPreview();
                animTcs.TrySetResult(true);
            });
            await animTcs.Task;

            // =================================================================
            // BACKGROUND: Persist change via ProcessPageAsync outside the UI thread
            // =================================================================
            var procProfile = docNode.ProcessingProfile;
            // storagePath and batchCode are copied here, so the background work uses the values
            // current at this point.
            var cachedStoragePath = storagePath;
            var cachedBatchCode = batchCode;
            // Cancels on either _cts or _autoSaveCts. With no auto-save source, _cts is linked
            // twice, which acts the same as _cts alone.
            var imgCt = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, _autoSaveCts?.Token ?? _cts.Token).Token;
            try
            {
                await Task.Run(async () =>
                {
                    using var scope = _scopeFactory.CreateScope();
                    var pageRepo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IPageRepository>();
                    var imagePipeline = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();

                    foreach (var targetPage in targetPages)
                    {
                        // Checked for each page, so cancelling stops before the next page rather
                        // than after the whole list.
                        imgCt.ThrowIfCancellationRequested();
                        var updatedPage = await pageRepo.GetByIdAsync(targetPage.Id, imgCt);
                        // Pages missing from the repository are skipped.
                        if (updatedPage == null) continue;

                        updatedPage.ColorMode = ResolvePagePreservedColorMode(updatedPage, opToApply);

                        // Append new step to persistent pipeline
                        var pgSteps = new List<PipelineOperation>();
                        if (!string.IsNullOrEmpty(updatedPage.ProcessingStepsJson))
                        {
                            // Unparseable or null JSON leaves an empty list, so the new step
                            // starts a fresh pipeline instead of failing.
                            try { pgSteps = JsonSerializer.Deserialize<List<PipelineOperation>>(updatedPage.ProcessingStepsJson) ?? new List<PipelineOperation>(); } catch { }
                        }

                        // Capture undo snapshot BEFORE modifying persistent pipeline JSON
                        PushUndoState(updatedPage.Id, updatedPage.ProcessingStepsJson);

                        // AutoFix removes the automatic cleanup steps and remembers where they
                        // were. Each listed type replaces any earlier step of the same type,
                        // matched case-insensitively. Any other type goes through
                        // RemoveExistingStep unless IsCumulativeOperation reports that it stacks.
                        int removedStepsIndex = -1; // -1 == not applicable, >= 0 == AutoFix replacement
                        if (opToApply.Type.Equals("AutoFix", StringComparison.OrdinalIgnoreCase))
                        {
                            removedStepsIndex = PipelineStepPolicy.RemoveAutoCleanupSteps(pgSteps);
                        }
                        else if (opToApply.Type.Equals("Contrast", StringComparison.OrdinalIgnoreCase))
                        {
                            pgSteps.RemoveAll(s => s.Type.Equals("Contrast", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (opToApply.Type.Equals("AutoEnhance", StringComparison.OrdinalIgnoreCase))
                        {
                            pgSteps.RemoveAll(s => s.Type.Equals("AutoEnhance", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (opToApply.Type.Equals("Denoise", StringComparison.OrdinalIgnoreCase))
                        {
                            pgSteps.RemoveAll(s => s.Type.Equals("Denoise", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (opToApply.Type.Equals("Deskew", StringComparison.OrdinalIgnoreCase))
                        {
                            pgSteps.RemoveAll(s => s.Type.Equals("Deskew", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (opToApply.Type.Equals("AutoRotate", StringComparison.OrdinalIgnoreCase))
                        {
                            pgSteps.RemoveAll(s => s.Type.Equals("AutoRotate", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (opToApply.Type.Equals("AutoCrop", StringComparison.OrdinalIgnoreCase))
                        {
                            pgSteps.RemoveAll(s => s.Type.Equals("AutoCrop", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (opToApply.Type.Equals("Binarization", StringComparison.OrdinalIgnoreCase))
                        {
                            pgSteps.RemoveAll(s => s.Type.Equals("Binarization", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (!IsCumulativeOperation(opToApply.Type))
                        {
                            RemoveExistingStep(pgSteps, opToApply.Type);
                        }

                        if (opToApply.Type.Equals("AutoFix", StringComparison.OrdinalIgnoreCase))
                        {
                            // DPI falls back from the page to the profile's scan DPI and then to
                            // 300; e.g. a page with Dpi 0 and a profile ScanDpi of 600 uses 600.
                            int effectiveDpi = updatedPage.Dpi > 0 ? updatedPage.Dpi : (procProfile.ScanDpi > 0 ? procProfile.ScanDpi : 300);
                            
                            var autoFixSteps = imagePipeline.BuildAutoFixOperations(procProfile, effectiveDpi);
                            // The AutoFix steps go where the removed cleanup steps were, keeping
                            // the steps around them in order; an index of -1 or one past the end
                            // of the list appends them instead.
                            if (removedStepsIndex >= 0 && removedStepsIndex <= pgSteps.Count)
                            {
                                pgSteps.InsertRange(removedStepsIndex, autoFixSteps);
                            }
                            else
                            {
                                pgSteps.AddRange(autoFixSteps);
                            }
                        }
                        else
                        {
                            ApplyDpiDependentParameters(opToApply, updatedPage, procProfile);

                            // When TryMergeEraseStep returns true the operation is not added; only
                            // on false is it appended as a new step.
                            if (!TryMergeEraseStep(pgSteps, opToApply))
                            {
                                pgSteps.Add(opToApply);
                            }
                        }
                        // The new JSON is stored on the reloaded entity passed to
                        // ProcessPageAsync, while the undo snapshot holds the previous JSON.
                        updatedPage.ProcessingStepsJson = JsonSerializer.Serialize(pgSteps);

                        // Only AutoFix, AutoRotate and Deskew, matched with exact case, ask
                        // ProcessPageAsync to also write the thumbnail.
                        bool writeThumb = opToApply.Type == "AutoFix" || opToApply.Type == "AutoRotate" || opToApply.Type == "Deskew";
                        await imagePipeline.ProcessPageAsync(updatedPage, cachedStoragePath, cachedBatchCode, procProfile, writeThumb, imgCt, isCumulativeSingleStep);
                    }
                }, imgCt);

                // Reload updated pages and refresh the info box stats
                await ReloadPageById(targetPages[0].Id);
                // Only the first target page is reloaded into its view model; the info box stats
                // are recalculated afterwards.
                await RefreshInfoBoxStatsAsync();

                // Synchronize ViewModel clean state with saved file
                OriginalProcessingStepsJson = SelectedPage?.Page?.ProcessingStepsJson ?? "[]";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Failures other than cancellation are shown in the status text through the
                // BpI.T018 message with the exception message filled in; cancellation stays
                // silent.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        StatusText = LocalizationService.Instance.Format("BpI.T018", ex.Message));
            }
        }

        /// <summary>
        /// Loads the page from the repository and, on the UI thread, pushes it into the matching
        /// PageViewModel, drops its cached images and raises preview and size notifications if it
        /// is the selected page. skipPreviewReload keeps thumbnail and preview images that are
        /// already loaded and loads only missing ones.
        /// </summary>
        private async Task ReloadPageById(Guid pageId, bool skipPreviewReload = false)
        {
            RenreLin.Domain.Entities.Page updatedPage;
            using (var scope = _scopeFactory.CreateScope())
            {
                // No cancellation token is passed, so once started the load cannot be cancelled.
                updatedPage = await scope.ServiceProvider.GetRequiredService<IPageRepository>().GetByIdAsync(pageId, CancellationToken.None);
            }
            if (updatedPage == null) return;

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PageViewModel pageVm = null;
                // Looks in the page-to-document map first, then Pages, then the selected
                // document's pages. A page found in none of them still triggers the selected-page
                // and aggregate refreshes below.
                if (_pageToDocNodeMap.TryGetValue(pageId, out var docNode))
                {
                    pageVm = docNode.Pages.FirstOrDefault(p => p.Id == pageId);
                }

                if (pageVm == null)
                {
                    pageVm = Pages.FirstOrDefault(p => p.Id == pageId)
                             ?? SelectedDocumentPages?.FirstOrDefault(p => p.Id == pageId);
                }

                if (pageVm != null)
                {
                    // Both the old paths on the view model and the new paths from the repository
                    // are removed from the cache, so neither a file replaced under the same name
                    // nor a renamed file is served stale.
                    RenreLin.Views.Pages.ImageCacheConverter.InvalidateCache(pageVm.ThumbnailPath);
                    RenreLin.Views.Pages.ImageCacheConverter.InvalidateCache(pageVm.ProcessedFilePath);
                    RenreLin.Views.Pages.ImageCacheConverter.InvalidateCache(pageVm.Page.ThumbnailPath);
                    RenreLin.Views.Pages.ImageCacheConverter.InvalidateCache(pageVm.Page.ProcessedFilePath);
                    RenreLin.Views.Pages.ImageCacheConverter.InvalidateCache(updatedPage.ThumbnailPath);
                    RenreLin.Views.Pages.ImageCacheConverter.InvalidateCache(updatedPage.ProcessedFilePath);
                    pageVm.UpdateFrom(updatedPage, !skipPreviewReload || pageVm.ThumbnailImage == null);
                }

                if (SelectedPage != null && SelectedPage.Id == pageId)
                {
                    _previewVersionStamp = DateTime.UtcNow.Ticks;
                    OnPropertyChanged(nameof(PagePreviewSource));
                    OnPropertyChanged(nameof(CurrentPageImageStatusText));
                    OnPropertyChanged(nameof(IsCurrentPageProcessed));
                    OnPropertyChanged(nameof(PhysicalPageWidthCm));
                    OnPropertyChanged(nameof(PhysicalPageHeightCm));
                    OnPropertyChanged(nameof(ContentWidthCm));
                    OnPropertyChanged(nameof(ContentHeightCm));
                    OnPropertyChanged(nameof(AvailableContentWidthText));

                    if (!skipPreviewReload || PreviewImageSource == null)
                    {
                        // Called without await; the preview loads on its own after this dispatcher
                        // callback returns.
                        LoadPreviewImageAsync();
                    }
                }

                // Runs on every reload, whether or not a view model was found.
                ScheduleAggregateUiRefresh();
            });
        }
    }
}
