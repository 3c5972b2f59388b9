/*
 * Builds the filtered query behind the repository document list, and drives page navigation and
 * bulk selection for that list. BuildRepositoryDocumentsQueryAsync starts from non-archived
 * documents whose batch and project are not deleted and whose repository status is Ingested or
 * Archived. It then narrows the query by each active filter. Filters that depend on other tables
 * first load the matching document ids, then restrict the main query to those ids. The page
 * commands move CurrentPage within 1..TotalPages and reload through LoadDocumentsAsync, while
 * UpdateSelectedCount recomputes selection totals and action state from the row checkboxes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.License;
using RenreLin.Persistence;

namespace RenreLin.ViewModels;

public partial class DocumentsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns a composed query that has not yet run; the awaits inside only execute the side
    /// lookups that produce id lists. Each added Where narrows the result, so all active filters
    /// combine with AND, and only the free-text search ORs several fields together.
    /// </summary>
    private async Task<IQueryable<Document>> BuildRepositoryDocumentsQueryAsync()
    {
        // Rows are read without tracking and loaded with their Batch, Project and Pages. Documents
        // archived by a resplit are excluded in every case.
        var query = _context.Documents
            .AsNoTracking()
            .Include(d => d.Batch)
            .ThenInclude(b => b!.Project)
            .Include(d => d.Pages)
            .Where(d => !d.IsArchivedByResplit
                     && d.Batch != null && !d.Batch.IsDeleted
                     && d.Batch.Project != null && !d.Batch.Project.IsDeleted
                     && (d.RepositoryStatus == RepositoryStatus.Ingested
                      || d.RepositoryStatus == RepositoryStatus.Archived))
            .AsQueryable();

        // Guid.Empty is the id of the 'All' entry placed first in the batch list, so a null
        // selection and that entry both mean no project or batch restriction.
        if (SelectedProjectFilter != null && SelectedProjectFilter.Id != Guid.Empty)
        {
            query = query.Where(d => d.Batch!.ProjectId == SelectedProjectFilter.Id);
        }

        if (SelectedBatchFilter != null && SelectedBatchFilter.Id != Guid.Empty)
        {
            query = query.Where(d => d.BatchId == SelectedBatchFilter.Id);
        }

        // Any value containing the localized 'all' label or the word 'All' turns the filter off.
        // Otherwise the display prefix is stripped, so 'Type: Invoice' becomes 'Invoice' before
        // the exact comparison.
        if (!string.IsNullOrWhiteSpace(SelectedDocTypeFilter) && !SelectedDocTypeFilter.Contains(LocalizationService.Instance["Dv.S061"]) && !SelectedDocTypeFilter.Contains("All"))
        {
            var cleanDocType = SelectedDocTypeFilter.Replace(LocalizationService.Instance["Dv.S032"], "").Replace("Type:", "").Trim();
            query = query.Where(d => d.DocumentType == cleanDocType);
        }

        // Quick filters exclude each other through else-if, and 'All' or any unknown key adds
        // nothing. The id lists below are loaded into memory, and EF Core turns each Contains into
        // an IN list, so the SQL text grows with the number of ids.
        if (CurrentQuickFilter == "MultiVersion")
        {
            // A document qualifies when it has two or more non-deleted versions.
            var multiVerDocIds = await _context.DocumentVersions
                .Where(v => !v.IsDeleted)
                .GroupBy(v => v.DocumentId)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToListAsync();
            query = query.Where(d => multiVerDocIds.Contains(d.Id));
        }
        else if (CurrentQuickFilter == "HasMetadata")
        {
            var indexedDocIds = await _context.DocumentMetadataValues
                .Where(m => !m.IsDeleted && m.Value != null && m.Value != "")
                .Select(m => m.DocumentId)
                .Distinct()
                .ToListAsync();
            query = query.Where(d => indexedDocIds.Contains(d.Id));
        }
        else if (CurrentQuickFilter == "Signed")
        {
            // Signed status comes from either source: a SignDocument activity log entry, or a
            // non-deleted signature record on a file of any of the document's versions. The Union
            // then drops ids found in both.
            var signedByLogs = await _context.ActivityLogs
                .Where(l => l.Action == "SignDocument" && l.EntityId != null)
                .Select(l => l.EntityId!.Value)
                .Distinct()
                .ToListAsync();

            var signedFiles = await _context.SignatureRecords
                .Include(s => s.DocumentVersionFile).ThenInclude(f => f!.DocumentVersion)
                .Where(s => !s.IsDeleted && s.DocumentVersionFile != null && s.DocumentVersionFile.DocumentVersion != null)
                .Select(s => s.DocumentVersionFile!.DocumentVersion!.DocumentId)
                .Distinct()
                .ToListAsync();

            var allSignedDocIds = signedByLogs.Union(signedFiles).ToList();
            query = query.Where(d => allSignedDocIds.Contains(d.Id));
        }
        else if (CurrentQuickFilter == "PendingQc")
        {
            // InReview is counted as pending together with Pending.
            query = query.Where(d => d.QcStatus == QcStatus.Pending || d.QcStatus == QcStatus.InReview);
        }
        else if (CurrentQuickFilter == "FailedOcr")
        {
            query = query.Where(d => d.OcrStatus == OcrStatus.Failed);
        }

        // The dropdown status filters stack on top of the quick filter, so a quick filter combined
        // with a conflicting status can return no rows.
        if (SelectedOcrStatusFilter.HasValue)
        {
            query = query.Where(d => d.OcrStatus == SelectedOcrStatusFilter.Value);
        }

        if (SelectedQcStatusFilter.HasValue)
        {
            query = query.Where(d => d.QcStatus == SelectedQcStatusFilter.Value);
        }

        if (SelectedRepoStatusFilter.HasValue)
        {
            query = query.Where(d => d.RepositoryStatus == SelectedRepoStatusFilter.Value);
        }

        if (DateFromFilter.HasValue)
        {
            var startDate = DateFromFilter.Value;
            // The From date becomes local midnight converted to UTC before it is compared with
            // CreatedAt. At UTC+7, for instance, local midnight becomes 17:00 UTC on the previous
            // day.
            var fromUtc = DateTime.SpecifyKind(startDate.Date, DateTimeKind.Local).ToUniversalTime();
            query = query.Where(d => d.CreatedAt >= fromUtc);
        }
        if (DateToFilter.HasValue)
        {
            // The To date is inclusive: one day minus one tick gives 23:59:59.9999999 local time
            // on the chosen day, which is then converted to UTC like the lower bound.
            var endDate = DateToFilter.Value.Date.AddDays(1).AddTicks(-1);
            var toUtc = DateTime.SpecifyKind(endDate, DateTimeKind.Local).ToUniversalTime();
            query = query.Where(d => d.CreatedAt <= toUtc);
        }

        if (!string.IsNullOrWhiteSpace(SearchTagText))
        {
            // Tag text matches either the document's Tags string, or any non-deleted metadata
            // value or field label that contains it.
            var tagPattern = SearchTagText.Trim();
            var metaByAttrIds = await _context.DocumentMetadataValues
                .Include(m => m.FieldDefinition)
                .Where(m => !m.IsDeleted && (
                    (m.Value != null && m.Value.Contains(tagPattern)) ||
                    (m.FieldDefinition != null && m.FieldDefinition.Label.Contains(tagPattern))
                ))
                .Select(m => m.DocumentId)
                .Distinct()
                .ToListAsync();
            query = query.Where(d => (d.Tags != null && d.Tags.Contains(tagPattern)) || metaByAttrIds.Contains(d.Id));
        }

        if (!string.IsNullOrWhiteSpace(SelectedFormatFilter) && !SelectedFormatFilter.Contains(LocalizationService.Instance["Dv.S061"]) && !SelectedFormatFilter.Contains("All"))
        {
            // Only non-deleted files of the current version count. A document whose older version
            // had the format but whose current version does not is therefore excluded.
            var formatType = SelectedFormatFilter.Replace(LocalizationService.Instance["Dv.S109"], "").Replace("Format:", "").Trim();
            var docIdsWithFormat = await _context.DocumentVersionFiles
                .Include(f => f.DocumentVersion)
                .Where(f => f.FileType == formatType && f.DocumentVersion!.IsCurrent && !f.IsDeleted)
                .Select(f => f.DocumentVersion!.DocumentId)
                .Distinct()
                .ToListAsync();
            query = query.Where(d => docIdsWithFormat.Contains(d.Id));
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var searchPattern = SearchText.Trim();
            // The text is recorded in the history on every query build, even when it has not
            // changed since the last load.
            AddToSearchHistory(searchPattern);

            var ocrMatchedDocIds = new List<Guid>();
            // Full-text hits are used only when the license allows Search, and are capped at 150
            // results. If the service throws, the search continues with field, metadata and
            // version matches only.
            if (_licenseManager.IsFeatureAllowed("Search"))
            {
                try
                {
                    var searchResults = await _searchService.SearchAsync(searchPattern, 150);
                    ocrMatchedDocIds = searchResults.Select(r => r.DocumentId).Distinct().ToList();
                }
                catch (Exception)
                {
                }
            }

            var metaMatchedDocIds = await _context.DocumentMetadataValues
                .Include(m => m.FieldDefinition)
                .Where(m => !m.IsDeleted && (
                    (m.Value != null && m.Value.Contains(searchPattern)) ||
                    (m.FieldDefinition != null && m.FieldDefinition.Label.Contains(searchPattern))
                ))
                .Select(m => m.DocumentId)
                .Distinct()
                .ToListAsync();

            var versionMatchedDocIds = await _context.DocumentVersions
                .Where(v => !v.IsDeleted && (
                    (v.Comment != null && v.Comment.Contains(searchPattern)) ||
                    (v.MetadataJson != null && v.MetadataJson.Contains(searchPattern))
                ))
                .Select(v => v.DocumentId)
                .Distinct()
                .ToListAsync();

            // A single match anywhere is enough: code, title, type, tags, notes, a full-text hit,
            // a metadata value or label, or a version comment or metadata JSON.
            query = query.Where(d =>
                d.Code.Contains(searchPattern) ||
                (d.Title != null && d.Title.Contains(searchPattern)) ||
                (d.DocumentType != null && d.DocumentType.Contains(searchPattern)) ||
                (d.Tags != null && d.Tags.Contains(searchPattern)) ||
                (d.Notes != null && d.Notes.Contains(searchPattern)) ||
                ocrMatchedDocIds.Contains(d.Id) ||
                metaMatchedDocIds.Contains(d.Id) ||
                versionMatchedDocIds.Contains(d.Id)
            );
        }

        return query;
    }

    [RelayCommand]
    private async Task PrevPageAsync()
    {
        // The guard keeps the page at or above 1 before the reload.
        if (CanGoPrevPage)
        {
            CurrentPage--;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (CanGoNextPage)
        {
            CurrentPage++;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private async Task FirstPageAsync()
    {
        // Skips the reload when the list is already on the first page.
        if (CurrentPage != 1)
        {
            CurrentPage = 1;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private async Task LastPageAsync()
    {
        // When there is only one page, CurrentPage already equals TotalPages, so the command does
        // nothing.
        if (CurrentPage != TotalPages)
        {
            CurrentPage = TotalPages;
            await LoadDocumentsAsync();
        }
    }

    [RelayCommand]
    private void ToggleSelectAll()
    {
        // With no rows the toggle is ignored, so IsAllSelected cannot become true over an empty
        // list; SelectAll and DeselectAll keep the same rule.
        if (Documents == null || Documents.Count == 0)
        {
            return;
        }

        IsAllSelected = !IsAllSelected;
    }

    [RelayCommand]
    private void SelectAll()
    {
        if (Documents == null || Documents.Count == 0)
        {
            return;
        }

        IsAllSelected = true;
    }

    [RelayCommand]
    private void DeselectAll()
    {
        if (Documents == null || Documents.Count == 0)
        {
            return;
        }

        IsAllSelected = false;
    }

    public void UpdateSelectedCount()
    {
        // Setting IsAllSelected below may lead back into this method through selection handling.
        // The flag makes such nested calls return at once, and the finally block clears it even if
        // an exception is thrown.
        if (_isUpdatingSelection)
        {
            return;
        }

        _isUpdatingSelection = true;
        try
        {
            SelectedCount = Documents?.Count(d => d.IsSelected) ?? 0;
            // All-selected requires a non-empty list with every item checked: 3 of 3 gives true, 2
            // of 3 false, and 0 of 0 false.
            IsAllSelected = Documents != null && Documents.Count > 0 && SelectedCount == Documents.Count;
            RefreshActionState();
        }
        finally
        {
            _isUpdatingSelection = false;
        }
    }
}
