/*
 * Moves and reorders pages within and between documents, restores deleted pages, re-runs automatic
 * document separation for the selected batch, and manages and applies processing profiles. Each
 * page move captures the layout of the documents involved before and after the change and pushes
 * the pair as one undo entry. Some moves persist through the page repository and then reload the
 * batch. Others edit the in-memory document nodes and the flat Pages list first, then persist the
 * new order. Profile commands resolve their repositories from a fresh DI scope per call, and
 * failures are reported through StatusText rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    /// <summary>
    /// Moves a page to the end of another document and renumbers the source document.
    /// </summary>
    public async Task MovePageToDocumentAsync(Page page, Guid targetDocId)
    {
        // The final LoadPagesAsync call needs SelectedBatch.Id, so nothing is changed without a
        // batch.
        if (SelectedBatch == null)
        {
            return;
        }

        try
        {
            var sourceDocId = page.DocumentId;
            // Dropping a page on its own document does nothing and pushes no undo entry.
            if (sourceDocId == targetDocId)
            {
                return;
            }

            // Both documents are captured before any write, so undo can restore the source and the
            // target together.
            var layoutBefore = await CapturePageLayoutAsync(new[] { sourceDocId, targetDocId });
            // The page is appended after the target's highest number: if the target's highest
            // number is 4, the moved page becomes 5.
            var maxTargetPageNumber = await _pageRepository.GetMaxPageNumberAsync(targetDocId);
            page.DocumentId = targetDocId;
            page.PageNumber = maxTargetPageNumber + 1;
            await _pageRepository.UpdateAsync(page);

            // The remaining source pages are passed to ReorderPagesAsync in their current number
            // order, so the gap left by the moved page is closed without changing their relative
            // order.
            var sourcePages = await _pageRepository.GetByDocumentIdAsync(sourceDocId);
            var orderIds = sourcePages.OrderBy(p => p.PageNumber).Select(p => p.Id).ToList();
            await _pageRepository.ReorderPagesAsync(sourceDocId, orderIds);

            // The after-state is captured only once both writes are done, so the undo pair matches
            // what was persisted.
            var layoutAfter = await CapturePageLayoutAsync(new[] { sourceDocId, targetDocId });
            PushPageLayoutUndo(
                LocalizationService.Instance["ScanWorkspace.UndoActionMovePage"],
                layoutBefore,
                layoutAfter);

            // The whole batch is reloaded instead of patching the in-memory nodes.
            await LoadPagesAsync(SelectedBatch.Id);
        }
        catch (Exception ex)
        {
            // A failure after UpdateAsync leaves the earlier writes in place and pushes no undo
            // entry.
            StatusText = LocalizationService.Instance.Format("ScvI.T058", ex.Message);
        }
    }

    /// <summary>
    /// Moves a page to a target document and inserts it before the specified page.
    /// </summary>
    public async Task MovePageToDocumentAndInsertAsync(Page page, Guid targetDocId, Guid insertBeforePageId)
    {
        if (SelectedBatch == null)
        {
            return;
        }

        try
        {
            var sourceDocId = page.DocumentId;
            // Unlike MovePageToDocumentAsync, this method has no same-document early return, so it
            // also serves as a reorder within one document.
            var layoutBefore = await CapturePageLayoutAsync(new[] { sourceDocId, targetDocId });
            // Target pages are read before the page's DocumentId changes, so a page already in the
            // target appears in this list and is removed from it at the next step.
            var targetPages = (await _pageRepository.GetByDocumentIdAsync(targetDocId))
                .OrderBy(p => p.PageNumber)
                .ToList();

            page.DocumentId = targetDocId;
            var newOrderIds = targetPages.Select(p => p.Id).ToList();
            newOrderIds.Remove(page.Id);

            // The index is looked up after the removal, so the page lands in the right slot: for
            // order A,B,C,D, moving B before D gives A,C,D, index 2, then A,C,B,D.
            var index = newOrderIds.IndexOf(insertBeforePageId);
            // If the target page is not in the document, or is the moved page itself, the page is
            // appended at the end.
            if (index < 0)
            {
                newOrderIds.Add(page.Id);
            }
            else
            {
                newOrderIds.Insert(index, page.Id);
            }

            // The new DocumentId is persisted before the target is reordered with the moved page's
            // id in its order list.
            await _pageRepository.UpdateAsync(page);
            await _pageRepository.ReorderPagesAsync(targetDocId, newOrderIds);

            // The source needs its own renumbering only when the page actually left it.
            if (sourceDocId != targetDocId)
            {
                var sourcePages = await _pageRepository.GetByDocumentIdAsync(sourceDocId);
                var sourceOrderIds = sourcePages.OrderBy(p => p.PageNumber).Select(p => p.Id).ToList();
                await _pageRepository.ReorderPagesAsync(sourceDocId, sourceOrderIds);
            }

            var layoutAfter = await CapturePageLayoutAsync(new[] { sourceDocId, targetDocId });
            PushPageLayoutUndo(
                LocalizationService.Instance["ScanWorkspace.UndoActionMovePage"],
                layoutBefore,
                layoutAfter);

            await LoadPagesAsync(SelectedBatch.Id);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T059", ex.Message);
        }
    }

    /// <summary>
    /// Shuffles a page within the current view or across document boundaries.
    /// </summary>
    public async Task ReorderOrMovePageAsync(PageViewModel droppedPage, PageViewModel targetPage, bool isAfter)
    {
        // Null arguments or a missing batch are ignored silently.
        if (SelectedBatch == null || droppedPage == null || targetPage == null)
        {
            return;
        }

        if (droppedPage.Id == targetPage.Id)
        {
            return;
        }

        try
        {
            // Distinct keeps a same-document drop from capturing one document twice.
            var layoutDocIds = new[] { droppedPage.DocumentId, targetPage.DocumentId }.Distinct().ToList();
            var layoutBefore = await CapturePageLayoutAsync(layoutDocIds);

            // Same-document drops reorder the in-memory collection first and persist the final
            // order afterwards.
            if (droppedPage.DocumentId == targetPage.DocumentId)
            {
                // If the document node is not in the tree, the currently shown document's pages
                // are used instead.
                var sortedPages = Documents.FirstOrDefault(d => d.Document.Id == droppedPage.DocumentId)?.Pages ?? SelectedDocumentPages;
                if (sortedPages == null)
                {
                    return;
                }

                var sourceIndex = sortedPages.IndexOf(droppedPage);
                var targetIndex = sortedPages.IndexOf(targetPage);
                if (sourceIndex < 0 || targetIndex < 0)
                {
                    return;
                }

                // destIndex is the slot counted before removal, and newIndex corrects for the
                // removal shift. With source 1 and target 3 after, dest is 4 and newIndex is 3.
                // With source 3 and target 1 before, dest is 1 and newIndex is 1.
                var destIndex = isAfter ? targetIndex + 1 : targetIndex;
                var newIndex = sourceIndex < destIndex ? destIndex - 1 : destIndex;
                // The clamps keep newIndex within 0 to Count-1, which Move requires.
                if (newIndex < 0)
                {
                    newIndex = 0;
                }

                if (newIndex >= sortedPages.Count)
                {
                    newIndex = sortedPages.Count - 1;
                }

                // Dropping a page just before its next neighbour is a no-op: source 2, target 3
                // before gives dest 3 and newIndex 2. The method returns before persisting or
                // pushing undo.
                if (sourceIndex == newIndex)
                {
                    return;
                }

                sortedPages.Move(sourceIndex, newIndex);

                // PageNumber is rewritten 1-based in list order so the display matches before the
                // repository call.
                for (var i = 0; i < sortedPages.Count; i++)
                {
                    sortedPages[i].PageNumber = i + 1;
                }

                // Pages is a separate flat list. The dropped page is removed first, then the
                // target is found in the shortened list so the insert lands next to it. If the
                // dropped page is not in Pages, that list is left as it is.
                var fgIndex = Pages.IndexOf(droppedPage);
                if (fgIndex >= 0)
                {
                    Pages.RemoveAt(fgIndex);
                    var targetFgIndex = Pages.IndexOf(targetPage);
                    if (targetFgIndex >= 0)
                    {
                        var fgDestIndex = isAfter ? targetFgIndex + 1 : targetFgIndex;
                        // Insert accepts Count but nothing beyond it, so an after-drop on the last
                        // item is clamped to an append.
                        if (fgDestIndex > Pages.Count)
                        {
                            fgDestIndex = Pages.Count;
                        }

                        Pages.Insert(fgDestIndex, droppedPage);
                    }
                    else
                    {
                        Pages.Add(droppedPage);
                    }
                }

                SelectedPage = droppedPage;

                var newOrderIds = sortedPages.Select(p => p.Id).ToList();
                await _pageRepository.ReorderPagesAsync(droppedPage.DocumentId, newOrderIds);
                // The status reports the new 1-based position.
                StatusText = LocalizationService.Instance.Format("ScvI.T060", droppedPage.DisplayName, newIndex + 1);
            }
            else
            {
                var targetDocId = targetPage.DocumentId;
                var targetDocNode = Documents.FirstOrDefault(d => d.Document.Id == targetDocId);
                var sourceDocNode = Documents.FirstOrDefault(d => d.Document.Id == droppedPage.DocumentId);
                // Without a target node nothing is changed. A missing source node only skips the
                // source-side removal and renumbering.
                if (targetDocNode == null)
                {
                    return;
                }

                // If targetPage is not in the node, IndexOf gives -1, so a before-drop clamps to 0
                // and an after-drop inserts at 0.
                var targetIndex = targetDocNode.Pages.IndexOf(targetPage);
                var insertIndex = isAfter ? targetIndex + 1 : targetIndex;
                if (insertIndex < 0)
                {
                    insertIndex = 0;
                }

                if (insertIndex > targetDocNode.Pages.Count)
                {
                    insertIndex = targetDocNode.Pages.Count;
                }

                // The page is removed from the source node, retargeted, and inserted into the
                // target node. _pageToDocNodeMap is then updated so later lookups by page id
                // resolve to the new node.
                sourceDocNode?.Pages.Remove(droppedPage);
                droppedPage.Page.DocumentId = targetDocId;
                targetDocNode.Pages.Insert(insertIndex, droppedPage);
                _pageToDocNodeMap[droppedPage.Id] = targetDocNode;

                // The source is renumbered 1..n and its order persisted so no gap remains where
                // the page left.
                if (sourceDocNode != null)
                {
                    for (var i = 0; i < sourceDocNode.Pages.Count; i++)
                    {
                        sourceDocNode.Pages[i].PageNumber = i + 1;
                    }

                    var sourceIds = sourceDocNode.Pages.Select(p => p.Id).ToList();
                    await _pageRepository.ReorderPagesAsync(sourceDocNode.Document.Id, sourceIds);
                }

                for (var i = 0; i < targetDocNode.Pages.Count; i++)
                {
                    targetDocNode.Pages[i].PageNumber = i + 1;
                }

                var targetIds = targetDocNode.Pages.Select(p => p.Id).ToList();

                // The DocumentId change is written before the target order that includes this
                // page.
                await _pageRepository.UpdateAsync(droppedPage.Page);
                await _pageRepository.ReorderPagesAsync(targetDocId, targetIds);

                // The flat Pages list is patched the same way as in the same-document branch.
                var fgIdx = Pages.IndexOf(droppedPage);
                if (fgIdx >= 0)
                {
                    Pages.RemoveAt(fgIdx);
                }

                var tgtFgIdx = Pages.IndexOf(targetPage);
                if (tgtFgIdx >= 0)
                {
                    var fgDestIndex = isAfter ? tgtFgIdx + 1 : tgtFgIdx;
                    if (fgDestIndex > Pages.Count)
                    {
                        fgDestIndex = Pages.Count;
                    }

                    Pages.Insert(fgDestIndex, droppedPage);
                }
                else
                {
                    Pages.Add(droppedPage);
                }

                SelectedPage = droppedPage;
                // Statistics are refreshed only here, because only a cross-document move changes
                // per-document page counts.
                UpdateStatistics();
                StatusText = LocalizationService.Instance.Format("ScvI.T061", droppedPage.DisplayName, targetDocNode.Document.Title);
            }

            // The early returns above leave the method before this point, so a no-op drop pushes
            // no undo entry.
            var layoutAfter = await CapturePageLayoutAsync(layoutDocIds);
            PushPageLayoutUndo(
                LocalizationService.Instance["ScanWorkspace.UndoActionReorderPages"],
                layoutBefore,
                layoutAfter);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T062", ex.Message);
        }
    }

    /// <summary>
    /// Dropping onto a document's blank area is treated as "after its last page" and delegated to
    /// ReorderOrMovePageAsync. An empty target document, or a page that is already last, makes this
    /// a no-op.
    /// </summary>
    public async Task ReorderOrMovePageToEndAsync(PageViewModel droppedPage, Guid targetDocId)
    {
        if (SelectedBatch == null || droppedPage == null)
        {
            return;
        }

        try
        {
            var targetDocNode = Documents.FirstOrDefault(d => d.Document.Id == targetDocId);
            if (targetDocNode == null || targetDocNode.Pages.Count == 0)
            {
                return;
            }

            var lastPage = targetDocNode.Pages.LastOrDefault();
            if (lastPage != null && lastPage.Id != droppedPage.Id)
            {
                await ReorderOrMovePageAsync(droppedPage, lastPage, true);
            }
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T063", ex.Message);
        }
    }

    // Page Restoration

    [RelayCommand]
    private async Task RestorePageAsync(object? parameter)
    {
        // The command parameter may be a PageViewModel or a Page. Anything else falls back to the
        // selected page.
        Page? page = null;
        if (parameter is PageViewModel vm)
        {
            page = vm.Page;
        }
        else if (parameter is Page p)
        {
            page = p;
        }
        else
        {
            page = SelectedPage?.Page;
        }

        if (page == null || SelectedBatch == null)
        {
            return;
        }

        try
        {
            // Clearing both the flag and the timestamp undoes the soft delete.
            page.IsDeleted = false;
            page.DeletedAt = null;
            await _pageRepository.UpdateAsync(page);

            // The document is renumbered in its current order so the restored page takes a
            // consistent place in the sequence.
            var docPages = await _pageRepository.GetByDocumentIdAsync(page.DocumentId);
            var orderIds = docPages.OrderBy(p => p.PageNumber).Select(p => p.Id).ToList();
            await _pageRepository.ReorderPagesAsync(page.DocumentId, orderIds);

            await LoadPagesAsync(SelectedBatch.Id);
            StatusText = LocalizationService.Instance.Format("ScvI.T064", page.DisplayName);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T065", ex.Message);
        }
    }

    // Document Structure Tools

    private async Task RunDocumentSeparationAsync()
    {
        if (SelectedBatch == null)
        {
            return;
        }

        // With automatic document breaks turned off, the method returns without any status
        // message.
        if (!IsAutoDocumentBreakEnabled)
        {
            return;
        }

        // EnsureBreakPointServices may still leave _structureService null, in which case nothing
        // runs.
        EnsureBreakPointServices();
        if (_structureService == null)
        {
            return;
        }

        try
        {
            // ReSplitAsync works on a scan session, so a batch with no session only gets a status
            // message.
            var sessionId = await GetLatestSessionIdAsync(SelectedBatch.Id);
            if (!sessionId.HasValue)
            {
                StatusText = LocalizationService.Instance["Scv.S018"];
                return;
            }

            // Every step shares _emergencyCts.Token. Its cancellation surfaces as
            // OperationCanceledException and ends in the cancelled status.
            var resolved = await ResolveSeparationProfileAsync(_emergencyCts.Token);
            // The view model's current break settings override the resolved profile before the
            // re-split.
            ApplyBreakSettingsToProfile(resolved.Profile);

            _emergencyCts.Token.ThrowIfCancellationRequested();
            StatusText = LocalizationService.Instance["Scv.S176"];

            var result = await _structureService.ReSplitAsync(
                sessionId.Value,
                SelectedBatch.Id,
                resolved.Profile,
                Environment.UserName,
                LocalizationService.Instance["Scv.S122"],
                _emergencyCts.Token);

            // On success the batch is reloaded, the document count recomputed, structure undo
            // enabled and break markers refreshed. The message depends on whether anything
            // changed.
            if (result.Success)
            {
                _emergencyCts.Token.ThrowIfCancellationRequested();
                await LoadPagesAsync(SelectedBatch.Id);
                BreakDocumentCount = await CountBatchDocumentsAsync(SelectedBatch.Id, _emergencyCts.Token);
                CanUndoDocumentStructure = true;
                await RefreshBreakPointMarkersAsync();
                StatusText = result.NoChanges
                    ? LocalizationService.Instance["Scv.S037"]
                    : LocalizationService.Instance.Format("ScvI.T068", result.DocumentsCreated, result.PagesMoved);
            }
            else
            {
                // A result that needs confirmation shows its own error text unchanged. Any other
                // failure wraps the error in a formatted message.
                StatusText = result.RequiresConfirmation && !string.IsNullOrEmpty(result.Error)
                    ? result.Error
                    : LocalizationService.Instance.Format("ScvI.T069", result.Error);
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["Scv.S198"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T070", ex.Message);
        }
    }

    // Processing Profile Commands

    [RelayCommand]
    private async Task LoadProcessingProfilesAsync()
    {
        try
        {
            // A new scope per call means the repository and its dependencies are disposed when the
            // method ends.
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IProcessingProfileRepository>();
            var profiles = await repo.GetAllAsync();

            var profilesList = profiles.ToList();
            // The results are materialized first, then ProcessingProfiles is rebuilt on the UI
            // thread through the dispatcher, since it is bound to the view. Any exception is
            // caught without a status message.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ProcessingProfiles.Clear();
                foreach (var p in profilesList)
                {
                    ProcessingProfiles.Add(p);
                }
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The current tool settings are saved as a new non-default profile: ToolContrast goes to
    /// ContrastAlpha and ToolBrightness to ContrastBeta. The profile list is then reloaded so the
    /// new entry shows up.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsProcessingProfileAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            var newProfile = new ProcessingProfile
            {
                Name = name,
                DenoiseStrength = ToolDenoiseStrength,
                ContrastAlpha = ToolContrast,
                ContrastBeta = ToolBrightness,
                BinarizationMethod = ToolBinarizationMethod,
                BinarizationThreshold = ToolBinarizationThreshold,
                IsDefault = false
            };

            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IProcessingProfileRepository>();
            await repo.AddAsync(newProfile);

            await LoadProcessingProfilesAsync();
            StatusText = LocalizationService.Instance.Format("ScvI.T071", name);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T072", ex.Message);
        }
    }

    /// <summary>
    /// The profile is deleted by id, then the list is reloaded from the repository instead of
    /// removing the item locally.
    /// </summary>
    [RelayCommand]
    private async Task DeleteProcessingProfileAsync(ProcessingProfile profile)
    {
        if (profile == null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IProcessingProfileRepository>();
            await repo.DeleteAsync(profile.Id);

            await LoadProcessingProfilesAsync();
            StatusText = LocalizationService.Instance.Format("ScvI.T073", profile.Name);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T074", ex.Message);
        }
    }

    /// <summary>
    /// Maps three toggles to a scope string. Hole removal off gives "Both". On with tear removal
    /// gives "All". On without tear and without corner removal gives "Edges". On without tear but
    /// with corner removal gives "Both".
    /// </summary>
    private string ResolveHoleScope()
    {
        if (!IsAutoHolePunchRemovalEnabled)
        {
            return "Both";
        }
        
        if (IsAutoTearRemovalEnabled)
        {
            return "All";
        }
        
        if (!IsAutoCornerHoleRemovalEnabled)
        {
            return "Edges";
        }
        
        return "Both";
    }

    [RelayCommand]
    private async Task ApplySelectedProfileAsync()
    {
        if (SelectedProcessingProfile == null || SelectedPage == null)
        {
            return;
        }

        // The operations are derived once from the selected profile and reused for every target
        // page.
        var ops = ConvertProfileToOperations(SelectedProcessingProfile);
        StatusText = LocalizationService.Instance.Format("ScvI.T075", SelectedProcessingProfile.Name);
        // Both busy flags are set before any work and are cleared in the finally block, whatever
        // the outcome.
        IsScanning = true;
        IsImageProcessing = true;

        // The local source is linked with the operation source, so either one can cancel. Both are
        // disposed when the method returns.
        using var localProfileCts = new CancellationTokenSource();
        using var linkedProfileCts = CreateLinkedOperationCts(localProfileCts);
        var profileCt = linkedProfileCts.Token;

        try
        {
            // Only the selected page is processed, although the loop below accepts a list.
            var targetPages = new List<PageViewModel> { SelectedPage };

            // The scan profile's storage path is used only when it is set and exists on disk.
            // Otherwise the project's path is used, and SelectedProject is assumed non-null.
            var storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && System.IO.Directory.Exists(SelectedScanProfile.StoragePath)
                ? SelectedScanProfile.StoragePath
                : SelectedProject!.StoragePath;
            var batchCode = SelectedBatch!.Code;

            // The colour mode is resolved before Task.Run, so the worker only reads a captured
            // value.
            var toolColorMode = ResolveToolColorMode();
            var preservedManualTotal = 0;
            // The work runs on the thread pool with its own scope for the page repository and the
            // image service.
            await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var pageRepo = scope.ServiceProvider.GetRequiredService<IPageRepository>();
                var imgService = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();

                foreach (var pageVm in targetPages)
                {
                    profileCt.ThrowIfCancellationRequested();
                    var p = await pageRepo.GetByIdAsync(pageVm.Id, profileCt);
                    if (p != null)
                    {
                        p.ColorMode = toolColorMode;
                        // The page's previous steps JSON is pushed for undo before it is
                        // overwritten.
                        PushUndoState(p.Id, p.ProcessingStepsJson);
                        // ComposeProfileSteps merges the profile's operations with the page's
                        // existing steps. The count difference is the number of kept manual steps:
                        // 3 profile ops and 5 composed steps gives 2 preserved.
                        var composedSteps = RenreLin.Imaging.PipelineStepPolicy
                            .ComposeProfileSteps(ops, p.ProcessingStepsJson);
                        p.ProcessingStepsJson = System.Text.Json.JsonSerializer.Serialize(composedSteps);
                        await imgService.ProcessPageAsync(p, storagePath, batchCode, SelectedProcessingProfile, runQc: true, ct: profileCt);
                        preservedManualTotal += composedSteps.Count - ops.Count;
                    }
                }
            });

            // The id is captured because LoadPagesAsync rebuilds Pages. The selection is restored
            // by id and becomes null if the page no longer appears.
            var selectedId = SelectedPage.Id;
            await LoadPagesAsync(SelectedBatch.Id);
            SelectedPage = Pages.FirstOrDefault(p => p.Id == selectedId);
            // The status message mentions preserved manual steps only when at least one was kept.
            StatusText = preservedManualTotal > 0
                ? LocalizationService.Instance.Format("ScvI.T076", SelectedProcessingProfile.Name, preservedManualTotal)
                : LocalizationService.Instance.Format("ScvI.T077", SelectedProcessingProfile.Name);
        }
        catch (OperationCanceledException)
        {
            StatusText = LocalizationService.Instance["Scv.S202"];
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("ScvI.T078", ex.Message);
        }
        finally
        {
            IsScanning = false;
            IsImageProcessing = false;
        }
    }
}
