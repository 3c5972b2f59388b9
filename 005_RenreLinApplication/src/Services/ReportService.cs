/*
 * Builds reporting figures from batches, pages, documents and QC history in one shared database
 * context, and writes them out as CSV or XLSX files. Each query method takes the same optional
 * project and day-range filters and fills one of the four result classes declared here. Each one
 * waits on the class's single-slot semaphore before reading, so only one query method uses the
 * shared context at a time. The export methods call GetBatchReportItemsAsync (and, for XLSX,
 * GetProductionPeriodStatsAsync) one after another, then format and write rows without holding the
 * semaphore themselves. Dispose releases only the semaphore; the context comes from the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// One row of the batch report, filled by GetBatchReportItemsAsync and used as the row source for
/// both exports.
/// </summary>
public class BatchReportItem
{
    public Guid BatchId { get; set; }
    public string BatchCode { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int DocumentCount { get; set; }
    public int TotalPages { get; set; }
    public int QcApprovedPages { get; set; }
    public int QcRejectedPages { get; set; }
    public int QcNeedsReviewPages { get; set; }
    /// <summary>
    /// Percent of non-deleted pages that were approved, with one decimal. For example, 37 approved
    /// of 40 pages gives 92.5, and a batch with no pages gives 0 instead of dividing by zero.
    /// Math.Round rounds half to even by default, so an exact midpoint such as 12.25 becomes 12.2.
    /// </summary>
    public double QcPassRate => TotalPages > 0 ? Math.Round((double)QcApprovedPages / TotalPages * 100, 1) : 0;
    /// <summary>
    /// Mean OCR confidence of the batch's pages that have a value, rounded to one decimal; it stays
    /// 0 when none of its pages has one.
    /// </summary>
    public double AvgOcrConfidence { get; set; }
    /// <summary>
    /// Name of the batch status enum value, produced by ToString.
    /// </summary>
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Page and document totals for one filtered period, built by GetProductionPeriodStatsAsync and
/// shown in the XLSX summary block.
/// </summary>
public class ProductionPeriodStats
{
    public int PeriodPages { get; set; }
    public int PeriodOcrCompleted { get; set; }
    public int PeriodQcApproved { get; set; }
    public int PeriodQcRejected { get; set; }
    /// <summary>
    /// Approved divided by approved plus rejected pages, in percent; pages that are pending or
    /// under review do not lower it.
    /// </summary>
    public double FirstPassYieldPercent { get; set; }
    /// <summary>
    /// Documents sent to or returned from the repository, plus documents that are both QC-approved
    /// and OCR-completed.
    /// </summary>
    public int ReadyForArchiveDocs { get; set; }
    public double AvgOcrConfidence { get; set; }
}

/// <summary>
/// Splits page OCR confidences into three bands: high at 90 or more, medium from 70 up to but not
/// including 90, and low below 70.
/// </summary>
public class OcrConfidenceDistribution
{
    public int HighConfidenceCount { get; set; }
    public double HighConfidencePercent { get; set; }
    public int MediumConfidenceCount { get; set; }
    public double MediumConfidencePercent { get; set; }
    public int LowConfidenceCount { get; set; }
    public double LowConfidencePercent { get; set; }
    public double AvgConfidence { get; set; }
    /// <summary>
    /// Number of pages that had a confidence value; every field stays 0 when this is 0.
    /// </summary>
    public int TotalEvaluated { get; set; }
}

/// <summary>
/// One category of QC rejection, with its count and its share of all counted rejections.
/// </summary>
public class QcErrorCategoryItem
{
    public string Category { get; set; } = string.Empty;
    public int Count { get; set; }
    public double Percent { get; set; }
}

public class ReportService : IDisposable
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Every query method waits on this single-slot semaphore before touching _context and releases
    /// it in finally, so calls on the shared context run one at a time. It is not reentrant, so a
    /// method holding it must not call another method that also waits on it.
    /// </summary>
    private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);

    public ReportService(AppDbContext context)
    {
        // The context is kept for the life of this service and shared by every method.
        _context = context;
    }

    public async Task<List<BatchReportItem>> GetBatchReportItemsAsync(Guid? projectId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        await _dbLock.WaitAsync(ct);
        try
        {
            // Soft-deleted batches never appear. Later filters are added by reassigning the query,
            // and nothing runs until ToListAsync.
            var batchesQuery = _context.Batches.Include(b => b.Project).Where(b => !b.IsDeleted);
            // A null Guid and Guid.Empty both mean all projects.
            if (projectId.HasValue && projectId.Value != Guid.Empty)
                batchesQuery = batchesQuery.Where(b => b.ProjectId == projectId.Value);
            if (fromDate.HasValue)
            {
                // Start is midnight at the beginning of fromDate's day, passed through
                // ToUniversalTime before it is compared with CreatedAt. ToUniversalTime treats a
                // value of Unspecified kind as local time.
                var start = fromDate.Value.Date.ToUniversalTime();
                batchesQuery = batchesQuery.Where(b => b.CreatedAt >= start);
            }
            if (toDate.HasValue)
            {
                // End is the last tick of toDate's day (the next midnight minus one tick), so the
                // whole day is included whatever time toDate carries. A toDate at noon still
                // admits a batch created late that evening.
                var end = toDate.Value.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
                batchesQuery = batchesQuery.Where(b => b.CreatedAt <= end);
            }

            // A single query in which each batch row carries correlated counts. It skips documents
            // that are deleted or IsArchivedByResplit, counts only non-deleted pages, in total and
            // per QC status, and substitutes "N/A" for a missing project and "KTV" for a blank
            // creator. Rows come newest first.
            var batchSelects = await batchesQuery
                .OrderByDescending(b => b.CreatedAt)
                .Select(b => new
                {
                    b.Id,
                    b.Code,
                    ProjectName = b.Project != null ? b.Project.Name : "N/A",
                    CreatedBy = string.IsNullOrWhiteSpace(b.CreatedBy) ? "KTV" : b.CreatedBy,
                    b.CreatedAt,
                    b.Status,
                    DocumentCount = b.Documents.Count(d => !d.IsDeleted && !d.IsArchivedByResplit),
                    TotalPages = b.Documents.Where(d => !d.IsDeleted && !d.IsArchivedByResplit).SelectMany(d => d.Pages).Count(p => !p.IsDeleted),
                    QcApproved = b.Documents.Where(d => !d.IsDeleted && !d.IsArchivedByResplit).SelectMany(d => d.Pages).Count(p => !p.IsDeleted && p.QcStatus == QcStatus.Approved),
                    QcRejected = b.Documents.Where(d => !d.IsDeleted && !d.IsArchivedByResplit).SelectMany(d => d.Pages).Count(p => !p.IsDeleted && p.QcStatus == QcStatus.Rejected),
                    QcNeedsReview = b.Documents.Where(d => !d.IsDeleted && !d.IsArchivedByResplit).SelectMany(d => d.Pages).Count(p => !p.IsDeleted && p.QcStatus == QcStatus.NeedsReview)
                })
                .ToListAsync(ct);

            // A second query averages OcrConfidence per batch over ActiveDigitalPages pages that
            // have a value, limited through a Contains list to the batches just loaded. A batch
            // with no such page gets no dictionary entry.
            var batchIds = batchSelects.Select(b => b.Id).ToList();
            var batchConfDict = await _context.Pages
                .ActiveDigitalPages()
                .Where(p => p.OcrConfidence.HasValue && batchIds.Contains(p.Document.BatchId))
                .GroupBy(p => p.Document.BatchId)
                .Select(g => new { BatchId = g.Key, AvgConf = g.Average(p => p.OcrConfidence!.Value) })
                .ToDictionaryAsync(x => x.BatchId, x => x.AvgConf, ct);

            var result = new List<BatchReportItem>(batchSelects.Count);
            foreach (var b in batchSelects)
            {
                // TryGetValue leaves avgOcr at 0.0 for a batch with no entry, so that batch
                // reports 0 confidence instead of failing.
                batchConfDict.TryGetValue(b.Id, out var avgOcr);
                result.Add(new BatchReportItem
                {
                    BatchId = b.Id,
                    BatchCode = b.Code,
                    ProjectName = b.ProjectName,
                    CreatedBy = b.CreatedBy,
                    CreatedAt = b.CreatedAt,
                    DocumentCount = b.DocumentCount,
                    TotalPages = b.TotalPages,
                    QcApprovedPages = b.QcApproved,
                    QcRejectedPages = b.QcRejected,
                    QcNeedsReviewPages = b.QcNeedsReview,
                    AvgOcrConfidence = Math.Round(avgOcr, 1),
                    Status = b.Status.ToString()
                });
            }
            return result;
        }
        finally
        {
            // Released in finally, so a cancelled or failed query does not leave the semaphore
            // held and block every later call.
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Filters ActiveDigitalPages by project (through Batch) and by page CreatedAt, then counts
    /// documents under matching filters.
    /// </summary>
    public async Task<ProductionPeriodStats> GetProductionPeriodStatsAsync(Guid? projectId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        await _dbLock.WaitAsync(ct);
        try
        {
            var pagesQuery = _context.Pages.ActiveDigitalPages();
            if (projectId.HasValue && projectId.Value != Guid.Empty)
                pagesQuery = pagesQuery.Where(p => p.Document.Batch.ProjectId == projectId.Value);
            if (fromDate.HasValue)
            {
                var start = fromDate.Value.Date.ToUniversalTime();
                pagesQuery = pagesQuery.Where(p => p.CreatedAt >= start);
            }
            if (toDate.HasValue)
            {
                var end = toDate.Value.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
                pagesQuery = pagesQuery.Where(p => p.CreatedAt <= end);
            }

            // Each CountAsync is a separate database round trip over the same composed query.
            var totalPages = await pagesQuery.CountAsync(ct);
            var ocrCompleted = await pagesQuery.CountAsync(p => p.OcrStatus == OcrStatus.Completed, ct);
            var qcApproved = await pagesQuery.CountAsync(p => p.QcStatus == QcStatus.Approved, ct);
            var qcRejected = await pagesQuery.CountAsync(p => p.QcStatus == QcStatus.Rejected, ct);
            
            var avgOcr = 0.0;
            // AverageAsync throws on an empty sequence of non-nullable doubles, so the average is
            // computed only when at least one page has a confidence; otherwise it stays 0.
            if (await pagesQuery.AnyAsync(p => p.OcrConfidence.HasValue, ct))
            {
                avgOcr = await pagesQuery.Where(p => p.OcrConfidence.HasValue).AverageAsync(p => p.OcrConfidence!.Value, ct);
            }

            var totalInspected = qcApproved + qcRejected;
            // For example, 45 approved and 5 rejected give 45/50 = 90.0. When no page is approved
            // or rejected, approved is also 0, so the alternative branch yields 0.0.
            var firstPassYield = totalInspected > 0 ? Math.Round((double)qcApproved / totalInspected * 100, 1) : (totalPages > 0 && qcApproved > 0 ? 100.0 : 0.0);

            // Statistic: completed documents
            var docsQuery = _context.Documents.ActiveDigitalDocuments();
            // Documents are filtered the same way as pages: project through Batch, and period by
            // the document's own CreatedAt.
            if (projectId.HasValue && projectId.Value != Guid.Empty)
                docsQuery = docsQuery.Where(d => d.Batch.ProjectId == projectId.Value);
            if (fromDate.HasValue)
            {
                var start = fromDate.Value.Date.ToUniversalTime();
                docsQuery = docsQuery.Where(d => d.CreatedAt >= start);
            }
            if (toDate.HasValue)
            {
                var end = toDate.Value.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
                docsQuery = docsQuery.Where(d => d.CreatedAt <= end);
            }
            // A document counts if its repository status is SentToRepository or Returned, or if it
            // is both QC-approved and OCR-completed. It counts once even when both conditions
            // hold.
            var readyForArchiveDocs = await docsQuery.CountAsync(d => d.RepositoryStatus == RepositoryStatus.SentToRepository || d.RepositoryStatus == RepositoryStatus.Returned || (d.QcStatus == QcStatus.Approved && d.OcrStatus == OcrStatus.Completed), ct);

            return new ProductionPeriodStats
            {
                PeriodPages = totalPages,
                PeriodOcrCompleted = ocrCompleted,
                PeriodQcApproved = qcApproved,
                PeriodQcRejected = qcRejected,
                FirstPassYieldPercent = firstPassYield,
                ReadyForArchiveDocs = readyForArchiveDocs,
                AvgOcrConfidence = Math.Round(avgOcr, 1)
            };
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Loads the filtered confidence values into memory and sorts them into bands on the client.
    /// </summary>
    public async Task<OcrConfidenceDistribution> GetOcrConfidenceDistributionAsync(Guid? projectId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        await _dbLock.WaitAsync(ct);
        try
        {
            var pagesQuery = _context.Pages.ActiveDigitalPages();
            if (projectId.HasValue && projectId.Value != Guid.Empty)
                pagesQuery = pagesQuery.Where(p => p.Document.Batch.ProjectId == projectId.Value);
            if (fromDate.HasValue)
            {
                var start = fromDate.Value.Date.ToUniversalTime();
                pagesQuery = pagesQuery.Where(p => p.CreatedAt >= start);
            }
            if (toDate.HasValue)
            {
                var end = toDate.Value.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
                pagesQuery = pagesQuery.Where(p => p.CreatedAt <= end);
            }

            // Only pages with a confidence value are fetched, as one double each.
            var confidences = await pagesQuery
                .Where(p => p.OcrConfidence.HasValue)
                .Select(p => p.OcrConfidence!.Value)
                .ToListAsync(ct);

            var total = confidences.Count;
            // An empty period returns an all-zero result instead of dividing by zero below.
            if (total == 0)
            {
                return new OcrConfidenceDistribution();
            }

            // The bands touch without overlapping, so high, medium and low always add up to total.
            // For example, 95, 92, 80 and 60 give high 2 (50.0%), medium 1 (25.0%) and low 1
            // (25.0%), with an average of 81.75 rounded to 81.8.
            var high = confidences.Count(c => c >= 90);
            var medium = confidences.Count(c => c >= 70 && c < 90);
            var low = confidences.Count(c => c < 70);
            var avg = confidences.Average();

            // Each percent is rounded on its own, so the three may not add up to exactly 100;
            // three equal bands give 33.3 each.
            return new OcrConfidenceDistribution
            {
                HighConfidenceCount = high,
                HighConfidencePercent = Math.Round((double)high / total * 100, 1),
                MediumConfidenceCount = medium,
                MediumConfidencePercent = Math.Round((double)medium / total * 100, 1),
                LowConfidenceCount = low,
                LowConfidencePercent = Math.Round((double)low / total * 100, 1),
                AvgConfidence = Math.Round(avg, 1),
                TotalEvaluated = total
            };
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Sorts rejected QC history rows into six fixed categories by keyword, and falls back to
    /// rejected pages' notes when no history row matches.
    /// </summary>
    public async Task<List<QcErrorCategoryItem>> GetQcErrorBreakdownAsync(Guid? projectId, DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        await _dbLock.WaitAsync(ct);
        try
        {
            // Join QcHistory with targets
            var rejectHistoriesQuery = _context.QcHistories.Where(h => !h.IsDeleted && h.Status == QcStatus.Rejected);

            // With a project filter, a history row matches when its TargetType is Page, Document
            // or Batch and its TargetId belongs to that project. The three id sets stay
            // IQueryable, so Contains becomes a subquery instead of loading the ids.
            if (projectId.HasValue && projectId.Value != Guid.Empty)
            {
                var pId = projectId.Value;
                var targetPageIds = _context.Pages.ActiveDigitalPages().Where(p => p.Document.Batch.ProjectId == pId).Select(p => p.Id);
                var targetDocIds = _context.Documents.ActiveDigitalDocuments().Where(d => d.Batch.ProjectId == pId).Select(d => d.Id);
                var targetBatchIds = _context.Batches.Where(b => !b.IsDeleted && b.ProjectId == pId).Select(b => b.Id);

                rejectHistoriesQuery = rejectHistoriesQuery.Where(h => 
                    (h.TargetType == "Page" && targetPageIds.Contains(h.TargetId)) ||
                    (h.TargetType == "Document" && targetDocIds.Contains(h.TargetId)) ||
                    (h.TargetType == "Batch" && targetBatchIds.Contains(h.TargetId))
                );
            }

            // Here the period is tested against when the history row was created, not when its
            // target was created.
            if (fromDate.HasValue)
            {
                var start = fromDate.Value.Date.ToUniversalTime();
                rejectHistoriesQuery = rejectHistoriesQuery.Where(h => h.CreatedAt >= start);
            }
            if (toDate.HasValue)
            {
                var end = toDate.Value.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
                rejectHistoriesQuery = rejectHistoriesQuery.Where(h => h.CreatedAt <= end);
            }

            // Only the three text fields are loaded for keyword matching.
            var rejectNotes = await rejectHistoriesQuery
                .Select(h => new { h.RejectReason, h.ChecklistFlags, h.Notes })
                .ToListAsync(ct);

            // These counters are shared by the history pass and by the fallback pass below.
            int skewAngle = 0;
            int blurContrast = 0;
            int cropCut = 0;
            int rotated = 0;
            int blank = 0;
            int others = 0;

            foreach (var item in rejectNotes)
            {
                // Null fields become empty strings and the three are joined with spaces and
                // lower-cased, so a keyword can be found in any of them.
                var combined = $"{item.RejectReason ?? ""} {item.ChecklistFlags ?? ""} {item.Notes ?? ""}".ToLowerInvariant();

                // The first matching group wins, so the order matters: a rejection that mentions
                // both skew and blur counts only as skew. Each row adds exactly one to one
                // counter.
                if (combined.Contains("nghiêng") || combined.Contains("skew"))
                    skewAngle++;
                else if (combined.Contains("mờ") || combined.Contains("blur") || combined.Contains("sáng") || combined.Contains("tối"))
                    blurContrast++;
                else if (combined.Contains("mất góc") || combined.Contains("mất chữ") || combined.Contains("crop") || combined.Contains("biên"))
                    cropCut++;
                else if (combined.Contains("ngược") || combined.Contains("xoay") || combined.Contains("rotation"))
                    rotated++;
                else if (combined.Contains("trắng") || combined.Contains("blank"))
                    blank++;
                else
                    others++;
            }

            // Fallback to structured QC notes from Pages if QcHistory provides empty data
            if (rejectNotes.Count == 0)
            {
                // Runs only when no history row matched at all. If history rows exist, even rows
                // that all land in others, pages are not consulted.
                var rejectedPagesQuery = _context.Pages
                    .ActiveDigitalPages()
                    .Where(p => p.QcStatus == QcStatus.Rejected);

                if (projectId.HasValue && projectId.Value != Guid.Empty)
                    rejectedPagesQuery = rejectedPagesQuery.Where(p => p.Document.Batch.ProjectId == projectId.Value);

                if (fromDate.HasValue)
                {
                    var start = fromDate.Value.Date.ToUniversalTime();
                    rejectedPagesQuery = rejectedPagesQuery.Where(p => p.CreatedAt >= start);
                }
                if (toDate.HasValue)
                {
                    var end = toDate.Value.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
                    rejectedPagesQuery = rejectedPagesQuery.Where(p => p.CreatedAt <= end);
                }

                // Null notes become empty strings and so count as others.
                var notes = await rejectedPagesQuery
                    .Select(p => p.Notes ?? "")
                    .ToListAsync(ct);

                // The fallback matches a shorter keyword list, all in Vietnamese, with the same
                // first-match order.
                foreach (var note in notes.Select(n => n.ToLowerInvariant()))
                {
                    if (note.Contains("nghiêng"))
                        skewAngle++;
                    else if (note.Contains("mờ") || note.Contains("sáng"))
                        blurContrast++;
                    else if (note.Contains("mất") || note.Contains("biên"))
                        cropCut++;
                    else if (note.Contains("ngược"))
                        rotated++;
                    else if (note.Contains("trắng"))
                        blank++;
                    else
                        others++;
                }
            }

            // Total equals the number of history rows or fallback pages, because each one adds one
            // to exactly one counter.
            var total = skewAngle + blurContrast + cropCut + rotated + blank + others;
            if (total == 0)
            {
                // When nothing was rejected, the result is an empty list instead of six rows of
                // zeros.
                return new List<QcErrorCategoryItem>();
            }

            // Percents are computed against the full total before zero-count categories are
            // dropped. For example, 3 skew and 1 blank out of 4 give only two rows, at 75.0 and
            // 25.0.
            var breakdown = new List<QcErrorCategoryItem>
            {
                new QcErrorCategoryItem { Category = "Nghiêng lệch góc (> 2°)", Count = skewAngle, Percent = Math.Round((double)skewAngle / total * 100, 1) },
                new QcErrorCategoryItem { Category = "Ảnh mờ / Thiếu tương phản", Count = blurContrast, Percent = Math.Round((double)blurContrast / total * 100, 1) },
                new QcErrorCategoryItem { Category = "Mất góc / Mất biên chữ", Count = cropCut, Percent = Math.Round((double)cropCut / total * 100, 1) },
                new QcErrorCategoryItem { Category = "Ngược chiều tài liệu", Count = rotated, Percent = Math.Round((double)rotated / total * 100, 1) },
                new QcErrorCategoryItem { Category = "Trang trắng chưa loại bỏ", Count = blank, Percent = Math.Round((double)blank / total * 100, 1) },
                new QcErrorCategoryItem { Category = "Lỗi quy cách khác", Count = others, Percent = Math.Round((double)others / total * 100, 1) }
            }.Where(c => c.Count > 0).ToList();

            // Largest count first. OrderByDescending is stable, so ties keep the fixed category
            // order above.
            return breakdown.OrderByDescending(c => c.Count).ToList();
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Always wraps the value in double quotes and doubles any embedded quote, so commas and line
    /// breaks stay inside the field; for example, a"b becomes "a""b". Null or empty input gives
    /// just a pair of quotes.
    /// </summary>
    private static string EscapeCsvField(string value)
    {
        if (string.IsNullOrEmpty(value)) return "\"\"";
        return $"\"{value.Replace("\"", "\"\"")}\"";
    }

    /// <summary>
    /// Writes one header line and one line per batch, in the newest-first order that
    /// GetBatchReportItemsAsync returns. Text columns go through EscapeCsvField, while numbers are
    /// written unquoted with invariant culture, so decimals always use a dot.
    /// </summary>
    public async Task<string> ExportDetailedReportCsvAsync(Guid? projectId, DateTime? fromDate, DateTime? toDate, string outputPath, CancellationToken ct = default)
    {
        // The semaphore is taken and released inside the called method; this method makes no
        // database call of its own.
        var items = await GetBatchReportItemsAsync(projectId, fromDate, toDate, ct);
        
        var sb = new List<string>();
        // CSV Headers representing the detailed report columns
        sb.Add("\"Mã lô\",\"Dự án\",\"Kỹ thuật viên\",\"Ngày tạo\",\"Số hồ sơ\",\"Tổng số trang\",\"Trang đạt QC\",\"Trang lỗi QC\",\"Trang chờ duyệt\",\"Tỷ lệ duyệt (%)\",\"Điểm OCR TB (%)\",\"Trạng thái lô\"");
        
        foreach (var i in items)
        {
            sb.Add(string.Join(",", 
                EscapeCsvField(i.BatchCode), 
                EscapeCsvField(i.ProjectName), 
                EscapeCsvField(i.CreatedBy), 
                EscapeCsvField(i.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)), 
                i.DocumentCount.ToString(System.Globalization.CultureInfo.InvariantCulture), 
                i.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture), 
                i.QcApprovedPages.ToString(System.Globalization.CultureInfo.InvariantCulture), 
                i.QcRejectedPages.ToString(System.Globalization.CultureInfo.InvariantCulture), 
                i.QcNeedsReviewPages.ToString(System.Globalization.CultureInfo.InvariantCulture), 
                i.QcPassRate.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), 
                i.AvgOcrConfidence.ToString("F1", System.Globalization.CultureInfo.InvariantCulture), 
                EscapeCsvField(i.Status)
            ));
        }
        
        // GetDirectoryName gives null or empty for a bare file name, and then nothing is created.
        // CreateDirectory does nothing for a folder that already exists.
        var dir = System.IO.Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

        // Writes a UTF-8 byte order mark, so readers that rely on it decode the non-ASCII header
        // text as UTF-8.
        var encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        // WriteAllLinesAsync creates the file or overwrites an existing one.
        await System.IO.File.WriteAllLinesAsync(outputPath, sb, encoding, ct);
        return outputPath;
    }

    /// <summary>
    /// Combines per-batch rows and period stats into one XLSX sheet through ExcelExportHelper. The
    /// two report queries run one after another, and each takes the semaphore on its own.
    /// </summary>
    public async Task<string> ExportDetailedReportXlsxAsync(Guid? projectId, DateTime? fromDate, DateTime? toDate, string outputPath, CancellationToken ct = default)
    {
        var items = await GetBatchReportItemsAsync(projectId, fromDate, toDate, ct);
        var stats = await GetProductionPeriodStatsAsync(projectId, fromDate, toDate, ct);

        // Lấy tên dự án (Project Name) hoặc hình thức (Form) đại diện cho hồ sơ
        string projectName = "Tất cả dự án";
        if (projectId.HasValue && projectId.Value != Guid.Empty)
        {
            // If no project has this id, the default all-projects label stays.
            var project = await _context.Projects.FirstOrDefaultAsync(x => x.Id == projectId.Value, ct);
            if (project != null)
            {
                projectName = project.Name;
            }
        }
        else
        {
            // Kiểm tra xem danh sách lô trong kỳ chỉ thuộc 1 dự án duy nhất hay không
            var distinctProjects = items.Select(i => i.ProjectName).Where(p => !string.IsNullOrEmpty(p) && p != "N/A").Distinct().ToList();
            // Without a project filter, the label becomes the project name only when all rows
            // share a single real name. "N/A" rows are ignored, and zero names or several names
            // keep the default.
            if (distinctProjects.Count == 1)
            {
                projectName = distinctProjects[0];
            }
        }

        // A missing bound shows a placeholder label on that side.
        var periodStr = $"{fromDate?.ToString("dd/MM/yyyy") ?? "Từ trước"} - {toDate?.ToString("dd/MM/yyyy") ?? "Hiện tại"}";

        // Label and value pairs taken from the period stats. N0 with invariant culture writes
        // counts with comma thousands separators, such as 12,345.
        var summaryItems = new List<(string Label, string Value)>
        {
            ("Sản lượng trang trong kỳ", stats.PeriodPages.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
            ("Điểm tin cậy OCR TB", $"{stats.AvgOcrConfidence:F1}%"),
            ("Tỷ lệ đạt chuẩn QC", $"{stats.FirstPassYieldPercent:F1}%"),
            ("Hồ sơ hoàn thiện", stats.ReadyForArchiveDocs.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
        };

        // Thirteen column titles, matching the thirteen cells of every data row and of the summary
        // row.
        var headers = new List<string>
        {
            "STT", "Dự án", "Mã lô", "Kỹ thuật viên", "Ngày tạo", "Số hồ sơ", "Tổng số trang", "Trang đạt QC", "Trang lỗi QC", "Trang chờ duyệt", "Tỷ lệ duyệt (%)", "Điểm OCR TB (%)", "Trạng thái lô"
        };

        // Groups rows by project name using a case-insensitive Vietnamese-culture comparison, with
        // the newest batch first inside each project.
        var sortedItems = items
            .OrderBy(i => i.ProjectName, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("vi-VN"), true))
            .ThenByDescending(i => i.CreatedAt)
            .ToList();

        var rows = new List<IReadOnlyList<string>>(sortedItems.Count);
        // Row numbers follow the sorted order and start at 1.
        int stt = 1;
        int sumDocCount = 0;
        int sumTotalPages = 0;
        int sumApprovedPages = 0;
        int sumRejectedPages = 0;
        int sumNeedsReviewPages = 0;

        foreach (var item in sortedItems)
        {
            // Running totals for the summary row are accumulated in the same pass.
            sumDocCount += item.DocumentCount;
            sumTotalPages += item.TotalPages;
            sumApprovedPages += item.QcApprovedPages;
            sumRejectedPages += item.QcRejectedPages;
            sumNeedsReviewPages += item.QcNeedsReviewPages;

            rows.Add(new List<string>
            {
                stt.ToString(),
                item.ProjectName,
                item.BatchCode,
                item.CreatedBy,
                item.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                item.DocumentCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.QcApprovedPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.QcRejectedPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.QcNeedsReviewPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
                item.QcPassRate.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                item.AvgOcrConfidence.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
                item.Status
            });
            stt++;
        }

        // This is the pass rate of the summed pages, not an average of per-batch rates. For
        // example, 9/10 and 10/90 give 19/100 = 19.0, whereas averaging 90.0 and 11.1 would give
        // about 50.6.
        var totalPassRate = sumTotalPages > 0 ? Math.Round((double)sumApprovedPages / sumTotalPages * 100, 1) : 0;
        // The average OCR value comes from the period stats, which filter ActiveDigitalPages by
        // page CreatedAt, so it need not equal the mean of the batch column.
        var totalAvgOcr = stats.AvgOcrConfidence;

        // Blank strings keep the summary cells aligned with the headers.
        var summaryRow = new List<string>
        {
            "TỔNG CỘNG",
            "",
            $"{sortedItems.Count} lô",
            "",
            "",
            sumDocCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sumTotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sumApprovedPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sumRejectedPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sumNeedsReviewPages.ToString(System.Globalization.CultureInfo.InvariantCulture),
            totalPassRate.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
            totalAvgOcr.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
            ""
        };

        // All sheet layout and file writing is left to ExcelExportHelper; this method then returns
        // the path it was given.
        ExcelExportHelper.CreateDetailedReportXlsx(
            outputPath,
            "BÁO CÁO THỐNG KÊ SỐ HÓA & NGHIỆM THU TÀI LIỆU",
            projectName,
            periodStr,
            summaryItems,
            headers,
            rows,
            summaryRow,
            sheetName: "BaoCao_NghiemThu"
        );

        return outputPath;
    }

    /// <summary>
    /// The Guid converts to Guid? implicitly, so Guid.Empty exports every project; no date bounds
    /// are applied.
    /// </summary>
    public async Task<string> ExportBatchPerformanceCsvAsync(Guid projectId, string outputPath, CancellationToken ct = default)
    {
        return await ExportDetailedReportCsvAsync(projectId, null, null, outputPath, ct);
    }

    /// <summary>
    /// Page counts per QC status for one project, always including a Total entry.
    /// </summary>
    public async Task<Dictionary<string, int>> GetQcStatsSummaryAsync(Guid projectId, CancellationToken ct = default)
    {
        await _dbLock.WaitAsync(ct);
        try
        {
            // Only the status column is loaded, and the counting happens in memory.
            var pages = await _context.Pages
                .ActiveDigitalPages()
                .Where(p => p.Document.Batch.ProjectId == projectId)
                .Select(p => p.QcStatus)
                .ToListAsync(ct);

            // Total is the count of all loaded pages, so it can exceed the sum of the four named
            // entries if a page has any other QcStatus value.
            return new Dictionary<string, int>
            {
                { "Pending", pages.Count(p => p == QcStatus.Pending) },
                { "NeedsReview", pages.Count(p => p == QcStatus.NeedsReview) },
                { "Approved", pages.Count(p => p == QcStatus.Approved) },
                { "Rejected", pages.Count(p => p == QcStatus.Rejected) },
                { "Total", pages.Count }
            };
        }
        finally
        {
            _dbLock.Release();
        }
    }

    /// <summary>
    /// Disposes only the semaphore; the injected context belongs to whoever supplied it. A call
    /// made after Dispose fails when it tries to wait on the disposed semaphore.
    /// </summary>
    public void Dispose()
    {
        _dbLock.Dispose();
    }
}
