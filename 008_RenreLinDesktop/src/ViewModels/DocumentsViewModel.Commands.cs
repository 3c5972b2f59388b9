/*
 * Backs the documents screen's toolbar and pager: it loads projects and batches, turns the filter
 * properties into a paged DocumentListQuery, and rebuilds the Documents collection from the
 * results. LoadDocumentsAsync is the shared sink, and the paging, quick-filter and load commands
 * all end by calling it. It shares CurrentPage, TotalPages and PageSize with the property-change
 * handlers. Preview zoom and rotation are written both to the view model and to sessionState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Documents;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Imaging.Rendering;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using System.Windows.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using RenreLin.ViewModels.Messages;
using RenreLin.ViewModels.Utilities;
using RenreLin.Extensions;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    #region Commands

    [RelayCommand]
    private void CloseInspector() => IsInspectorOpen = false;
    [RelayCommand]
    private void ToggleAdvancedFilters() => IsAdvancedFiltersVisible = !IsAdvancedFiltersVisible;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        RefreshFilterEnumOptions();
        HasOcrFailed = false;
        OcrFailureDetails = string.Empty;
        try
        {
            // A placeholder project with Guid.Empty is put first as "All Projects".
            // LoadDocumentsAsync maps that id to a null ProjectId, so selecting it removes the
            // project filter.
            var projects = await _projectRepository.GetWritableOwnedProjectsForUserAsync(_licenseState.CurrentState?.UserId);
            
            Projects = new ObservableCollection<Project> { new Project { Id = Guid.Empty, ProjectName = (string)_localization.GetString("All_Projects") } };
            foreach (var proj in projects)
            {
                Projects.Add(proj);
            }
            
            // Assigning the filter also runs OnSelectedProjectFilterChanged, which starts its own
            // batch load. The explicit awaited calls below still fix the order: batches, then edit
            // types, then documents, with the selection cleared.
            SelectedProjectFilter = Projects[0];
            
            await LoadBatchesForSelectedProjectAsync(SelectedProjectFilter);
            await LoadDocumentEditTypesAsync();
            await LoadDocumentsAsync(preserveSelection: false);
            _loadLog.Info($"Documents loaded: {Documents.Count} item(s).");
        }
        catch (Exception ex)
        {
            // Load failures reuse the OCR failure fields, so the same failure panel shows the
            // exception text.
            HasOcrFailed = true;
            OcrFailureDetails = ex.ToString();
            _loadLog.Error("Documents load failed.", ex);
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ClearDateFilter()
    {
        DateFromFilter = null;
        DateToFilter = null;
    }

    [RelayCommand]
    private async Task SetQuickFilterAsync(string? quickFilter)
    {
        // This assignment runs before the flag is raised, so OnCurrentQuickFilterChanged may call
        // back into this method. That nested call assigns an equal value, and the generated setter
        // skips its handler in that case, so the nesting stops after one level.
        CurrentQuickFilter = quickFilter;

        // While the flag is set, the three status handlers skip SyncQuickFilterFromDropdowns, so
        // the dropdowns written below do not rewrite CurrentQuickFilter. Each handler still resets
        // the page and starts its own load.
        _isUpdatingQuickFilter = true;
        try
        {
            // Matching ignores case and surrounding spaces, so " failed " selects the FAILED case.
            // A null or unknown value, such as "All", clears all three status filters.
            var normalized = (quickFilter ?? "All").Trim();
            switch (normalized.ToUpperInvariant())
            {
                case "FAILED":
                    SelectedOcrStatusFilter = OcrStatus.Failed;
                    SelectedQcStatusFilter = null;
                    SelectedRepoStatusFilter = null;
                    break;
                case "ERROR":
                    SelectedOcrStatusFilter = null;
                    SelectedQcStatusFilter = QcStatus.QcFailed;
                    SelectedRepoStatusFilter = null;
                    break;
                case "RETRY":
                    SelectedOcrStatusFilter = OcrStatus.OcrRetry;
                    SelectedQcStatusFilter = null;
                    SelectedRepoStatusFilter = null;
                    break;
                case "PENDING":
                    SelectedOcrStatusFilter = OcrStatus.OcrPending;
                    SelectedQcStatusFilter = null;
                    SelectedRepoStatusFilter = null;
                    break;
                // PROCESSED is the only case that sets all three statuses, and a document must
                // match all of them.
                case "PROCESSED":
                    SelectedOcrStatusFilter = OcrStatus.OcrCompleted;
                    SelectedQcStatusFilter = QcStatus.QcApproved;
                    SelectedRepoStatusFilter = RepositoryStatus.MetadataSaved;
                    break;
                default:
                    SelectedOcrStatusFilter = null;
                    SelectedQcStatusFilter = null;
                    SelectedRepoStatusFilter = null;
                    break;
            }
        }
        finally
        {
            _isUpdatingQuickFilter = false;
        }

        // The pager resets to page 1, because the new filter can produce fewer pages than the
        // current page number.
        CurrentPage = 1;
        await LoadDocumentsAsync();
    }

    [RelayCommand]
    private Task LoadDocumentsAsync() => LoadDocumentsAsync(preserveSelection: false);

    /// <summary>
    /// With preserveSelection false, SelectedDocument is cleared after the reload. With true,
    /// ApplySelectionPropagation runs on the new items instead.
    /// </summary>
    private async Task LoadDocumentsAsync(bool preserveSelection)
    {
        RefreshFilterEnumOptions();
        HasOcrFailed = false;
        OcrFailureDetails = string.Empty;

        try
        {
            // Placeholder values become null, so no filter is applied for them: a Guid.Empty
            // project or batch, "All" as the document type, and an empty or "All" format. The tag
            // text is trimmed, and whitespace-only text is dropped.
            var query = new RenreLin.Domain.Paging.DocumentListQuery
            {
                ProjectId = SelectedProjectFilter?.Id == Guid.Empty ? null : SelectedProjectFilter?.Id,
                BatchId = SelectedBatchFilter?.Id == Guid.Empty ? null : SelectedBatchFilter?.Id,
                DocumentType = SelectedDocTypeFilter == "All" ? null : SelectedDocTypeFilter,
                OwnerUserId = _licenseState.CurrentState?.UserId,
                Offset = (CurrentPage - 1) * PageSize,
                Limit = PageSize,
                OcrStatus = SelectedOcrStatusFilter,
                QcStatus = SelectedQcStatusFilter,
                RepositoryStatus = SelectedRepoStatusFilter,
                TagText = string.IsNullOrWhiteSpace(SearchTagText) ? null : SearchTagText.Trim(),
                Format = string.IsNullOrEmpty(SelectedFormatFilter) || SelectedFormatFilter == "All" ? null : SelectedFormatFilter,
                DateFrom = DateFromFilter,
                DateTo = DateToFilter
            };

            var count = await _queryService.GetDocumentsCountAsync(query);
            // For example, a count of 51 with PageSize 25 gives ceil(2.04) = 3 pages. A count of 0
            // still gives 1 page, so "Page 1 of 1" shows instead of page 0.
            TotalPages = Math.Max(1, (int)Math.Ceiling(count / (double)PageSize));
            // If a narrower filter leaves fewer pages than CurrentPage, the page is clamped to the
            // last page and the offset is recomputed before the rows are fetched.
            if (CurrentPage > TotalPages)
            {
                CurrentPage = TotalPages;
                query.Offset = (CurrentPage - 1) * PageSize;
            }

            var docs = await _queryService.GetDocumentsWithMetadataAsync(query);
            
            // Items are built in a separate list first. If a repository lookup throws, Documents
            // is never cleared and keeps the previous page.
            var docItems = new List<DocumentViewModelItem>();
            foreach (var d in docs)
            {
                // The format comes from the file extension, for example "scan.pdf" gives "PDF". A
                // path with no extension is labelled "OTHER".
                var format = Path.GetExtension(d.OriginalFilePath).TrimStart('.').ToUpperInvariant();
                if (string.IsNullOrEmpty(format))
                {
                    format = "OTHER";
                }

                Repository? repo = null;
                // A repository is attached only when a real project is selected. Every item on the
                // page gets the repository of that project. Under "All Projects" the repository is
                // null.
                if (SelectedProjectFilter != null && SelectedProjectFilter.Id != Guid.Empty)
                {
                    repo = await _repo.GetByIdAsync(SelectedProjectFilter.RepositoryId);
                }

                docItems.Add(new DocumentViewModelItem(d, repo, format));
            }

            Documents.Clear();
            foreach (var item in docItems)
            {
                Documents.Add(item);
            }

            if (preserveSelection)
            {
                ApplySelectionPropagation();
            }
            else
            {
                SelectedDocument = null;
            }

            DocumentCountText = $"{count} " + (string)_localization.GetString("Items_Found");
            PageStatusText = $"Page {CurrentPage} of {TotalPages}";
            _queryLog.Info($"Search executed (query=\"{DocumentCountText}\").");
        }
        catch (Exception ex)
        {
            HasOcrFailed = true;
            OcrFailureDetails = ex.ToString();
            _loadLog.Error("Documents search failed.", ex);
            MessageBox.Show(ex.ToString(), "RenreLin.Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task PrevPageAsync()
    {
        // Each pager command reloads only when the page actually changes. The guards keep
        // CurrentPage between 1 and TotalPages.
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private async Task FirstPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage = 1;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private async Task LastPageAsync()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage = TotalPages;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private void ToggleSelectAll()
    {
        if (Documents == null || Documents.Count == 0)
            return;

        // A full selection is toggled off. No selection or a partial selection turns into
        // select-all. The items themselves are updated by OnIsAllSelectedChanged.
        bool allSelected = Documents.All(d => d.IsSelected);
        IsAllSelected = !allSelected;
    }

    [RelayCommand]
    private void SelectAll()
    {
        if (Documents == null || Documents.Count == 0)
            return;
        IsAllSelected = true;
    }

    [RelayCommand]
    private void DeselectAll() => IsAllSelected = false;
    [RelayCommand]
    private void RotatePreviewClockwise()
    {
        // The angle steps by 90 degrees and wraps at 360, so 270 goes to 0.
        RotationAngle = (RotationAngle + 90) % 360;
        sessionState.SetPreviewRotation(RotationAngle);
    }

    [RelayCommand]
    private void ZoomInPreview()
    {
        Zoom += 0.25;
        sessionState.SetPreviewZoom(Zoom);
    }

    [RelayCommand]
    private void ZoomOutPreview()
    {
        // Zoom moves in steps of 0.25 and never drops below 0.25. At 0.25 it stays at 0.25.
        Zoom = Math.Max(0.25, Zoom - 0.25);
        sessionState.SetPreviewZoom(Zoom);
    }

    [RelayCommand]
    private void ResetZoomPreview()
    {
        Zoom = 1.0;
        RotationAngle = 0;
        sessionState.SetPreviewZoom(Zoom);
        sessionState.SetPreviewRotation(RotationAngle);
    }

    #endregion
}
