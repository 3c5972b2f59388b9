/*
 * Renames pages across a batch, handles per-row inline renaming, and detects and previews page
 * order from page numbers read off the page images. Batch renaming keeps the pages that have
 * custom names and gives every other page a new name from the chosen naming mode. Each name is
 * made unique before it is saved. Inline rename tracks at most one page being edited in
 * `_inlineRenamingPage`; Begin sets it, and Commit, Cancel and Commit-and-move-next clear or move
 * it. Page order detection fills `_pendingPageOrderPlans`, `_pageOrderPreviewWarnings` and
 * `PageOrderPreviewItems` for a preview dialog. `IsPageOrderAnalysisRunning` stops detection and
 * region OCR from running at the same time.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;

namespace RenreLin.ViewModels;

/// <summary>
/// Workspace "Số hóa & PDF": quản lý batch (lô) → document (hồ sơ) → page (trang).
/// </summary>
public partial class ScanWorkspaceViewModel : ObservableObject
{
    // ===== Rename commands (Bulk panel tĩnh — vùng 3) =====
    //
    // Flow "Áp dụng cho lô":
    //   1) Lặp toàn bộ Pages: trang nào NamingMode == Custom thì GIỮ NGUYÊN tên riêng,
    //      chỉ đăng ký vào tập used để tránh collision.
    //   2) Các trang NamingMode != Custom: reset CustomName = null, set NamingMode theo
    //      lựa chọn global, rồi tính tên (template hoặc ComposePageNameAsync) → BuildUniqueName
    //      dedupe với tập `used`.
    //   3) Persist từng trang qua IRepository<Page>.UpdateAsync, sau đó
    //      refresh Pages + restore SelectedPage. Trigger NamingTemplatePreviewText.
    //
    // Bộ đệm OCR (_ocrResultsCache) được tra trước khi gọi OCR engine.

    [RelayCommand]
    private async Task ApplyNamingTemplateToBatchAsync()
    {
        // With no batch or no loaded pages there is nothing to rename, so the command only reports
        // a status and returns.
        if (SelectedBatch == null || Pages.Count == 0)
        {
            StatusText = LocalizationService.Instance["pageorg.S004"];
            return;
        }

        // One mode is chosen for the whole run, and every non-custom page is switched to it.
        var mode = ResolveNamingModeForNewPage();

        // Lần đầu apply: KHÔNG zero-out CustomName của các trang Custom — giữ nguyên tên riêng
        // của user, chỉ dùng làm tập used constraint để tránh collision với kết quả reflow.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Counts only the pages renamed in the second loop; preserved custom names are not
        // counted.
        int renamed = 0;

        // `used` is only ever handed to BuildUniqueName, so any tracking of taken names happens
        // inside that call. Custom pages go through first so that their names are in place before
        // the generated names are deduped against them. If two custom names collide, the later one
        // is made unique and saved back.
        foreach (var pageVm in Pages.Where(p => p.NamingMode == PageNamingMode.Custom && !string.IsNullOrWhiteSpace(p.CustomName)))
        {
            // Giữ nguyên tên riêng, chỉ đăng ký vào used set để các trang khác dedupe đúng.
            var preserved = PageNamingService.BuildUniqueName(pageVm.CustomName!, used);
            pageVm.CustomName = preserved;
            await _pageRepository.UpdateAsync(pageVm.Page);
        }

        foreach (var pageVm in Pages)
        {
            // Uses the same test as the first loop, so preserved pages are skipped here. A page
            // marked Custom whose name is blank falls through and is renamed like any other page.
            if (pageVm.NamingMode == PageNamingMode.Custom && !string.IsNullOrWhiteSpace(pageVm.CustomName))
            {
                // Tên riêng đã được đăng ký vào used set ở vòng trước.
                continue;
            }

            // The old name is dropped and the page's mode is switched before the new name is
            // composed.
            pageVm.NamingMode = mode;
            pageVm.CustomName = null;

            // OCR text is fetched only in OCR mode; the other modes compose names without it.
            string? ocr = null;
            if (mode == PageNamingMode.Ocr)
                ocr = await GetPageOcrTextAsync(pageVm.Page);

            string composedName;
            if (mode == PageNamingMode.Template)
            {
                // A blank workspace template falls back to the literal "Trang {seq}".
                var template = string.IsNullOrWhiteSpace(_workspaceNamingTemplate) ? "Trang {seq}" : _workspaceNamingTemplate;
                // The naming context gets the metadata fields of the page's own document, so pages
                // from different documents can resolve different placeholder values.
                var context = await BuildNamingContextAsync(pageVm.Page, null, ocr, (await CollectMetadataAsync(pageVm.Page.DocumentId)).Fields);
                composedName = PageNamingService.BuildName(template, context);
            }
            else
            {
                composedName = await ComposePageNameAsync(pageVm.Page, doc: null, ocrText: ocr);
            }

            // Pages are processed in `Pages` order, so when two pages compose the same name, the
            // earlier page keeps it and the later page gets the variant that BuildUniqueName
            // derives.
            var uniqueName = PageNamingService.BuildUniqueName(composedName, used);
            pageVm.CustomName = uniqueName;
            await _pageRepository.UpdateAsync(pageVm.Page);
            renamed++;
        }

        // After reloading the batch's pages, the previous selection is looked up again by Id.
        if (SelectedBatch != null)
        {
            var keepId = SelectedPage?.Id;
            await LoadPagesAsync(SelectedBatch.Id);
            if (keepId.HasValue)
                SelectedPage = Pages.FirstOrDefault(p => p.Id == keepId.Value);
        }

        // The preview text is computed, so it is announced by hand after the names change.
        OnPropertyChanged(nameof(NamingTemplatePreviewText));
        StatusText = renamed > 0
            ? LocalizationService.Instance.Format("porgI.T001", renamed)
            : LocalizationService.Instance["pageorg.S008"];
    }

    /// <summary>
    /// Gets a page's OCR text from three sources in turn: the in-memory cache, then the OCR
    /// service, then the search service. A blank result from one source moves on to the next, and
    /// null is returned only when all three give nothing or fail.
    /// </summary>
    private async Task<string?> GetPageOcrTextAsync(Page page, CancellationToken ct = default)
    {
        // A cached result is used only if its FullText is non-blank; a blank cached entry still
        // falls through to the OCR service.
        if (_ocrResultsCache.TryGetValue(page.Id, out var cached) && !string.IsNullOrWhiteSpace(cached.FullText))
            return cached.FullText;
        // Any exception from the OCR service, including cancellation through `ct`, is caught, and
        // the search service is tried next.
        try
        {
            var result = await _ocrService.GetPageOcrResultAsync(page, ct);
            if (result is not null && !string.IsNullOrWhiteSpace(result.FullText))
                return result.FullText;
        }
        catch (Exception)
        {
            // OCR engine bị lỗi hoặc chưa cài — fallback DB
        }
        try
        {
            // Reads the text by page Id from the search service; any exception here makes the
            // method return null.
            return await _searchService.GetPageOcrTextAsync(page.Id, ct);
        }
        catch
        {
            return null;
        }
    }

    // ===== Inline rename (per-row) =====
    //
    // Flow: BeginInlineRenameCommand → ViewModel set
    // PageVM.IsRenaming + BeginInlineRename() snapshot CustomName.
    // User edits, presses Enter/Tab → CommitInlineRenameCommand dedupe vs
    // cùng Document, IsRenaming=false.
    // Esc → CancelInlineRenameCommand, EditableName reset CustomName.
    // Tab từ trang N → CommitInlineRenameAndMoveNextCommand commit, sau đó bắt đầu
    // rename trang N+1.

    [RelayCommand]
    private void BeginInlineRename(object? parameter)
    {
        // The command parameter wins; if none is given or it cannot be resolved, the selected page
        // is used.
        var pageVm = ResolvePage(parameter) ?? SelectedPage;
        if (pageVm is null) return;

        // Only one row edits at a time. The previous row's editor is closed without committing it
        // and without resetting its EditableName.
        if (_inlineRenamingPage is not null && !ReferenceEquals(_inlineRenamingPage, pageVm))
            _inlineRenamingPage.IsRenaming = false;

        SelectedPage = pageVm;
        _inlineRenamingPage = pageVm;
        // `_inlineRenamingPage` is set before BeginInlineRename, so Commit and Cancel called
        // without a parameter act on this page.
        pageVm.BeginInlineRename();
        StatusText = LocalizationService.Instance["pageorg.S010"];
    }

    [RelayCommand]
    private async Task CommitInlineRenameAsync(object? parameter)
    {
        // Without a usable parameter, the commit falls back to the page currently being renamed
        // and does nothing if there is none.
        var pageVm = ResolvePage(parameter) ?? _inlineRenamingPage;
        if (pageVm is null) return;

        await CommitInlineRenameCoreAsync(pageVm);
        // The tracked page is cleared only after the commit finishes, so a commit that throws
        // leaves it set.
        _inlineRenamingPage = null;
    }

    [RelayCommand]
    private async Task CommitInlineRenameAndMoveNextAsync(object? parameter)
    {
        var pageVm = ResolvePage(parameter) ?? _inlineRenamingPage;
        if (pageVm is null) return;

        // Id, document and page number are captured before the commit, because a blank name makes
        // the commit reload `Pages`.
        var pageId = pageVm.Id;
        var documentId = pageVm.DocumentId;
        var currentIndex = pageVm.PageNumber;

        await CommitInlineRenameCoreAsync(pageVm);
        _inlineRenamingPage = null;

        // Sibling rows come from the tree node of the page's document. If that node is missing,
        // the currently selected document's pages are used instead.
        var siblings = Documents.FirstOrDefault(d => d.Document.Id == documentId)?.Pages
                      ?? SelectedDocumentPages;
        if (siblings is null) return;

        var currentListIndex = -1;
        for (int i = 0; i < siblings.Count; i++)
        {
            if (siblings[i].Id == pageId) { currentListIndex = i; break; }
        }
        // When the page is not found by Id, its one-based PageNumber stands in as the position;
        // for example page 3 becomes index 2, and the next row is index 3.
        if (currentListIndex < 0) currentListIndex = currentIndex - 1;

        // Stops at the last row, for example index 4 in a list of 5, so Tab on the final page only
        // commits.
        if (currentListIndex < 0 || currentListIndex + 1 >= siblings.Count) return;

        var nextVm = siblings[currentListIndex + 1];
        SelectedPage = nextVm;
        _inlineRenamingPage = nextVm;
        nextVm.BeginInlineRename();
    }

    [RelayCommand]
    private void CancelInlineRename(object? parameter)
    {
        // Cancel falls back to the tracked page as well.
        var pageVm = ResolvePage(parameter) ?? _inlineRenamingPage;
        if (pageVm is null) return;

        pageVm.IsRenaming = false;
        // EditableName is restored from the saved CustomName, or set to empty when the page has no
        // custom name.
        pageVm.EditableName = pageVm.CustomName ?? string.Empty;
        _inlineRenamingPage = null;
    }

    /// <summary>
    /// Saves the edited name of one page. A blank entry clears the custom name and returns the page
    /// to the automatic naming mode. Any other entry is deduped against the other named pages of
    /// the same document and marks the page as Custom.
    /// </summary>
    private async Task CommitInlineRenameCoreAsync(PageViewModel pageVm)
    {
        // The editor is closed before any await, so the row leaves edit mode even if saving later
        // fails.
        var trimmed = (pageVm.EditableName ?? string.Empty).Trim();
        pageVm.IsRenaming = false;

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // A blank or whitespace-only entry clears the custom name, resets the mode, then
            // reloads the batch and reselects the page by Id.
            pageVm.CustomName = null;
            pageVm.NamingMode = ResolveNamingModeForNewPage();
            await _pageRepository.UpdateAsync(pageVm.Page);
            StatusText = LocalizationService.Instance.Format("porgI.T002", pageVm.PageNumber);
            if (SelectedBatch != null)
            {
                var keepId = pageVm.Id;
                await LoadPagesAsync(SelectedBatch.Id);
                SelectedPage = Pages.FirstOrDefault(p => p.Id == keepId);
            }
            return;
        }

        // Unlike the batch apply, uniqueness here covers only the page's own document. If the
        // document node is missing, the sibling set is empty and the trimmed text is kept as
        // typed.
        var doc = Documents.FirstOrDefault(d => d.Document.Id == pageVm.DocumentId);
        var siblings = doc?.Pages;
        // The page's own current name is excluded, so re-committing an unchanged name does not
        // collide with itself. The comparison ignores case, so "Bia" and "BIA" count as the same
        // name.
        var siblingNames = new HashSet<string>(
            (siblings ?? Enumerable.Empty<PageViewModel>())
             .Where(p => p.Id != pageVm.Id && !string.IsNullOrWhiteSpace(p.CustomName))
             .Select(p => p.CustomName!),
            StringComparer.OrdinalIgnoreCase);

        var unique = PageNamingService.BuildUniqueName(trimmed, siblingNames);
        pageVm.CustomName = unique;
        pageVm.NamingMode = PageNamingMode.Custom;
        await _pageRepository.UpdateAsync(pageVm.Page);
        StatusText = LocalizationService.Instance.Format("porgI.T003", pageVm.PageNumber, pageVm.CustomName);
    }

    /// <summary>
    /// A PageViewModel is used as is. A Page entity is matched in `Pages` by reference or by Id.
    /// Anything else yields null, and callers then fall back to their own default.
    /// </summary>
    private PageViewModel? ResolvePage(object? parameter) => parameter switch
    {
        PageViewModel pvm => pvm,
        Page page         => Pages.FirstOrDefault(p => p.Page == page || p.Id == page.Id),
        _                 => null,
    };


    // ===== Page order detection (auto-rearrange by OCR'd page number) =====

    /// <summary>Phát ra khi có kết quả phân tích — View mở dialog xem trước.</summary>
    public event EventHandler? RequestShowPageOrderPreview;

    /// <summary>Phát ra khi user bấm "Cấu hình Sắp xếp" — View mở dialog cấu hình.</summary>
    public event EventHandler? RequestShowPageOrderSettings;

    /// <summary>
    /// The inverse of the running flag, for bindings that need a positive condition.
    /// </summary>
    public bool IsPageOrderAnalysisIdle => !IsPageOrderAnalysisRunning;

    /// <summary>
    /// Joins the warnings one per line, each prefixed with "• "; the result is an empty string when
    /// there are no warnings.
    /// </summary>
    public string PageOrderPreviewWarningsText
        => _pageOrderPreviewWarnings.Count == 0 ? string.Empty : string.Join("\n", _pageOrderPreviewWarnings.Select(w => "• " + w));

    public bool HasPageOrderWarnings => _pageOrderPreviewWarnings.Count > 0;

    /// <summary>
    /// True as soon as any pending plan can be applied, even when other documents' plans are
    /// blocked.
    /// </summary>
    public bool CanApplyPageOrder => _pendingPageOrderPlans.Any(p => p.Plan.CanApply);

    [RelayCommand]
    private void ConfigurePageOrder()
        => RequestShowPageOrderSettings?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private async Task SavePageOrderSettingsAsync()
    {
        // Values are clamped before saving; for example a header ratio of 0.5 is stored as 0.30,
        // and a minimum confidence of 0.1 as 0.30.
        PageOrderHeaderRatio = Math.Clamp(PageOrderHeaderRatio, 0.05, 0.30);
        PageOrderFooterRatio = Math.Clamp(PageOrderFooterRatio, 0.05, 0.30);
        PageOrderMinDetectedRatio = Math.Clamp(PageOrderMinDetectedRatio, 0.10, 1.00);
        PageOrderMinConfidence = Math.Clamp(PageOrderMinConfidence, 0.30, 1.00);

        try
        {
            // Invariant culture with "0.####" keeps the decimal point and rounds to four places;
            // for example 0.123456 is stored as "0.1235".
            await _appSettingsService.SetValueAsync(PageOrderHeaderRatioKey,    PageOrderHeaderRatio.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            await _appSettingsService.SetValueAsync(PageOrderFooterRatioKey,    PageOrderFooterRatio.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            await _appSettingsService.SetValueAsync(PageOrderMinDetectedRatioKey,PageOrderMinDetectedRatio.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            await _appSettingsService.SetValueAsync(PageOrderMinConfidenceKey,  PageOrderMinConfidence.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
            // The settings are written one at a time. If one write throws, the values before it
            // stay saved and the rest are not written.
            await _appSettingsService.SetValueAsync(PageOrderRequireIsolatedKey, PageOrderRequireIsolated ? "True" : "False");
            StatusText = LocalizationService.Instance["pageorg.S034"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("porgI.T007", ex.Message);
        }
    }

    [RelayCommand]
    private async Task DetectPageOrderAsync(object? parameter)
    {
        // Needs a batch with loaded pages. The running flag blocks re-entry while either analysis
        // or region OCR is running.
        if (SelectedBatch is null || Pages.Count == 0)
        {
            StatusText = LocalizationService.Instance["pageorg.S003"];
            return;
        }
        if (IsPageOrderAnalysisRunning) return;

        // Only a string equal to PageOrderScopeBatch, ignoring case, selects every document. Any
        // other parameter means the selected document only.
        var isBatchScope = parameter is string param && param.Equals(PageOrderScopeBatch, StringComparison.OrdinalIgnoreCase);
        var docs = isBatchScope
            ? Documents.Select(d => d.Document).ToList()
            : (SelectedDocument is not null ? new List<Domain.Entities.Document> { SelectedDocument } : new List<Domain.Entities.Document>());

        if (docs.Count == 0)
        {
            StatusText = LocalizationService.Instance["pageorg.S007"];
            return;
        }

        // Results from the previous run are cleared before the new analysis starts.
        IsPageOrderAnalysisRunning = true;
        _pageOrderBatchId = SelectedBatch.Id;
        _pendingPageOrderPlans.Clear();
        _pageOrderPreviewWarnings.Clear();
        PageOrderPreviewItems.Clear();

        int analyzed = 0;
        // The progress total counts the non-deleted pages of every document in scope, looked up
        // through the tree nodes.
        int totalForProgress = docs.Sum(d => Documents.FirstOrDefault(node => node.Document.Id == d.Id)?.Pages.Count(p => !p.IsDeleted) ?? 0);
        PageOrderProgress = 0;

        try
        {
            var options = new PageNumberDetectionOptions
            {
                MinConfidence = PageOrderMinConfidence,
                RequireIsolatedBareNumber = PageOrderRequireIsolated,
                HeaderBandRatio = PageOrderHeaderRatio,
                FooterBandRatio = PageOrderFooterRatio,
            };

            foreach (var doc in docs)
            {
                var docNode = Documents.FirstOrDefault(d => d.Document.Id == doc.Id);
                // Pages are ordered by their current PageNumber. Their list positions become the
                // item indexes that the planner's ProposedOrder refers to.
                var pageVms = (docNode?.Pages ?? new ObservableCollection<PageViewModel>())
                    .Where(p => !p.IsDeleted)
                    .OrderBy(p => p.PageNumber)
                    .ToList();

                // A document needs at least two pages to have an order, so single-page documents
                // get no plan.
                if (pageVms.Count < 2) continue;

                var items = new List<PageOrderItem>(pageVms.Count);
                for (int i = 0; i < pageVms.Count; i++)
                {
                    var pageVm = pageVms[i];
                    var candidate = await DetectPageNumberForPageAsync(pageVm.Page, options);
                    items.Add(new PageOrderItem(
                        Index: i,
                        Label: pageVm.DisplayName,
                        DetectedNumber: candidate.Number,
                        Confidence: candidate.Confidence,
                        TotalPages: candidate.TotalPages,
                        Evidence: candidate.Evidence,
                        NumeralSystem: candidate.Kind == PageNumberEvidenceKind.Roman ? PageNumberNumeralSystem.Roman : PageNumberNumeralSystem.Arabic)
                    {
                        IsSpread = candidate.IsSpread,
                        SpreadNumbers = candidate.SpreadNumbers,
                    });
                    // Progress combines the pages finished in earlier documents with this
                    // document's pages; for example, with a 3-page and a 5-page document (8 in
                    // total), the second page of the second document gives (3+2)/8 = 0.625.
                    PageOrderProgress = totalForProgress > 0
                        ? (double)Math.Min(analyzed + i + 1, totalForProgress) / totalForProgress
                        : 0;
                }

                var plan = PageOrderPlanner.Plan(items, new PageOrderPlannerOptions
                {
                    MinConfidence = PageOrderMinConfidence,
                    MinDetectedRatio = PageOrderMinDetectedRatio,
                });
                analyzed += items.Count;
                // The ordered `pageVms` list is kept with the plan, so its indexes stay aligned
                // with the plan's ProposedOrder.
                _pendingPageOrderPlans.Add(new PendingPageOrderPlan(doc.Id, doc.Title, plan, pageVms));

                foreach (var issue in plan.Issues)
                    _pageOrderPreviewWarnings.Add($"{doc.Title}: {FormatPageOrderIssue(issue)}");
                if (plan.Block is not null)
                    _pageOrderPreviewWarnings.Add($"{doc.Title}: {FormatPageOrderBlock(plan.Block)}");

                // ProposedOrder lists old indexes by new slot; this array turns it around to give
                // a new slot for each old index. For example, [2,0,1] gives forwardMapping[2]=0,
                // [0]=1 and [1]=2, so old page 1 is shown at new position 2.
                var forwardMapping = new int[items.Count];
                for (int s = 0; s < plan.ProposedOrder.Count; s++)
                    forwardMapping[plan.ProposedOrder[s]] = s;

                for (int idx = 0; idx < items.Count; idx++)
                {
                    var item = items[idx];
                    int newPosOneBased = forwardMapping[idx] + 1;
                    // Preview rows stay in the old order; NewPosition shows where each page would
                    // move.
                    PageOrderPreviewItems.Add(new PageOrderPreviewItem
                    {
                        OldPosition = idx + 1,
                        NewPosition = newPosOneBased,
                        Label = item.Label,
                        DetectedText = item.IsSpread
                            ? LocalizationService.Instance.Format("pageorg.S035", string.Join(" & ", item.SpreadNumbers))
                            : (item.DetectedNumber.HasValue ? LocalizationService.Instance.Format("pageorg.S026", item.DetectedNumber.Value) : "—"),
                        ConfidenceText = item.IsSpread ? string.Empty
                            : (item.IsDetected
                                ? (item.Confidence < PageOrderMinConfidence
                                    ? LocalizationService.Instance["pageorg.S025"]
                                    : $"{item.Confidence * 100:F0}%")
                                : string.Empty),
                        Evidence = item.Evidence ?? string.Empty,
                        IsMoved = forwardMapping[idx] != idx,
                        DocumentLabel = isBatchScope ? doc.Title : string.Empty,
                        PageId = pageVms[idx].Id,
                        ThumbnailPath = pageVms[idx].ThumbnailPath,
                    });
                }
            }

            // These properties are computed from plain lists that send no change notifications, so
            // they are announced by hand after the loop.
            OnPropertyChanged(nameof(HasPageOrderWarnings));
            OnPropertyChanged(nameof(PageOrderPreviewWarningsText));
            OnPropertyChanged(nameof(CanApplyPageOrder));

            var applyablePlans = _pendingPageOrderPlans.Where(p => p.Plan.CanApply).ToList();

            // No pending plan means every document in scope had fewer than two active pages.
            if (_pendingPageOrderPlans.Count == 0)
            {
                PageOrderPreviewSummary = LocalizationService.Instance["pageorg.S009"] + LocalizationService.Instance["pageorg.S006"] + LocalizationService.Instance["pageorg.S020"] + " " + LocalizationService.Instance["pageorg.S031"];
                StatusText = PageOrderPreviewSummary;
            }
            else if (applyablePlans.Count == 0)
            {
                // Có pending plans nhưng không plan nào canApply → đa số là BLOCKED hoặc skip
                // Nếu có block thì vẫn show preview để user xem block list
                var anyBlock = _pendingPageOrderPlans.Any(p => p.Plan.Block is not null);
                // The preview is opened only when a plan is blocked, so its block warnings can be
                // shown; plans that were skipped without a block get a status message only.
                if (anyBlock)
                {
                    PageOrderPreviewSummary = LocalizationService.Instance["pageorg.S023"];
                    StatusText = PageOrderPreviewSummary;
                    RequestShowPageOrderPreview?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    PageOrderPreviewSummary = LocalizationService.Instance["pageorg.S014"];
                    StatusText = PageOrderPreviewSummary;
                }
            }
            else
            {
                // Moved pages are counted only from plans that can be applied, while detected
                // pages are counted from all plans; `analyzed` includes only documents that were
                // planned.
                int movedCount = applyablePlans.Sum(p => p.Plan.MovedCount);
                int detectedCount = _pendingPageOrderPlans.Sum(p => p.Plan.DetectedCount);
                PageOrderPreviewSummary = LocalizationService.Instance.Format("porgI.T004", detectedCount, analyzed, movedCount);
                StatusText = PageOrderPreviewSummary;
                RequestShowPageOrderPreview?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("porgI.T005", ex.Message);
        }
        finally
        {
            // The flag and progress are reset whether analysis succeeds or throws.
            IsPageOrderAnalysisRunning = false;
            PageOrderProgress = 0;
        }
    }

    /// <summary>
    /// OCR riêng vùng số trang (header/footer) của từng trang chưa OCR xong, cache kết quả
    /// để Detect dùng lại, sau đó chạy Detect.
    /// </summary>
    [RelayCommand]
    private async Task OcrPageNumberRegionsAsync(object? parameter)
    {
        if (SelectedBatch is null || Pages.Count == 0)
        {
            StatusText = LocalizationService.Instance["pageorg.S003"];
            return;
        }
        // Shares the running flag with DetectPageOrderAsync, so only one of the two can run at a
        // time.
        if (IsPageOrderAnalysisRunning) return;

        var isBatchScope = parameter is string param && param.Equals(PageOrderScopeBatch, StringComparison.OrdinalIgnoreCase);
        var docs = isBatchScope
            ? Documents.Select(d => d.Document).ToList()
            : (SelectedDocument is not null ? new List<Domain.Entities.Document> { SelectedDocument } : new List<Domain.Entities.Document>());

        if (docs.Count == 0)
        {
            StatusText = LocalizationService.Instance["pageorg.S007"];
            return;
        }

        IsPageOrderAnalysisRunning = true;
        // Region results are rebuilt from scratch on every run; entries are keyed by page Id.
        _pageNumberStripCache.Clear();
        PageOrderProgress = 0;
        bool cancelled = false;

        // The linked token source lets `_emergencyCts` cancel this run, and `using` disposes it
        // when the method ends.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_emergencyCts.Token);
        var ct = linkedCts.Token;
        try
        {
            var profile = GetOcrProfileForSelectedScanProfile();
            var detectOptions = new PageNumberDetectionOptions
            {
                MinConfidence = PageOrderMinConfidence,
                RequireIsolatedBareNumber = PageOrderRequireIsolated,
                HeaderBandRatio = PageOrderHeaderRatio,
                FooterBandRatio = PageOrderFooterRatio,
            };
            // Vùng OCR rộng hơn band header/footer một chút.
            double bandRatio = Math.Clamp(
                Math.Max(PageOrderHeaderRatio, PageOrderFooterRatio) + 0.03, 0.05, 0.30);

            // Only non-deleted pages whose OCR status is not Completed are scanned.
            var pagesToScan = docs
                .SelectMany(d => Documents.FirstOrDefault(node => node.Document.Id == d.Id)?.Pages ?? Enumerable.Empty<PageViewModel>())
                .Where(p => !p.IsDeleted && p.Page.OcrStatus != Domain.Enums.OcrStatus.Completed)
                .ToList();

            if (pagesToScan.Count == 0)
            {
                StatusText = LocalizationService.Instance["pageorg.S029"];
            }
            else
            {
                int done = 0, detected = 0;
                foreach (var pageVm in pagesToScan)
                {
                    ct.ThrowIfCancellationRequested();
                    done++;
                    // `done` is incremented before each page is scanned; with 4 pages, progress
                    // reads 0.25 while the first one is being recognized.
                    PageOrderProgress = (double)done / pagesToScan.Count;
                    StatusText = LocalizationService.Instance.Format("pageorg.S028", done, pagesToScan.Count);

                    try
                    {
                        // The service receives a band ratio 0.03 wider than the larger of the
                        // header and footer ratios, clamped to the range 0.05–0.30. For example,
                        // header 0.10 and footer 0.15 give 0.18, while 0.30 gives 0.30.
                        var regionResult = await _ocrService.RecognizePageNumberRegionsAsync(
                            pageVm.Page, profile, bandRatio, ct);
                        if (regionResult is null || !regionResult.Result.Success)
                            continue;

                        // The detector is given the band ratio the service reports, never below
                        // 0.05, together with the page size that the service measured.
                        var candidate = PageNumberDetector.DetectFromOcrResult(
                            regionResult.Result,
                            detectOptions.WithPageBandRatio(Math.Max(regionResult.BandRatio, 0.05)),
                            regionResult.PageWidth,
                            regionResult.PageHeight);

                        if (!candidate.HasNumber)
                            continue;

                        // Only results that contain a number are cached, and `detected` counts
                        // them.
                        _pageNumberStripCache[pageVm.Id] = candidate;
                        detected++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so that the outer handler stops the whole run;
                        // any other error on a page only skips that page.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Bỏ qua trang lỗi OCR, tiếp tục các trang khác
                    }
                }

                StatusText = detected > 0
                    ? LocalizationService.Instance.Format("pageorg.S030", detected)
                    : LocalizationService.Instance["pageorg.S032"];
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded so that the detection step at the end is skipped.
            cancelled = true;
            StatusText = LocalizationService.Instance["pageorg.S033"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("porgI.T005", ex.Message);
        }
        finally
        {
            IsPageOrderAnalysisRunning = false;
            PageOrderProgress = 0;
        }

        // Detection runs after the finally block, because DetectPageOrderAsync returns at once
        // while the running flag is set. It also runs after a non-cancellation error.
        if (!cancelled)
            await DetectPageOrderAsync(parameter);
    }
}
