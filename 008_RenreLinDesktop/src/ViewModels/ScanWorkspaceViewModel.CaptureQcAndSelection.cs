/*
 * Partial view-model code behind the scan workspace's QC and page-selection commands. The three QC
 * commands share one path: resolve target pages, set each page's QcStatus in memory, save the
 * pages, documents and batch through repositories from a fresh DI scope, then refresh the bound
 * view state. The selection commands toggle IsSelectedForProcessing on the visible pages and call
 * UpdateSelectedProcessingPagesState. OCR, split, restore and export then act on the checked
 * pages. OCR holds the shared _processingSemaphore while it runs, and the tool commands route to
 * whichever crop, erase, split or selector mode is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Imaging;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using RenreLin.Scanner.Abstractions;
using RenreLin.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Debug;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    // ===== QC ACTION COMMANDS =====

    /// <summary>
    /// Đánh dấu các trang vào hàng đợi chờ quét lại (Rescan Queue).
    /// </summary>
    [RelayCommand]
    private async Task RejectCaptureAsync(object? parameter = null)
    {
        // ResolveTargetPages turns the command parameter into the pages to mark; an empty result
        // only sets a status message and touches no data.
        var targets = ResolveTargetPages(parameter);
        if (targets.Count == 0)
        {
            StatusText = LocalizationService.Instance["docsqc.S010"];
            return;
        }

        try
        {
            // A set, so that several pages of one document cause a single document update; for
            // example, three rejected pages from one document give one entry.
            var affectedDocIds = new HashSet<Guid>();

            // Cập nhật thuộc tính Page trong bộ nhớ
            foreach (var target in targets)
            {
                // Statuses are changed in memory before anything is saved; an exception from a
                // later save goes to the catch, which only shows its message.
                target.QcStatus = QcStatus.Rejected;
                affectedDocIds.Add(target.Page.DocumentId);
            }

            // Lưu Database sử dụng scope-based repository
            using var scope = _scopeFactory.CreateScope();
            // Repositories are resolved from a new scope that is disposed when the method leaves,
            // rather than from the injected fields.
            var pageRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IPageRepository>();
            var docRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IDocumentRepository>();
            var batchRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IBatchRepository>();

            foreach (var target in targets)
            {
                await pageRepo.UpdateAsync(target.Page);
            }

            // Cập nhật trạng thái QC của tài liệu và Batch
            foreach (var docId in affectedDocIds)
            {
                // Only documents present in the Documents tree are updated; an id with no node is
                // skipped.
                var docNode = Documents.FirstOrDefault(d => d.Document.Id == docId);
                if (docNode != null)
                {
                    // UpdateDocumentQcStatus runs on the node after its pages changed and before
                    // the document is saved, so the saved document carries its result.
                    UpdateDocumentQcStatus(docNode);
                    await docRepo.UpdateAsync(docNode.Document);
                    docNode.RefreshDocument();
                }
            }

            if (SelectedBatch != null)
            {
                // The batch is updated and saved only when a batch is selected, and after all
                // documents are saved.
                UpdateBatchCaptureStatus();
                await batchRepo.UpdateAsync(SelectedBatch);
            }

            // Cập nhật giao diện
            OnPropertyChanged(nameof(SelectedDocument));
            // These refreshes follow the saves so the panels and flagged-page list read the new
            // statuses.
            NotifySelectedDocumentPagesChanged();
            UpdateStatistics();
            UpdateQcPanelForSelectedPage();
            UpdateQcFlaggedPagesList();

            // One page names the page in the message; more pages report the count.
            StatusText = targets.Count == 1 
                ? LocalizationService.Instance.Format("docsqcI.T022", targets[0].DisplayName) 
                : LocalizationService.Instance.Format("docsqcI.T023", targets.Count);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T024", ex.Message);
        }
    }

    /// <summary>
    /// Đánh dấu các trang vào hàng đợi cần kiểm tra lại (Queue/NeedsReview).
    /// </summary>
    [RelayCommand]
    private async Task SetNeedsReviewCaptureAsync(object? parameter = null)
    {
        // Same flow as rejecting, but the pages get QcStatus.NeedsReview.
        var targets = ResolveTargetPages(parameter);
        if (targets.Count == 0)
        {
            StatusText = LocalizationService.Instance["docsqc.S011"];
            return;
        }

        try
        {
            var affectedDocIds = new HashSet<Guid>();
            foreach (var target in targets)
            {
                target.QcStatus = QcStatus.NeedsReview;
                affectedDocIds.Add(target.Page.DocumentId);
            }

            using var scope = _scopeFactory.CreateScope();
            var pageRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IPageRepository>();
            var docRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IDocumentRepository>();
            var batchRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IBatchRepository>();

            foreach (var target in targets)
            {
                await pageRepo.UpdateAsync(target.Page);
            }

            foreach (var docId in affectedDocIds)
            {
                var docNode = Documents.FirstOrDefault(d => d.Document.Id == docId);
                if (docNode != null)
                {
                    UpdateDocumentQcStatus(docNode);
                    await docRepo.UpdateAsync(docNode.Document);
                    docNode.RefreshDocument();
                }
            }

            if (SelectedBatch != null)
            {
                UpdateBatchCaptureStatus();
                await batchRepo.UpdateAsync(SelectedBatch);
            }

            OnPropertyChanged(nameof(SelectedDocument));
            NotifySelectedDocumentPagesChanged();
            UpdateStatistics();
            UpdateQcPanelForSelectedPage();
            UpdateQcFlaggedPagesList();

            StatusText = targets.Count == 1 
                ? LocalizationService.Instance.Format("docsqcI.T025", targets[0].DisplayName) 
                : LocalizationService.Instance.Format("docsqcI.T026", targets.Count);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T027", ex.Message);
        }
    }

    /// <summary>
    /// Đưa trạng thái QC của trang về trạng thái nguyên thủy (Unreviewed).
    /// </summary>
    [RelayCommand]
    private async Task ResetQcCaptureAsync(object? parameter = null)
    {
        var targets = ResolveTargetPages(parameter);
        // Unlike the other two QC commands, an empty target list returns silently with no status
        // message.
        if (targets.Count == 0) return;

        try
        {
            var affectedDocIds = new HashSet<Guid>();
            foreach (var target in targets)
            {
                // Reset writes QcStatus.Pending; documents and batch are then updated the same way
                // as for reject and review.
                target.QcStatus = QcStatus.Pending;
                affectedDocIds.Add(target.Page.DocumentId);
            }

            using var scope = _scopeFactory.CreateScope();
            var pageRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IPageRepository>();
            var docRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IDocumentRepository>();
            var batchRepo = scope.ServiceProvider.GetRequiredService<Domain.Interfaces.IBatchRepository>();

            foreach (var target in targets)
            {
                await pageRepo.UpdateAsync(target.Page);
            }

            foreach (var docId in affectedDocIds)
            {
                var docNode = Documents.FirstOrDefault(d => d.Document.Id == docId);
                if (docNode != null)
                {
                    UpdateDocumentQcStatus(docNode);
                    await docRepo.UpdateAsync(docNode.Document);
                    docNode.RefreshDocument();
                }
            }

            if (SelectedBatch != null)
            {
                UpdateBatchCaptureStatus();
                await batchRepo.UpdateAsync(SelectedBatch);
            }

            OnPropertyChanged(nameof(SelectedDocument));
            NotifySelectedDocumentPagesChanged();
            UpdateStatistics();
            UpdateQcPanelForSelectedPage();
            UpdateQcFlaggedPagesList();

            StatusText = LocalizationService.Instance.Format("docsqcI.T028", targets.Count);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T029", ex.Message);
        }
    }

    /// <summary>
    /// Khôi phục các trang đã bị xóa đã chọn.
    /// </summary>
    [RelayCommand]
    private async Task RestoreSelectedPagesAsync()
    {
        // Only pages that are both checked and deleted are restored; checked live pages are
        // ignored.
        var deletedTargets = (SelectedDocumentPages?.Where(p => p.IsSelectedForProcessing && p.IsDeleted) ?? Enumerable.Empty<PageViewModel>()).ToList();
        if (deletedTargets.Count == 0) return;

        try
        {
            foreach (var target in deletedTargets)
            {
                target.Page.IsDeleted = false;
                target.Page.DeletedAt = null;
                // This path saves through the _pageRepository field, not a scoped repository.
                await _pageRepository.UpdateAsync(target.Page);
            }

            if (SelectedBatch != null)
            {
                // The batch's pages are reloaded so the restored pages show up again in the lists.
                await LoadPagesAsync(SelectedBatch.Id);
            }

            UpdateSelectedProcessingPagesState();
            StatusText = LocalizationService.Instance.Format("docsqcI.T030", deletedTargets.Count);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T031", ex.Message);
        }
    }

    /// <summary>
    /// Chọn tất cả trang.
    /// </summary>
    [RelayCommand]
    private void SelectAllPagesForProcessing()
    {
        // Falls back to all Pages when no document's pages are shown; deleted pages are checked
        // only while ShowDeletedPages is on.
        var src = SelectedDocumentPages ?? Pages;
        if (src == null) return;

        foreach (var page in src.Where(p => ShowDeletedPages || !p.IsDeleted))
        {
            page.IsSelectedForProcessing = true;
        }

        UpdateSelectedProcessingPagesState();
    }

    /// <summary>
    /// Bỏ chọn tất cả trang.
    /// </summary>
    [RelayCommand]
    private void DeselectAllPagesForProcessing()
    {
        // Unchecks every page of the shown document, including deleted ones, with no
        // ShowDeletedPages filter.
        if (SelectedDocumentPages == null) return;

        foreach (var page in SelectedDocumentPages)
        {
            page.IsSelectedForProcessing = false;
        }

        UpdateSelectedProcessingPagesState();
    }

    /// <summary>
    /// Đảo ngược lựa chọn trang.
    /// </summary>
    [RelayCommand]
    private void InvertPageSelectionForProcessing()
    {
        if (SelectedDocumentPages == null) return;

        // Deleted pages hidden by ShowDeletedPages keep their current check state.
        foreach (var page in SelectedDocumentPages.Where(p => ShowDeletedPages || !p.IsDeleted))
        {
            page.IsSelectedForProcessing = !page.IsSelectedForProcessing;
        }

        UpdateSelectedProcessingPagesState();
    }

    /// <summary>
    /// Nhận dạng OCR tất cả trang đã chọn chạy nền.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOcr))]
    private async Task OcrSelectedProcessingPagesAsync()
    {
        // Stops before any work when the OcrBasic feature is not allowed.
        if (!EnsureFeatureAllowed("OcrBasic"))
        {
            return;
        }

        var pagesToOcr = (SelectedDocumentPages?.Where(p => p.IsSelectedForProcessing && !p.IsDeleted) ?? Enumerable.Empty<PageViewModel>()).ToList();
        // With no checked live page, the single selected page is used if it is not deleted.
        if (pagesToOcr.Count == 0 && SelectedPage != null && !SelectedPage.IsDeleted)
        {
            pagesToOcr = [SelectedPage];
        }

        if (pagesToOcr.Count == 0 || SelectedProject == null || SelectedBatch == null)
        {
            StatusText = LocalizationService.Instance["docsqc.S005"];
            return;
        }

        // The loop and the semaphore wait use the token from CreateLinkedOperationCts; both
        // sources are disposed on exit.
        using var localSelOcrCts = new CancellationTokenSource();
        using var linkedSelOcrCts = CreateLinkedOperationCts(localSelOcrCts);
        var ct = linkedSelOcrCts.Token;

        IsOcrRunning = true;
        StatusText = LocalizationService.Instance.Format("docsqcI.T032", pagesToOcr.Count);

        // Tracks whether WaitAsync finished, so the finally releases the semaphore only when this
        // call holds it; a cancellation during the wait releases nothing.
        var semaphoreAcquired = false;
        try
        {
            await _processingSemaphore.WaitAsync(ct);
            semaphoreAcquired = true;
            var profile = GetOcrProfileForSelectedScanProfile();
            // Documents are loaded once and looked up per page by DocumentId, instead of one query
            // per page.
            var docs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id);

            for (int i = 0; i < pagesToOcr.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var pageVm = pagesToOcr[i];
                // Progress counts from one, e.g. the 2nd of 5 pages shows 2/5 together with that
                // page's own PageNumber.
                OcrProgressText = $"OCR trang {i + 1}/{pagesToOcr.Count} (Trang {pageVm.PageNumber})...";
                StatusText = OcrProgressText;

                try
                {
                    var doc = docs.FirstOrDefault(d => d.Id == pageVm.DocumentId);
                    // A page with no matching document gets an empty document code.
                    var ocrResult = await _ocrService.RecognizePageAsync(pageVm.Page, profile, SelectedProject.Code, doc?.Code ?? "", ct);
                    // Every result is cached by page id, failed ones too, so the display can be
                    // restored after the reload below.
                    AddToOcrCache(pageVm.Id, ocrResult);

                    if (ocrResult.Success && doc != null)
                    {
                        var barcodes = new List<BarcodeResult>();
                        await _metadataService.AutoExtractMetadataAsync(doc, barcodes, ocrResult.FullText, Path.GetFileName(pageVm.OriginalFilePath), ct);
                    }

                    if (ocrResult.Success && pageVm.NamingMode == Domain.Enums.PageNamingMode.Ocr)
                    {
                        // Pages in Ocr naming mode are renamed from the OCR text only when
                        // recognition succeeded.
                        await AutoNamePageFromOcrAndMetadataAsync(pageVm.Page, ocrResult.FullText, default);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it stops the whole run and reaches the outer
                    // handler.
                    throw;
                }
                catch (Exception)
                {
                    // Tiếp tục với trang kế tiếp
                }
            }

            // The selected page id is saved because LoadPagesAsync rebuilds Pages; the page is
            // then found again by id.
            var currentSelectedId = SelectedPage?.Id;
            await LoadPagesAsync(SelectedBatch.Id);

            if (currentSelectedId != null)
            {
                SelectedPage = Pages.FirstOrDefault(p => p.Id == currentSelectedId.Value);
                if (SelectedPage != null && TryGetFromOcrCache(SelectedPage.Id, out var cachedResult))
                {
                    ApplyOcrResultForDisplay(cachedResult!);
                    SelectedPageOcrConfidence = cachedResult!.MeanConfidence;
                    // Duration is shown to one decimal, e.g. 2.35 seconds shows as 2.3s or 2.4s by
                    // standard rounding.
                    SelectedPageOcrDuration = $"{cachedResult.Duration.TotalSeconds:F1}s";
                    SelectedPageOcrStatusText = cachedResult.Success
                        ? LocalizationService.Instance["docsqc.S004"]
                        : LocalizationService.Instance["docsqc.S008"];
                }
            }

            // The count reported is the number of pages attempted, including pages whose OCR
            // failed.
            StatusText = LocalizationService.Instance.Format("docsqcI.T033", pagesToOcr.Count);
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["docsqc.S016"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T034", ex.Message);
        }
        finally
        {
            // IsOcrRunning and the progress text are reset on success, failure and cancellation
            // alike.
            if (semaphoreAcquired)
            {
                _processingSemaphore.Release();
            }
            IsOcrRunning = false;
            OcrProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Tách các trang đã chọn thành tài liệu mới đổ xuống dưới giỏ.
    /// </summary>
    [RelayCommand]
    private async Task SplitSelectedPagesIntoNewDocumentAsync()
    {
        var selectedPages = (SelectedDocumentPages?.Where(p => p.IsSelectedForProcessing && !p.IsDeleted) ?? Enumerable.Empty<PageViewModel>()).ToList();
        if (selectedPages.Count == 0 || SelectedDocument == null || SelectedBatch == null) return;

        // The document is fetched again from the repository by id before it is split.
        var oldDoc = await _documentRepository.GetByIdAsync(SelectedDocument.Id); // re-fetch clean version
        if (oldDoc == null) return;

        // Kiểm tra nếu số trang chọn bằng tổng số trang của doc -> Giữ nguyên
        var allDocPages = await _pageRepository.GetByDocumentIdAsync(oldDoc.Id, false);
        // Splitting is refused when the checked pages cover every live page; e.g. with 5 live
        // pages, 5 checked is refused and 3 checked is split.
        if (selectedPages.Count >= allDocPages.Count(p => !p.IsDeleted))
        {
            StatusText = LocalizationService.Instance["docsqc.S007"];
            return;
        }

        try
        {
            // 1. Tạo doc mới
            var newDoc = new Document
            {
                BatchId = oldDoc.BatchId,
                Code = $"DOC_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}",
                Title = LocalizationService.Instance.Format("docsqcI.T035", oldDoc.Title, selectedPages.Count),
                DocumentType = oldDoc.DocumentType,
                SortOrder = oldDoc.SortOrder + 1
            };

            // The saved document returned by AddAsync replaces the local object so newDoc.Id can
            // be used for the moved pages.
            newDoc = await _documentRepository.AddAsync(newDoc);

            // 2. Chuyển trang sang tài liệu mới
            int newPageNum = 1;
            // Moved pages keep their relative order and are renumbered from 1; pages 2, 4 and 5
            // become 1, 2 and 3 in the new document.
            foreach (var p in selectedPages.OrderBy(p => p.PageNumber))
            {
                p.Page.DocumentId = newDoc.Id;
                p.Page.PageNumber = newPageNum++;
                p.Page.IsSelectedForProcessing = false;
                await _pageRepository.UpdateAsync(p.Page);
            }

            // 3. Đánh lại số thứ tự trang cho tài liệu cũ
            var remainingPages = allDocPages
                .Where(p => !selectedPages.Any(sp => sp.Id == p.Id))
                .OrderBy(p => p.PageNumber)
                .ToList();

            var orderedIds = remainingPages.Select(p => p.Id).ToList();
            await _pageRepository.ReorderPagesAsync(oldDoc.Id, orderedIds);

            // 4. Tải lại và chọn tài liệu mới
            await LoadPagesAsync(SelectedBatch.Id);
            // After the reload the new document's node is selected by id; it is null if the reload
            // does not contain it.
            SelectedDocumentNode = Documents.FirstOrDefault(d => d.Document.Id == newDoc.Id);
            
            StatusText = LocalizationService.Instance.Format("docsqcI.T036", selectedPages.Count, newDoc.Title);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T037", ex.Message);
        }
    }

    /// <summary>
    /// Gộp 2 mặt giấy (Mặt phải + Mặt trái ngược đảo).
    /// </summary>
    [RelayCommand]
    private void MergeSelectedTwoPagesDuplex()
    {
        OpenMergeDuplexDialog();
    }

    // ===== TOOL CONTROL COMMANDS =====

    /// <summary>
    /// Hủy bỏ công cụ xử lý ảnh đang mở hoặc hủy bỏ việc chọn trang.
    /// </summary>
    [RelayCommand]
    private void CancelActiveTool()
    {
        // Only the first active mode in this order is cancelled per call; with no tool open, the
        // checked pages are cleared instead.
        if (IsCropModeActive)
        {
            CancelCrop();
        }
        else if (IsEraseModeActive)
        {
            IsEraseModeActive = false;
            StatusText = LocalizationService.Instance["docsqc.S017"];
        }
        else if (IsSplitModeActive)
        {
            CancelSplit();
        }
        else if (IsSelectorToolActive)
        {
            CloseSelectorTool();
        }
        else if (HasSelectedProcessingPages)
        {
            DeselectAllPagesForProcessing();
            StatusText = LocalizationService.Instance["docsqc.S015"];
        }
    }

    /// <summary>
    /// Áp dụng công cụ xử lý ảnh đang mở.
    /// </summary>
    [RelayCommand]
    private async Task ApplyActiveToolAsync()
    {
        // Only split and selector modes are handled; with crop or erase active this command does
        // nothing.
        if (IsSplitModeActive)
        {
            await ApplySplitAsync();
        }
        else if (IsSelectorToolActive)
        {
            // The selector tool has no file change to apply; it is simply closed.
            CloseSelectorTool();
        }
    }

    /// <summary>
    /// Show the export dialog.
    /// </summary>
    [RelayCommand]
    private async Task SaveAndExportAsync()
    {
        if (SelectedProject == null || SelectedBatch == null)
        {
            return;
        }

        // The flag is cleared so the dialog is opened without the preparation that
        // ExportSpecificDocument performs.
        IsExportPreparedByContextCommand = false;
        RequestShowExportDialog?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Export a specific document context menu action.
    /// </summary>
    [RelayCommand]
    public void ExportSpecificDocument(DocumentNode? documentNode)
    {
        if (SelectedProject == null || SelectedBatch == null)
        {
            return;
        }

        // Uses the context-menu node when given, otherwise the selected document node; with
        // neither the command does nothing.
        var targetNode = documentNode ?? SelectedDocumentNode;
        if (targetNode == null)
        {
            return;
        }

        // Pages come from Pages filtered to checked, non-deleted entries.
        var pagesToExport = Pages
            .Where(p => p.IsSelectedForProcessing && !p.IsDeleted)
            .Select(p => p.Page)
            .ToList();

        PrepareExport(pagesToExport, targetNode, ExportScope.CurrentDocument);
        // The merged single-file mode is set after PrepareExport, so this value is the one in
        // place when the dialog opens.
        SelectedExportPackagingMode = ExportPackagingMode.MergedSingleFile;
        var docName = ResolveDocumentFileName(targetNode.Document, 0);
        // A blank resolved name leaves ExportMergedFileName unchanged.
        if (!string.IsNullOrWhiteSpace(docName))
        {
            ExportMergedFileName = docName;
        }

        // Set true only after the export is prepared and just before the dialog is requested.
        IsExportPreparedByContextCommand = true;
        RequestShowExportDialog?.Invoke(this, EventArgs.Empty);
    }
}
