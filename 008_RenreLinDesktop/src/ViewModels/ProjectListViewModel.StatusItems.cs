/*
 * Computes the selected project's batch, document, page and progress figures and their localized
 * summary texts, and defines value/label pairs for project and batch statuses.
 * LoadProjectSummaryAsync takes batch totals from the in-memory _allBatches list, then runs two
 * grouped database queries for document archive and page QC counts, and finally formats summaries
 * from the properties it has just set. The summaries depend on those counts, so the steps must
 * stay in this order.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;
using System.Linq;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

/// <summary>
/// Provides view model support for projects.
/// </summary>
public partial class ProjectListViewModel : ObservableObject
{
    /// <summary>
    /// Treats _allBatches as the selected project's batches and does not filter it by project, so
    /// that list must be loaded for SelectedProject before this runs.
    /// </summary>
    private async Task LoadProjectSummaryAsync()
    {
        // With no project selected, every figure is reset to zero and every summary to an empty
        // string.
        if (SelectedProject == null)
        {
            SelectedProjectBatchCount = 0;
            SelectedProjectDocumentCount = 0;
            SelectedProjectPageCount = 0;
            SelectedProjectCompletedBatchCount = 0;
            SelectedProjectExportedBatchCount = 0;
            SelectedProjectUnexportedBatchCount = 0;
            SelectedProjectArchivedDocumentCount = 0;
            SelectedProjectUnarchivedDocumentCount = 0;
            SelectedProjectQcApprovedPageCount = 0;
            SelectedProjectProgressPercentage = 0;
            SelectedProjectBatchesSummary = string.Empty;
            SelectedProjectDocumentsSummary = string.Empty;
            SelectedProjectPagesSummary = string.Empty;
            SelectedProjectProgressSummary = string.Empty;
            return;
        }

        // With no batches, the database queries are skipped and localized "nothing yet" texts are
        // shown instead of formatted counts.
        if (_allBatches.Count == 0)
        {
            SelectedProjectBatchCount = 0;
            SelectedProjectDocumentCount = 0;
            SelectedProjectPageCount = 0;
            SelectedProjectCompletedBatchCount = 0;
            SelectedProjectExportedBatchCount = 0;
            SelectedProjectUnexportedBatchCount = 0;
            SelectedProjectArchivedDocumentCount = 0;
            SelectedProjectUnarchivedDocumentCount = 0;
            SelectedProjectQcApprovedPageCount = 0;
            SelectedProjectProgressPercentage = 0;
            SelectedProjectBatchesSummary = _localizationService["ProjectManagement.NoBatchesYet"];
            SelectedProjectDocumentsSummary = _localizationService["ProjectManagement.NoDocumentsYet"];
            SelectedProjectPagesSummary = _localizationService["ProjectManagement.ZeroPages"];
            SelectedProjectProgressSummary = _localizationService["ProjectManagement.ZeroPercentComplete"];
            return;
        }

        SelectedProjectBatchCount = _allBatches.Count;
        SelectedProjectDocumentCount = _allBatches.Sum(b => b.ActualDocuments);
        SelectedProjectPageCount = _allBatches.Sum(b => b.ActualPages);
        // Completed and exported use different tests: ProcessingStatus Exported counts only as
        // completed, and ExportStatus Validated counts only as exported, so the two counts can
        // differ.
        SelectedProjectCompletedBatchCount = _allBatches.Count(b => b.Status == BatchStatus.Exported || b.Status == BatchStatus.Validated || b.ProcessingStatus == ProcessingStatus.Exported);
        SelectedProjectExportedBatchCount = _allBatches.Count(b => b.Status == BatchStatus.Exported || b.Status == BatchStatus.Validated || b.ExportStatus == BatchStatus.Validated);
        // Clamps at zero so the unexported count can never go negative.
        SelectedProjectUnexportedBatchCount = Math.Max(0, SelectedProjectBatchCount - SelectedProjectExportedBatchCount);
        // Rounded to one decimal, for example 3 completed of 8 batches gives 37.5.
        SelectedProjectProgressPercentage = SelectedProjectBatchCount > 0
            ? Math.Round((double)SelectedProjectCompletedBatchCount / SelectedProjectBatchCount * 100.0, 1)
            : 0;

        var projId = SelectedProject.Id;
        try
        {
            // Grouping runs in the database and returns one row per repository status, with
            // soft-deleted documents left out.
            var docStatuses = await _context.Documents
                .Where(d => !d.IsDeleted && d.Batch.ProjectId == projId)
                .GroupBy(d => d.RepositoryStatus)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToListAsync();

            // Published documents count as archived too. Statuses other than these three fall in
            // neither count, so archived plus unarchived can be less than the document total.
            SelectedProjectArchivedDocumentCount = docStatuses
                .Where(s => s.Status == RepositoryStatus.Archived || s.Status == RepositoryStatus.Published)
                .Sum(s => s.Count);
            SelectedProjectUnarchivedDocumentCount = docStatuses
                .Where(s => s.Status == RepositoryStatus.ReadyForUpload)
                .Sum(s => s.Count);

            // Pages reach their project through document and batch, and only the Approved group is
            // used below.
            var pageStatuses = await _context.Pages
                .Where(p => !p.IsDeleted && p.Document.Batch.ProjectId == projId)
                .GroupBy(p => p.QcStatus)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToListAsync();

            SelectedProjectQcApprovedPageCount = pageStatuses
                .Where(s => s.Status == QcStatus.Approved)
                .Sum(s => s.Count);
        }
        catch
        {
            // If either query fails, all documents are reported as unarchived and no pages as
            // approved, so the summaries below are still built.
            SelectedProjectArchivedDocumentCount = 0;
            SelectedProjectUnarchivedDocumentCount = SelectedProjectDocumentCount;
            SelectedProjectQcApprovedPageCount = 0;
        }

        var expectedPages = _allBatches.Sum(b => b.ExpectedPages);

        SelectedProjectBatchesSummary = string.Format(
            _localizationService["ProjectManagement.BatchesSummaryFormat"],
            SelectedProjectExportedBatchCount,
            SelectedProjectUnexportedBatchCount);

        SelectedProjectDocumentsSummary = SelectedProjectDocumentCount > 0
            ? string.Format(
                _localizationService["ProjectManagement.DocumentsSummaryFormat"],
                SelectedProjectArchivedDocumentCount,
                SelectedProjectUnarchivedDocumentCount)
            : _localizationService["ProjectManagement.NoDocumentsYet"];

        // Uses expected pages when the batches declare any, for example 120 of 150. Otherwise it
        // shows a scanned-only count, or a zero text.
        SelectedProjectPagesSummary = expectedPages > 0
            ? string.Format(_localizationService["ProjectManagement.PagesExpectedSummaryFormat"], SelectedProjectPageCount, expectedPages)
            : SelectedProjectPageCount > 0
                ? string.Format(_localizationService["ProjectManagement.PagesScannedSummaryFormat"], SelectedProjectPageCount)
                : _localizationService["ProjectManagement.ZeroPages"];

        // Uses the same completed-batch test as the progress percentage, so the text and the
        // percentage always agree.
        SelectedProjectProgressSummary = string.Format(
            _localizationService["ProjectManagement.ProgressSummaryFormat"],
            SelectedProjectCompletedBatchCount,
            SelectedProjectBatchCount);
    }
}

/// <summary>
/// The value is nullable, so a list of these can include an entry that carries no status.
/// </summary>
public class ProjectStatusFilterItem
{
    public ProjectStatus? Value { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}

public class BatchStatusFilterItem
{
    public BatchStatus? Value { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Unlike the filter item, this always carries a concrete status.
/// </summary>
public class ProjectStatusItem
{
    public ProjectStatus Value { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}

public class BatchStatusItem
{
    public BatchStatus Value { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}
