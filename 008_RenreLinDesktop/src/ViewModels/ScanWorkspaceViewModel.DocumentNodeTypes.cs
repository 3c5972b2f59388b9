/*
 * Supporting types for the scan workspace view model. DocumentNode wraps a domain Document and an
 * observable list of PageViewModel items, and it re-raises change notifications for its derived
 * count and break-status properties whenever pages are added or removed or a page's break state
 * changes. The remaining types are small data holders: a rectangle record, a row for a page-order
 * preview, and a pending page-order plan tied to a document.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using RenreLin.Persistence.Repositories;
using RenreLin.Scanner.Abstractions;
using RenreLin.Signing;
using RenreLin.Signing.Abstractions;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// What an undo entry undoes: image processing or a structural change.
    /// </summary>
    private enum UndoEntryKind { ImageProcessing, Structural }
}

public partial class DocumentNode : ObservableObject
{
    [ObservableProperty] private Document _document;
    public Guid Id => Document.Id;
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Every page in this collection has OnPagePropertyChanged attached, so break-state edits on
    /// any page update this node's derived properties.
    /// </summary>
    public ObservableCollection<PageViewModel> Pages { get; }
    public string PageCountDisplay => Application.Services.LocalizationService.Instance.Format("Documents.PageCountFormat", Pages.Count);
    public bool IsEmpty => Pages.Count == 0;
    public int PageCount => Pages.Count;
    public bool NeedsReview => Pages.Any(p => p.BreakNeedsReview);
    /// <summary>
    /// True only when the first page is flagged as starting a document; an empty node is never
    /// auto-split.
    /// </summary>
    public bool IsAutoSplit => Pages.Count > 0 && Pages[0].StartsDocument;
    /// <summary>
    /// The review badge takes priority over the auto-split badge. When neither applies, the text is
    /// empty, which makes HasBreakStatusBadge false.
    /// </summary>
    public string BreakStatusBadgeText => NeedsReview
        ? Application.Services.LocalizationService.Instance["Scv.S038"]
        : IsAutoSplit
            ? Application.Services.LocalizationService.Instance["Scv.S011"]
            : string.Empty;
    public bool HasBreakStatusBadge => !string.IsNullOrEmpty(BreakStatusBadgeText);
    [ObservableProperty] private bool _isExpanded = true;
    public DocumentNode(Document document, IEnumerable<Page> pages)
    {
        _document = document;
        Pages = new ObservableCollection<PageViewModel>(pages.Select(p => new PageViewModel(p)));
        foreach (var page in Pages)
            page.PropertyChanged += OnPagePropertyChanged;
        // Detaches the handler from pages that leave the collection and attaches it to pages that
        // enter, then refreshes the derived properties because the count may have changed.
        Pages.CollectionChanged += (_, e) =>
        {
            if (e.OldItems is not null)
                foreach (PageViewModel page in e.OldItems)
                    page.PropertyChanged -= OnPagePropertyChanged;
            if (e.NewItems is not null)
                foreach (PageViewModel page in e.NewItems)
                    page.PropertyChanged += OnPagePropertyChanged;
            NotifyPageStateChanged();
        };
    }

    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only break-related page properties affect the node's derived state, so other page
        // changes are ignored.
        if (e.PropertyName is nameof(PageViewModel.BreakMarker)
            or nameof(PageViewModel.StartsDocument)
            or nameof(PageViewModel.BreakNeedsReview)
            or nameof(PageViewModel.HasBreakMarker))
        {
            NotifyPageStateChanged();
        }
    }

    /// <summary>
    /// Raises change notifications for the computed properties, which have no backing fields.
    /// </summary>
    private void NotifyPageStateChanged()
    {
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(PageCountDisplay));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(NeedsReview));
        OnPropertyChanged(nameof(IsAutoSplit));
        OnPropertyChanged(nameof(BreakStatusBadgeText));
        OnPropertyChanged(nameof(HasBreakStatusBadge));
    }
    /// <summary>
    /// Builds newline-separated text: a message for an empty node, a line for the first page's
    /// auto-split marker with its source text and reason, and one line for each review-flagged page
    /// that has a marker. If no line was added, a fallback message is returned.
    /// </summary>
    public string DescribeBreakReasons()
    {
        if (Pages.Count == 0)
            return Application.Services.LocalizationService.Instance["Scv.S108"];
        var reasons = new List<string>();
        if (IsAutoSplit && Pages[0].BreakMarker is not null)
            reasons.Add(Application.Services.LocalizationService.Instance.Format("ScvI.T096", Pages[0].DisplayName) + Pages[0].BreakMarker!.SourceText + " — " + Pages[0].BreakMarker!.Reason);
        foreach (var page in Pages.Where(p => p.BreakNeedsReview && p.BreakMarker is not null))
            reasons.Add(Application.Services.LocalizationService.Instance.Format("ScvI.T097", page.DisplayName, page.BreakMarker!.Reason));
        if (reasons.Count == 0)
            reasons.Add(Application.Services.LocalizationService.Instance["Scv.S221"]);
        return string.Join("\n", reasons);
    }
    /// <summary>
    /// Ignores null and pages that are already present, so a page is never listed twice or
    /// subscribed twice.
    /// </summary>
    public void AddPage(PageViewModel page) { if (page is not null && !Pages.Contains(page)) Pages.Add(page); }
    /// <summary>
    /// Unsubscribing from the page happens in the CollectionChanged handler.
    /// </summary>
    public void RemovePage(PageViewModel page) { if (page is not null) Pages.Remove(page); }
    public void RefreshLocalizedText() => OnPropertyChanged(nameof(PageCountDisplay));
    /// <summary>
    /// Tells bindings to re-read Document after the entity has been changed in place.
    /// </summary>
    public void RefreshDocument() => OnPropertyChanged(nameof(Document));
    public PageViewModel? FindPage(Guid pageId) => Pages.FirstOrDefault(p => p.Id == pageId);
}

public readonly record struct ProtectedZone(int X, int Y, int W, int H);

public sealed class PageOrderPreviewItem
{
    public int OldPosition { get; init; }
    public int NewPosition { get; init; }
    public bool IsMoved { get; init; }
    public Guid PageId { get; init; }
    public string Label { get; init; } = string.Empty;
    public string DetectedText { get; init; } = "—";
    public string ConfidenceText { get; init; } = string.Empty;
    public string Evidence { get; init; } = string.Empty;
    public string ThumbnailPath { get; init; }
    public string DocumentLabel { get; init; } = string.Empty;
    /// <summary>
    /// For example, a page moved from position 3 to 1 shows "3 → 1". An unmoved page shows a
    /// localized label.
    /// </summary>
    public string ChangeText => IsMoved ? $"{OldPosition} → {NewPosition}" : Application.Services.LocalizationService.Instance["pageorg.S005"];
}

/// <summary>
/// Pairs a page-order plan with the document it targets and that document's page view models.
/// </summary>
internal sealed record PendingPageOrderPlan(
    Guid DocumentId,
    string DocumentTitle,
    PageOrderPlan Plan,
    IReadOnlyList<PageViewModel> Pages);
