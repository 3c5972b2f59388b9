/*
 * Edits the selected scan pages in place: it splits one page image into two pages, merges a front
 * and a back image into one, and manages a rectangular region of interest (ROI) used for cropping
 * and for protected zones. The split and merge methods follow the same path. They save the page
 * fields and the document order, read the images with OpenCV, and write the new files beside the
 * source image. They then generate thumbnails, update the page records through the page
 * repository, reload the batch's page list, and push an undo/redo pair whose closures replay the
 * saved values. The ROI commands keep RoiX, RoiY, RoiWidth, RoiHeight and HasActiveRoi in step,
 * and SetRoiRect is the entry that clamps a rectangle to the page. Protected zones live in an
 * in-memory list that is written to the processing profile in the background after each add,
 * remove or clear.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Imaging.Processors;

namespace RenreLin.ViewModels;

// ============================================================================
// ScanWorkspaceViewModel — Image Split, Duplex Merge & ROI Crop
// Controlled image editing operations with file IO on UI thread
// ============================================================================
public partial class ScanWorkspaceViewModel : ObservableObject
{
    // Workspace Image Editing Commands

    public async Task SplitCurrentImageAsync(bool isVerticalSplit, double splitRatio = 0.5)
    {
        // Needs a selected page, batch and project: the batch code and storage paths are used
        // later for the thumbnail folder. Returning here leaves IsScanning untouched because it
        // has not been raised yet.
        var page = SelectedPage?.Page;
        if (page == null || SelectedBatch == null || SelectedProject == null) return;

        // Prefers the processed image whenever one is recorded, so a split starts from it rather
        // than from the original scan.
        var imagePath = page.ProcessedFilePath ?? page.OriginalFilePath;
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
        {
            StatusText = LocalizationService.Instance["Scv.S063"];
            return;
        }

        // IsScanning is cleared by the finally block of the try below, including on the early
        // return for an unreadable image.
        IsScanning = true;
        StatusText = isVerticalSplit
            ? LocalizationService.Instance["Scv.S173"]
            : LocalizationService.Instance["Scv.S174"];

        // Snapshot of the page's fields before any change; the undo closure restores exactly these
        // values onto the same page object.
        var documentId = page.DocumentId;
        var batchId = SelectedBatch.Id;
        var pageId = page.Id;
        var oldOriginalPath = page.OriginalFilePath;
        var oldProcessedPath = page.ProcessedFilePath;
        var oldThumbnailPath = page.ThumbnailPath;
        var oldWidth = page.Width;
        var oldHeight = page.Height;
        var oldPageNumber = page.PageNumber;

        // The document's page ids in page-number order before the split; undo passes this list to
        // ReorderPagesAsync to put every page back in place.
        var allPages = await _pageRepository.GetByDocumentIdAsync(documentId);
        var oldOrderIds = allPages.OrderBy(p => p.PageNumber).Select(p => p.Id).ToList();

        try
        {
            using var srcMat = Cv2.ImRead(imagePath, ImreadModes.Color);
            // An unreadable file yields an empty Mat here, and the return still runs the finally
            // block.
            if (srcMat.Empty())
            {
                StatusText = LocalizationService.Instance["Scv.S062"];
                return;
            }

            // The two Mats returned here are disposed further down, once their thumbnails, widths
            // and heights have been taken.
            var (part1, part2) = ImageSplitHelper.SplitImage(srcMat, isVerticalSplit, splitRatio);

            var pagesDir = Path.GetDirectoryName(imagePath)!;
            var ext = ImagePipeline.ResolveProcessedExtension(imagePath, page.ColorMode);
            var baseName = Path.GetFileNameWithoutExtension(imagePath);

            // Both halves are written beside the source image with fixed _part1 and _part2
            // suffixes, so splitting the same file again targets the same two names.
            var part1PathLocal = Path.Combine(pagesDir, baseName + "_part1" + ext);
            var part2PathLocal = Path.Combine(pagesDir, baseName + "_part2" + ext);

            ImagePipeline.WriteOptimizedImage(part1PathLocal, part1, page.ColorMode, true);
            ImagePipeline.WriteOptimizedImage(part2PathLocal, part2, page.ColorMode, true);

            // Thumbnails go under the scan profile's storage path when it is set and exists on
            // disk, otherwise under the project's storage path, in the folder the storage service
            // derives for the batch code.
            var baseStoragePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
                ? SelectedScanProfile.StoragePath : SelectedProject.StoragePath!;
            var thumbnailsDir = _storageService.GetThumbnailsPath(baseStoragePath, SelectedBatch.Code);

            var pipeline = new ImagePipeline();
            var part1Thumb = pipeline.GenerateThumbnailFromMat(part1, part1PathLocal, thumbnailsDir, 200);
            var part2Thumb = pipeline.GenerateThumbnailFromMat(part2, part2PathLocal, thumbnailsDir, 200);
            // When thumbnail generation returns an empty path, the page's thumbnail falls back to
            // the full part image itself.
            if (string.IsNullOrEmpty(part1Thumb)) part1Thumb = part1PathLocal;
            if (string.IsNullOrEmpty(part2Thumb)) part2Thumb = part2PathLocal;

            // Update current page to be part 1 (Left or Top)
            page.OriginalFilePath = part1PathLocal;
            // Part 1 becomes the new original, and ProcessedFilePath is cleared. If it were left
            // set, the lookup at the top of this method would keep resolving to the unsplit
            // processed file.
            page.ProcessedFilePath = null;
            page.ThumbnailPath = part1Thumb;
            page.Width = part1.Width;
            page.Height = part1.Height;
            await _pageRepository.UpdateAsync(page);

            // Create new page for part 2 right after the current page
            var newPage = new Page
            {
                DocumentId = page.DocumentId,
                PageNumber = page.PageNumber + 1,
                OriginalFilePath = part2PathLocal,
                ProcessedFilePath = null,
                ThumbnailPath = part2Thumb,
                Width = part2.Width,
                Height = part2.Height,
                Dpi = page.Dpi,
                ColorMode = page.ColorMode,
                OcrStatus = OcrStatus.None,
                QcStatus = QcStatus.Pending
            };
            // The new page first takes the number after the current page, which duplicates the
            // number of the page already there; the renumbering below resolves that.
            await _pageRepository.AddAsync(newPage);

            // Shift down page numbers of all subsequent pages
            var pagesInDoc = await _pageRepository.GetByDocumentIdAsync(page.DocumentId);
            // The tie-break puts the new page ahead of the existing page that shares its number.
            // Example: with pages 1, 2, 3 and page 2 split, the new page is added as 3. Ordering
            // gives old 1, old 2, new 3, old 3, and the loop renumbers them 1 to 4.
            var orderedPages = pagesInDoc.OrderBy(p => p.PageNumber).ThenBy(p => p.Id == newPage.Id ? 0 : 1).ToList();
            // Every page in the document is rewritten with a dense 1-based number, one UpdateAsync
            // call per page.
            for (int i = 0; i < orderedPages.Count; i++)
            {
                orderedPages[i].PageNumber = i + 1;
                await _pageRepository.UpdateAsync(orderedPages[i]);
            }

            // Only the already-read Width and Height of the parts are used after this point.
            part1.Dispose();
            part2.Dispose();

            await LoadPagesAsync(SelectedBatch.Id);

            // Everything the redo closure needs is copied into locals now; this order list already
            // reflects the renumbering above.
            var newOrderIds = orderedPages.Select(p => p.Id).ToList();
            var capturedNewPageId = newPage.Id;
            var capturedPart1 = part1PathLocal;
            var capturedPart2 = part2PathLocal;
            var capturedPart1Thumb = part1Thumb;
            var capturedPart2Thumb = part2Thumb;
            var capturedPageWidth = page.Width;
            var capturedPageHeight = page.Height;
            var capturedNewPageWidth = newPage.Width;
            var capturedNewPageHeight = newPage.Height;
            var capturedDpi = newPage.Dpi;
            var capturedColorMode = newPage.ColorMode;

            // The first delegate undoes and the second redoes. Both write the same captured page
            // object back through the repository, then reload the batch that is selected when they
            // run.
            PushStructuralUndo(LocalizationService.Instance["ScanWorkspace.UndoActionSplit"],
                async () =>
                {
                    // Undo action: delete part 2 page and restore original page to original stats
                    await _pageRepository.DeleteAsync(capturedNewPageId);

                    page.OriginalFilePath = oldOriginalPath;
                    page.ProcessedFilePath = oldProcessedPath;
                    page.ThumbnailPath = oldThumbnailPath;
                    page.Width = oldWidth;
                    page.Height = oldHeight;
                    page.PageNumber = oldPageNumber;
                    await _pageRepository.UpdateAsync(page);

                    // After the part-2 page is deleted, reordering by the saved id list restores
                    // the numbering of every other page from before the split.
                    await _pageRepository.ReorderPagesAsync(page.DocumentId, oldOrderIds);
                    await LoadPagesAsync(SelectedBatch.Id);
                },
                async () =>
                {
                    // Redo action: recreate part 2 page, update original page files
                    page.OriginalFilePath = capturedPart1;
                    page.ProcessedFilePath = null;
                    page.ThumbnailPath = capturedPart1Thumb;
                    page.Width = capturedPageWidth;
                    page.Height = capturedPageHeight;
                    await _pageRepository.UpdateAsync(page);

                    // Redo builds a fresh Page record from the captured values instead of reusing
                    // newPage, then applies the post-split order list.
                    var recreatedNewPage = new Page
                    {
                        DocumentId = page.DocumentId,
                        PageNumber = page.PageNumber + 1,
                        OriginalFilePath = capturedPart2,
                        ProcessedFilePath = null,
                        ThumbnailPath = capturedPart2Thumb,
                        Width = capturedNewPageWidth,
                        Height = capturedNewPageHeight,
                        Dpi = capturedDpi,
                        ColorMode = capturedColorMode,
                        OcrStatus = OcrStatus.None,
                        QcStatus = QcStatus.Pending
                    };
                    await _pageRepository.AddAsync(recreatedNewPage);

                    await _pageRepository.ReorderPagesAsync(page.DocumentId, newOrderIds);
                    await LoadPagesAsync(SelectedBatch.Id);
                });

            StatusText = LocalizationService.Instance["Scv.S209"];
        }
        catch (Exception ex)
        {
            // Failures in reading, writing or repository updates surface only as a formatted
            // status message carrying the exception text.
            StatusText = LocalizationService.Instance.Format("ScvI.T052", ex.Message);
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void OpenMergeDuplexDialog()
    {
        // Without a selected page, only a status message is shown and no dialog is requested.
        if (SelectedPage == null)
        {
            StatusText = LocalizationService.Instance["Scv.S128"];
            return;
        }
        // Only raises RequestShowMergeDuplexDialog; the merge itself runs when
        // MergeDuplexCustomAsync is called with the chosen pages.
        RequestShowMergeDuplexDialog?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void MergeDuplex(object? parameter)
    {
        // The command parameter is ignored; both commands share the same selection check and
        // dialog request.
        OpenMergeDuplexDialog();
    }

    public async Task MergeDuplexCustomAsync(Guid frontPageId, Guid backPageId, bool isHorizontal, bool deleteBackPage)
    {
        if (SelectedBatch == null || SelectedProject == null) return;

        // Both pages are looked up by id independently, so they need not be the selected page or
        // adjacent. The front page's folder, extension, DPI and colour mode determine the result.
        var frontPage = await _pageRepository.GetByIdAsync(frontPageId);
        var backPage = await _pageRepository.GetByIdAsync(backPageId);

        if (frontPage == null || backPage == null)
        {
            StatusText = LocalizationService.Instance["Scv.S065"];
            return;
        }

        var frontPath = frontPage.ProcessedFilePath ?? frontPage.OriginalFilePath;
        var backPath = backPage.ProcessedFilePath ?? backPage.OriginalFilePath;

        if (string.IsNullOrEmpty(frontPath) || !File.Exists(frontPath) ||
            string.IsNullOrEmpty(backPath) || !File.Exists(backPath))
        {
            StatusText = LocalizationService.Instance["Scv.S067"];
            return;
        }

        IsScanning = true;
        StatusText = LocalizationService.Instance["Scv.S168"];

        // Both pages are snapshotted in full, because undo may have to recreate the back page from
        // these values after it has been deleted.
        var documentId = frontPage.DocumentId;
        var batchId = SelectedBatch.Id;
        var frontId = frontPage.Id;
        var backId = backPage.Id;
        var frontOldOriginal = frontPage.OriginalFilePath;
        var frontOldProcessed = frontPage.ProcessedFilePath;
        var frontOldThumbnail = frontPage.ThumbnailPath;
        var frontOldWidth = frontPage.Width;
        var frontOldHeight = frontPage.Height;
        var frontOldPageNumber = frontPage.PageNumber;
        var backOldOriginal = backPage.OriginalFilePath;
        var backOldProcessed = backPage.ProcessedFilePath;
        var backOldThumbnail = backPage.ThumbnailPath;
        var backOldWidth = backPage.Width;
        var backOldHeight = backPage.Height;
        var backOldPageNumber = backPage.PageNumber;

        var allPages = await _pageRepository.GetByDocumentIdAsync(documentId);
        var oldOrderIds = allPages.OrderBy(p => p.PageNumber).Select(p => p.Id).ToList();

        // Set only in the branch that adds a new page, when deleteBackPage is false; undo uses it
        // to find that page again.
        Guid? newPageId = null;

        try
        {
            using var frontMat = Cv2.ImRead(frontPath, ImreadModes.Color);
            using var backMat = Cv2.ImRead(backPath, ImreadModes.Color);

            // Either unreadable image aborts before any file or record is written.
            if (frontMat.Empty() || backMat.Empty())
            {
                StatusText = LocalizationService.Instance["Scv.S061"];
                return;
            }

            // isHorizontal is passed straight to the merge helper. The merged Mat lives until the
            // end of the try block, after its Width and Height have been captured for undo and
            // redo.
            using var mergedMat = DuplexMergeHelper.MergeTwoImages(frontMat, backMat, isHorizontal);

            var pagesDir = Path.GetDirectoryName(frontPath)!;
            var ext = ImagePipeline.ResolveProcessedExtension(frontPath, frontPage.ColorMode);
            var baseName = Path.GetFileNameWithoutExtension(frontPath);

            // Use unique filename based on timestamp and short GUID to avoid self-overwrite / collision!
            var mergedFileNameLocal = $"{baseName}_duplex_merged_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid().ToString("N").Substring(0,6)}{ext}";
            var mergedPathLocal = Path.Combine(pagesDir, mergedFileNameLocal);

            ImagePipeline.WriteOptimizedImage(mergedPathLocal, mergedMat, frontPage.ColorMode, true);

            var baseStoragePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
                ? SelectedScanProfile.StoragePath : SelectedProject.StoragePath!;
            var thumbnailsDir = _storageService.GetThumbnailsPath(baseStoragePath, SelectedBatch.Code);

            var pipeline = new ImagePipeline();
            var mergedThumb = pipeline.GenerateThumbnailFromMat(mergedMat, mergedPathLocal, thumbnailsDir, 200);
            if (string.IsNullOrEmpty(mergedThumb)) mergedThumb = mergedPathLocal;

            // With deleteBackPage, the front record takes the merged image and the back record is
            // removed; otherwise both stay and the merged image becomes an extra page.
            if (deleteBackPage)
            {
                // Overwrite front page with merged image, delete standalone back page record
                frontPage.OriginalFilePath = mergedPathLocal;
                frontPage.ProcessedFilePath = null;
                frontPage.ThumbnailPath = mergedThumb;
                frontPage.Width = mergedMat.Width;
                frontPage.Height = mergedMat.Height;
                await _pageRepository.UpdateAsync(frontPage);

                // The back page is deleted by id after the front update, which leaves a gap in the
                // page numbers.
                await _pageRepository.DeleteAsync(backPage.Id);

                // Re-sequence productive pages
                var pagesInDoc = await _pageRepository.GetByDocumentIdAsync(frontPage.DocumentId);
                // Passing the surviving ids in page-number order to ReorderPagesAsync closes the
                // gap left by the deleted back page.
                var orderedPages = pagesInDoc.OrderBy(p => p.PageNumber).ToList();
                var orderIdsList = orderedPages.Select(p => p.Id).ToList();
                await _pageRepository.ReorderPagesAsync(frontPage.DocumentId, orderIdsList);
            }
            else
            {
                // Add new standalone page right after the front (recto) page
                var newPage = new Page
                {
                    DocumentId = frontPage.DocumentId,
                    PageNumber = frontPage.PageNumber + 1,
                    OriginalFilePath = mergedPathLocal,
                    ProcessedFilePath = null,
                    ThumbnailPath = mergedThumb,
                    Width = mergedMat.Width,
                    Height = mergedMat.Height,
                    Dpi = frontPage.Dpi,
                    ColorMode = frontPage.ColorMode,
                    OcrStatus = OcrStatus.None,
                    QcStatus = QcStatus.Pending
                };
                await _pageRepository.AddAsync(newPage);
                newPageId = newPage.Id;

                // Shift down page numbers of all subsequent pages
                var pagesInDoc = await _pageRepository.GetByDocumentIdAsync(frontPage.DocumentId);
                // There is no tie-break here. OrderBy is stable, so where the new page shares a
                // number with the following page, the order the repository returned decides which
                // comes first.
                var orderedPages = pagesInDoc.OrderBy(p => p.PageNumber).ToList();
                for (int i = 0; i < orderedPages.Count; i++)
                {
                    orderedPages[i].PageNumber = i + 1;
                    await _pageRepository.UpdateAsync(orderedPages[i]);
                }
            }

            await LoadPagesAsync(SelectedBatch.Id);

            // The final order is re-read from the repository rather than taken from either
            // branch's list, so both branches produce it the same way; redo reapplies it.
            var pagesAfter = await _pageRepository.GetByDocumentIdAsync(documentId);
            var newOrderIds = pagesAfter.OrderBy(p => p.PageNumber).Select(p => p.Id).ToList();

            var capturedMergedPath = mergedPathLocal;
            var capturedMergedThumb = mergedThumb;
            var capturedMergedWidth = mergedMat.Width;
            var capturedMergedHeight = mergedMat.Height;
            var capturedNewPageId = newPageId;

            PushStructuralUndo(LocalizationService.Instance["ScanWorkspace.UndoActionMergeDuplex"],
                async () =>
                {
                    // deleteBackPage is captured, so undo and redo follow the branch the original
                    // merge took.
                    if (deleteBackPage)
                    {
                        // Restore front and back pages
                        frontPage.OriginalFilePath = frontOldOriginal;
                        frontPage.ProcessedFilePath = frontOldProcessed;
                        frontPage.ThumbnailPath = frontOldThumbnail;
                        frontPage.Width = frontOldWidth;
                        frontPage.Height = frontOldHeight;
                        frontPage.PageNumber = frontOldPageNumber;
                        await _pageRepository.UpdateAsync(frontPage);

                        // The back page is recreated with its old Id, so the saved order list,
                        // which contains that Id, places it again. Dpi and ColorMode are taken
                        // from the front page, and the OCR and QC statuses start fresh.
                        var recreatedBack = new Page
                        {
                            Id = backId,
                            DocumentId = documentId,
                            PageNumber = backOldPageNumber,
                            OriginalFilePath = backOldOriginal!,
                            ProcessedFilePath = backOldProcessed,
                            ThumbnailPath = backOldThumbnail,
                            Width = backOldWidth,
                            Height = backOldHeight,
                            Dpi = frontPage.Dpi,
                            ColorMode = frontPage.ColorMode,
                            OcrStatus = OcrStatus.None,
                            QcStatus = QcStatus.Pending
                        };
                        await _pageRepository.AddAsync(recreatedBack);
                    }
                    else
                    {
                        // In the keep-both case, undo only removes the added merged page, since
                        // the front and back records were not changed.
                        if (capturedNewPageId.HasValue)
                        {
                            await _pageRepository.DeleteAsync(capturedNewPageId.Value);
                        }
                    }

                    await _pageRepository.ReorderPagesAsync(documentId, oldOrderIds);
                    await LoadPagesAsync(SelectedBatch.Id);
                },
                async () =>
                {
                    if (deleteBackPage)
                    {
                        // Redo: update front page, delete back page
                        frontPage.OriginalFilePath = capturedMergedPath;
                        frontPage.ProcessedFilePath = null;
                        frontPage.ThumbnailPath = capturedMergedThumb;
                        frontPage.Width = capturedMergedWidth;
                        frontPage.Height = capturedMergedHeight;
                        await _pageRepository.UpdateAsync(frontPage);

                        await _pageRepository.DeleteAsync(backId);
                    }
                    else
                    {
                        var recreatedNewPage = new Page
                        {
                            DocumentId = documentId,
                            PageNumber = frontPage.PageNumber + 1,
                            OriginalFilePath = capturedMergedPath,
                            ProcessedFilePath = null,
                            ThumbnailPath = capturedMergedThumb,
                            Width = capturedMergedWidth,
                            Height = capturedMergedHeight,
                            Dpi = frontPage.Dpi,
                            ColorMode = frontPage.ColorMode,
                            OcrStatus = OcrStatus.None,
                            QcStatus = QcStatus.Pending
                        };
                        await _pageRepository.AddAsync(recreatedNewPage);
                    }

                    // The order list read after the merge is reapplied, so the page numbers match
                    // the state right after the original merge.
                    await _pageRepository.ReorderPagesAsync(documentId, newOrderIds);
                    await LoadPagesAsync(SelectedBatch.Id);
                });

            StatusText = LocalizationService.Instance["Scv.S203"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T053", ex.Message);
        }
        finally
        {
            IsScanning = false;
        }
    }

    // ================= ROI Crop Operations =================

    [RelayCommand]
    private void StartSelectorTool()
    {
        // The selector needs a selected page to draw on.
        if (SelectedPage == null)
        {
            StatusText = LocalizationService.Instance["Scv.S129"];
            return;
        }

        // Exit other active editing modes to prevent overlapping mouse drag behaviors.
        if (IsCropModeActive) IsCropModeActive = false;
        if (IsEraseModeActive) IsEraseModeActive = false;
        if (IsSplitModeActive) IsSplitModeActive = false;

        // The selector is switched on only after the other modes are off, so at most one of these
        // drag tools is active at a time.
        IsSelectorToolActive = true;
        StatusText = LocalizationService.Instance["Scv.S035"];
    }

    [RelayCommand]
    private void CloseSelectorTool()
    {
        IsSelectorToolActive = false;
        // Closing the tool keeps the ROI; the status reports its size when one is set.
        StatusText = HasActiveRoi
            ? LocalizationService.Instance.Format("ScvI.T054", RoiWidth, RoiHeight)
            : LocalizationService.Instance["Scv.S214"];
    }

    [RelayCommand]
    private void ClearRoi()
    {
        // Marks the ROI inactive and zeroes all four coordinates; CropToRoiAsync relies on this to
        // clear the selection before it crops.
        HasActiveRoi = false;
        RoiX = 0;
        RoiY = 0;
        RoiWidth = 0;
        RoiHeight = 0;
        RoiInfoText = LocalizationService.Instance["Scv.S022"];
        StatusText = LocalizationService.Instance["Scv.S206"];
    }

    [RelayCommand]
    private void ProtectRoiZone()
    {
        // A zone must come from an active ROI wider and taller than 5 pixels; the same threshold
        // guards unprotect and crop.
        if (!HasActiveRoi || RoiWidth <= 5 || RoiHeight <= 5)
        {
            StatusText = LocalizationService.Instance["Scv.S023"];
            return;
        }

        var newZone = new ProtectedZone(RoiX, RoiY, RoiWidth, RoiHeight);

        // Check if already protected
        if (_protectedZones.Any(z => z.X == newZone.X && z.Y == newZone.Y && z.W == newZone.W && z.H == newZone.H))
        {
            StatusText = LocalizationService.Instance["Scv.S131"];
            return;
        }

        _protectedZones.Add(newZone);
        // Every add, remove or clear goes through RefreshProtectedZoneState, which updates the
        // counters and schedules a save.
        RefreshProtectedZoneState();
        StatusText = LocalizationService.Instance.Format("ScvI.T055", newZone.W, newZone.H);
    }

    [RelayCommand]
    private void ClearProtectedZones()
    {
        if (_protectedZones.Count == 0)
        {
            StatusText = LocalizationService.Instance["Scv.S021"];
            return;
        }
        _protectedZones.Clear();
        RefreshProtectedZoneState();
        StatusText = LocalizationService.Instance["Scv.S211"];
    }

    [RelayCommand]
    private void UnprotectRoiZone()
    {
        if (!HasActiveRoi || RoiWidth <= 5 || RoiHeight <= 5)
        {
            StatusText = LocalizationService.Instance["Scv.S025"];
            return;
        }

        // Only zones that match the current ROI exactly are removed. RemoveAll returns how many
        // were removed, and zero means no zone was protected at that rectangle.
        int removed = _protectedZones.RemoveAll(z =>
            z.X == RoiX && z.Y == RoiY && z.W == RoiWidth && z.H == RoiHeight);

        if (removed == 0)
        {
            StatusText = LocalizationService.Instance["Scv.S132"];
            return;
        }

        RefreshProtectedZoneState();
        StatusText = LocalizationService.Instance["Scv.S187"];
    }

    private void RefreshProtectedZoneState()
    {
        // Keeps ProtectedZoneCount and ProtectedZoneInfoText in step with the list before saving
        // it.
        ProtectedZoneCount = _protectedZones.Count;
        ProtectedZoneInfoText = _protectedZones.Count == 0
            ? LocalizationService.Instance["Scv.S020"]
            : LocalizationService.Instance.Format("ScvI.T056", _protectedZones.Count);

        // Persist to the active processing profile
        PersistProtectedZones();
    }

    /// <summary>
    /// Saves the current protected zones to the active ProcessingProfile in the database.
    /// </summary>
    private void PersistProtectedZones()
    {
        // The save runs on a thread-pool task that is not awaited, so the command returns at once.
        // A missing profile, an empty profile Id or any exception simply ends the task without
        // feedback.
        _ = Task.Run(async () =>
        {
            try
            {
                var profile = SafeGetProcessingProfileForSelectedScanProfile();
                if (profile == null || profile.Id == Guid.Empty) return;

                profile.ProtectedZonesJson = BuildProtectedZonesJson();

                // A new DI scope supplies its own repository instance for this background write,
                // separate from the view model's page repository.
                using var scope = _scopeFactory.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<IProcessingProfileRepository>();
                await repo.UpdateAsync(profile);
            }
            catch (Exception)
            {
                // Best-effort persistence — UI state is already updated.
            }
        });
    }

    /// <summary>
    /// Loads protected zones from the given processing profile into the in-memory list.
    /// </summary>
    private void LoadProtectedZonesFromProfile(ProcessingProfile? profile)
    {
        // Clears first, so zones from a previously loaded profile never carry over into the new
        // one.
        _protectedZones.Clear();

        var zones = Imaging.Processors.HolePunchRemovalProcessor.ParseProtectedZonesJson(profile?.ProtectedZonesJson);
        if (zones != null)
        {
            foreach (var rect in zones)
            {
                _protectedZones.Add(new ProtectedZone(rect.X, rect.Y, rect.Width, rect.Height));
            }
        }

        // The counters are set directly instead of through RefreshProtectedZoneState, so loading
        // never triggers a write back to the profile it was read from.
        ProtectedZoneCount = _protectedZones.Count;
        ProtectedZoneInfoText = _protectedZones.Count == 0
            ? LocalizationService.Instance["Scv.S020"]
            : LocalizationService.Instance.Format("ScvI.T057", _protectedZones.Count);
    }

    /// <summary>
    /// Builds the JSON representation of the current protected zones list.
    /// Returns <c>null</c> when the list is empty.
    /// </summary>
    private string? BuildProtectedZonesJson()
    {
        // An empty list is stored as null rather than as an empty JSON array.
        if (_protectedZones.Count == 0) return null;

        // Each zone becomes an object with lower-case keys, for example
        // [{"x":10,"y":20,"w":300,"h":150}].
        return System.Text.Json.JsonSerializer.Serialize(
            _protectedZones.Select(z => new { x = z.X, y = z.Y, w = z.W, h = z.H }));
    }

    [RelayCommand]
    private void SelectAllRoi()
    {
        if (SelectedPage == null) return;
        // When the page has no recorded size, 2000 by 3000 is used. SetRoiRect then clamps that
        // against its own fallback bound of 10000.
        var w = SelectedPage.Width > 0 ? SelectedPage.Width : 2000;
        var h = SelectedPage.Height > 0 ? SelectedPage.Height : 3000;
        SetRoiRect(0, 0, w, h);
        StatusText = LocalizationService.Instance["Scv.S188"];
    }

    [RelayCommand]
    private async Task CropToRoiAsync()
    {
        if (!HasActiveRoi || RoiWidth <= 5 || RoiHeight <= 5)
        {
            StatusText = LocalizationService.Instance["Scv.S024"];
            return;
        }

        // The rectangle is copied first because ClearRoi zeroes RoiX, RoiY, RoiWidth and RoiHeight
        // before the crop runs.
        int x = RoiX;
        int y = RoiY;
        int w = RoiWidth;
        int h = RoiHeight;

        // Reset tool immediately before executing crop to prevent drawing lag while image reloads and re-renders
        ClearRoi();
        IsSelectorToolActive = false;

        await ApplyCropRectAsync(x, y, w, h);
    }

    /// <summary>
    /// Applies ROI selection as rectangle values to the main workspace editor.
    /// </summary>
    public void SetRoiRect(int x, int y, int w, int h)
    {
        // Without a recorded page width or height, 10000 is the bound in that direction.
        var maxW = SelectedPage?.Width > 0 ? SelectedPage.Width : 10000;
        var maxH = SelectedPage?.Height > 0 ? SelectedPage.Height : 10000;

        // x and y stay inside the page, and width and height are kept between 10 (or the room
        // left, if less) and the room left. Example: on a 1000 × 800 page, x = 995 and w = 50 give
        // w = 5. With x = -20 and w = 3, x becomes 0 and w rises to 10.
        x = Math.Clamp(x, 0, maxW - 1);
        y = Math.Clamp(y, 0, maxH - 1);
        // The lower bound never exceeds the upper one, so Math.Clamp cannot throw, and the width
        // and height always end up at least 1.
        w = Math.Clamp(w, Math.Min(10, maxW - x), maxW - x);
        h = Math.Clamp(h, Math.Min(10, maxH - y), maxH - y);

        RoiX = x;
        RoiY = y;
        RoiWidth = w;
        RoiHeight = h;
        HasActiveRoi = true;
        // The info text is built inline here rather than through the localization service used
        // elsewhere.
        RoiInfoText = $"ROI: {w} × {h} px (X: {x}, Y: {y})";
    }
}
