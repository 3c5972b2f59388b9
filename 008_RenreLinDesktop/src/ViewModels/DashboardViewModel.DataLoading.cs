/*
 * Fills the dashboard's counters, percentages, bar proportions and lists from the database,
 * optionally narrowed to one selected project. Changing the project filter starts a reload, and
 * reloads pass through a one-slot semaphore so that only one at a time uses the shared EF Core
 * context. The core load runs its queries one after another: counts over projects, batches,
 * documents and signatures, then a page-statistics snapshot from the statistics service. It then
 * derives QC and OCR splits, a seven-day page throughput chart, and the five newest projects and
 * batches, and finally raises the summary notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels
{
    public partial class DashboardViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private ObservableCollection<Project> _projectFilterOptions = new();

        [ObservableProperty]
        private int _ocrCompletedPagesCount;

        /// <summary>
        /// A change to the page total also changes summary values derived from it, so those are
        /// re-raised.
        /// </summary>
        partial void OnTotalPagesChanged(int value)
        {
            NotifySummaryProperties();
        }

        partial void OnTotalDocumentsChanged(int value)
        {
            NotifySummaryProperties();
        }

        /// <summary>
        /// Each filter change starts a reload without awaiting it. The lock in
        /// LoadDashboardDataAsync makes a reload that overlaps a running one wait its turn instead
        /// of running beside it.
        /// </summary>
        partial void OnSelectedProjectFilterChanged(ProjectFilterOption value)
        {
            _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// The initial and maximum count of one make this a mutual-exclusion lock. A DbContext does
        /// not support concurrent operations, so all loads go through it.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new(1, 1);

        /// <summary>
        /// One context instance serves every query in the load, which is why loads are serialized.
        /// </summary>
        public DashboardViewModel(AppDbContext context, DashboardStatisticsService pageStatistics)
        {
            _context = context;
            _pageStatistics = pageStatistics;
        }

        public async Task LoadDashboardDataAsync()
        {
            await _loadLock.WaitAsync();
            try
            {
                await LoadDashboardDataCoreAsync();
            }
            finally
            {
                // Releasing in finally frees the lock even when a query throws, so later reloads
                // are not blocked for good.
                _loadLock.Release();
            }
        }

        private async Task LoadDashboardDataCoreAsync()
        {
            // A null filter, or a filter whose Id is Guid.Empty, means no project filter and all
            // projects are counted.
            var filterProjectId = SelectedProjectFilter?.Id ?? Guid.Empty;
            var isFiltered = filterProjectId != Guid.Empty;

            var projectsQuery = _context.Projects.Where(p => !p.IsDeleted);
            if (isFiltered) projectsQuery = projectsQuery.Where(p => p.Id == filterProjectId);

            TotalProjects = await projectsQuery.CountAsync();
            ActiveProjects = await projectsQuery.CountAsync(p => p.Status == ProjectStatus.Active);
            // Any status other than Archived counts as unexported here, including Active.
            UnexportedProjectsCount = await projectsQuery.CountAsync(p => p.Status != ProjectStatus.Archived);
            // Not narrowed by the filter: this reports whether any non-deleted project exists at
            // all.
            HasProjects = await _context.Projects.AnyAsync(p => !p.IsDeleted);

            var batchesQuery = _context.Batches.Where(b => !b.IsDeleted);
            if (isFiltered) batchesQuery = batchesQuery.Where(b => b.ProjectId == filterProjectId);

            TotalBatches = await batchesQuery.CountAsync();
            // A batch counts as exported if its Status is Exported or Archived, or if its
            // ExportStatus is Exported.
            ExportedBatchesCount = await batchesQuery.CountAsync(b => b.Status == BatchStatus.Exported || b.Status == BatchStatus.Archived || b.ExportStatus == BatchStatus.Exported);
            // Math.Max keeps the value at zero or above. For example, 20 batches with 15 exported
            // give 5 unexported, or 25.0 percent.
            UnexportedBatchesCount = Math.Max(0, TotalBatches - ExportedBatchesCount);
            UnexportedBatchesPercent = TotalBatches > 0 ? Math.Round((double)UnexportedBatchesCount / TotalBatches * 100.0, 1) : 0;
            // New batches are not counted as in progress; only the Scanning, Processing, Qc and
            // Ocr statuses are.
            InProgressBatches = await batchesQuery.CountAsync(b => b.Status == BatchStatus.Scanning || b.Status == BatchStatus.Processing || b.Status == BatchStatus.Qc || b.Status == BatchStatus.Ocr);

            IQueryable<Document> documentsQuery = _context.Documents.ActiveDigitalDocuments();
            if (isFiltered) documentsQuery = documentsQuery.Where(d => d.Batch!.ProjectId == filterProjectId);

            TotalDocuments = await documentsQuery.CountAsync();
            // Published and Archived repository states both count as archived. For example, 8 of
            // 12 documents gives 66.7 percent, and 4 unarchived.
            ArchivedDocumentsCount = await documentsQuery.CountAsync(d => d.RepositoryStatus == RepositoryStatus.Published || d.RepositoryStatus == RepositoryStatus.Archived);
            UnarchivedDocumentsCount = Math.Max(0, TotalDocuments - ArchivedDocumentsCount);
            ArchivedDocumentsPercent = TotalDocuments > 0 ? Math.Round((double)ArchivedDocumentsCount / TotalDocuments * 100.0, 1) : 0;

            // The scanning pipeline stage combines New and Scanning batches. The next two counts
            // split it back into those parts.
            PipelineScanningCount = await batchesQuery.CountAsync(b => b.Status == BatchStatus.Scanning || b.Status == BatchStatus.New);
            NewBatchesCount = await batchesQuery.CountAsync(b => b.Status == BatchStatus.New);
            ScanningBatchesCount = await batchesQuery.CountAsync(b => b.Status == BatchStatus.Scanning);

            PipelineProcessingCount = await batchesQuery.CountAsync(b => b.Status == BatchStatus.Processing);
            PipelineOcrCount = await batchesQuery.CountAsync(b => b.Status == BatchStatus.Ocr);
            PipelineQcCount = await batchesQuery.CountAsync(b => b.Status == BatchStatus.Qc);
            // The archived pipeline stage reuses the document count, not a batch count.
            PipelineArchivedCount = ArchivedDocumentsCount;

            // Null is passed when no project filter is set.
            var statsSnap = await _pageStatistics.GetPageStatisticsAsync(isFiltered ? filterProjectId : null);
            TotalPages = (int)statsSnap.TotalPages;
            // For example, 250 pages over 30 documents gives 8.3. With no documents the average is
            // 0.
            AvgPagesPerDoc = TotalDocuments > 0 ? Math.Round((double)TotalPages / TotalDocuments, 1) : 0;
            TotalStorageFormatted = FormatFileSize(statsSnap.TotalBytes);

            var signedQuery = _context.SignatureRecords
                .Where(s => !s.IsDeleted
                             && s.DocumentVersionFile.DocumentVersion.Document.IsDeleted == false
                             && s.DocumentVersionFile.DocumentVersion.Document.IsArchivedByResplit == false);
            if (isFiltered) signedQuery = signedQuery.Where(s => s.DocumentVersionFile.DocumentVersion.Document.Batch!.ProjectId == filterProjectId);
            // Counting distinct DocumentVersionFileId values means several signature records on
            // one file count once.
            SignedDocumentsCount = await signedQuery.Select(s => s.DocumentVersionFileId).Distinct().CountAsync();

            QcApproved = (int)statsSnap.Qc(QcStatus.Approved);
            QcNeedsReview = (int)statsSnap.Qc(QcStatus.NeedsReview);
            QcRejected = (int)statsSnap.Qc(QcStatus.Rejected);
            QcPending = (int)statsSnap.Qc(QcStatus.Pending);
            // QcTotal covers every page, including pages still pending QC.
            QcTotal = (int)statsSnap.TotalPages;
            // Pending pages are left out, so the three QC percentages share the evaluated pages as
            // their base. For example, 60 approved, 30 needing review and 10 rejected give 60.0,
            // 30.0 and 10.0.
            var evaluated = QcApproved + QcNeedsReview + QcRejected;
            TotalQcEvaluatedCount = evaluated;
            if (evaluated > 0)
            {
                QcApprovedPercent = Math.Round(QcApproved / (double)evaluated * 100.0, 1);
                QcNeedsReviewPercent = Math.Round(QcNeedsReview / (double)evaluated * 100.0, 1);
                QcRejectedPercent = Math.Round(QcRejected / (double)evaluated * 100.0, 1);
                // Star widths are proportional to the counts. A zero approved or needs-review
                // count gets a weight of 0.0001, while a zero rejected count gets a weight of 0.
                QcApprovedGridLength = new GridLength(QcApproved > 0 ? QcApproved : 0.0001, GridUnitType.Star);
                QcNeedsReviewGridLength = new GridLength(QcNeedsReview > 0 ? QcNeedsReview : 0.0001, GridUnitType.Star);
                QcRejectedGridLength = new GridLength(QcRejected > 0 ? QcRejected : 0, GridUnitType.Star);
            }
            else
            {
                QcApprovedPercent = 0; QcNeedsReviewPercent = 0; QcRejectedPercent = 0;
                // With no evaluated pages, the approved segment takes the whole bar.
                QcApprovedGridLength = new GridLength(1, GridUnitType.Star);
                QcNeedsReviewGridLength = new GridLength(0, GridUnitType.Star);
                QcRejectedGridLength = new GridLength(0, GridUnitType.Star);
            }

            OcrCompleted = (int)statsSnap.Ocr(OcrStatus.Completed);
            // Pending and Processing pages are reported together as pending.
            OcrPending = (int)(statsSnap.Ocr(OcrStatus.Pending) + statsSnap.Ocr(OcrStatus.Processing));
            OcrFailed = (int)statsSnap.Ocr(OcrStatus.Failed);
            OcrNone = (int)statsSnap.Ocr(OcrStatus.None);

            var otherOcr = OcrCompleted + OcrPending + OcrFailed;
            TotalOcrPagesCount = otherOcr;

            // The completed percentage uses completed, pending and failed pages as its base and
            // leaves None pages out. With 50 completed, 30 pending and 5 failed, it is 50/85, or
            // 58.8.
            OcrCompletedPercent = otherOcr > 0 ? Math.Round(OcrCompleted / (double)otherOcr * 100.0, 1) : (TotalPages > 0 ? Math.Round(OcrCompleted / (double)TotalPages * 100.0, 1) : 0);
            OcrOtherCount = OcrFailed + OcrNone;
            // This base also includes None pages, and Math.Max avoids dividing by zero. Adding 15
            // None pages to the example gives a base of 100, so pending is 30.0 and other (5
            // failed + 15 none) is 20.0.
            var safedivBar = Math.Max(1, OcrCompleted + OcrPending + OcrOtherCount);
            OcrPendingPercent = TotalPages > 0 ? Math.Round((double)OcrPending / safedivBar * 100.0, 1) : 0;
            OcrOtherPercent = TotalPages > 0 ? Math.Round((double)OcrOtherCount / safedivBar * 100.0, 1) : 0;

            if (TotalPages > 0)
            {
                // When there are pages, a zero segment gets a weight of 0.0001.
                OcrCompletedGridLength = new GridLength(OcrCompleted > 0 ? OcrCompleted : 0.0001, GridUnitType.Star);
                OcrPendingGridLength = new GridLength(OcrPending > 0 ? OcrPending : 0.0001, GridUnitType.Star);
                OcrOtherGridLength = new GridLength(OcrOtherCount > 0 ? OcrOtherCount : 0.0001, GridUnitType.Star);
            }
            else
            {
                // With no pages, the completed segment fills the bar.
                OcrCompletedGridLength = new GridLength(1, GridUnitType.Star);
                OcrPendingGridLength = new GridLength(0, GridUnitType.Star);
                OcrOtherGridLength = new GridLength(0, GridUnitType.Star);
            }

            // Daily pages throughput (local day) — one pass, then group by calendar day
            var today = DateTime.Today;
            // Local midnight six days ago, converted to UTC, so the query covers today plus the
            // six days before it.
            var start7DaysUtc = today.AddDays(-6).ToUniversalTime();
            // Only CreatedAt and DocumentId are fetched, and the grouping by day happens in memory
            // after this query.
            var pagesRows = await _context.Pages
                .Where(pg => !pg.IsDeleted
                    && !pg.Document.IsDeleted
                    && !pg.Document.IsArchivedByResplit
                    && !pg.Document.Batch!.IsDeleted
                    && (!isFiltered || pg.Document.Batch!.ProjectId == filterProjectId)
                    && pg.CreatedAt >= start7DaysUtc)
                .Select(pg => new { pg.CreatedAt, pg.DocumentId })
                .ToListAsync();
            // Only values marked as UTC are shifted to local time before taking the date, so rows
            // group by local calendar day. Docs counts distinct documents within each day.
            var grouped = pagesRows
                .GroupBy(x => (x.CreatedAt.Kind == DateTimeKind.Utc ? x.CreatedAt.ToLocalTime() : x.CreatedAt).Date)
                .ToDictionary(
                    g => g.Key,
                    g => (Pages: g.Count(), Docs: g.Select(x => x.DocumentId).Distinct().Count()));

            // The busiest day's page count sets the bar scale. It is 0 when no pages were found.
            var maxLen = grouped.Values.Select(v => v.Pages).DefaultIfEmpty(0).Max();
            var dayItems = new List<DailyThroughputChartItem>(7);
            var sevenSum = 0;
            // Counts down from six so the list runs from oldest to newest, with today last.
            for (var d = 6; d >= 0; d--)
            {
                var day = today.AddDays(-d);
                // A day without pages leaves v at its default, so it shows 0 pages and 0
                // documents.
                grouped.TryGetValue(day, out var v);
                sevenSum += v.Pages;
                var isToday = d == 0;
                // Bars scale to a 76-unit maximum with a 6-unit floor. With a busiest day of 200
                // pages, a 50-page day gets 19.0 and a 5-page day gets 6 instead of 1.9.
                var bh = maxLen > 0 ? Math.Max(6.0, Math.Round(v.Pages / (double)maxLen * 76.0, 1)) : 6.0;
                // Today gets a localized label, and other days show day and month.
                var label = isToday ? (LocalizationService.Instance.IsEnglish ? "Today" : "Hôm nay") : day.ToString("dd/MM");
                var tipAr = LocalizationService.Instance.IsEnglish
                    ? $"{day:dd/MM/yyyy}: {v.Pages:N0} pages · {v.Docs:N0} documents"
                    : $"{day:dd/MM/yyyy}: {v.Pages:N0} trang · {v.Docs:N0} hồ sơ";

                dayItems.Add(new DailyThroughputChartItem
                {
                    DateLabel = label,
                    PageCount = v.Pages,
                    DocumentCount = v.Docs,
                    BarHeight = bh,
                    IsToday = isToday,
                    TooltipText = tipAr
                });
                if (isToday)
                {
                    TodayPagesCount = v.Pages;
                    TodayDocumentsCount = v.Docs;
                }
            }

            SevenDayPagesCount = sevenSum;
            // Always divides by seven, counting empty days. For example, 84 pages give 12.0.
            SevenDayAvgPages = Math.Round(sevenSum / 7.0, 1);
            // A new collection replaces the old one instead of being changed in place.
            DailyThroughputItems = new ObservableCollection<DailyThroughputChartItem>(dayItems);

            // Not narrowed by the project filter. These are always the five newest non-deleted
            // projects, with their per-project counts computed inside the query.
            var recentProj = await _context.Projects.Where(p => !p.IsDeleted)
                .OrderByDescending(p => p.CreatedAt)
                .Take(5)
                .Select(p => new
                {
                    p.Id,
                    p.Code,
                    p.Name,
                    p.Client,
                    p.Status,
                    p.CreatedAt,
                    BatchCount = p.Batches.Count(b => !b.IsDeleted),
                    CompletedBatchCount = p.Batches.Count(b => !b.IsDeleted && (b.Status == BatchStatus.Archived || b.Status == BatchStatus.Exported || b.ProcessingStatus == ProcessingStatus.Completed)),
                    UnexportedBatchCount = p.Batches.Count(b => !b.IsDeleted && b.Status != BatchStatus.Archived && b.Status != BatchStatus.Exported),
                    DocumentCount = p.Batches.Where(b => !b.IsDeleted).SelectMany(b => b.Documents).Count(d => !d.IsDeleted && !d.IsArchivedByResplit),
                    ArchivedDocumentCount = p.Batches.Where(b => !b.IsDeleted)
                        .SelectMany(b => b.Documents)
                        .Count(d => !d.IsDeleted
                                    && !d.IsArchivedByResplit
                                    && (d.RepositoryStatus == RepositoryStatus.Published || d.RepositoryStatus == RepositoryStatus.Archived)),
                    PageCount = p.Batches.Where(b => !b.IsDeleted).SelectMany(b => b.Documents).Where(d => !d.IsDeleted && !d.IsArchivedByResplit).SelectMany(d => d.Pages).Count(pg => !pg.IsDeleted),
                    QcApprovedPageCount = p.Batches.Where(b => !b.IsDeleted).SelectMany(b => b.Documents)
                        .Where(d => !d.IsDeleted && !d.IsArchivedByResplit).SelectMany(d => d.Pages)
                        .Count(pg => !pg.IsDeleted && pg.QcStatus == QcStatus.Approved)
                })
                .ToListAsync();
            // The largest page count among these projects, floored at 1 below, is passed as the
            // scale for every item.
            var maxProjectPages = recentProj.Select(x => x.PageCount).DefaultIfEmpty(0).Max();
            var projTemp = recentProj.Select(x => DashboardStatisticsService.CreateProjectItem(x.PageCount, Math.Max(1, maxProjectPages), x.Id, x.Code, x.Name, x.Client, x.Status, x.CreatedAt, x.BatchCount, x.CompletedBatchCount, x.UnexportedBatchCount, x.DocumentCount, x.ArchivedDocumentCount, x.PageCount, x.QcApprovedPageCount)).ToList();
            RecentProjects = new ObservableCollection<DashboardProjectItem>(projTemp);

            // Unlike recent projects, this builds on batchesQuery, so it follows the project
            // filter.
            var recentBat = await batchesQuery
                .OrderByDescending(b => b.CreatedAt)
                .Take(5)
                .Select(b => new RecentBatchItem
                {
                    Id = b.Id,
                    ProjectId = b.ProjectId,
                    ProjectName = b.Project!.Name,
                    Code = b.Code,
                    Status = b.Status,
                    DocumentCount = b.Documents.Count(d => !d.IsDeleted && !d.IsArchivedByResplit),
                    PageCount = b.Documents.Where(d => !d.IsDeleted && !d.IsArchivedByResplit)
                                    .SelectMany(d => d.Pages)
                                    .Count(pg => !pg.IsDeleted),
                    CreatedAt = b.CreatedAt
                })
                .ToListAsync();
            RecentBatches = new ObservableCollection<RecentBatchItem>(recentBat);
            HasRecentBatches = RecentBatches.Count > 0;

            // Raised again after every value is set, because some values that feed the summary
            // change without going through TotalPages or TotalDocuments.
            NotifySummaryProperties();
        }
    }
}
