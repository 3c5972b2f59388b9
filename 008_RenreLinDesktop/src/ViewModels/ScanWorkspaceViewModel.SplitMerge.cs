/*
 * Handles structural edits in the scan workspace: reordering pages, editing page details and
 * naming modes, splitting a document at a page, merging a document with the next one, and running
 * the interactive image-split tool. Document edits are written through the page and document
 * repositories, and then LoadPagesAsync reloads the batch so the page list matches storage.
 * Reorder, split and merge each push an undo entry. Split and merge copy ids, page numbers and
 * counts into locals before changing anything, so their undo closures can restore that state. The
 * split tool shares IsSplitModeActive, SplitDirectionIsVertical and SplitRatio across StartSplit,
 * the drag, toggle and reset handlers, and ApplySplitAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenCvSharp;
using RenreLin.Application.Services;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Persistence;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.Enums;
using RenreLin.Ocr.Abstractions;
using RenreLin.Persistence.Repositories;
using RenreLin.Shared.Enums;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Applies a new page order: pages are grouped by DocumentId, and each group's ids, in the
    /// order they appear in newOrder, become that document's new sequence.
    /// </summary>
    public async Task ReorderPagesAsync(IList<PageViewModel> newOrder)
    {
        if (SelectedBatch is null) return;

        // Capture the layout before the change.
        var docIds = newOrder.Select(p => p.DocumentId).Distinct().ToList();
        // This snapshot must be taken before any repository write, or the undo entry would hold
        // the new layout on both sides.
        var layoutBefore = await CapturePageLayoutAsync(docIds);

        // GroupBy keeps element order within each group, so newOrder [A1, B1, A2] gives document A
        // the sequence [A1, A2] and document B the sequence [B1].
        var groupedByDocument = newOrder.GroupBy(p => p.DocumentId);
        foreach (var group in groupedByDocument)
        {
            var docId = group.Key;
            var pageIds = group.Select(p => p.Id).ToList();

            await _pageRepository.ReorderPagesAsync(docId, pageIds);
        }

        // The after-snapshot is taken once every group is written, so a single undo step reverts
        // the whole reorder.
        var layoutAfter = await CapturePageLayoutAsync(docIds);
        PushPageLayoutUndo(LocalizationService.Instance["ScanWorkspace.UndoActionReorderPages"], layoutBefore, layoutAfter);

        await LoadPagesAsync(SelectedBatch.Id);
    }

    [RelayCommand]
    private void OpenEditPageDetails(object? parameter)
    {
        // A PageViewModel is used as is, a Page entity is matched by Id against the loaded Pages,
        // and anything else falls back to SelectedPage; a Page that is not in Pages also ends up
        // at SelectedPage.
        var pageVM = parameter as PageViewModel
            ?? (parameter as Page is { } dbPage ? Pages.FirstOrDefault(p => p.Id == dbPage.Id) : null)
            ?? SelectedPage;

        if (pageVM is null) return;

        SelectedPage = pageVM;
        // The dialog edits these copies, and nothing reaches the page until SavePageDetailsAsync
        // runs.
        SelectedPageCustomName = pageVM.CustomName ?? string.Empty;
        SelectedPageNotes = pageVM.Notes ?? string.Empty;

        // Only raises the event; the dialog is shown by whoever subscribes to it.
        RequestShowPageDetailsDialog?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task SavePageDetailsAsync()
    {
        // Writes the dialog fields back to the selected page and then persists its underlying Page
        // entity.
        var pageVm = SelectedPage;
        if (pageVm is null) return;

        pageVm.CustomName = SelectedPageCustomName;
        pageVm.Notes = SelectedPageNotes;

        // If a custom name is provided, override naming mode to CustomName
        if (!string.IsNullOrWhiteSpace(SelectedPageCustomName))
        {
            pageVm.NamingMode = PageNamingMode.CustomName;
        }
        else
        {
            // A blank name falls back to the workspace naming mode, or to SequentialNaming when no
            // workspace option is set.
            pageVm.NamingMode = WorkspaceNamingModeOption?.Mode ?? PageNamingMode.SequentialNaming;
        }

        await _pageRepository.UpdateAsync(pageVm.Page);
        StatusText = LocalizationService.Instance.Format("ScvI.T043", pageVm.PageNumber);
    }

    /// <summary>
    /// Sets one naming mode on every loaded page and saves each page in turn. In OCR mode each page
    /// is renamed from its OCR text, taken from the cache first and from the search service
    /// otherwise; it is an empty string when neither has text.
    /// </summary>
    private async Task UpdateBatchPagesNamingModeAsync(PageNamingMode mode)
    {
        foreach (var pageVm in Pages)
        {
            pageVm.NamingMode = mode;

            if (mode == PageNamingMode.OcrContentAndMetadata)
            {
                var ocrText = string.Empty;
                if (TryGetFromOcrCache(pageVm.Id, out var ocrResult))
                {
                    ocrText = ocrResult.FullText;
                }
                else
                {
                    ocrText = await _searchService.GetPageOcrTextAsync(pageVm.Id) ?? string.Empty;
                }

                await AutoNamePageFromOcrAndMetadataAsync(pageVm.Page, ocrText);
                // Copies the generated name from the entity onto the view model.
                pageVm.CustomName = pageVm.Page.CustomName;
            }

            await _pageRepository.UpdateAsync(pageVm.Page);
        }

        if (SelectedBatch != null)
        {
            // Reloading replaces the Pages items, so the selection is restored by Id rather than
            // by object reference.
            var selectedPageId = SelectedPage?.Id;
            await LoadPagesAsync(SelectedBatch.Id);
            if (selectedPageId.HasValue)
            {
                SelectedPage = Pages.FirstOrDefault(p => p.Id == selectedPageId.Value);
            }
        }

        StatusText = LocalizationService.Instance.Format("ScvI.T044", GetModeName(mode));
    }

    /// <summary>
    /// Any mode other than CustomName and OcrContentAndMetadata gets the same default label.
    /// </summary>
    private string GetModeName(PageNamingMode mode) => mode switch
    {
        PageNamingMode.CustomName => LocalizationService.Instance["Scv.S109"],
        PageNamingMode.OcrContentAndMetadata => LocalizationService.Instance["Scv.S116"],
        _ => LocalizationService.Instance["Scv.S094"]
    };

    /// <summary>
    /// Cancellation is checked only once, before naming starts; the actual naming is done by
    /// ApplyAutoNameAsync.
    /// </summary>
    private async Task AutoNamePageFromOcrAndMetadataAsync(RenreLin.Domain.Entities.Page page, string? ocrText, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await ApplyAutoNameAsync(page, null, ocrText);
    }

    [RelayCommand]
    private async Task SplitDocumentAsync(object? parameter)
    {

        // Unlike OpenEditPageDetails, a Page entity passed in is used directly and is not looked
        // up in Pages.
        RenreLin.Domain.Entities.Page? page = null;
        if (parameter is PageViewModel pvm)
        {
            page = pvm.Page;
        }
        else if (parameter is RenreLin.Domain.Entities.Page dbPage)
        {
            page = dbPage;
        }
        else
        {
            page = SelectedPage?.Page;
        }

        if (page is null || SelectedBatch is null) return;

        try
        {
            // The chosen page and every page after it move to a new document; earlier pages stay.
            // Example: pages 1–5 split at page 3 leave 1 and 2 in the old document, and pages 3, 4
            // and 5 become 1, 2 and 3 in the new one.
            var currentDocPages = await _pageRepository.GetByDocumentIdAsync(page.DocumentId);
            var orderedPages = currentDocPages.OrderBy(p => p.PageNumber).ToList();
            var splitIndex = orderedPages.FindIndex(p => p.Id == page.Id);
            if (splitIndex < 0) return;

            var targetPages = orderedPages.Skip(splitIndex).ToList();
            var remainingPages = orderedPages.Take(splitIndex).ToList();

            // Once splitIndex is non-negative, Skip leaves at least the anchor page, so this guard
            // does not trigger in practice.
            if (targetPages.Count == 0) return;

            var oldDoc = await _documentRepository.GetByIdAsync(page.DocumentId);
            if (oldDoc is null) return;

            // Code combines the local timestamp with the first six hex digits of a new GUID;
            // SortOrder places the new document directly after the old one.
            var newDoc = new Document
            {
                BatchId = oldDoc.BatchId,
                Code = $"DOC_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}",
                Title = LocalizationService.Instance.Format("ScvI.T045", oldDoc.Title),
                DocumentType = oldDoc.DocumentType,
                SortOrder = oldDoc.SortOrder + 1
            };

            newDoc = await _documentRepository.AddAsync(newDoc);

            // These values are copied before the entities are changed below, so the undo and redo
            // closures see the pre-split state.
            var oldDocId = oldDoc.Id;
            var newDocId = newDoc.Id;
            var anchorPageId = page.Id;
            var batchId = SelectedBatch.Id;
            var oldDocPageCount = oldDoc.PageCount;
            var oldDocArchived = oldDoc.IsArchivedByResplit;
            var oldOrderIds = orderedPages.Select(p => p.Id).ToList();
            // Keeps the original page numbers of the moved pages so undo can put them back in
            // place.
            var movedPageStates = targetPages.Select(p => (p.Id, p.PageNumber)).ToList();

            // Move target pages to new document
            var newPageNum = 1;
            foreach (var targetPage in targetPages)
            {
                targetPage.DocumentId = newDoc.Id;
                targetPage.PageNumber = newPageNum++;
                await _pageRepository.UpdateAsync(targetPage);
            }

            // Reorder remaining pages in old document
            var remainingIds = remainingPages.Select(p => p.Id).ToList();
            // Splitting at the first page leaves no remaining pages, so there is nothing to
            // renumber.
            if (remainingIds.Count > 0)
            {
                await _pageRepository.ReorderPagesAsync(oldDoc.Id, remainingIds);
            }

            newDoc.PageCount = targetPages.Count;
            await _documentRepository.UpdateAsync(newDoc);

            oldDoc.PageCount = remainingIds.Count;
            // An old document emptied by the split is flagged IsArchivedByResplit and is not
            // deleted.
            if (remainingIds.Count == 0)
            {
                oldDoc.IsArchivedByResplit = true;
            }
            await _documentRepository.UpdateAsync(oldDoc);

            await LoadPagesAsync(SelectedBatch.Id);
            // Undo moves the pages back with their old numbers, restores the old count and archive
            // flag, and deletes the new document. Only then does it reorder the old document with
            // the full original id list, by which point every id belongs to it again.
            PushStructuralUndo(
                LocalizationService.Instance["ScanWorkspace.UndoActionSplitDocument"],
                async () =>
                {
                    foreach (var (pageId, number) in movedPageStates)
                    {
                        var p = await _pageRepository.GetByIdAsync(pageId);
                        if (p is null) continue;
                        p.DocumentId = oldDocId;
                        p.PageNumber = number;
                        await _pageRepository.UpdateAsync(p);
                    }

                    var od = await _documentRepository.GetByIdAsync(oldDocId);
                    if (od is not null)
                    {
                        od.PageCount = oldDocPageCount;
                        od.IsArchivedByResplit = oldDocArchived;
                        await _documentRepository.UpdateAsync(od);
                    }

                    if (await _documentRepository.GetByIdAsync(newDocId) is not null)
                        await _documentRepository.DeleteAsync(newDocId);

                    await _pageRepository.ReorderPagesAsync(oldDocId, oldOrderIds);
                    await LoadPagesAsync(batchId);
                },
                async () =>
                {
                    // Redo runs the split again from the anchor page, which creates another new
                    // document.
                    await ReplaySplitDocumentAsync(anchorPageId);
                });

            // The first message covers a split that moved every page; the second reports how many
            // pages moved.
            StatusText = remainingIds.Count == 0
                ? LocalizationService.Instance.Format("ScvI.T046", newDoc.Title, oldDoc.Title)
                : LocalizationService.Instance.Format("ScvI.T047", targetPages.Count, newDoc.Title);
        }
        catch (Exception ex)
        {
            // Failures are reported in the status text and are not rethrown; writes made before
            // the failure stay as they are.
            StatusText = LocalizationService.Instance.Format("ScvI.T048", ex.Message);
        }
    }

    /// <summary>
    /// Redo looks the page up again by id; if it no longer exists, redo does nothing.
    /// </summary>
    private async Task ReplaySplitDocumentAsync(Guid anchorPageId)
    {
        var anchor = await _pageRepository.GetByIdAsync(anchorPageId);
        if (anchor is not null)
            await SplitDocumentAsync(anchor);
    }

    /// <summary>
    /// Redo looks the document up again by id and does nothing if it is gone.
    /// </summary>
    private async Task ReplayMergeWithNextDocumentAsync(Guid docId)
    {
        var doc = await _documentRepository.GetByIdAsync(docId);
        if (doc is not null)
            await MergeWithNextDocumentAsync(doc);
    }

    [RelayCommand]
    private async Task MergeWithNextDocumentAsync(Document doc)
    {
        // Merges doc with the next document by SortOrder: the next document's pages are appended
        // to doc, and the next document is then deleted.
        if (doc is null || SelectedBatch is null) return;

        try
        {
            var docsInBatch = await _documentRepository.GetByBatchIdAsync(doc.BatchId);
            var sortedDocs = docsInBatch.OrderBy(d => d.SortOrder).ToList();
            var docIndex = sortedDocs.FindIndex(d => d.Id == doc.Id);
            // Nothing is merged when doc is last in the batch or is not found; only the status
            // message is set.
            if (docIndex < 0 || docIndex >= sortedDocs.Count - 1)
            {
                StatusText = LocalizationService.Instance["Scv.S066"];
                return;
            }

            var nextDoc = sortedDocs[docIndex + 1];

            var docId = doc.Id;
            var nextDocId = nextDoc.Id;
            var batchId = SelectedBatch.Id;
            var docPageCount = doc.PageCount;
            var nextDocPageCount = nextDoc.PageCount;

            // Move pages from next doc to current doc
            var pagesToMove = await _pageRepository.GetByDocumentIdAsync(nextDoc.Id, includeDeleted: true);
            var existingPages = await _pageRepository.GetByDocumentIdAsync(doc.Id, includeDeleted: true);
            var movedPageStates = pagesToMove
                .OrderBy(p => p.PageNumber)
                .Select(p => (p.Id, p.PageNumber))
                .ToList();
            // Deleted pages are included when taking the maximum, so appended numbers never clash
            // with them. Example: existing pages 1–3 plus next pages 1 and 2 give 4 and 5.
            var pageNum = existingPages.Any() ? existingPages.Max(p => p.PageNumber) + 1 : 1;

            foreach (var page in pagesToMove.OrderBy(p => p.PageNumber))
            {
                page.DocumentId = doc.Id;
                page.PageNumber = pageNum++;
                await _pageRepository.UpdateAsync(page);
            }
            // PageCount counts only non-deleted pages from both documents.
            doc.PageCount = existingPages.Concat(pagesToMove).Count(p => !p.IsDeleted);
            await _documentRepository.UpdateAsync(doc);

            // Delete the next document
            await _documentRepository.DeleteAsync(nextDoc.Id);

            await LoadPagesAsync(SelectedBatch.Id);
            PushStructuralUndo(
                LocalizationService.Instance["ScanWorkspace.UndoActionMergeDocuments"],
                async () =>
                {
                    var restored = await _dbContext.Documents.IgnoreQueryFilters()
                        .FirstOrDefaultAsync(d => d.Id == nextDocId);
                    if (restored is not null)
                    {
                        restored.IsDeleted = false;
                        restored.DeletedAt = null;
                        restored.PageCount = nextDocPageCount;
                        await _documentRepository.UpdateAsync(restored);
                    }

                    // Pages go back to the restored document with their original numbers before
                    // its order is rebuilt below.
                    foreach (var (pageId, number) in movedPageStates)
                    {
                        var p = await _pageRepository.GetByIdAsync(pageId);
                        if (p is null) continue;
                        p.DocumentId = nextDocId;
                        p.PageNumber = number;
                        await _pageRepository.UpdateAsync(p);
                    }

                    var d0 = await _documentRepository.GetByIdAsync(docId);
                    if (d0 is not null)
                    {
                        d0.PageCount = docPageCount;
                        await _documentRepository.UpdateAsync(d0);
                    }

                    // Rebuilds the next document's sequence from the moved pages' original order.
                    await _pageRepository.ReorderPagesAsync(nextDocId, movedPageStates.Select(p => p.Item1).ToList());
                    await LoadPagesAsync(batchId);
                },
                async () =>
                {
                    await ReplayMergeWithNextDocumentAsync(docId);
                });

            StatusText = LocalizationService.Instance["sc2.Y02"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T049", ex.Message);
        }
    }

    [RelayCommand]
    private void SplitImageVertically(object? parameter)
    {
        // The direction is passed as a string, which StartSplit matches case-insensitively.
        StartSplit("vertical");
    }

    [RelayCommand]
    private void SplitImageHorizontally(object? parameter)
    {
        StartSplit("horizontal");
    }


    [RelayCommand]
    private void StartSplit(object? parameter = null)
    {
        if (SelectedPage == null)
        {
            StatusText = LocalizationService.Instance["Scv.S126"];
            return;
        }

        // Any other value, including null, keeps the current SplitDirectionIsVertical.
        var modeStr = parameter?.ToString()?.ToLowerInvariant();
        if (modeStr == "horizontal")
        {
            SplitDirectionIsVertical = false;
        }
        else if (modeStr == "vertical")
        {
            SplitDirectionIsVertical = true;
        }

        // Crop, erase and selector modes are switched off so they cannot compete with split mode.
        if (IsCropModeActive) IsCropModeActive = false;
        if (IsEraseModeActive) IsEraseModeActive = false;
        if (IsSelectorToolActive) IsSelectorToolActive = false;

        IsSplitModeActive = true;
        UpdateSplitDimensionsText();
        StatusText = LocalizationService.Instance["Scv.S027"];
    }

    [RelayCommand]
    private void CancelSplit()
    {
        IsSplitModeActive = false;
        StatusText = LocalizationService.Instance["Scv.S205"];
    }

    [RelayCommand]
    private void ToggleSplitDirection()
    {
        SplitDirectionIsVertical = !SplitDirectionIsVertical;
        UpdateSplitDimensionsText();
        OnPropertyChanged(nameof(SplitDirectionIsVertical));
    }

    [RelayCommand]
    private void ResetSplitRatio()
    {
        // 0.5 puts the split line in the middle of the image.
        SplitRatio = 0.5;
        UpdateSplitDimensionsText();
        OnPropertyChanged(nameof(SplitRatio));
    }

    [RelayCommand]
    private void CycleToolOption()
    {
        // Has no effect unless split mode is active.
        if (IsSplitModeActive)
        {
            ToggleSplitDirection();
        }
    }

    [RelayCommand]
    private void SelectAllContext()
    {
        // The action depends on the active tool: reset the ratio, select the whole region of
        // interest, or select every page for processing.
        if (IsSplitModeActive)
        {
            ResetSplitRatio();
        }
        else if (IsSelectorToolActive)
        {
            SelectAllRoi();
        }
        else if (IsCropModeActive)
        {
            SelectAllRoi();
        }
        else
        {
            SelectAllPagesForProcessing();
        }
    }

    [RelayCommand]
    private async Task ApplySplitAsync()
    {
        // Leaves split mode first, then splits using the current direction and ratio.
        IsSplitModeActive = false;
        await SplitCurrentImageAsync(SplitDirectionIsVertical, SplitRatio);
    }

    public void UpdateSplitRatioFromDrag(double ratio)
    {
        // The ratio is kept between 5% and 95% so that neither part is nearly empty; for example,
        // 0.99 becomes 0.95.
        SplitRatio = Math.Clamp(ratio, 0.05, 0.95);
        UpdateSplitDimensionsText();
    }

    public void UpdateSplitDimensionsText()
    {
        // A default size of 2000×3000 is used when the page is missing or has no positive size.
        int w = SelectedPage?.Width > 0 ? SelectedPage.Width : 2000;
        int h = SelectedPage?.Height > 0 ? SelectedPage.Height : 3000;

        if (SplitDirectionIsVertical)
        {
            // The second part is found by subtraction so the two parts add up exactly. Example: w
            // = 2000 at ratio 0.3 gives 600 px (30%) and 1400 px (70%).
            int w1 = (int)Math.Round(w * SplitRatio);
            int w2 = w - w1;
            int p1 = (int)Math.Round(SplitRatio * 100);
            int p2 = 100 - p1;
            SplitDimensionsText = LocalizationService.Instance.Format("ScvI.T050", w1, p1, w2, p2);
        }
        else
        {
            int h1 = (int)Math.Round(h * SplitRatio);
            int h2 = h - h1;
            int p1 = (int)Math.Round(SplitRatio * 100);
            int p2 = 100 - p1;
            SplitDimensionsText = LocalizationService.Instance.Format("ScvI.T051", h1, p1, h2, p2);
        }
    }
}
