/*
 * Refreshes the documents screen in one pass: it computes the dashboard KPI counts, loads one page
 * of repository documents, and turns each into a DocumentViewModelItem with version, format and
 * metadata summaries. KPI counts come from their own query, built from the project, batch and date
 * filters, while the list rows come from BuildRepositoryDocumentsQueryAsync. The page's versions
 * and metadata are fetched in two bulk queries and matched to documents in memory. Paging state,
 * pagination text, status text and the selected item are all set from the same results, and
 * IsLoading is true for the whole run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using RenreLin.Pdf;
using RenreLin.Sync.Services;
using Microsoft.Win32;

namespace RenreLin.ViewModels
{
    public partial class DocumentsViewModel : ObservableObject, IDisposable
    {
        private async Task LoadDocumentsAsync()
        {
            IsLoading = true;
            StatusText = RenreLin.Application.Services.LocalizationService.Instance["Dv.S089"];

            try
            {
                // The KPI base set skips documents archived by a resplit and those whose batch or
                // project is missing or deleted, and keeps only Published or Indexed documents.
                var kpiQuery = _context.Documents.Where(d => !d.IsArchivedByResplit &&
                                                                d.Batch != null && !d.Batch.IsDeleted &&
                                                                d.Batch.Project != null && !d.Batch.Project.IsDeleted &&
                                                                (d.RepositoryStatus == RepositoryStatus.Published ||
                                                                 d.RepositoryStatus == RepositoryStatus.Indexed)).AsQueryable();
                if (SelectedProjectFilter != null && SelectedProjectFilter.Id != Guid.Empty)
                    kpiQuery = kpiQuery.Where(d => d.Batch!.ProjectId == SelectedProjectFilter.Id);
                if (SelectedBatchFilter != null && SelectedBatchFilter.Id != Guid.Empty)
                    kpiQuery = kpiQuery.Where(d => d.BatchId == SelectedBatchFilter.Id);
                if (DateFromFilter.HasValue)
                {
                    // The chosen day is read as local midnight and then converted to UTC, so the
                    // lower bound is in UTC when compared with CreatedAt.
                    var fromUtc = System.DateTime.SpecifyKind(DateFromFilter.Value.Date, System.DateTimeKind.Local).ToUniversalTime();
                    kpiQuery = kpiQuery.Where(d => d.CreatedAt >= fromUtc);
                }
                if (DateToFilter.HasValue)
                {
                    // Adding one day and subtracting one tick gives 23:59:59.9999999 local time,
                    // so the whole chosen day is included by the <= test.
                    var toUtc = System.DateTime.SpecifyKind(DateToFilter.Value.Date.AddDays(1).AddTicks(-1), System.DateTimeKind.Local).ToUniversalTime();
                    kpiQuery = kpiQuery.Where(d => d.CreatedAt <= toUtc);
                }

                KpiTotalDocuments = await kpiQuery.CountAsync();
                // A document's page total is its count of non-deleted page rows if it has any, and
                // its stored PageCount otherwise.
                KpiTotalPages = await kpiQuery.SumAsync(d => d.Pages.Any(p => !p.IsDeleted) ? d.Pages.Count(p => !p.IsDeleted) : d.PageCount);
                // The KPI query only admits Published or Indexed documents, so every counted
                // document is treated as published and none as unpublished.
                KpiPublishedCount = KpiTotalDocuments;
                KpiUnpublishedCount = 0;

                KpiOcrCompletedCount = await kpiQuery.CountAsync(d => d.OcrStatus == OcrStatus.Completed);
                KpiQcApprovedCount = await kpiQuery.CountAsync(d => d.QcStatus == QcStatus.Approved);

                // This stays an unexecuted query, so the Contains calls below run it as a subquery
                // inside each count rather than loading the ids.
                var kpiDocIdsQuery = kpiQuery.Select(d => d.Id);
                // Counts documents that have more than one non-deleted version.
                KpiMultiVersionCount = await _context.DocumentVersions
                    .Where(v => !v.IsDeleted && kpiDocIdsQuery.Contains(v.DocumentId))
                    .GroupBy(v => v.DocumentId)
                    .CountAsync(g => g.Count() > 1);

                // Distinct makes a document count once, however many non-empty metadata values it
                // has.
                KpiMetadataIndexedCount = await _context.DocumentMetadataValues
                    .Where(m => !m.IsDeleted && m.Value != null && m.Value != "" && kpiDocIdsQuery.Contains(m.DocumentId))
                    .Select(m => m.DocumentId)
                    .Distinct()
                    .CountAsync();

                var baseQuery = await BuildRepositoryDocumentsQueryAsync();
                var queryBuilder = baseQuery;

                // The total is counted before ordering and paging, so it covers every matching
                // document and not only the current page.
                TotalFilteredCount = await queryBuilder.CountAsync();
                queryBuilder = queryBuilder.OrderByDescending(d => d.CreatedAt);

                if (SelectedPageSize > 0)
                {
                    // Example: 45 matches with page size 20 gives ceiling(2.25) = 3 pages; 0
                    // matches still gives 1 page, so the clamps below keep CurrentPage between 1
                    // and TotalPages.
                    TotalPages = Math.Max(1, (int)Math.Ceiling(TotalFilteredCount / (double)SelectedPageSize));
                    if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                    if (CurrentPage < 1) CurrentPage = 1;

                    // Example: page 3 at size 20 skips 40 rows and takes the next 20.
                    queryBuilder = queryBuilder
                        .Skip((CurrentPage - 1) * SelectedPageSize)
                        .Take(SelectedPageSize);
                }
                else
                {
                    // A page size of zero or less shows every match on one page.
                    TotalPages = 1;
                    CurrentPage = 1;
                }

                // Tells bindings to re-read the navigation flags, which depend on the CurrentPage
                // and TotalPages just set.
                OnPropertyChanged(nameof(CanGoPrevPage));
                OnPropertyChanged(nameof(CanGoNextPage));

                var pageDocuments = await queryBuilder.ToListAsync();
                
                // A document is stale when its stored PageCount differs from its loaded count of
                // non-deleted pages; documents whose Pages is null are skipped.
                var staleDocs = pageDocuments.Where(d => d.Pages != null && d.PageCount != d.Pages.Count(p => !p.IsDeleted)).ToList();
                if (staleDocs.Count > 0)
                {
                    foreach (var d in staleDocs)
                    {
                        d.PageCount = d.Pages.Count(p => !p.IsDeleted);
                        // Each corrected document is saved through the repository one at a time
                        // before the rows are built.
                        await _documentRepository.UpdateAsync(d);
                    }
                }

                // Versions and metadata for the whole page are loaded in two untracked queries,
                // then matched to each document in memory below.
                var pageDocIds = pageDocuments.Select(d => d.Id).ToList();
                var allVersions = await _context.DocumentVersions
                    .AsNoTracking()
                    .Include(v => v.Files)
                    .Where(v => !v.IsDeleted && pageDocIds.Contains(v.DocumentId))
                    .ToListAsync();
                
                var allMetadata = await _context.DocumentMetadataValues
                    .AsNoTracking()
                    .Include(m => m.FieldDefinition)
                    .Where(m => !m.IsDeleted && m.Value != null && m.Value != "" && pageDocIds.Contains(m.DocumentId))
                    .ToListAsync();

                // The same offset used for paging, reused for row numbers and the pagination text;
                // it is 0 when everything is shown.
                int skip = SelectedPageSize > 0 ? (CurrentPage - 1) * SelectedPageSize : 0;
                var items = new List<DocumentViewModelItem>();
                for (int i = 0; i < pageDocuments.Count; i++)
                {
                    var doc = pageDocuments[i];
                    var versions = allVersions
                        .Where(v => v.DocumentId == doc.Id)
                        .OrderByDescending(v => v.VersionNumber)
                        .ToList();

                    // The version flagged IsCurrent wins, otherwise the highest number; with no
                    // versions the row shows version 1 of 1.
                    var currentVersion = versions.FirstOrDefault(v => v.IsCurrent) ?? versions.FirstOrDefault();
                    int currentVersionNumber = currentVersion?.VersionNumber ?? 1;
                    int totalVersions = Math.Max(1, versions.Count);

                    // Original images and metadata files are not listed as formats; with no
                    // current version or no other file types, the summary falls back to PDF.
                    var formats = currentVersion?.Files
                        .Where(f => !f.IsDeleted && f.FileType != "OriginalImage" && f.FileType != "Metadata")
                        .Select(f => f.FileType)
                        .Distinct()
                        .ToList() ?? new List<string>();
                    if (formats.Count == 0) formats.Add("PDF");

                    var docMetadata = allMetadata.Where(m => m.DocumentId == doc.Id).ToList();
                    string metadataSummary;
                    if (docMetadata.Count > 0)
                    {
                        // Only the first two values are shown, with a localized placeholder when
                        // the field definition is missing; for example 5 values show two labels
                        // followed by " (+3)".
                        var metaLabels = docMetadata.Take(2).Select(m => RenreLin.Application.Services.LocalizationService.Instance
                            .Format("DvI2.T001", m.FieldDefinition?.Label ?? RenreLin.Application.Services.LocalizationService.Instance["DvI2.T001a"], m.Value));
                        metadataSummary = string.Join(" • ", metaLabels) + (docMetadata.Count > 2 ? $" (+{docMetadata.Count - 2})" : string.Empty);
                    }
                    else
                    {
                        metadataSummary = RenreLin.Application.Services.LocalizationService.Instance.IsEnglish ? "Standard metadata attached" : RenreLin.Application.Services.LocalizationService.Instance["Dv.S102"];
                    }

                    // Index numbers rows across pages, so page 3 at size 20 starts at 41;
                    // UpdateSelectedCount is handed to each item as a callback.
                    items.Add(new DocumentViewModelItem(doc, UpdateSelectedCount)
                    {
                        Index = skip + i + 1,
                        CurrentVersionNumber = currentVersionNumber,
                        TotalVersionCount = totalVersions,
                        FormatsSummary = string.Join(", ", formats),
                        MetadataSummary = metadataSummary,
                        MetadataCount = docMetadata.Count
                    });
                }
                // The collection is replaced as a whole rather than edited in place, so every row
                // object is new after a load.
                Documents = new ObservableCollection<DocumentViewModelItem>(items);
                UpdateSelectedCount();

                // The shown range runs from skip + 1 to skip plus the rows on this page, against
                // the unpaged total.
                PaginationSummary = SelectedPageSize > 0
                    ? RenreLin.Application.Services.LocalizationService.Instance.IsEnglish
                        ? $"Showing {skip + 1} - {skip + pageDocuments.Count} of {TotalFilteredCount} published documents"
                        : RenreLin.Application.Services.LocalizationService.Instance.Format("DvI.T007", skip + 1, skip + pageDocuments.Count, TotalFilteredCount)
                    : RenreLin.Application.Services.LocalizationService.Instance.IsEnglish
                        ? $"Showing all {TotalFilteredCount} published documents"
                        : RenreLin.Application.Services.LocalizationService.Instance.Format("DvI.T008", TotalFilteredCount);

                StatusText = RenreLin.Application.Services.LocalizationService.Instance.IsEnglish
                    ? $"Found {TotalFilteredCount} published documents."
                    : RenreLin.Application.Services.LocalizationService.Instance.Format("DvI.T009", TotalFilteredCount);

                // Restore selection by ID if current selected item matches the refreshed collection
                if (SelectedDocument != null)
                {
                    // Rows are new objects, so the selection is matched by document Id; if that
                    // document is no longer listed, this sets it to null.
                    SelectedDocument = Documents.FirstOrDefault(d => d.Document.Id == SelectedDocument.Document.Id);
                }

                // With nothing selected, the first row is chosen so a non-empty list always has a
                // selection.
                if (SelectedDocument == null && Documents.Count > 0)
                {
                    SelectedDocument = Documents[0];
                }
            }
            catch (Exception ex)
            {
                // On failure the error text goes to the status line; values set before the
                // exception stay as they were.
                StatusText = RenreLin.Application.Services.LocalizationService.Instance.Format("DvI.T010", ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so the loading indicator is always cleared.
                IsLoading = false;
            }
        }
    }
}
