/*
 * Handles document break points and re-splitting for the scan workspace. Boundary events from the
 * break pipeline can arrive on any thread. They are queued onto the WPF dispatcher, merged into
 * BreakPointMarkers kept sorted by BoundaryIndex, and may schedule a debounced progressive
 * re-split. The progressive pass and the final pass share _structureApplyLock: the progressive
 * pass skips when the lock is busy, while the final pass waits for it. The user commands re-split
 * the whole batch (prompting and retrying once if confirmation is needed), undo the last structure
 * journal, or toggle a manual break on the selected page; after a successful change each reloads
 * pages, recounts documents and refreshes the markers.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;
using RenreLin.Scanner.Abstractions;
using RenreLin.Worker;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfImage = System.Windows.Controls.Image;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSize = System.Windows.Size;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    /// <summary>
    /// Runs on whatever thread raised the event, so every collection and property change is queued
    /// onto the dispatcher instead of done inline.
    /// </summary>
    private void OnBoundaryResolved(BoundaryResolvedEventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application.Current there is no dispatcher, and the boundary result is dropped
        // without touching any marker.
        if (dispatcher == null) return;

        // BeginInvoke queues the update without waiting, so the pipeline thread is never blocked;
        // events are applied in the order the dispatcher runs them.
        _ = dispatcher.BeginInvoke(new Action(() =>
        {
            // Cập nhật hoặc thêm marker vào collection (thay vì clear+add toàn bộ)
            var existing = BreakPointMarkers.FirstOrDefault(m => m.BoundaryId == e.BoundaryId);
            // Removing the earlier marker with the same BoundaryId keeps exactly one marker per
            // boundary when a boundary is resolved more than once.
            if (existing != null)
                BreakPointMarkers.Remove(existing);

            // A null IsSplit in the event becomes false, so an undecided boundary is displayed as
            // no split.
            var marker = new BreakPointMarker
            {
                BoundaryId           = e.BoundaryId,
                RightRawPageId       = e.RightRawPageId,
                LeftRawPageId        = e.LeftRawPageId,
                BoundaryIndex        = e.BoundaryIndex,
                Status               = e.Status,
                IsSplit              = e.IsSplit ?? false,
                Reason               = e.Reason,
                SourceText           = DescribeDecisionSource(e.DecisionSource)
            };
            BreakPointMarkers.Add(marker);

            // Sắp xếp lại theo BoundaryIndex
            var sorted = BreakPointMarkers.OrderBy(m => m.BoundaryIndex).ToList();
            // The sorted copy was taken with ToList before this Clear; a lazy OrderBy would
            // otherwise enumerate the collection after it has been emptied.
            BreakPointMarkers.Clear();
            foreach (var m in sorted) BreakPointMarkers.Add(m);

            // Recounted over all markers rather than adjusted by one, so replacing a marker that
            // already needed attention is not counted twice.
            BreakPendingReviewCount = BreakPointMarkers.Count(m => m.NeedsOperatorAttention);

            // Raised by hand so bindings to the two derived Has... properties re-read them after
            // the collection and the count changed.
            OnPropertyChanged(nameof(HasBreakPointsNeedingReview));
            OnPropertyChanged(nameof(HasBreakPointMarkers));

            // Debounce re-apply: chỉ đánh dấu cần re-split, không làm ngay.
            // Debounce sẽ gom nhiều event liên tiếp và re-split một lần.
            if (e.IsSplit == true || e.IsHardBreak)
            {
                // Only a split or a hard break schedules a re-split; a boundary resolved as no
                // split only updates its marker and the page flags below.
                ScheduleReSplit();
            }

            // Cập nhật IsSplit ngay để page list hiển thị marker phân trang chính xác
            ApplyBreakMarkersToPages(marker);
        }));
    }

    /// <summary>
    /// A pipeline fault only reaches the user as status text, queued at Background priority so it
    /// runs after pending higher-priority dispatcher work.
    /// </summary>
    private void OnBreakPipelineFaulted(Exception ex)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        _ = dispatcher.BeginInvoke(new Action(() =>
        {
            StatusText = $"Lỗi phân tích break-point: {ex.Message}";
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Maps a decision source to the localized label stored in the marker's SourceText; any value
    /// not listed here gets the Bp.S020 text.
    /// </summary>
    private static string DescribeDecisionSource(BoundaryDecisionSource src) =>
        src switch
        {
            BoundaryDecisionSource.HardBarcode => LocalizationService.Instance["Bp.S053"],
            BoundaryDecisionSource.Group       => LocalizationService.Instance["Bp.S040"],
            BoundaryDecisionSource.OcrHeader   => LocalizationService.Instance["Bp.S052"],
            BoundaryDecisionSource.Handwriting => LocalizationService.Instance["Bp.S039"],
            BoundaryDecisionSource.Barcode     => LocalizationService.Instance["Bp.S031"],
            BoundaryDecisionSource.Ocr         => LocalizationService.Instance["Bp.S030"],
            _                                  => LocalizationService.Instance["Bp.S020"],
        };

    /// <summary>
    /// Lên lịch re-split có debounce: hủy lần trước, đợi DebounceMs, rồi thực hiện.
    /// </summary>
    private void ScheduleReSplit()
    {
        // Cancelling the previous source aborts its pending delay, so a burst of events produces
        // one re-split ReSplitDebounceMs after the last event; the catch covers a source that was
        // already disposed.
        try { _reSplitDebounceCts?.Cancel(); } catch { /* CT already disposed */ }
        _reSplitDebounceCts?.Dispose();
        // A fresh source per call; the task below captures its own token, so replacing the field
        // later does not affect that task's check.
        _reSplitDebounceCts = new CancellationTokenSource();
        var token = _reSplitDebounceCts.Token;

        // CancellationToken.None makes sure the task always starts; cancellation is observed
        // inside through the delay and the check after it.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ReSplitDebounceMs, token);
                // Covers a cancellation that lands just as the delay completes without throwing.
                if (token.IsCancellationRequested) return;

                // The same token is passed on, so a newer event can also cancel a re-split that is
                // already running.
                await ApplyProgressiveReSplitAsync(token);
            }
            catch (OperationCanceledException) { /* debounced */ }
            catch (Exception) { }
        }, CancellationToken.None);
    }

    // ─── Pass 2: re-split incremental khi boundary đã resolved ──────────────

    private async Task ApplyProgressiveReSplitAsync(CancellationToken ct)
    {
        // Any missing piece (service, pipeline, profile or current session) makes this pass a
        // no-op.
        if (_structureService == null || _breakPipeline == null)
            return;

        // The profile is read into a local once so the checks and the preview below use the same
        // profile object.
        var profile = _activeBreakProfile;
        if (profile == null)
            return;

        var session = _breakPipeline.CurrentSession;
        if (session == null)
            return;

        // Chỉ cho phép 1 re-split chạy tại một thời điểm
        if (!await _structureApplyLock.WaitAsync(0, ct))
            return; // Đang bận, bỏ qua lần này — debounce sẽ gọi lại sau event mới

        // The try starts only after the lock was taken, so the finally releases only a lock this
        // call actually holds.
        try
        {
            // 1. Preview
            var plan = await _structureService.PreviewReSplitAsync(session.Id, profile, ct: ct);

            // No changes means no apply, no journal and no page reload.
            if (!plan.HasChanges)
                return;

            // 2. Chỉ apply khi có thay đổi thực sự.
            //    Pass 2 không còn hiển thị dialog xác nhận bloqueante; giữ lịch sử
            // và chỉ snapshot job DocumentSeparation trước lần apply đầu tiên.
            var applyResult = await _structureService.ApplyPlanAsync(
                session.BatchId,
                session.Id,
                plan,
                StructureOperationType.ReSplit,
                performedByUsername: Environment.UserName,
                operationNote: LocalizationService.Instance["Bp.S012"],
                ct: ct,
                isAutomatic: false);

            // Nếu apply trả lỗi (user từ chối, RequiresConfirmation, …): báo trạng thái
            if (!applyResult.Success)
            {
                // Only a confirmation-required failure with a message is shown; other failures end
                // the pass with no status change, and the next boundary event schedules another
                // attempt.
                if (applyResult.RequiresConfirmation && !string.IsNullOrEmpty(applyResult.Error))
                {
                    var warning = applyResult.Error!;
                    await RunOnUiThreadAsync(() =>
                    {
                        StatusText = warning;
                        return Task.CompletedTask;
                    });
                }
                return;
            }

            // 3. Cập nhật UI
            BreakDocumentCount = await CountBatchDocumentsAsync(session.BatchId, ct);
            // Set to true because a plan was just applied.
            CanUndoDocumentStructure = true;

            // Awaited through the dispatcher so the page reload and the progress text finish
            // before markers are reapplied below.
            await RunOnUiThreadAsync(async () =>
            {
                await LoadPagesAsync(session.BatchId);
                BreakProgressText = LocalizationService.Instance.Format(
                    "BpI.T019",
                    BreakDocumentCount);
            });
            // Markers are reapplied after the reload so the reloaded pages carry the current split
            // state.
            ApplyBreakMarkersToPages();
        }
        finally
        {
            // Released in finally so a cancelled or failing pass does not block later passes or
            // the final pass.
            _structureApplyLock.Release();
        }
    }

    /// <summary>
    /// Runs action on the UI thread and awaits all of its async work: a direct call when already on
    /// the dispatcher thread, otherwise InvokeAsync. With no dispatcher the action is never run.
    /// </summary>
    private static async Task RunOnUiThreadAsync(Func<Task> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null) return;

        if (dispatcher.CheckAccess())
        {
            await action();
        }
        else
        {
            // Unwrap makes the awaited task finish when the action's inner Task finishes, not
            // merely when the dispatcher has started it.
            await dispatcher.InvokeAsync(action).Task.Unwrap();
        }
    }

    // ─── Pass 3: re-split cuối cùng khi user finalize ────────────────────────

    private async Task RunFinalReSplitAsync(CancellationToken ct)
    {
        // Final pass run when the user finalizes; it has the same preconditions as the progressive
        // pass and returns quietly when any are missing.
        if (_structureService == null || _breakPipeline == null || _activeBreakProfile == null)
            return;

        var session = _breakPipeline.CurrentSession;
        if (session == null)
            return;

        // Pass cuối cùng vẫn phải chờ nếu có re-split đang chạy,
        // vì finalize phải đồng bộ mới cho rescan/export.
        await _structureApplyLock.WaitAsync(ct);
        // Waits without a timeout, so a running progressive pass finishes first; cancellation here
        // throws before the try and therefore never releases a lock it did not take.
        try
        {
            var sw = Stopwatch.StartNew();
            var applyResult = await _structureService.ReSplitAsync(
                session.Id,
                session.BatchId,
                profile: _activeBreakProfile,
                operatorName: Environment.UserName,
                note: LocalizationService.Instance["Bp.S037"],
                ct: ct,
                allowCancelIfDestructive: false);
            sw.Stop();

            if (applyResult.Success)
            {
                BreakDocumentCount = await CountBatchDocumentsAsync(session.BatchId, ct);
                // Stays true if it was already true; only a returned JournalId can turn it on
                // here.
                CanUndoDocumentStructure = applyResult.JournalId.HasValue || CanUndoDocumentStructure;

                // Only the last warning is shown, overwriting any earlier status.
                if (applyResult.Warnings.Count > 0)
                    StatusText = applyResult.Warnings[^1];

                var reloadSw = Stopwatch.StartNew();
                await RunOnUiThreadAsync(() => LoadPagesAsync(session.BatchId));
                reloadSw.Stop();

                ApplyBreakMarkersToPages();
            }
            else
            {
                // A confirmation message is shown as is, other errors are wrapped in the BpI.T020
                // text, and a failure with no error text leaves StatusText unchanged.
                if (applyResult.RequiresConfirmation && !string.IsNullOrEmpty(applyResult.Error))
                {
                    StatusText = applyResult.Error;
                }
                else if (!string.IsNullOrEmpty(applyResult.Error))
                {
                    StatusText = LocalizationService.Instance.Format(
                        "BpI.T020",
                        applyResult.Error);
                }
            }
        }
        finally
        {
            _structureApplyLock.Release();
        }
    }

    /// <summary>
    /// Counts only documents not flagged IsArchivedByResplit; for example 8 documents of which 3
    /// were archived gives 5.
    /// </summary>
    private async Task<int> CountBatchDocumentsAsync(Guid batchId, CancellationToken ct = default)
    {
        try
        {
            // Chỉ đếm tài liệu hiện hành — các mục đã bị thay thế bởi pipeline gộp
            // và bị rule chuyên biệt archive sẽ không được đếm.
            var docs = await _documentRepository.GetByBatchIdAsync(batchId);
            return docs.Count(d => !d.IsArchivedByResplit);
        }
        catch
        {
            // On any repository failure the count already shown is returned, so the display keeps
            // its previous value.
            return BreakDocumentCount;
        }
    }

    /// <summary>
    /// Builds a fresh preview, fills StructureDiffRows and shows a modal OK/Cancel box; it returns
    /// true only for OK, and false when there is no service or no change, which the caller treats
    /// as not approved.
    /// </summary>
    private async Task<bool> ConfirmStructureChangeAsync(Guid batchId, SeparationProfile profile)
    {
        if (_structureService == null)
            return false;

        // Cleared before previewing so rows from an earlier preview never remain, even when the
        // method returns early.
        StructureDiffRows.Clear();
        var plan = await _structureService.PreviewBatchReSplitAsync(batchId, profile);
        if (!plan.HasChanges)
            return false;

        var lines = new List<string>();
        // Unchanged diffs are skipped and at most 40 changed diffs are listed and added as rows.
        foreach (var diff in plan.Diffs.Where(d => d.Kind != DocumentDiffKind.Unchanged).Take(40))
        {
            var kind = diff.Kind switch
            {
                DocumentDiffKind.Created  => LocalizationService.Instance["Bp.S108"],
                DocumentDiffKind.Archived => LocalizationService.Instance["Bp.S106"],
                _                         => LocalizationService.Instance["Bp.S105"],
            };
            // For a resized diff with 5 old pages, 7 new pages, 3 moved in and 1 moved out, this
            // reads "5 → 7 trang (+3/-1)".
            var change = diff.Kind switch
            {
                DocumentDiffKind.Created  => $"{diff.NewPageCount} trang",
                DocumentDiffKind.Archived => $"{diff.OldPageCount} → 0 trang",
                _                 => $"{diff.OldPageCount} → {diff.NewPageCount} trang " +
                         $"(+{diff.PagesMovedIn}/-{diff.PagesMovedOut})",
            };
            // Protected documents get an extra localized tag after the change text.
            var protectedTag = diff.IsProtected ? LocalizationService.Instance["Bp.S001"] : string.Empty;
            lines.Add($"{kind}  {diff.DisplayName}: {change}{protectedTag}");

            StructureDiffRows.Add(new StructureDiffRow
            {
                DisplayName = diff.DisplayName,
                KindText    = kind.Trim(),
                ChangeText  = change,
                IsProtected = diff.IsProtected,
                BadgeColor  = diff.Kind switch
                {
                    DocumentDiffKind.Created  => "#16A34A", // green
                    DocumentDiffKind.Archived => "#DC2626", // red
                    _                         => "#F59E0B", // amber
                }
            });
        }

        // With 55 changed diffs, remaining is 15 and a summary line is added; with 40 or fewer it
        // is zero or negative and no line is added.
        var remaining = plan.Diffs.Count(d => d.Kind != DocumentDiffKind.Unchanged) - 40;
        if (remaining > 0)
            lines.Add(LocalizationService.Instance.Format("BpI.T021", remaining));

        var header = LocalizationService.Instance["bp2.Y02"]
                     + LocalizationService.Instance.Format("BpI.T022", plan.PagesMoved)
                     + LocalizationService.Instance.Format("BpI.T023", plan.DocumentsCreated)
                     + LocalizationService.Instance.Format("BpI.T024", plan.DocumentsArchived);
        var body = string.Join("\n", lines);
        // Plans that require confirmation get a different footer and a warning icon instead of a
        // question icon.
        var footer = plan.RequiresConfirmation
            ? LocalizationService.Instance["bp2.X02"] + LocalizationService.Instance["Bp.S017"]
            : LocalizationService.Instance["bp2.X01"];

        var result = System.Windows.MessageBox.Show(
            header + body + footer,
            LocalizationService.Instance["Bp.S058"],
            System.Windows.MessageBoxButton.OKCancel,
            plan.RequiresConfirmation
                ? System.Windows.MessageBoxImage.Warning
                : System.Windows.MessageBoxImage.Question);
        // Cancel, or closing the box any other way, gives false.
        return result == System.Windows.MessageBoxResult.OK;
    }

    /// <summary>
    /// Re-splits the selected batch with the resolved profile, asking for confirmation only when
    /// the service reports that it needs it.
    /// </summary>
    [RelayCommand]
    private async Task ReSplitDocumentsAsync()
    {
        if (SelectedBatch is null)
        {
            StatusText = LocalizationService.Instance["Bp.S057"];
            return;
        }

        // EnsureBreakPointServices can create _structureService; if it is still null the command
        // ends with no status change.
        EnsureBreakPointServices();
        if (_structureService is null) return;

        try
        {
            StatusText = LocalizationService.Instance["Bp.S081"];
            // The profile is resolved, then updated with the sidebar break settings before any
            // preview, so the preview and the apply use the same profile.
            var resolvedProfile = await ResolveSeparationProfileAsync();

            // Sync break toggles từ sidebar vào profile
            ApplyBreakSettingsToProfile(resolvedProfile.Profile);

            // Analyze thiếu trang (consent + workflow) trước khi tính diff optimistic —
            // tránh hiển thị diff sai khi barcode evidence cũ.
            await EnsureBatchPagesAnalyzedAsync(SelectedBatch.Id);

            // Warn nếu profile bật barcode mà batch chưa có barcode evidence
            var needsBarcodeEvidence = ProfileNeedsBarcodeEvidence(resolvedProfile.Profile);
            // The barcode-evidence lookup only runs when the profile needs barcodes, because &&
            // short-circuits.
            var missingBarcodeEvidence = needsBarcodeEvidence
                && !await BatchHasBarcodeEvidenceAsync(SelectedBatch.Id);
            if (missingBarcodeEvidence)
            {
                StatusText = LocalizationService.Instance["Bp.S111"];
            }

            // Preview trước, so sánh với batch document hiện tại
            var previewPlan = await _structureService.PreviewBatchReSplitAsync(
                SelectedBatch.Id, resolvedProfile.Profile);

            // With no changes the pages and markers are still refreshed, and the status keeps the
            // barcode warning when evidence is missing, otherwise Bp.S009.
            if (!previewPlan.HasChanges)
            {
                await LoadPagesAsync(SelectedBatch.Id);
                await RefreshBreakPointMarkersAsync();
                StatusText = missingBarcodeEvidence ? LocalizationService.Instance["Bp.S111"] : LocalizationService.Instance["Bp.S009"];
                return;
            }

            // First attempt with allowCancel false; a change that needs approval comes back as a
            // failure with RequiresConfirmation set.
            var result = await _structureService.ReSplitBatchAsync(
                SelectedBatch.Id,
                resolvedProfile.Profile,
                operatorName: Environment.UserName,
                note: LocalizationService.Instance["Bp.S034"],
                allowCancel: false,
                allowConfirmedShrink: true);

            // If RequiresConfirmation was returned, prompt user once and retry.
            if (!result.Success && result.RequiresConfirmation)
            {
                // The prompt builds its own fresh preview, so the dialog shows the plan as it is
                // at prompt time.
                var approved = await ConfirmStructureChangeAsync(SelectedBatch.Id, resolvedProfile.Profile);
                if (!approved)
                {
                    StatusText = LocalizationService.Instance["Bp.S094"];
                    return;
                }

                // Retried exactly once with allowCancel true and a different note; a second
                // failure is not prompted again and falls through to the error status.
                result = await _structureService.ReSplitBatchAsync(
                    SelectedBatch.Id,
                    resolvedProfile.Profile,
                    operatorName: Environment.UserName,
                    note: LocalizationService.Instance["Bp.S033"],
                    allowCancel: true,
                    allowConfirmedShrink: true);
            }

            if (result.Success)
            {
                await LoadPagesAsync(SelectedBatch.Id);

                var count = await CountBatchDocumentsAsync(SelectedBatch.Id, default);
                BreakDocumentCount = count;
                CanUndoDocumentStructure = true;

                await RefreshBreakPointMarkersAsync();
                // An undo entry is pushed only for a real change; its redo runs this whole command
                // again, including any confirmation prompt.
                if (!result.NoChanges)
                {
                    PushStructuralUndo(LocalizationService.Instance["ScanWorkspace.UndoActionReSplitDocuments"],
                        undo: () => UndoDocumentStructureAsync(),
                        redo: () => ReSplitDocumentsAsync());
                }
                StatusText = result.NoChanges
                    ? LocalizationService.Instance["Bp.S009"]
                    : LocalizationService.Instance.Format("BpI.T025", result.DocumentsCreated)
                      + LocalizationService.Instance.Format("BpI.T026", result.PagesMoved, result.DocumentsArchived);
            }
            else
            {
                StatusText = LocalizationService.Instance.Format("BpI.T027", result.Error);
            }
        }
        catch (Exception ex)
        {
            // Any exception from profile resolution, analysis, preview or apply ends here as
            // status text.
            StatusText = LocalizationService.Instance.Format("BpI.T028", ex.Message);
        }
    }

    /// <summary>
    /// Fills StructureDiffRows with every changed diff (no 40-row limit) and returns true when the
    /// plan has changes; unlike the commands it has no try, so exceptions reach the caller.
    /// </summary>
    public async Task<bool> BuildStructureDiffPreviewAsync()
    {
        EnsureBreakPointServices();
        // Cleared before the null checks so stale rows disappear even when this returns false.
        StructureDiffRows.Clear();

        if (_structureService is null || SelectedBatch is null)
            return false;

        var resolvedProfile = await ResolveSeparationProfileAsync();
        ApplyBreakSettingsToProfile(resolvedProfile.Profile);
        var plan = await _structureService.PreviewBatchReSplitAsync(SelectedBatch.Id, resolvedProfile.Profile);
        if (!plan.HasChanges)
            return false;

        foreach (var diff in plan.Diffs.Where(d => d.Kind != DocumentDiffKind.Unchanged))
        {
            // Resized diffs get their own label here; any other changed kind falls to Bp.S027.
            StructureDiffRows.Add(new StructureDiffRow
            {
                DisplayName = diff.DisplayName,
                KindText    = diff.Kind == DocumentDiffKind.Created  ? LocalizationService.Instance["Bp.S051"] :
                              diff.Kind == DocumentDiffKind.Archived ? LocalizationService.Instance["Bp.S028"] :
                              diff.Kind == DocumentDiffKind.Resized  ? LocalizationService.Instance["Bp.S101"] : LocalizationService.Instance["Bp.S027"],
                ChangeText  = diff.Kind == DocumentDiffKind.Created
                                 ? $"{diff.NewPageCount} trang"
                              : diff.Kind == DocumentDiffKind.Archived
                                 ? $"{diff.OldPageCount} → 0 trang"
                                 : $"{diff.OldPageCount} → {diff.NewPageCount} trang " +
                                   $"(+{diff.PagesMovedIn}/-{diff.PagesMovedOut})",
                IsProtected = diff.IsProtected,
                BadgeColor  = diff.Kind == DocumentDiffKind.Created  ? "#16A34A" :
                              diff.Kind == DocumentDiffKind.Archived ? "#DC2626" : "#F59E0B"
            });
        }

        // An extra protected row in the red badge color marks a plan that needs confirmation
        // before it can be applied.
        if (plan.RequiresConfirmation)
        {
            StructureDiffRows.Add(new StructureDiffRow
            {
                DisplayName = LocalizationService.Instance["Bp.S107"],
                KindText    = LocalizationService.Instance["Bp.S010"],
                ChangeText  = LocalizationService.Instance["Bp.S029"],
                IsProtected = true,
                BadgeColor  = "#DC2626"
            });
        }

            // Status is set only when changes exist; a false return leaves the previous status in
            // place.
            StatusText = LocalizationService.Instance.Format("BpI.T029", plan.PagesMoved, plan.DocumentsCreated)
                         + LocalizationService.Instance.Format("BpI.T030", plan.DocumentsArchived);
            return true;
    }

    /// <summary>
    /// The generated command's CanExecute reads CanUndoDocumentStructure.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndoDocumentStructure))]
    private async Task UndoDocumentStructureAsync()
    {
        if (SelectedBatch is null) return;

        EnsureBreakPointServices();
        if (_structureService is null) return;

        try
        {
            StatusText = LocalizationService.Instance["Bp.S080"];

            // Undoes the batch's latest structure journal on behalf of the current Windows user.
            var result = await _structureService.UndoLastAsync(
                SelectedBatch.Id,
                operatorName: Environment.UserName);

            if (result.Success)
            {
                await LoadPagesAsync(SelectedBatch.Id);

                var count = await CountBatchDocumentsAsync(SelectedBatch.Id, default);
                BreakDocumentCount = count;
                await RefreshBreakPointMarkersAsync();
                // Shows the last warning from the undo when there is one, otherwise the generic
                // success text.
                StatusText = result.Warnings.Count > 0
                    ? result.Warnings[^1]
                    : LocalizationService.Instance["Bp.S093"];
            }
            else
            {
                StatusText = result.Error ?? LocalizationService.Instance["Bp.S023"];
            }

            // Runs after both success and failure, so the undo flag comes from the journals rather
            // than from what the code set earlier.
            await RefreshStructureUndoAvailabilityAsync();
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("BpI.T031", ex.Message);
        }
    }

    /// <summary>
    /// Enables undo only when the most recent journal exists and is not undone; no batch, no
    /// service or a failed query disables it.
    /// </summary>
    private async Task RefreshStructureUndoAvailabilityAsync()
    {
        if (SelectedBatch is null || _structureService is null)
        {
            CanUndoDocumentStructure = false;
            return;
        }

        try
        {
            var recent = await _structureService.GetRecentJournalsAsync(SelectedBatch.Id, 1);
            // Only one journal is fetched, so if the latest one is already undone the flag is
            // false even when older journals are not.
            CanUndoDocumentStructure = recent.Any(j => !j.IsUndone);
        }
        catch
        {
            CanUndoDocumentStructure = false;
        }
    }

    /// <summary>
    /// Flips the manual break at the selected page, using the marker whose right raw page is that
    /// page to decide the current state.
    /// </summary>
    [RelayCommand]
    private async Task ToggleManualBreakAsync()
    {
        if (SelectedBatch is null || SelectedPage is null)
        {
            StatusText = LocalizationService.Instance["Bp.S018"];
            return;
        }

        EnsureBreakPointServices();
        if (_structureService is null) return;

        try
        {
            var page = SelectedPage.Page;
            // Pages without a ScanSessionId fall back to the batch's latest session.
            var sessionId = page.ScanSessionId ?? await GetLatestSessionIdAsync(SelectedBatch.Id);

            if (sessionId is null)
            {
                StatusText = LocalizationService.Instance["Bp.S046"];
                return;
            }

            // A page with no RawPageId cannot be matched to a boundary, so it cannot be toggled.
            if (page.RawPageId is not Guid rawPageId)
            {
                StatusText = LocalizationService.Instance["Bp.S047"] + LocalizationService.Instance["Bp.S019"];
                return;
            }

            var marker = BreakPointMarkers.FirstOrDefault(m => m.RightRawPageId == rawPageId);
            // No marker or a marker not split means a break is set; an existing split is removed.
            var newValue = marker is null || !marker.IsSplit;

            // persistToDatabase is true only when _breakPipeline is null.
            var result = await _structureService.SetManualBreakAsync(
                sessionId.Value,
                SelectedBatch.Id,
                rawPageId,
                newValue,
                Environment.UserName,
                persistToDatabase: _breakPipeline == null,
                profile: _activeBreakProfile);

            if (result.Success)
            {
                // Update cục bộ marker nếu chưa có
                if (marker is null)
                {
                    // A local marker with empty boundary ids and BoundaryIndex taken from the page
                    // number, added at the end without re-sorting.
                    marker = new BreakPointMarker
                    {
                        BoundaryId = Guid.Empty,
                        RightRawPageId = rawPageId,
                        LeftRawPageId = Guid.Empty,
                        BoundaryIndex = page.PageNumber
                    };
                    BreakPointMarkers.Add(marker);
                }
                marker.IsSplit = newValue;
                marker.Status = BoundaryStatus.ManualOverride;
                marker.Reason = newValue
                    ? LocalizationService.Instance["Bp.S035"]
                    : LocalizationService.Instance["Bp.S032"];

                // Recomputed in full, as in OnBoundaryResolved, after the marker was changed.
                BreakPendingReviewCount = BreakPointMarkers.Count(m => m.NeedsOperatorAttention);
                OnPropertyChanged(nameof(HasBreakPointsNeedingReview));
                OnPropertyChanged(nameof(HasBreakPointMarkers));

                // Reload data
                await LoadPagesAsync(SelectedBatch.Id);
                // The document count and the undo flag are updated after the page reload, so they
                // reflect the toggled break.
                var count = await CountBatchDocumentsAsync(SelectedBatch.Id, default);
                BreakDocumentCount = count;
                CanUndoDocumentStructure = true;

                // Apply markers to ALL pages including the reloaded ones
                await RefreshBreakPointMarkersAsync();

                StatusText = newValue
                    ? LocalizationService.Instance.Format("BpI.T032", page.DisplayName)
                    : LocalizationService.Instance.Format("BpI.T033", page.DisplayName);
            }
            else
            {
                // Falls back to the generic Bp.S025 text when the service gives no error message.
                StatusText = result.Error ?? LocalizationService.Instance["Bp.S025"];
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("BpI.T034", ex.Message);
        }
    }
}
