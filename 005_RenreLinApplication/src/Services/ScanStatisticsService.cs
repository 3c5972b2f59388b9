/*
 * Persists and reads back scan-session statistics: a session row with per-stage timings, page
 * counters and a JSON list of steps, plus one row per scanned page. Every public method opens its
 * own DI scope, resolves a fresh AppDbContext and disposes both when it returns, so no context or
 * tracking state is kept between calls. SaveAsync writes a snapshot through the private mapping
 * helpers and step serializer. The read methods share ApplyFilter and map entities back into
 * snapshots, summaries or one aggregate. The aggregate's confidence is weighted by each session's
 * OCR page count.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

public class ScanStatisticsService : IScanStatisticsService
{
    /// <summary>
    /// Shared by SerializeSteps and DeserializeSteps: steps are written with camelCase names and
    /// read case-insensitively, so JSON with either casing loads.
    /// </summary>
    private static readonly JsonSerializerOptions StepsJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Used instead of one injected context, so every call gets its own short-lived AppDbContext.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ScanStatisticsService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Upserts a session and fully replaces its page rows in one transaction; a null snapshot
    /// returns Guid.Empty, and any failure returns the snapshot's Id just as a success does, so
    /// callers cannot tell from the result whether the row was written.
    /// </summary>
    public async Task<Guid> SaveAsync(ScanStatisticsSnapshot snapshot, CancellationToken ct = default)
    {
        if (snapshot == null)
            return Guid.Empty;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Serialized before the transaction opens; a serialization error yields null StepsJson
            // rather than an exception.
            var stepsJson = SerializeSteps(snapshot.Steps);

            // Disposing this transaction without a commit rolls it back, so an error in the
            // lookup, delete or insert leaves the previous rows unchanged.
            await using var transaction = await db.Database.BeginTransactionAsync(ct);

            var sessionEntity = await db.ScanStatisticsSessions
                .FirstOrDefaultAsync(s => s.Id == snapshot.Id, ct);

            // An unknown Id inserts a new session; a known Id updates it in place and stamps
            // UpdatedAt, which ApplySnapshot does not touch.
            if (sessionEntity == null)
            {
                sessionEntity = new ScanStatisticsSession
                {
                    Id = snapshot.Id,
                };
                db.ScanStatisticsSessions.Add(sessionEntity);
            }
            else
            {
                sessionEntity.UpdatedAt = DateTime.UtcNow;
            }

            ApplySnapshot(sessionEntity, snapshot, stepsJson);

            // Old pages are deleted and the snapshot's pages inserted, rather than matched row by
            // row. A snapshot with fewer pages therefore shrinks the stored set, and a null Pages
            // list clears it.
            var existingPages = await db.ScanStatisticsPages
                .Where(p => p.SessionId == snapshot.Id)
                .ToListAsync(ct);

            if (existingPages.Count > 0)
                db.ScanStatisticsPages.RemoveRange(existingPages);

            foreach (var page in snapshot.Pages ?? new List<ScanPageStatistics>())
            {
                db.ScanStatisticsPages.Add(CreatePageEntity(snapshot.Id, page));
            }

            // Deletes, inserts and the session change go to the database in this one call, and the
            // commit follows it.
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            return snapshot.Id;
        }
        catch (Exception)
        {
            // БД статистики может быть недоступна
            // сканирование и обработка не прерываются ошибкой сохранения метрик
            return snapshot.Id;
        }
    }

    /// <summary>
    /// Returns null for an unknown id; pages come back ordered by Sequence, with Id breaking ties
    /// between equal sequences so the order is stable.
    /// </summary>
    public async Task<ScanStatisticsSnapshot> GetSessionAsync(Guid id, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var session = await db.ScanStatisticsSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == id, ct);

        if (session == null)
            return null;

        var pages = await db.ScanStatisticsPages
            .AsNoTracking()
            .Where(p => p.SessionId == id)
            .OrderBy(p => p.Sequence)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);

        return MapToSnapshot(session, pages);
    }

    /// <summary>
    /// Newest sessions first by StartedAt, then CreatedAt. The filter's Limit is clamped to 1..500,
    /// so a Limit of 0 returns one row and 1000 returns 500.
    /// </summary>
    public async Task<IReadOnlyList<ScanStatisticsSummary>> GetRecentSessionsAsync(
        ScanStatisticsFilter filter = null,
        CancellationToken ct = default)
    {
        filter ??= new ScanStatisticsFilter();
        var limit = Math.Clamp(filter.Limit, 1, 500);

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var query = ApplyFilter(db.ScanStatisticsSessions.AsNoTracking(), filter);

        var entities = await query
            .OrderByDescending(s => s.StartedAt)
            .ThenByDescending(s => s.CreatedAt)
            .Take(limit)
            .ToListAsync(ct);

        return entities.Select(MapToSummary).ToList();
    }

    /// <summary>
    /// Loads only the summed columns of every matching session and totals them in memory. With no
    /// matches the counts and totals are zero and AverageOcrConfidence is null.
    /// </summary>
    public async Task<ScanStatisticsAggregate> GetAggregateAsync(
        ScanStatisticsFilter filter = null,
        CancellationToken ct = default)
    {
        filter ??= new ScanStatisticsFilter();

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var query = ApplyFilter(db.ScanStatisticsSessions.AsNoTracking(), filter);

        var sums = await query
            .Select(s => new
            {
                s.PagesReceived,
                s.PagesFailed,
                s.ScanDurationMs,
                s.ProcessingDurationMs,
                s.OcrDurationMs,
                s.ProcessingPageMsTotal,
                s.OcrPageMsTotal,
                s.AverageOcrConfidence,
                s.PagesOcrCompleted,
            })
            .ToListAsync(ct);

        return new ScanStatisticsAggregate
        {
            SessionCount = sums.Count,
            PageCount = sums.Sum(r => r.PagesReceived),
            FailedPageCount = sums.Sum(r => r.PagesFailed),
            TotalScanMs = sums.Sum(r => r.ScanDurationMs),
            TotalProcessingMs = sums.Sum(r => r.ProcessingDurationMs),
            TotalOcrMs = sums.Sum(r => r.OcrDurationMs),
            TotalProcessingPageMs = sums.Sum(r => r.ProcessingPageMsTotal),
            TotalOcrPageMs = sums.Sum(r => r.OcrPageMsTotal),
            AverageOcrConfidence = ComputeWeightedConfidence(sums.Select(r => (r.AverageOcrConfidence, r.PagesOcrCompleted)))
        };
    }

    /// <summary>
    /// Finds the newest session for a document or a batch; with neither id given it returns null
    /// without opening a scope.
    /// </summary>
    public async Task<ScanStatisticsSnapshot> GetLatestAsync(
        Guid? documentId,
        Guid? batchId,
        CancellationToken ct = default)
    {
        if (documentId == null && batchId == null)
            return null;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        ScanStatisticsSession entity = null;

        // When documentId is given, the batch branch below is skipped even if this search finds
        // nothing, so batchId is only used when documentId is null.
        if (documentId != null)
        {
            var docId = documentId.Value;
            // A document's sessions are those with at least one page row whose PageId belongs to
            // one of its pages; this query is not run here but becomes a subquery of the next one.
            var documentSessionIds = db.ScanStatisticsPages
                .Where(sp => sp.PageId != null)
                .Join(db.Pages.Where(p => p.DocumentId == docId), sp => sp.PageId.Value, p => p.Id, (sp, _) => sp.SessionId);

            entity = await db.ScanStatisticsSessions
                .AsNoTracking()
                .Where(s => documentSessionIds.Contains(s.Id))
                .OrderByDescending(s => s.StartedAt)
                .ThenByDescending(s => s.CreatedAt)
                .FirstOrDefaultAsync(ct);
        }

        if (entity == null && documentId == null && batchId != null)
        {
            var bid = batchId.Value;
            entity = await db.ScanStatisticsSessions
                .AsNoTracking()
                .Where(s => s.BatchId == bid)
                .OrderByDescending(s => s.StartedAt)
                .ThenByDescending(s => s.CreatedAt)
                .FirstOrDefaultAsync(ct);
        }

        // Pages are loaded in the same order as in GetSessionAsync.
        if (entity == null)
            return null;

        var pages = await db.ScanStatisticsPages
            .AsNoTracking()
            .Where(p => p.SessionId == entity.Id)
            .OrderBy(p => p.Sequence)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);

        return MapToSnapshot(entity, pages);
    }

    /// <summary>
    /// Each non-null filter field adds one more condition, combined with AND. The From and To
    /// bounds are inclusive on StartedAt. Values are copied into locals so the query is built on
    /// plain values rather than on the nullable wrappers.
    /// </summary>
    private static IQueryable<ScanStatisticsSession> ApplyFilter(
        IQueryable<ScanStatisticsSession> query,
        ScanStatisticsFilter filter)
    {
        if (filter.ProjectId != null)
        {
            var projectId = filter.ProjectId.Value;
            query = query.Where(s => s.ProjectId == projectId);
        }

        if (filter.BatchId != null)
        {
            var batchId = filter.BatchId.Value;
            query = query.Where(s => s.BatchId == batchId);
        }

        if (filter.From != null)
        {
            var from = filter.From.Value;
            query = query.Where(s => s.StartedAt >= from);
        }

        if (filter.To != null)
        {
            var to = filter.To.Value;
            query = query.Where(s => s.StartedAt <= to);
        }

        // A blank or whitespace name adds no condition; otherwise the trimmed name must equal
        // ScannerName exactly, so " A " matches "A".
        if (!string.IsNullOrWhiteSpace(filter.ScannerName))
        {
            var scannerName = filter.ScannerName.Trim();
            query = query.Where(s => s.ScannerName == scannerName);
        }

        return query;
    }

    /// <summary>
    /// Copies every snapshot field onto the entity, overwriting earlier values on an update; Id,
    /// CreatedAt and UpdatedAt are left as they are.
    /// </summary>
    private static void ApplySnapshot(
        ScanStatisticsSession entity,
        ScanStatisticsSnapshot snapshot,
        string stepsJson)
    {
        entity.ScanSessionId = snapshot.ScanSessionId;
        entity.ProjectId = snapshot.ProjectId;
        entity.BatchId = snapshot.BatchId;
        entity.ProjectCode = snapshot.ProjectCode;
        entity.BatchCode = snapshot.BatchCode;
        entity.ScannerName = snapshot.ScannerName;
        entity.IsDuplex = snapshot.IsDuplex;
        entity.Dpi = snapshot.Dpi;
        entity.Status = snapshot.Status;
        entity.StartedAt = snapshot.StartedAt;
        entity.ScanCompletedAt = snapshot.ScanCompletedAt;
        entity.ProcessingCompletedAt = snapshot.ProcessingCompletedAt;
        entity.OcrCompletedAt = snapshot.OcrCompletedAt;
        entity.ScanDurationMs = snapshot.ScanDurationMs;
        entity.ProcessingDurationMs = snapshot.ProcessingDurationMs;
        entity.OcrDurationMs = snapshot.OcrDurationMs;
        entity.TotalDurationMs = snapshot.TotalDurationMs;
        entity.PrepareDurationMs = snapshot.PrepareDurationMs;
        entity.ProcessingTailDurationMs = snapshot.ProcessingTailDurationMs;
        entity.OtherDurationMs = snapshot.OtherDurationMs;
        entity.AnalysisDurationMs = snapshot.AnalysisDurationMs;
        entity.ReSplitDurationMs = snapshot.ReSplitDurationMs;
        entity.QueueWaitTotalMs = snapshot.QueueWaitTotalMs;
        entity.ProcessingPageMsTotal = snapshot.ProcessingPageMsTotal;
        entity.OcrPageMsTotal = snapshot.OcrPageMsTotal;
        entity.PagesReceived = snapshot.PagesReceived;
        entity.PagesProcessed = snapshot.PagesProcessed;
        entity.PagesFailed = snapshot.PagesFailed;
        entity.PagesBlank = snapshot.PagesBlank;
        entity.PagesOcrCompleted = snapshot.PagesOcrCompleted;
        entity.PagesOcrFailed = snapshot.PagesOcrFailed;
        entity.AverageOcrConfidence = snapshot.AverageOcrConfidence;
        entity.ErrorSummary = snapshot.ErrorSummary;
        entity.StepsJson = stepsJson;
    }

    /// <summary>
    /// Builds a new page row tied to sessionId; its own Id is not set here.
    /// </summary>
    private static ScanStatisticsPage CreatePageEntity(Guid sessionId, ScanPageStatistics page)
    {
        return new ScanStatisticsPage
        {
            SessionId = sessionId,
            Sequence = page.Sequence,
            PageId = page.PageId,
            PageNumber = page.PageNumber,
            ScanDurationMs = page.ScanDurationMs,
            QueueWaitMs = page.QueueWaitMs,
            ProcessingDurationMs = page.ProcessingDurationMs,
            OcrDurationMs = page.OcrDurationMs,
            ProcessingSucceeded = page.ProcessingSucceeded,
            OcrSucceeded = page.OcrSucceeded,
            OcrConfidence = page.OcrConfidence,
            IsBlank = page.IsBlank,
            FailureStage = page.FailureStage,
        };
    }

    /// <summary>
    /// Rebuilds a snapshot from stored rows and may derive OtherDurationMs. When prepare,
    /// processing-tail and other durations are all zero, it takes total minus scan minus OCR and
    /// uses that only if it exceeds 1,000 ms. For example, 12,000 − 5,000 − 4,000 gives 3,000,
    /// which is used, while a result of 900 leaves it at 0. The stored row itself is never changed.
    /// </summary>
    private static ScanStatisticsSnapshot MapToSnapshot(
        ScanStatisticsSession entity,
        IReadOnlyList<ScanStatisticsPage> pages)
    {
        var otherDurationMs = entity.OtherDurationMs;
        if (entity.PrepareDurationMs == 0 &&
            entity.ProcessingTailDurationMs == 0 &&
            otherDurationMs == 0)
        {
            var fallbackOther = entity.TotalDurationMs - entity.ScanDurationMs - entity.OcrDurationMs;
            if (fallbackOther > 1_000)
                otherDurationMs = fallbackOther;
        }

        return new ScanStatisticsSnapshot
        {
            Id = entity.Id,
            ScanSessionId = entity.ScanSessionId,
            ProjectId = entity.ProjectId,
            BatchId = entity.BatchId,
            ProjectCode = entity.ProjectCode,
            BatchCode = entity.BatchCode,
            ScannerName = entity.ScannerName,
            IsDuplex = entity.IsDuplex,
            Dpi = entity.Dpi,
            Status = entity.Status,
            StartedAt = entity.StartedAt,
            ScanCompletedAt = entity.ScanCompletedAt,
            ProcessingCompletedAt = entity.ProcessingCompletedAt,
            OcrCompletedAt = entity.OcrCompletedAt,
            ScanDurationMs = entity.ScanDurationMs,
            ProcessingDurationMs = entity.ProcessingDurationMs,
            OcrDurationMs = entity.OcrDurationMs,
            TotalDurationMs = entity.TotalDurationMs,
            PrepareDurationMs = entity.PrepareDurationMs,
            ProcessingTailDurationMs = entity.ProcessingTailDurationMs,
            OtherDurationMs = otherDurationMs,
            AnalysisDurationMs = entity.AnalysisDurationMs,
            ReSplitDurationMs = entity.ReSplitDurationMs,
            QueueWaitTotalMs = entity.QueueWaitTotalMs,
            ProcessingPageMsTotal = entity.ProcessingPageMsTotal,
            OcrPageMsTotal = entity.OcrPageMsTotal,
            PagesReceived = entity.PagesReceived,
            PagesProcessed = entity.PagesProcessed,
            PagesFailed = entity.PagesFailed,
            PagesBlank = entity.PagesBlank,
            PagesOcrCompleted = entity.PagesOcrCompleted,
            PagesOcrFailed = entity.PagesOcrFailed,
            AverageOcrConfidence = entity.AverageOcrConfidence,
            ErrorSummary = entity.ErrorSummary,
            Steps = DeserializeSteps(entity.StepsJson),
            Pages = pages.Select(p => new ScanPageStatistics
            {
                Sequence = p.Sequence,
                PageId = p.PageId,
                PageNumber = p.PageNumber,
                ScanDurationMs = p.ScanDurationMs,
                QueueWaitMs = p.QueueWaitMs,
                ProcessingDurationMs = p.ProcessingDurationMs,
                OcrDurationMs = p.OcrDurationMs,
                ProcessingSucceeded = p.ProcessingSucceeded,
                OcrSucceeded = p.OcrSucceeded,
                OcrConfidence = p.OcrConfidence,
                IsBlank = p.IsBlank,
                FailureStage = p.FailureStage,
            }).ToList()
        };
    }

    /// <summary>
    /// Flattened row for session lists; it has no steps, pages or breakdown durations.
    /// </summary>
    private static ScanStatisticsSummary MapToSummary(ScanStatisticsSession entity)
    {
        return new ScanStatisticsSummary
        {
            Id = entity.Id,
            ProjectId = entity.ProjectId,
            BatchId = entity.BatchId,
            ProjectCode = entity.ProjectCode,
            BatchCode = entity.BatchCode,
            ScannerName = entity.ScannerName,
            IsDuplex = entity.IsDuplex,
            Dpi = entity.Dpi,
            Status = entity.Status,
            StartedAt = entity.StartedAt,
            FinishedAt = entity.OcrCompletedAt ?? entity.ProcessingCompletedAt ?? entity.ScanCompletedAt,
            ScanDurationMs = entity.ScanDurationMs,
            ProcessingDurationMs = entity.ProcessingDurationMs,
            OcrDurationMs = entity.OcrDurationMs,
            TotalDurationMs = entity.TotalDurationMs,
            PagesReceived = entity.PagesReceived,
            PagesProcessed = entity.PagesProcessed,
            PagesFailed = entity.PagesFailed,
            PagesBlank = entity.PagesBlank,
            PagesOcrCompleted = entity.PagesOcrCompleted,
            AverageOcrConfidence = entity.AverageOcrConfidence,
            ProcessingPageMsTotal = entity.ProcessingPageMsTotal,
            OcrPageMsTotal = entity.OcrPageMsTotal,
        };
    }

    /// <summary>
    /// Null or empty steps give null JSON, which DeserializeSteps turns back into an empty list. A
    /// serializer exception also gives null, so steps are lost but the save goes on.
    /// </summary>
    private static string SerializeSteps(IReadOnlyCollection<ScanStepStatistics> steps)
    {
        if (steps == null || steps.Count == 0)
            return null;

        try
        {
            return JsonSerializer.Serialize(steps, StepsJsonOptions);
        }
        catch (Exception)
        {
            // Ошибки JSON не должны прерывать сохранение статистики
            return null;
        }
    }

    /// <summary>
    /// Returns an empty list on blank input, on a JSON null literal and on malformed JSON, so
    /// callers can enumerate Steps without null checks.
    /// </summary>
    private static List<ScanStepStatistics> DeserializeSteps(string stepsJson)
    {
        if (string.IsNullOrWhiteSpace(stepsJson))
            return new List<ScanStepStatistics>();

        try
        {
            return JsonSerializer.Deserialize<List<ScanStepStatistics>>(stepsJson, StepsJsonOptions)
                   ?? new List<ScanStepStatistics>();
        }
        catch (Exception)
        {
            return new List<ScanStepStatistics>();
        }
    }

    /// <summary>
    /// Averages per-session confidence weighted by each session's completed OCR pages; sessions
    /// with null confidence are ignored.
    /// </summary>
    private static double? ComputeWeightedConfidence(IEnumerable<(double? Conf, int OcrDone)> rows)
    {
        double weightedSum = 0;
        long weightSum = 0;
        double simpleSum = 0;
        int simpleCount = 0;

        foreach (var row in rows)
        {
            // The simple sum counts every session that has a confidence, including those with zero
            // OCR pages. Only sessions with OCR pages feed the weighted sum.
            if (row.Conf == null)
                continue;

            var conf = row.Conf.Value;
            simpleSum += conf;
            simpleCount++;

            if (row.OcrDone > 0)
            {
                weightedSum += conf * row.OcrDone;
                weightSum += row.OcrDone;
            }
        }

        // No session had a confidence, so there is nothing to average.
        if (simpleCount == 0)
            return null;

        // For example, (80, 10 pages), (60, 30 pages) and (90, 0 pages) give (800 + 1800) / 40 =
        // 65; the 90 is ignored. If every weight is zero, the plain mean is used instead, so (70,
        // 0) and (90, 0) give 80. The result is clamped to 0..100.
        var overall = weightSum > 0 ? weightedSum / weightSum : simpleSum / simpleCount;
        return Math.Clamp(overall, 0, 100);
    }
}
