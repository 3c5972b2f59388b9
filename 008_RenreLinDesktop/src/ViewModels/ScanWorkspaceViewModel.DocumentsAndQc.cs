/*
 * Handles page quality checks (QC), the document tree, and document create, rename, delete and
 * cleanup for the scan workspace. Approval flows in one direction: target pages are resolved,
 * marked Approved and saved through scoped repositories. Their documents and the selected batch
 * then get a status rolled up from those pages, and the QC panel, flagged list and statistics are
 * refreshed. The methods share SelectedPage, SelectedBatch, Pages and the Documents tree. Commands
 * that change the tree's shape reload through LoadPagesAsync, and most failures end up in
 * StatusText rather than being thrown out of a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenreLin.Domain.Entities;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the QC panel for the selected page. Flags come from a substring search of the
    /// page's Notes, and the warning list is built by splitting those notes on semicolons.
    /// </summary>
    private void UpdateQcPanelForSelectedPage()
    {
        // Cleared first so warnings from the previously selected page never linger, including when
        // nothing is selected.
        QcWarningsList.Clear();

        if (SelectedPage == null)
        {
            HasQcWarnings = false;
            QcIsBlurry = false;
            QcIsSkewed = false;
            QcIsBlank = false;
            QcIsLowContrast = false;
            QcHasBorderIssue = false;
            QcIsWrongOrientation = false;
            QcStatusDescription = LocalizationService.Instance["Scv.S055"];
            return;
        }

        // Null notes become empty, so every Contains below returns false instead of throwing.
        string notes = SelectedPage.Notes ?? string.Empty;

        // Each flag is set only when the notes contain the exact text the current localization
        // returns for that key, so matching depends on the notes holding that same text.
        QcIsBlank = notes.Contains(LocalizationService.Instance["Scv.S103"]);
        QcIsSkewed = notes.Contains(LocalizationService.Instance["Scv.S009"]);
        QcIsBlurry = notes.Contains(LocalizationService.Instance["Scv.S010"]);
        QcIsWrongOrientation = notes.Contains(LocalizationService.Instance["Scv.S079"]);
        QcIsLowContrast = notes.Contains(LocalizationService.Instance["Scv.S111"]);
        QcHasBorderIssue = notes.Contains(LocalizationService.Instance["Scv.S034"]);

        // The blank-page warning comes from IsBlankPage and BlankScore, not from the notes, so it
        // can appear even when no flag above matched.
        if (SelectedPage.IsBlankPage)
        {
            QcWarningsList.Add(LocalizationService.Instance.Format("ScvI.T094", SelectedPage.BlankScore));
        }

        if (!string.IsNullOrEmpty(notes))
        {
            // Example: "A; ;B;" splits into "A", " " and "B" because RemoveEmptyEntries drops the
            // trailing empty piece. The whitespace-only " " is then skipped after Trim, giving two
            // warnings.
            var splitNotes = notes.Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var note in splitNotes)
            {
                var trimmedNote = note.Trim();
                if (!string.IsNullOrEmpty(trimmedNote))
                {
                    QcWarningsList.Add(LocalizationService.Instance.Format("ScvI.T095", trimmedNote));
                }
            }
        }

        // Counts both the blank-page entry and the note entries.
        HasQcWarnings = QcWarningsList.Count > 0;

        // Only NeedsReview, Approved and Rejected get their own text; every other status falls
        // through to the last branch.
        if (SelectedPage.QcStatus == QcStatus.NeedsReview)
        {
            QcStatusDescription = LocalizationService.Instance["Scv.S039"];
        }
        else if (SelectedPage.QcStatus == QcStatus.Approved)
        {
            QcStatusDescription = LocalizationService.Instance["Scv.S190"];
        }
        else if (SelectedPage.QcStatus == QcStatus.Rejected)
        {
            QcStatusDescription = LocalizationService.Instance["sc2.Y04"];
        }
        else
        {
            QcStatusDescription = LocalizationService.Instance["Scv.S031"];
        }
    }

    /// <summary>
    /// Cập nhật danh sách các trang bị nghi vấn (Flagged) ngay ở trên cùng phần QC Warning để lật nhanh.
    /// </summary>
    private void UpdateQcFlaggedPagesList()
    {
        // The selection is captured before the rebuild, and if SelectedPage has become null by the
        // end it is put back.
        var currentSelection = SelectedPage;
        QcFlaggedPages.Clear();

        foreach (var p in Pages)
        {
            // Only non-deleted NeedsReview pages are listed; Rejected pages do not appear here.
            if (p.QcStatus == QcStatus.NeedsReview && !p.IsDeleted)
            {
                QcFlaggedPages.Add(p);
            }
        }

        // Khôi phục lựa chọn hiện tại nếu nó bị mất khi làm mới danh sách
        if (SelectedPage == null && currentSelection != null)
        {
            SelectedPage = currentSelection;
        }
    }

    /// <summary>
    /// Lệnh lật nhanh trực tiếp đến trang lỗi để người dùng xử lý quét lại nhanh trong trạm QC.
    /// </summary>
    [RelayCommand]
    private void SelectPageFromQcList(PageViewModel? page)
    {
        // A null parameter leaves the current selection unchanged.
        if (page != null)
        {
            SelectedPage = page;
        }
    }

    [RelayCommand]
    private void CollapseAllDocuments()
    {
        foreach (var node in Documents)
            node.IsExpanded = false;
    }

    [RelayCommand]
    private void ExpandAllDocuments()
    {
        // The flag stays true only while the nodes expand; the finally block resets it even if an
        // IsExpanded setter throws.
        _isBulkExpandingDocuments = true;
        try
        {
            foreach (var node in Documents)
                node.IsExpanded = true;
        }
        finally
        {
            _isBulkExpandingDocuments = false;
        }

        if (Documents.Count > 0)
        {
            // Reselects only when nothing is selected, or when the selected node is empty while
            // some other node has pages.
            if (SelectedDocumentNode == null
                || (SelectedDocumentNode.Pages.Count == 0 && Documents.Any(d => d.Pages.Count > 0)))
            {
                // Fallback order: the first document with a non-deleted page, else the first with
                // any page, else the first document. Example: A with 0 pages, B with only deleted
                // pages, C with one live page gives C.
                var target = Documents.FirstOrDefault(d =>
                    d.Pages.Any(p => !p.IsDeleted))
                    ?? Documents.FirstOrDefault(d => d.Pages.Count > 0)
                    ?? Documents[0];

                SelectedDocumentNode = target;
            }
        }

        // Runs whether or not the selection changed, so the selected document's page list is
        // re-notified after expansion.
        NotifySelectedDocumentPagesChanged();

        if (SelectedPage == null && SelectedDocumentPages?.Count > 0)
        {
            // Prefers the first non-deleted page and falls back to the first page even if it is
            // deleted.
            SelectedPage = SelectedDocumentPages.FirstOrDefault(p => !p.IsDeleted)
                ?? SelectedDocumentPages[0];
        }
    }

    private async Task RemoveEmptyAutoGeneratedDocumentAsync(Document? doc)
    {
        if (doc == null || !doc.IsAutoGenerated)
            return;

        try
        {
            var pages = await _pageRepository.GetByDocumentIdAsync(doc.Id);
            if (pages.Count > 0)
                return;

            await _documentRepository.DeleteAsync(doc.Id);
            // Reloads the selected batch when there is one, otherwise the deleted document's own
            // batch.
            await LoadPagesAsync(SelectedBatch?.Id ?? doc.BatchId);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Remove empty auto doc failed: {ex.Message}");
        }
    }

    public bool HasEmptyDocuments => EmptyDocumentCount > 0;

    /// <summary>
    /// Uses the single-item text when the count is exactly one and the formatted count text
    /// otherwise.
    /// </summary>
    public string CleanupEmptyDocumentsText => EmptyDocumentCount == 1
        ? LocalizationService.Instance["docsqc.S002"]
        : LocalizationService.Instance.Format("docsqcI.T001", EmptyDocumentCount);

    private void UpdateEmptyDocumentState()
    {
        // Counts nodes whose Pages collection is empty; a node holding only deleted pages is not
        // counted.
        EmptyDocumentCount = Documents.Count(d => d.Pages.Count == 0);
    }

    [RelayCommand]
    private void WhyPageSplit(PageViewModel? page)
    {
        if (page == null) return;

        try
        {
            // With a break marker, the message gives the name, the break status, document-start
            // text and the tooltip. The start text uses the ordinal, or a fallback string when the
            // ordinal is not positive. Without a marker, a fixed no-break message is shown.
            var message = page.HasBreakMarker
                ? $"{page.DisplayName}\n{LocalizationService.Instance.Format("docsqcI.T002", page.BreakStatusText)}" +
                  (page.IsDocumentStart
                      ? LocalizationService.Instance.Format("dq2.Y01", page.DocumentOrdinal > 0 ? page.DocumentOrdinal.ToString() : LocalizationService.Instance["dq2.Y02"])
                      : LocalizationService.Instance["dq2.X02"]) +
                  $"\n{page.BreakTooltip}"
                : LocalizationService.Instance.Format("docsqcI.T003", page.DisplayName) + LocalizationService.Instance["docsqc.S001"];

            System.Windows.MessageBox.Show(
                message,
                LocalizationService.Instance.Format("docsqcI.T004", page.DisplayName),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // A failure while building or showing the dialog is shown in the status bar instead of
            // escaping the command.
            StatusText = LocalizationService.Instance.Format("docsqcI.T005", ex.Message);
        }
    }

    [RelayCommand]
    private void WhyDocumentSplit(DocumentNode? node)
    {
        if (node == null) return;

        try
        {
            System.Windows.MessageBox.Show(
                node.DescribeBreakReasons(),
                LocalizationService.Instance.Format("docsqcI.T006", node.Document.Title),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T007", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CleanupEmptyDocumentsAsync()
    {
        if (SelectedBatch == null) return;
        try
        {
            // Works from stored data rather than the tree, so empty documents are found even if
            // the tree is stale.
            var allDocs = await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id);
            var pagesInBatch = await _pageRepository.GetByDocumentIdsAsync(allDocs.Select(d => d.Id).ToList());
            // Holds the IDs of documents that own at least one page. Documents absent from this
            // set and not archived by a resplit count as empty; archived ones are never offered
            // for deletion.
            var withPages = pagesInBatch.Select(p => p.DocumentId).ToHashSet();

            var empties = allDocs
                .Where(d => !d.IsArchivedByResplit && !withPages.Contains(d.Id))
                .ToList();

            if (empties.Count == 0)
            {
                StatusText = LocalizationService.Instance["docsqc.S006"];
                UpdateEmptyDocumentState();
                return;
            }

            // Lists at most ten documents. Example: 13 empties show ten bullets plus a line
            // formatted with 3.
            var confirm = System.Windows.MessageBox.Show(
                LocalizationService.Instance.Format("docsqcI.T008", empties.Count) +
                string.Join("\n", empties.Take(10).Select(d => $"• {d.Title} ({d.Code})")) +
                (empties.Count > 10 ? LocalizationService.Instance.Format("docsqcI.T009", empties.Count - 10) : string.Empty) +
                LocalizationService.Instance["dq2.X01"],
                LocalizationService.Instance["docsqc.S003"],
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question);

            // Cancel, or closing the dialog, deletes nothing.
            if (confirm != System.Windows.MessageBoxResult.OK)
                return;

            // Deletes one at a time. If a delete throws, earlier deletions stay, the reload is
            // skipped, and the error goes to StatusText.
            foreach (var doc in empties)
                await _documentRepository.DeleteAsync(doc.Id);

            await LoadPagesAsync(SelectedBatch.Id);
            StatusText = LocalizationService.Instance.Format("docsqcI.T010", empties.Count);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T011", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CreateDocumentAsync()
    {
        if (SelectedBatch == null) return;
        try
        {
            // Documents archived by a resplit are left out of both the sort order and the title
            // number.
            var existingDocs = (await _documentRepository.GetByBatchIdAsync(SelectedBatch.Id)).Where(d => !d.IsArchivedByResplit).ToList();
            // Sort order is the highest existing value plus one, or 1 when there are none.
            // Example: existing orders 1 and 4 give 5, while the title below uses count + 1 = 3.
            int sortOrder = existingDocs.Any() ? existingDocs.Max(d => d.SortOrder) + 1 : 1;

            var newDoc = new Document
            {
                BatchId = SelectedBatch.Id,
                Code = $"DOC_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}",
                Title = LocalizationService.Instance.Format("docsqcI.T012", existingDocs.Count + 1),
                DocumentType = SelectedScanProfile?.MetadataTemplate != null ? SelectedScanProfile.MetadataTemplate.DocumentType : "CCCD",
                SortOrder = sortOrder
            };

            // Continues with the instance returned by AddAsync, not the one built above.
            newDoc = await _documentRepository.AddAsync(newDoc);

            // Adds the node directly instead of reloading the batch; the new node starts empty and
            // expanded and becomes the selection.
            RunOnDispatcher(() =>
            {
                var newNode = new DocumentNode(newDoc, []) { IsExpanded = true };
                AttachDocumentNodeHandler(newNode);
                Documents.Add(newNode);
                SelectedDocument = newDoc;
                SelectedDocumentNode = newNode;
                NotifySelectedDocumentPagesChanged();
            });
            StatusText = LocalizationService.Instance.Format("docsqcI.T013", newDoc.Title);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T014", ex.Message);
        }
    }

    [RelayCommand]
    private void RenameDocument(DocumentNode? node)
    {
        if (node is null) return;
        // Makes no change itself; with no subscriber to the event, nothing happens.
        RequestShowRenameDocumentDialog?.Invoke(this, node);
    }

    /// <summary>
    /// Saves the title, then patches the in-memory node to avoid a full reload, reloading only when
    /// the node is not in the tree. An unknown ID does nothing and sets no status.
    /// </summary>
    public async Task UpdateDocumentTitleAsync(Guid documentId, string title)
    {
        if (SelectedBatch == null) return;
        try
        {
            var doc = await _documentRepository.GetByIdAsync(documentId);
            if (doc != null)
            {
                doc.Title = title;
                await _documentRepository.UpdateAsync(doc);
                var docNode = Documents.FirstOrDefault(d => d.Document.Id == documentId);
                if (docNode != null)
                {
                    docNode.Document.Title = title;
                    docNode.RefreshDocument();
                }
                else
                {
                    await LoadPagesAsync(SelectedBatch.Id);
                }
                StatusText = LocalizationService.Instance.Format("docsqcI.T015", title);
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T016", ex.Message);
        }
    }

    [RelayCommand]
    private void DeleteDocument(DocumentNode? node)
    {
        if (node is null) return;
        // Only raises the event; the actual removal is done by PerformDeleteDocumentAsync.
        RequestConfirmDeleteDocument?.Invoke(this, node);
    }

    /// <summary>
    /// Deletes every page record of the node, including pages flagged deleted, then the document,
    /// then reloads. If a page delete throws, earlier deletes stay and the document remains.
    /// </summary>
    public async Task PerformDeleteDocumentAsync(DocumentNode? node)
    {
        if (SelectedBatch == null) return;
        try
        {
            foreach (var p in node!.Pages)
            {
                await _pageRepository.DeleteAsync(p.Id);
            }
            await _documentRepository.DeleteAsync(node.Document.Id);
            await LoadPagesAsync(SelectedBatch.Id);
            StatusText = LocalizationService.Instance.Format("docsqcI.T017", node.Document.Title);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T018", ex.Message);
        }
    }

    /// <summary>
    /// Turns a command parameter into target pages, checking types in this order. A page view
    /// model, or a Page matched by Id, also becomes the selection. With no usable parameter, the
    /// checked pages in the selected document are used, then the selected page.
    /// </summary>
    private List<PageViewModel> ResolveTargetPages(object? parameter)
    {
        if (parameter is PageViewModel pageVm)
        {
            if (!ReferenceEquals(SelectedPage, pageVm))
                SelectedPage = pageVm;
            // A page view model passed directly is returned even when it is marked deleted.
            return [pageVm];
        }

        if (parameter is DocumentNode docNode)
            return [.. docNode.Pages.Where(p => !p.IsDeleted)];

        // A document missing from the tree yields an empty list rather than reaching the fallback.
        if (parameter is Document doc)
            return [.. Documents.FirstOrDefault(d => d.Document.Id == doc.Id)?.Pages.Where(p => !p.IsDeleted) ?? []];

        // A Page with no matching view model falls through to the checks below.
        if (parameter is Page page)
        {
            var matchedVm = Pages.FirstOrDefault(x => x.Id == page.Id);
            if (matchedVm != null)
            {
                if (!ReferenceEquals(SelectedPage, matchedVm))
                    SelectedPage = matchedVm;
                return [matchedVm];
            }
        }

        // Checked after the single-item types so that a specific page or document wins.
        if (parameter is IEnumerable<PageViewModel> viewModels)
            return [.. viewModels.Where(p => !p.IsDeleted)];

        var selected = SelectedDocumentPages?.Where(p => p.IsSelectedForProcessing && !p.IsDeleted).ToList() ?? [];
        if (selected.Count > 0)
            return selected;

        if (SelectedPage != null && !SelectedPage.IsDeleted)
            return [SelectedPage];

        return [];
    }

    /// <summary>
    /// Rolls page statuses up to the document in priority order: any Rejected, then all Approved,
    /// then any NeedsReview, else Pending. Example: Approved plus NeedsReview gives NeedsReview;
    /// Approved plus Pending gives Pending. With no live pages, only QcStatus is reset and
    /// CaptureStatus is left as it was.
    /// </summary>
    private void UpdateDocumentQcStatus(DocumentNode docNode)
    {
        var pages = docNode.Pages.Where(p => !p.IsDeleted).ToList();
        if (pages.Count == 0)
        {
            docNode.Document.QcStatus = QcStatus.Pending;
            return;
        }

        if (pages.Any(p => p.QcStatus == QcStatus.Rejected))
        {
            docNode.Document.QcStatus = QcStatus.Rejected;
            docNode.Document.CaptureStatus = CaptureStatus.Rejected;
            return;
        }

        if (pages.All(p => p.QcStatus == QcStatus.Approved))
        {
            docNode.Document.QcStatus = QcStatus.Approved;
            docNode.Document.CaptureStatus = CaptureStatus.Approved;
            return;
        }

        if (pages.Any(p => p.QcStatus == QcStatus.NeedsReview))
        {
            docNode.Document.QcStatus = QcStatus.NeedsReview;
            docNode.Document.CaptureStatus = CaptureStatus.Completed;
            return;
        }

        docNode.Document.QcStatus = QcStatus.Pending;
        docNode.Document.CaptureStatus = CaptureStatus.Completed;
    }

    /// <summary>
    /// Uses the same precedence as the document roll-up, but only sets CaptureStatus. The
    /// NeedsReview case and the final case both end as Completed, and with no live pages the batch
    /// is left unchanged.
    /// </summary>
    private void UpdateBatchCaptureStatus()
    {
        if (SelectedBatch == null || Pages == null || Pages.Count == 0)
            return;

        var allPages = Pages.Where(p => !p.IsDeleted).ToList();
        if (allPages.Count == 0)
            return;

        if (allPages.Any(p => p.QcStatus == QcStatus.Rejected))
        {
            SelectedBatch.CaptureStatus = CaptureStatus.Rejected;
            return;
        }

        if (allPages.All(p => p.QcStatus == QcStatus.Approved))
        {
            SelectedBatch.CaptureStatus = CaptureStatus.Approved;
            return;
        }

        if (allPages.Any(p => p.QcStatus == QcStatus.NeedsReview))
        {
            SelectedBatch.CaptureStatus = CaptureStatus.Completed;
            return;
        }

        SelectedBatch.CaptureStatus = CaptureStatus.Completed;
    }

    [RelayCommand]
    private async Task ApproveCaptureAsync(object? parameter = null)
    {
        var targets = ResolveTargetPages(parameter);
        if (targets.Count == 0)
        {
            StatusText = LocalizationService.Instance["docsqc.S009"];
            return;
        }

        try
        {
            // A set, so each document is recalculated and saved once however many of its pages are
            // approved.
            var affectedDocIds = new HashSet<Guid>();
            foreach (var target in targets)
            {
                // The in-memory status changes before anything is saved; if a save below throws,
                // the pages stay Approved in memory.
                target.QcStatus = QcStatus.Approved;
                affectedDocIds.Add(target.Page.DocumentId);
            }

            // One scope per approval, so the repositories share it and are disposed when the block
            // ends.
            using (var scope = _scopeFactory.CreateScope())
            {
                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
                var docRepo = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
                var batchRepo = scope.ServiceProvider.GetRequiredService<IBatchRepository>();

                foreach (var target in targets)
                    await pageRepo.UpdateAsync(target.Page);

                foreach (var docId in affectedDocIds)
                {
                    // Documents not present in the tree are skipped, so their stored status is not
                    // recalculated.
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
            }

            // Refreshes every view derived from page status; approved pages drop out of the
            // flagged list because they are no longer NeedsReview.
            OnPropertyChanged(nameof(SelectedDocument));
            NotifySelectedDocumentPagesChanged();
            UpdateStatistics();
            UpdateQcPanelForSelectedPage();
            UpdateQcFlaggedPagesList();
            // Names the page when there is one target, otherwise reports the count.
            StatusText = targets.Count == 1
                ? LocalizationService.Instance.Format("docsqcI.T019", targets[0].DisplayName)
                : LocalizationService.Instance.Format("docsqcI.T020", targets.Count);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("docsqcI.T021", ex.Message);
        }
    }
}
