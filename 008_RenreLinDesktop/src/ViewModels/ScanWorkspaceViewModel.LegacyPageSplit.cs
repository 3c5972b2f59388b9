/*
 * Splits the selected page of the selected document into two pages at a pixel row the user types
 * in, and records the split as an undoable action. Any crop rectangle is taken off before the
 * prompt and put back on every path that leaves without splitting. After the row is checked, the
 * page is re-read from the repository and the pipeline writes two image parts with thumbnails. The
 * page row takes the top part, a new row takes the bottom part, and the document is reordered so
 * the new page follows the split one. Undo and redo closures capture the before and after paths,
 * sizes and page orders so they can replay either state without splitting again.
 */
using RenreLin.Shared;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Imaging;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence.Repositories;
using RenreLin.Persistence.Services;
using RenreLin.Scanner.Abstractions;
using RenreLin.Scanner.Twain;
using RenreLin.Services;
using RenreLin.Signing.Abstractions;
using RenreLin.Worker.Workers;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    [RelayCommand]
    private async Task SplitPage()
    {
        if (SelectedPage is null || SelectedDocument is null)
            return;

        // Prefills the last split position when it is positive; otherwise it uses half the page
        // height, so a 3000 px page suggests 1500.
        var dlg = new Wpf.Ui.Controls.TextBox
        {
            Text = _currentSplitPosition > 0 ? _currentSplitPosition.ToString() : (SelectedPage.HeightPx / 2).ToString()
        };

        // The crop is saved and cleared so the prompt works on the uncropped page.
        var previousCropRect = GetCurrentCropRectIfExists();
        ClearCropIfExists();

        var pos = await new Wpf.Ui.Controls.MessageBox
        {
            Title = _loc["Scv.S176"],
            Content = new System.Windows.Controls.StackPanel
            {
                Children =
                {
                    new System.Windows.Controls.TextBlock { Text = _loc["Scv.S177"] },
                    dlg,
                    new System.Windows.Controls.TextBlock { Text = _loc["Scv.S178"] },
                }
            },
            PrimaryButtonText = _loc["Common.OK"],
            CloseButtonText = _loc["Common.Cancel"]
        }.ShowDialogAsync();

        // Cancel or text that is not an integer leaves the page untouched.
        if (pos != Wpf.Ui.Controls.MessageBoxResult.Primary || !int.TryParse(dlg.Text, out var pixelY))
        {
            RestoreCropIfPresent(previousCropRect);
            return;
        }

        // The row must fall strictly inside the page, so both halves have height. For HeightPx
        // 3000 only 1 to 2999 pass; 0 or 3000 would leave one half empty.
        if (pixelY <= 0 || pixelY >= SelectedPage.HeightPx)
        {
            System.Windows.MessageBox.Show(
                _loc["Scv.S179"],
                _loc["Scv.S180"],
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            RestoreCropIfPresent(previousCropRect);
            return;
        }
        // Reads the stored entity rather than the bound view item, because it is changed and
        // written back; a missing row ends the command.
        var page = await _pageRepository.GetByIdAsync(SelectedPage.Id);
        if (page is null)
        {
            RestoreCropIfPresent(previousCropRect);
            return;
        }

        // Captures the pre-split state before any change; UndoAsync writes these values back.
        var oldOriginalPath = page.OriginalFilePath;
        var oldProcessedPath = page.ProcessedFilePath;
        var oldThumbnailPath = page.ThumbnailPath;
        var oldWidth = page.Width;
        var oldHeight = page.Height;
        var oldPageNumber = page.PageNumber;
        var pageId = page.Id;
        var documentId = page.DocumentId;
        // The displayed order of the loaded pages is what undo restores.
        var oldOrderIds = Pages.Select(p => p.Id).ToList();
        var batchId = SelectedDocument!.BatchId;

        try
        {
            // Splits the original image file at the chosen row. The dimensions are read back from
            // the written part files rather than computed from the row.
            var (part1, part2, part1Thumb, part2Thumb) = await _pageProcessingPipeline.SaveSplitResultsAsync(page.OriginalFilePath, pixelY);
            var (pageWidth, pageHeight) = ImageTools.GetImageDimensions(part1);
            var (newPageWidth, newPageHeight) = ImageTools.GetImageDimensions(part2);
            var capturedDpi = page.Dpi;
            var capturedColorMode = page.ColorMode;

            // Update page 1 with the front/top half.
            page.OriginalFilePath = part1;
            page.ProcessedFilePath = null;   // pipeline will regenerate if filter is applied later
            page.ThumbnailPath = part1Thumb;
            page.Width = pageWidth;
            page.Height = pageHeight;
            await _pageRepository.UpdateAsync(page);

            // Insert a page for the bottom/back half.
            var newPage = new Page
            {
                DocumentId = page.DocumentId,
                OriginalFilePath = part2,
                ProcessedFilePath = null,
                ThumbnailPath = part2Thumb,
                Width = newPageWidth,
                Height = newPageHeight,
                Dpi = capturedDpi,
                ColorMode = capturedColorMode,
                OcrStatus = OcrStatus.NotStarted,
                QcStatus = QcStatus.NotError,
            };
            // The ordering step below and both closures identify the new row by newPage.Id as it
            // stands after this call.
            await _pageRepository.AddAsync(newPage);

            // Place the new page directly after the split page.
            var siblings = await _pageRepository.GetByDocumentIdAsync(documentId);
            // The new page sorts on the split page's number plus 0.5. If the split page is number
            // 3, the new page sorts at 3.5, between pages 3 and 4, and the rest keep their
            // relative order.
            var newOrderIds = siblings
                .OrderBy(p => p.Id == newPage.Id ? page.PageNumber + 0.5 : p.PageNumber)
                .Select(p => p.Id)
                .ToList();
            await _pageRepository.ReorderPagesAsync(documentId, newOrderIds);

            // Reloads the batch's pages so the list shows both halves in their new order.
            await LoadPagesAsync(batchId);

            // Local copies that the undo and redo closures capture.
            var capturedNewPageId = newPage.Id;
            var capturedPart1 = part1;
            var capturedPart1Thumb = part1Thumb;
            var capturedPageWidth = pageWidth;
            var capturedPageHeight = pageHeight;
            var capturedPart2 = part2;
            var capturedPart2Thumb = part2Thumb;
            var capturedNewPageWidth = newPageWidth;
            var capturedNewPageHeight = newPageHeight;

            // Removes the bottom half and puts back the split page's files, size, number and the
            // old page order, in that sequence.
            async Task UndoAsync()
            {
                // Discard the bottom half page.
                await _pageRepository.DeleteAsync(capturedNewPageId);
                // If the purge removes the row, RedoAsync takes the branch that adds the page
                // again under the same Id.
                await _pageRepository.PurgeDeletedByIdsAsync(new[] { capturedNewPageId });
                // Restore page 1 to the original full-height state.
                var p = await _pageRepository.GetByIdAsync(pageId);
                if (p is not null)
                {
                    p.OriginalFilePath = oldOriginalPath;
                    p.ProcessedFilePath = oldProcessedPath;
                    p.ThumbnailPath = oldThumbnailPath;
                    p.Width = oldWidth;
                    p.Height = oldHeight;
                    p.PageNumber = oldPageNumber;
                    await _pageRepository.UpdateAsync(p);
                }
                await _pageRepository.ReorderPagesAsync(documentId, oldOrderIds);
                await LoadPagesAsync(batchId);
                // Restore selection to the page that was split.
                SelectedPage = Pages.FirstOrDefault(p => p.Id == pageId) ?? SelectedPage;
            }

            // Replays the split from the captured part files and sizes; the pipeline is not called
            // again.
            async Task RedoAsync()
            {
                // Re-apply page 1 with the first half.
                var pagRedo = await _pageRepository.GetByIdAsync(pageId);
                if (pagRedo is not null)
                {
                    pagRedo.OriginalFilePath = capturedPart1;
                    pagRedo.ProcessedFilePath = null;
                    pagRedo.ThumbnailPath = capturedPart1Thumb;
                    pagRedo.Width = capturedPageWidth;
                    pagRedo.Height = capturedPageHeight;
                    await _pageRepository.UpdateAsync(pagRedo);
                }

                // Re-insert the second half, reviving the deleted row when it still exists.
                var siblings2 = await _pageRepository.GetByDocumentIdAsync(documentId, includeDeleted: true);
                var existingNewPage = siblings2.FirstOrDefault(p => p.Id == capturedNewPageId);
                if (existingNewPage is not null)
                {
                    // A row that is only soft-deleted is revived in place. A row that is already
                    // live is left as it is.
                    if (existingNewPage.IsDeleted)
                    {
                        existingNewPage.IsDeleted = false;
                        existingNewPage.DeletedAt = null;
                        await _pageRepository.UpdateAsync(existingNewPage);
                    }
                }
                else
                {
                    var newPage = new Page
                    {
                        Id = capturedNewPageId,
                        DocumentId = documentId,
                        OriginalFilePath = capturedPart2,
                        ProcessedFilePath = null,
                        ThumbnailPath = capturedPart2Thumb,
                        Width = capturedNewPageWidth,
                        Height = capturedNewPageHeight,
                        Dpi = capturedDpi,
                        ColorMode = capturedColorMode,
                        OcrStatus = OcrStatus.NotStarted,
                        QcStatus = QcStatus.NotError,
                    };
                    await _pageRepository.AddAsync(newPage);
                }

                // Reapplies the order computed during the split itself.
                await _pageRepository.ReorderPagesAsync(documentId, newOrderIds);

                await LoadPagesAsync(batchId);
                SelectedPage = Pages.FirstOrDefault(p => p.Id == pageId) ?? SelectedPage;
            }

            // Registers the action so later undo and redo calls run the closures above.
            PushUndo(new BrcNumbrLib.ActionData(UndoAction.SplitPage, null, UndoAsync, RedoAsync));

            // On success the saved crop is not restored; if there was one, OcrFiller10Enabled is
            // switched off instead.
            if (previousCropRect is not null)
                OcrFiller10Enabled = false;
        }
        catch (Exception ex)
        {
            // A failure in the pipeline or the repository shows the exception message, then puts
            // the crop back.
            System.Windows.MessageBox.Show(
                string.Format(_loc["Scv.S181"], ex.Message),
                _loc["Scv.S182"],
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            RestoreCropIfPresent(previousCropRect);
        }
    }
}
