/*
 * Applies a previewed page-order plan, detects page numbers from several OCR sources, keeps the
 * scan statistics panel live or restored from storage, and runs the global undo/redo history.
 * Applying a page order first captures the page layout, reorders each document in the repository,
 * and then captures the layout again. The second layout updates search page locations and is
 * recorded with the first as a reorder undo step. Statistics go from a collector created at
 * session start to ScanStatistics through throttled dispatcher updates and a 500 ms timer.
 * Snapshots are saved on background tasks that a shared gate runs one at a time, and a
 * per-snapshot sequence makes sure an older save never overwrites a newer one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    [RelayCommand]
    private async Task ApplyDetectedPageOrderAsync()
    {
        // With no batch selected there is nothing to apply, and the preview is left as it is.
        if (SelectedBatch == null) return;

        var currentPageIds = Pages.Select(p => p.Id).ToHashSet();
        // The preview is stale if it was built for another batch or if any planned page is no
        // longer in Pages. In that case it is discarded rather than applied.
        if (SelectedBatch.Id != _pageOrderBatchId ||
            _pendingPageOrderPlans.Any(p => p.Pages.Any(page => !currentPageIds.Contains(page.Id))))
        {
            StatusText = LocalizationService.Instance["pageorg.S027"];
            CancelPageOrderPreview();
            return;
        }

        // Plans whose CanApply is false are skipped silently, but the finally block still clears
        // every pending plan, including those.
        var applicable = _pendingPageOrderPlans.Where(p => p.Plan.CanApply).ToList();
        if (applicable.Count == 0) return;

        int movedTotal = 0;
        var layoutDocIds = applicable.Select(a => a.DocumentId).Distinct().ToList();
        // The layout is captured before any write, so the catch block can restore it and the undo
        // entry can return to it.
        var layoutBefore = await CapturePageLayoutAsync(layoutDocIds);
        try
        {
            foreach (var pending in applicable)
            {
                // ProposedOrder holds indexes into pending.Pages. For example, order [2,0,1] over
                // pages A,B,C gives C,A,B, which are then numbered 1, 2 and 3.
                var sorted = pending.Plan.ProposedOrder.Select(i => pending.Pages[i]).ToList();
                for (int i = 0; i < sorted.Count; i++) sorted[i].PageNumber = i + 1;
                await _pageRepository.ReorderPagesAsync(pending.DocumentId,
                    sorted.Select(p => p.Id).ToList());
                movedTotal += pending.Plan.MovedCount;
            }

            // The after-layout is captured only once every document has been reordered, so it
            // covers all affected documents.
            var layoutAfter = await CapturePageLayoutAsync(layoutDocIds);
            await UpdateSearchPageLocationsAsync(layoutAfter);
            PushPageLayoutUndo(
                LocalizationService.Instance["ScanWorkspace.UndoActionReorderPages"],
                layoutBefore,
                layoutAfter);

            // LoadPagesAsync rebuilds Pages, so the selection is kept by id. It becomes null if
            // that page is gone.
            var keepPageId = SelectedPage?.Id;
            await LoadPagesAsync(SelectedBatch.Id);
            if (keepPageId != null)
                SelectedPage = Pages.FirstOrDefault(p => p.Id == keepPageId.Value);

            StatusText = LocalizationService.Instance.Format("porgI.T006", movedTotal);
        }
        catch (Exception ex)
        {
            // The rollback is best effort. If restoring the old layout or reloading also throws,
            // the original error message is shown instead of the rollback notice.
            bool rolledBack = false;
            try
            {
                await ApplyPageLayoutAsync(layoutBefore);
                if (SelectedBatch != null)
                    await LoadPagesAsync(SelectedBatch.Id);
                rolledBack = true;
            }
            catch (Exception) { }

            StatusText = rolledBack
                ? LocalizationService.Instance["pageorg.S024"]
                : LocalizationService.Instance.Format("porgI.T007", ex.Message);
        }
        finally
        {
            // The preview is reset whatever the outcome, so a failed or partly applied plan cannot
            // be applied a second time.
            _pendingPageOrderPlans.Clear();
            PageOrderPreviewItems.Clear();
            _pageOrderPreviewWarnings.Clear();
            PageOrderPreviewSummary = string.Empty;
            _pageOrderBatchId = Guid.Empty;
            OnPropertyChanged(nameof(HasPageOrderWarnings));
            OnPropertyChanged(nameof(PageOrderPreviewWarningsText));
            OnPropertyChanged(nameof(CanApplyPageOrder));
        }
    }

    [RelayCommand]
    private void CancelPageOrderPreview()
    {
        // The property notifications are needed because HasPageOrderWarnings,
        // PageOrderPreviewWarningsText and CanApplyPageOrder are read from these fields and would
        // otherwise stay stale in the view.
        _pendingPageOrderPlans.Clear();
        PageOrderPreviewItems.Clear();
        _pageOrderPreviewWarnings.Clear();
        PageOrderPreviewSummary = string.Empty;
        _pageOrderBatchId = Guid.Empty;
        OnPropertyChanged(nameof(HasPageOrderWarnings));
        OnPropertyChanged(nameof(PageOrderPreviewWarningsText));
        OnPropertyChanged(nameof(CanApplyPageOrder));
    }

    /// <summary>
    /// The sources are tried in this order: cached OCR blocks, then fresh OCR blocks, then plain
    /// text from fresh OCR, the cache or the search index, and finally the strip cache. The first
    /// candidate with a number wins, and any exception, including cancellation, gives
    /// PageNumberCandidate.None.
    /// </summary>
    private async Task<PageNumberCandidate> DetectPageNumberForPageAsync(
        Page page,
        PageNumberDetectionOptions options,
        CancellationToken ct = default)
    {
        try
        {
            var (ocrWidth, ocrHeight) = ResolveOcrPageSize(page);

            // A cached result is used for spatial detection only if it succeeded and has blocks;
            // otherwise the code falls through to a fresh OCR call.
            if (_ocrResultsCache.TryGetValue(page.Id, out var cached) &&
                cached.Success && cached.Blocks.Count > 0)
            {
                var spatial = PageNumberDetector.DetectFromOcrResult(cached, options, ocrWidth, ocrHeight);
                if (spatial.HasNumber) return spatial;
            }

            OcrResult? detailed = null;
            try
            {
                // An OCR failure is ignored here so that the text-based fallbacks still run.
                detailed = await _ocrService.GetPageOcrResultAsync(page, ct);
            }
            catch (Exception) { }

            if (detailed != null && detailed.Blocks.Count > 0)
            {
                var detailedSpatial = PageNumberDetector.DetectFromOcrResult(detailed, options, ocrWidth, ocrHeight);
                if (detailedSpatial.HasNumber) return detailedSpatial;
            }

            var fullText = detailed?.FullText;
            // If fresh OCR gives no text, the cached full text is tried first and the search
            // service's stored page text second.
            if (string.IsNullOrWhiteSpace(fullText))
            {
                fullText = _ocrResultsCache.TryGetValue(page.Id, out var cached2)
                           && !string.IsNullOrWhiteSpace(cached2.FullText)
                    ? cached2.FullText
                    : await _searchService.GetPageOcrTextAsync(page.Id, ct);
            }

            var textCandidate = PageNumberDetector.DetectFromText(fullText, options);
            if (textCandidate.HasNumber) return textCandidate;

            // The strip cache is consulted only after both spatial and text detection have found
            // nothing.
            if (_pageNumberStripCache.TryGetValue(page.Id, out var strip) && strip.HasNumber)
                return strip;

            // This is the text candidate without a number, returned as it stands rather than
            // replaced by None.
            return textCandidate;
        }
        catch (Exception)
        {
        }

        return PageNumberCandidate.None;
    }

    /// <summary>A PageNumberDetector koordinátáihoz tartozó oldalméret: 90°/270° elforgatásnál a szélesség és a magasság felcserélődik. Érvénytelen méretnél 0×0.</summary>
    private static (int Width, int Height) ResolveOcrPageSize(Page page)
    {
        // Example: a 2480×3508 page at rotation 90 gives (3508, 2480). Rotations of 0 and 180, and
        // any value other than 90 or 270, are left unswapped.
        if (page.Width <= 0 || page.Height <= 0)
            return (0, 0);
        var ocrW = page.Width;
        var ocrH = page.Height;
        int rot = page.Rotation;
        bool swapsWh = rot == 90 || rot == 270;
        return swapsWh ? (ocrH, ocrW) : (ocrW, ocrH);
    }

    private async Task UpdateSearchPageLocationsAsync(IReadOnlyDictionary<Guid, PageLayout> layout)
    {
        // An empty layout makes no call to the search service.
        if (layout.Count == 0) return;

        // Errors are swallowed so that a search index failure cannot fail or roll back the reorder
        // that called this method.
        try
        {
            var entries = layout.Select(kvp =>
                (pageId: kvp.Key, docId: kvp.Value.DocumentId, pageNumber: kvp.Value.PageNumber)).ToList();
            await _searchService.UpdatePageLocationsAsync(entries);
        }
        catch (Exception) { }
    }

    private static string FormatPageOrderIssue(PageOrderIssue issue)
    {
        var loc = LocalizationService.Instance;
        // Each issue code selects its own localized template and arguments, and an unknown code
        // gives an empty string.
        return issue.Code switch
        {
            PageOrderIssueCode.DuplicateNumbers =>
                loc.Format("pageorg.W.DuplicateNumbers",
                    FormatNumberCounts(issue.Numbers, issue.Counts)),
            PageOrderIssueCode.MultipleSequencesDetected =>
                loc.Format("pageorg.W.MultipleSequences",
                    FormatNumberCounts(issue.Numbers, issue.Counts)),
            PageOrderIssueCode.MissingNumbers =>
                loc.Format("pageorg.W.MissingNumbers", FormatMissingNumbers(issue)),
            PageOrderIssueCode.DescendingOrder => loc["pageorg.W.Descending"],
            PageOrderIssueCode.TotalPagesMismatch =>
                loc.Format("pageorg.W.TotalMismatch", issue.Value1, issue.Value2),
            PageOrderIssueCode.OutlierDemoted =>
                loc.Format("pageorg.W.Outlier", string.Join(", ", issue.Numbers)),
            PageOrderIssueCode.SpreadDetected =>
                loc.Format("pageorg.W.SpreadDetected",
                    string.Join(" & ", issue.Numbers)),
            _ => string.Empty
        };
    }

    private static string FormatPageOrderBlock(PageOrderBlock block)
    {
        var loc = LocalizationService.Instance;
        // Blocks explain why a plan cannot be applied. The two "not enough" cases pass detected,
        // total and required counts in that order.
        return block.Code switch
        {
            PageOrderBlockCode.NeedAtLeastTwoPages => loc["pageorg.B.NeedAtLeastTwoPages"],
            PageOrderBlockCode.NotEnoughDetectedPages =>
                loc.Format("pageorg.B.NotEnoughDetected",
                    block.DetectedCount, block.TotalPages, block.RequiredCount),
            PageOrderBlockCode.NotEnoughDetectedRatio =>
                loc.Format("pageorg.B.NotEnoughRatio",
                    block.DetectedCount, block.TotalPages, block.RequiredCount),
            PageOrderBlockCode.DuplicateNumbers =>
                loc.Format("pageorg.B.DuplicateNumbers", block.DetectedCount, block.TotalPages),
            PageOrderBlockCode.AmbiguousSequences => loc["pageorg.B.AmbiguousSequences"],
            PageOrderBlockCode.SpreadDetected => loc["pageorg.B.SpreadDetected"],
            _ => string.Empty
        };
    }

    /// <summary>
    /// Counts pair with numbers by index, and numbers beyond the counts list are printed bare. For
    /// example, numbers [3,7] with counts [2] give "3 (×2), 7".
    /// </summary>
    private static string FormatNumberCounts(IReadOnlyList<int> numbers, IReadOnlyList<int> counts) =>
        string.Join(", ", numbers.Select((n, i) =>
            i < counts.Count ? $"{n} (×{counts[i]})" : n.ToString()));

    private static string FormatMissingNumbers(PageOrderIssue issue)
    {
        var text = string.Join(", ", issue.Numbers);
        // When Value1 exceeds Value2, an ellipsis is appended. For example, Numbers [4,5] with
        // Value1 5 and Value2 2 give "4, 5, …".
        return issue.Value1 <= issue.Value2 ? text : text + ", …";
    }

    private static void ShowScanMessageBox(string message, string caption, MessageBoxImage icon)
    {
        // The main window is the owner only while it is loaded and visible. A failed Activate is
        // ignored, and otherwise the box is shown without an owner.
        var main = System.Windows.Application.Current?.MainWindow;
        if (main is { IsLoaded: true, IsVisible: true })
        {
            try { main.Activate(); }
            catch { }
            MessageBox.Show(main, message, caption, MessageBoxButton.OK, icon);
            return;
        }

        MessageBox.Show(message, caption, MessageBoxButton.OK, icon);
    }

    /// <summary>
    /// ShowScanStatisticsDetails raises this event so the view can open the details; the view model
    /// itself opens no window.
    /// </summary>
    public event EventHandler? RequestShowScanStatisticsDetails;

    [RelayCommand]
    private void ShowScanStatisticsDetails()
    {
        RequestShowScanStatisticsDetails?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private Task RefreshScanStatistics() => RefreshLatestScanStatisticsAsync();

    /// <summary>
    /// The new collector replaces the current one. With no profile, duplex defaults to false and
    /// resolution to 300.
    /// </summary>
    private ScanStatisticsCollector StartScanStatisticsSession()
    {
        var profile = SelectedScanProfile;
        var collector = new ScanStatisticsCollector();
        collector.StartSession(
            DateTime.UtcNow,
            SelectedProject?.Id,
            SelectedBatch?.Id,
            SelectedProject?.Code,
            SelectedBatch?.Code,
            SelectedScanner?.Name,
            profile?.Duplex ?? false,
            profile?.Resolution ?? 300);
        _scanStatisticsCollector = collector;
        _scanStatisticsDocumentId = SelectedDocument?.Id;
        // Setting the last UI tick to 0 makes the first non-forced update after start pass the 250
        // ms check at once.
        Interlocked.Exchange(ref _scanStatisticsPagesSinceUi, 0);
        Interlocked.Exchange(ref _scanStatisticsLastUiTick, 0L);
        // The panel is reset with an initial snapshot before the timer starts, so old figures
        // never show during the new session.
        ScanStatistics.Reset(collector.BuildSnapshot(DateTime.UtcNow));
        StartScanStatisticsTimer();
        return collector;
    }

    private void UpdateScanStatisticsLive(bool force = false)
    {
        var collector = _scanStatisticsCollector;
        if (collector is null) return;

        // A non-forced call reaches the UI only on its second call since the last refresh or after
        // 250 ms. For example, a first page 100 ms after a refresh gives pagesSince 1 and 100 ms,
        // so it is skipped, while the next page passes.
        if (!force)
        {
            int pagesSince = Interlocked.Increment(ref _scanStatisticsPagesSinceUi);
            long now = Environment.TickCount64;
            long lastUi = Interlocked.Read(ref _scanStatisticsLastUiTick);
            if (pagesSince < 2 && now - lastUi < 250)
                return;
        }

        // The counters are reset before the snapshot is built, so calls that arrive at the same
        // time start a fresh throttling window.
        Interlocked.Exchange(ref _scanStatisticsPagesSinceUi, 0);
        Interlocked.Exchange(ref _scanStatisticsLastUiTick, Environment.TickCount64);

        ScanStatisticsSnapshot snapshot;
        try
        {
            snapshot = collector.BuildSnapshot(DateTime.UtcNow);
        }
        catch (Exception)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a dispatcher, or when already on the UI thread, the snapshot is applied at once.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ScanStatistics.Apply(snapshot);
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            // A queued update from an earlier session is dropped if a new collector has replaced
            // this one in the meantime.
            if (!ReferenceEquals(_scanStatisticsCollector, collector))
                return;
            ScanStatistics.Apply(snapshot);
        });
    }

    private void StartScanStatisticsTimer()
    {
        // The timer is created once, with Background priority and a 500 ms interval, and reused
        // for every later session.
        _scanStatisticsTimer ??= new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };

        if (_scanStatisticsTimer.IsEnabled)
            return;

        // Egy kézi Stop/Start ciklus után sem maradhat dupla feliratkozás: garantáltan egyetlen Tick-handler él.
        _scanStatisticsTimer.Tick -= OnScanStatisticsTimerTick;
        _scanStatisticsTimer.Tick += OnScanStatisticsTimerTick;
        _scanStatisticsTimer.Start();
    }

    private void OnScanStatisticsTimerTick(object? sender, EventArgs e)
    {
        var collector = _scanStatisticsCollector;
        // The timer stops itself once no collector is running, so it needs no explicit stop at the
        // end of a session.
        if (collector is null || collector.Status != ScanStatisticsStatus.Running)
        {
            StopScanStatisticsTimer();
            return;
        }

        // Forcing the update bypasses the page-count and 250 ms throttle, so the elapsed-time
        // figures still refresh between pages.
        UpdateScanStatisticsLive(force: true);
    }

    private void StopScanStatisticsTimer()
    {
        if (_scanStatisticsTimer is { IsEnabled: true })
            _scanStatisticsTimer.Stop();
    }

    /// <summary>Az utolsó mentett szkennelési statisztika mutatása a panelen (adatbázisból).</summary>
    public async Task RefreshLatestScanStatisticsAsync()
    {
        // A running session owns the panel, so stored statistics are not loaded over it.
        if (_scanStatisticsCollector?.Status == ScanStatisticsStatus.Running)
            return;

        var documentId = SelectedDocument?.Id;
        var batchId = SelectedBatch?.Id;
        // A document or a non-empty batch is needed to look up statistics.
        if (documentId is null && (batchId is null || batchId == Guid.Empty))
            return;

        // Each call cancels the previous one. Together with the 200 ms delay, this means only the
        // last of several rapid selection changes reaches the database.
        _scanStatisticsRestoreCts?.Cancel();
        var cts = new CancellationTokenSource();
        _scanStatisticsRestoreCts = cts;

        try
        {
            await Task.Delay(200, cts.Token);

            using var scope = _scopeFactory.CreateScope();
            // If the service is not registered, the panel is left unchanged.
            var service = scope.ServiceProvider.GetService<IScanStatisticsService>();
            if (service is null)
                return;

            var snapshot = await service.GetLatestAsync(documentId, batchId, cts.Token);
            // This re-check catches a newer call that cancelled this one while the query was
            // running.
            if (cts.IsCancellationRequested)
                return;

            if (snapshot is null || snapshot.PagesReceived == 0)
            {
                var hasRunning = _scanStatisticsCollector is { Status: ScanStatisticsStatus.Running };
                // Stored statistics that are empty clear the panel only when no session is running
                // and either no document is selected or the panel shows another document.
                if (!hasRunning && (!documentId.HasValue || _scanStatisticsDocumentId != documentId))
                {
                    ScanStatistics.Clear();
                    _scanStatisticsDocumentId = null;
                }
                return;
            }

            var live = _scanStatisticsCollector;
            // A session may have started while the query was awaited, and in that case it takes
            // precedence over the stored snapshot.
            if (live?.Status == ScanStatisticsStatus.Running)
                return;

            // Showing historical data stops the timer and drops the collector, so later live
            // updates and timer ticks do nothing.
            StopScanStatisticsTimer();
            _scanStatisticsCollector = null;
            _scanStatisticsDocumentId = documentId;
            ScanStatistics.ApplyHistorical(snapshot);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Statisztika UI nem akadályozhatja meg a felületet.
        }
    }

    /// <summary>
    /// The snapshot is built on the caller's thread and saved on the thread pool without awaiting.
    /// Each call gets the next sequence number for that snapshot id.
    /// </summary>
    private void PersistScanStatisticsSnapshot(ScanStatisticsCollector? collector = null)
    {
        collector ??= _scanStatisticsCollector;
        if (collector is null)
            return;

        ScanStatisticsSnapshot snapshot;
        try
        {
            snapshot = collector.BuildSnapshot(DateTime.UtcNow);
        }
        catch (Exception)
        {
            return;
        }

        var saveState = _scanStatisticsPersistStates.GetOrAdd(
            snapshot.Id,
            static _ => new ScanStatisticsPersistState());
        var sequence = Interlocked.Increment(ref saveState.Assigned);

        _ = Task.Run(() => SaveScanStatisticsSnapshotSafeAsync(snapshot, saveState, sequence));
    }

    private async Task SaveScanStatisticsSnapshotSafeAsync(
        ScanStatisticsSnapshot snapshot,
        ScanStatisticsPersistState saveState,
        long sequence)
    {
        // Version-gated: az elmentett verziónál nem szabad régebbi állapotot visszatenni.
        await _scanStatisticsSaveGate.WaitAsync().ConfigureAwait(false);

        try
        {
            // Saves can reach the gate out of order. For example, if save 3 runs before saves 1
            // and 2, those two are skipped when their turn comes.
            if (sequence <= Interlocked.Read(ref saveState.Persisted))
                return;

            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<IScanStatisticsService>();
            if (service is null)
                return;
            // A mentés nem szakítható meg.
            await service.SaveAsync(snapshot, CancellationToken.None).ConfigureAwait(false);

            Interlocked.Exchange(ref saveState.Persisted, sequence);
            // The per-id state is removed once the final non-running snapshot is saved and no
            // later sequence has been assigned. A save assigned meanwhile keeps it.
            if (snapshot.Status != ScanStatisticsStatus.Running
                && sequence == Interlocked.Read(ref saveState.Assigned))
            {
                _scanStatisticsPersistStates.TryRemove(snapshot.Id, out _);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _scanStatisticsSaveGate.Release();
        }
    }

    private void PushImageUndoEntry(Guid pageId)
    {
        // Applying undo or redo may itself cause pushes, and this flag stops those pushes from
        // being recorded as new history.
        if (_isApplyingHistory) return;

        // A new action invalidates redo. The entry stores only the page id, because the page's
        // states live in the per-page stacks.
        _globalRedoStack.Clear();
        _globalUndoStack.Push(new UndoEntry
        {
            Kind = UndoEntryKind.ImageProcessing,
            PageId = pageId
        });
    }

    private void PushStructuralUndo(string description, Func<Task> undo, Func<Task> redo)
    {
        if (_isApplyingHistory) return;

        _globalRedoStack.Clear();
        _globalUndoStack.Push(new UndoEntry
        {
            Kind = UndoEntryKind.Structural,
            Undo = undo,
            Redo = redo,
            Description = description
        });
    }

    /// <summary>
    /// The global and per-page stacks are cleared together so that no image entry points at
    /// per-page state that has gone.
    /// </summary>
    private void ClearUndoHistory()
    {
        _globalUndoStack.Clear();
        _globalRedoStack.Clear();
        _pageUndoStacks.Clear();
        _pageRedoStacks.Clear();
    }

    private async Task<bool> TryUndoAnyAsync()
    {
        // With an empty global stack, the document structure undo is tried as a fallback.
        if (_globalUndoStack.Count == 0)
        {
            if (CanUndoDocumentStructure)
            {
                await UndoDocumentStructureAsync();
                return true;
            }

            return false;
        }

        while (_globalUndoStack.Count > 0)
        {
            var entry = _globalUndoStack.Pop();
            _isApplyingHistory = true;
            try
            {
                if (entry.Kind == UndoEntryKind.ImageProcessing)
                {
                    // An image entry whose page has no undo state, or whose view model is gone, is
                    // dropped without moving to redo, and the loop tries the next entry.
                    if (!await UndoPageProcessingAsync(entry.PageId)) continue;
                }
                else if (entry.Undo != null)
                {
                    await entry.Undo();
                    StatusText = LocalizationService.Instance.Format("ScanWorkspace.UndoDoneFormat", entry.Description);
                }
            }
            finally
            {
                _isApplyingHistory = false;
            }

            // A structural entry with a null Undo still counts as undone and moves to redo.
            _globalRedoStack.Push(entry);
            return true;
        }

        return false;
    }

    private async Task<bool> TryRedoAnyAsync()
    {
        if (_globalRedoStack.Count == 0)
        {
            StatusText = LocalizationService.Instance["Scv.S052"];
            return false;
        }

        var entry = _globalRedoStack.Pop();
        if (entry.Kind == UndoEntryKind.ImageProcessing)
        {
            _isApplyingHistory = true;
            try
            {
                // A failed image redo is popped and lost; it is not pushed back onto either stack.
                if (!await RedoPageProcessingAsync(entry.PageId)) return false;
            }
            finally
            {
                _isApplyingHistory = false;
            }

            _globalUndoStack.Push(entry);
            return true;
        }

        // The history flag is not set for structural redo, so the Redo delegate may push its own
        // undo entry. The entry is added again only if the undo count has not changed, which
        // avoids a duplicate.
        int undoCountBefore = _globalUndoStack.Count;
        if (entry.Redo != null)
        {
            await entry.Redo();
            StatusText = LocalizationService.Instance.Format("ScanWorkspace.RedoDoneFormat", entry.Description);
        }

        if (_globalUndoStack.Count == undoCountBefore)
            _globalUndoStack.Push(entry);
        return true;
    }

    private async Task<bool> UndoPageProcessingAsync(Guid pageId)
    {
        if (!_pageUndoStacks.TryGetValue(pageId, out var undoStack) || undoStack.Count == 0)
            return false;

        var pageVm = FindPageViewModel(pageId);
        if (pageVm == null)
            return false;

        // The current steps are saved to redo before the previous state is restored. A null state
        // is stored as an empty string and restored as null.
        var previousState = undoStack.Pop();

        if (!_pageRedoStacks.ContainsKey(pageId))
            _pageRedoStacks[pageId] = new Stack<string>();
        _pageRedoStacks[pageId].Push(pageVm.ProcessingStepsJson ?? string.Empty);

        pageVm.ProcessingStepsJson = string.IsNullOrEmpty(previousState) ? null : previousState;
        // The page is persisted before reprocessing, so the rebuilt image reflects the stored
        // steps.
        await _pageRepository.UpdateAsync(pageVm.Page);

        await ReprocessPageAndRefreshUIAsync(pageVm);
        StatusText = LocalizationService.Instance["Scv.S164"];
        return true;
    }

    private async Task<bool> RedoPageProcessingAsync(Guid pageId)
    {
        if (!_pageRedoStacks.TryGetValue(pageId, out var redoStack) || redoStack.Count == 0)
            return false;

        var pageVm = FindPageViewModel(pageId);
        if (pageVm == null)
            return false;

        // This mirrors the undo method: the current steps go onto the undo stack before the next
        // state is applied, persisted and reprocessed.
        var nextState = redoStack.Pop();

        if (!_pageUndoStacks.ContainsKey(pageId))
            _pageUndoStacks[pageId] = new Stack<string>();
        _pageUndoStacks[pageId].Push(pageVm.ProcessingStepsJson ?? string.Empty);

        pageVm.ProcessingStepsJson = string.IsNullOrEmpty(nextState) ? null : nextState;
        await _pageRepository.UpdateAsync(pageVm.Page);

        await ReprocessPageAndRefreshUIAsync(pageVm);
        StatusText = LocalizationService.Instance["Scv.S163"];
        return true;
    }
}
