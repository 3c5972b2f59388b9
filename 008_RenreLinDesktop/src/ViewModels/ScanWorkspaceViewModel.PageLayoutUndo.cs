/*
 * Records and restores where pages sit (owning document and page number) so that structural page
 * edits can be undone and redone, and it declares the observable settings for document-break
 * rules. CapturePageLayoutAsync takes a snapshot before and after an edit, and PushPageLayoutUndo
 * registers both snapshots. Undo and redo each run ApplyPageLayoutAsync, which writes the saved
 * positions back, renumbers the target documents and updates the search service. Each action then
 * reloads the pages of the selected batch.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Scanner.Abstractions;
using RenreLin.Scanner.Twain;
using WpfApplication = System.Windows.Application;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel for the Scan Workspace window.
/// </summary>
public partial class ScanWorkspaceViewModel : ObservableObject
{
    private async Task<Dictionary<Guid, PageLayout>> CapturePageLayoutAsync(IEnumerable<Guid> documentIds)
    {
        // Empty ids are dropped and duplicates removed; if nothing remains, no repository query is
        // made.
        var ids = documentIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, PageLayout>();
        }
        IReadOnlyList<Page> pages = await _pageRepository.GetByDocumentIdsAsync(ids, true);
        // Keyed by page id, so each page maps to exactly one saved position.
        return pages.ToDictionary(p => p.Id, p => new PageLayout(p.DocumentId, p.PageNumber));
    }

    private Task ApplyPageLayoutAsync(Dictionary<Guid, PageLayout> layout) => ApplyPageLayoutAsync(layout, Enumerable.Empty<Guid>());

    private async Task ApplyPageLayoutAsync(Dictionary<Guid, PageLayout> layout, IEnumerable<Guid> currentDocumentIds)
    {
        if (layout.Count == 0)
        {
            return;
        }

        // Pages are also looked up in the documents they currently belong to, because after an
        // edit a page may no longer sit in its saved document.
        var ids = layout.Values.Select(v => v.DocumentId).Concat(currentDocumentIds).Distinct().ToList();
        IReadOnlyList<Page> pages = await _pageRepository.GetByDocumentIdsAsync(ids, true);
        foreach (var page in pages)
        {
            // Pages outside the snapshot are loaded but left unchanged.
            if (layout.TryGetValue(page.Id, out var target))
            {
                page.DocumentId = target.DocumentId;
                page.PageNumber = target.PageNumber;
                await _pageRepository.UpdateAsync(page);
            }
        }

        // Within each target document, pages are ordered by their saved number, so {P1:(A,2),
        // P2:(A,1)} reorders A as [P2, P1].
        foreach (var group in layout.GroupBy(kvp => kvp.Value.DocumentId))
        {
            var orderedIds = group.OrderBy(kvp => kvp.Value.PageNumber).Select(kvp => kvp.Key).ToList();
            await _pageRepository.ReorderPagesAsync(group.Key, orderedIds);
        }

        // Exceptions from the search update are caught, so page changes already written stay in
        // place.
        try
        {
            var snapshot = layout.Select(kvp => (kvp.Key, kvp.Value.DocumentId, kvp.Value.PageNumber)).ToList();
            await _searchService.UpdatePageLocationsAsync(snapshot);
        }
        catch (Exception)
        {
        }
    }

    private void PushPageLayoutUndo(string description, Dictionary<Guid, PageLayout> before, Dictionary<Guid, PageLayout> after)
    {
        // Example: moving page P from (A,3) to (B,1) gives before={P:(A,3)} and after={P:(B,1)}.
        // Undo searches B for P and puts it back at A page 3; redo does the reverse.
        PushStructuralUndo(
            description,
            async () =>
            {
                await ApplyPageLayoutAsync(before, after.Values.Select(v => v.DocumentId));
                if (SelectedBatch is not null)
                {
                    await LoadPagesAsync(SelectedBatch.Id);
                }
            },
            async () =>
            {
                await ApplyPageLayoutAsync(after, before.Values.Select(v => v.DocumentId));
                if (SelectedBatch is not null)
                {
                    await LoadPagesAsync(SelectedBatch.Id);
                }
            });
    }

    private static void TryDeleteUndoFile(string path, string keepPath)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            // Paths are compared as full paths, ignoring case, so the file at keepPath is never
            // deleted.
            if (!string.IsNullOrWhiteSpace(keepPath) && string.Equals(Path.GetFullPath(path), Path.GetFullPath(keepPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Delete failures are ignored, so cleanup never interrupts the caller.
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Of the break rules, patch code and blank page start enabled.
    /// </summary>
    [ObservableProperty]
    private bool _isBreakByPatchCodeEnabled = true;

    [ObservableProperty]
    private bool _isBreakByBarcodeRuleEnabled;

    [ObservableProperty]
    private bool _isBreakByTextRuleEnabled;

    [ObservableProperty]
    private bool _isBreakByBlankPageEnabled = true;

    [ObservableProperty]
    private bool _isBreakByFixedCountEnabled;

    /// <summary>
    /// Starts at 2 pages; this value is separate from the fixed-count flag.
    /// </summary>
    [ObservableProperty]
    private int _breakFixedPageCount = 2;

    [ObservableProperty]
    private int _breakDocumentCount;

    [ObservableProperty]
    private int _breakPendingReviewCount;

    [ObservableProperty]
    private BreakPresetOption? _selectedBreakPreset;

    [ObservableProperty]
    private bool _isAdvancedBreakConfigExpanded;

    [ObservableProperty]
    private SeparationProfileListItem? _selectedSeparationProfileForSession;

    [ObservableProperty]
    private bool _isLoadingSeparationProfiles;
}
