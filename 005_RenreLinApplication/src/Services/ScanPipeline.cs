/*
 * Takes scanned page images from a scan callback, queues them on a bounded channel, and analyses
 * them one at a time on a background loop. As it goes, it stores each page, its analysis fields
 * and the boundary with the previous page to the database. StartSessionAsync must run first to
 * create the session and start the loop; EnqueuePageAsync feeds pages in; FinishScanAsync drains
 * the queue and writes the final counts and status. Pages, analysis results and boundaries are
 * also kept in in-memory lists that the loop appends to and the getters expose.
 * RecoverSessionAsync can later reload a failed session from the database.
 */
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Persistence;

namespace RenreLin.Application.Services;

/// <summary>
/// Event-driven page analysis pipeline.
/// Scan callback → Channel → Analysis → SQLite checkpoint → PageAnalysisResult.
/// </summary>
public class ScanPipeline : IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly PageAnalyzer _pageAnalyzer;
    private readonly SeparationRuleEngine _ruleEngine;

    /// <summary>
    /// This is non-null from StartSessionAsync until FinishScanAsync or Dispose; while it is set, a
    /// second start is refused and EnqueuePageAsync accepts pages.
    /// </summary>
    private Channel<RawPageInput>? _channel;
    private Task? _processingTask;
    private CancellationTokenSource? _cts;
    private ScanSession? _currentSession;
    private SeparationProfile? _currentProfile;
    private string? _projectCode;
    /// <summary>
    /// _sessionPages and _analysisResults are parallel lists: entry i of each describes the same
    /// page, in processing order, and step 4 relies on this to pair a page with its analysis.
    /// </summary>
    private readonly List<RawPage> _sessionPages = new();
    private readonly List<PageBoundary> _sessionBoundaries = new();
    private readonly List<PageAnalysisResult> _analysisResults = new();

    public event Action<PipelineProgress>? ProgressChanged;
    public event Action<ScanSession>? PipelineCompleted;

    public PipelineProgress CurrentProgress
    {
        // Returns the shared instance, not a copy like the one NotifyProgress sends, so fields
        // read after the lock is released can still change while the loop runs.
        get { lock (_progressLock) return _progress; }
    }
    private readonly object _progressLock = new();
    private PipelineProgress _progress = new();

    public ScanPipeline(
        IServiceScopeFactory scopeFactory,
        PageAnalyzer pageAnalyzer,
        SeparationRuleEngine ruleEngine)
    {
        _scopeFactory = scopeFactory;
        _pageAnalyzer = pageAnalyzer;
        _ruleEngine = ruleEngine;
    }

    /// <summary>
    /// Start a new scan session. Returns the created session.
    /// </summary>
    public async Task<ScanSession> StartSessionAsync(
        Guid batchId,
        SeparationProfile profile,
        string? projectCode = null,
        string? scannerName = null,
        bool isDuplex = false,
        int channelCapacity = 32)
    {
        // Only one session runs at a time: the channel is cleared only by FinishScanAsync or
        // Dispose, and until then any new start throws.
        if (_channel != null)
            throw new InvalidOperationException("Pipeline already running. Stop current session first.");

        _currentProfile = profile;
        _projectCode = projectCode;
        // State from any earlier session is discarded here, before the database work, so the new
        // session starts with empty lists and zeroed counters.
        _sessionPages.Clear();
        _sessionBoundaries.Clear();
        _analysisResults.Clear();
        _progress = new PipelineProgress();

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // The profile is linked only when it has a non-empty id that already exists in the
        // database; otherwise the link is left null while the profile version is still recorded.
        // Either way, the in-memory profile is the one passed to analysis.
        Guid? profileId = (profile.Id != Guid.Empty && await db.SeparationProfiles.AnyAsync(p => p.Id == profile.Id))
            ? profile.Id
            : null;

        _currentSession = new ScanSession
        {
            BatchId = batchId,
            SeparationProfileId = profileId,
            SeparationProfileVersion = profile.ProfileVersion,
            Status = ScanSessionStatus.Scanning,
            ScannerName = scannerName,
            IsDuplex = isDuplex,
        };

        db.ScanSessions.Add(_currentSession);
        // The session row is saved before the loop starts, so the pages and boundaries the loop
        // writes reference a stored session.
        await db.SaveChangesAsync();

        // With FullMode Wait, once channelCapacity pages (32 by default) are queued,
        // EnqueuePageAsync waits until the loop reads one; several writers may enqueue, but only
        // the single processing loop reads.
        _channel = Channel.CreateBounded<RawPageInput>(new BoundedChannelOptions(channelCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = false,
            SingleReader = true
        });

        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool. It ends when the writer is completed and the queue is
        // empty, or when _cts is cancelled.
        _processingTask = Task.Run(() => ProcessPagesAsync(_cts.Token));

        return _currentSession;
    }

    /// <summary>
    /// Enqueue a page from the scan callback.
    /// </summary>
    public async Task<bool> EnqueuePageAsync(
        string imageFilePath,
        int scanSequence,
        int width,
        int height,
        int dpi,
        string side = "Front",
        long fileSize = 0,
        CancellationToken ct = default)
    {
        // Returns false rather than throwing when no session is running, including after
        // FinishScanAsync has cleared the channel.
        if (_channel == null || _currentSession == null)
            return false;

        var input = new RawPageInput
        {
            ImageFilePath = imageFilePath,
            ScanSequence = scanSequence,
            Width = width,
            Height = height,
            Dpi = dpi,
            Side = side,
            FileSize = fileSize,
        };

        // This may wait while the channel is full, and cancelling ct aborts the wait. If the loop
        // has failed and completed the writer, the call throws instead. The received counter is
        // raised only after a successful write.
        await _channel.Writer.WriteAsync(input, ct);

        lock (_progressLock)
        {
            _progress.TotalPagesReceived++;
            _progress.StatusMessage = $"Đã nhận trang {_progress.TotalPagesReceived}";
        }
        NotifyProgress();

        return true;
    }

    /// <summary>
    /// Signal end of scan. Waits for all pages to finish processing.
    /// </summary>
    public async Task FinishScanAsync()
    {
        // Completing the writer lets ReadAllAsync finish once the queued pages are read, so
        // awaiting the task below waits for every queued page unless the loop failed or was
        // cancelled first.
        _channel?.Writer.TryComplete();

        if (_processingTask != null)
            await _processingTask;
        // Clearing the channel allows a new StartSessionAsync; the lists and _currentSession stay
        // readable through the getters until then.
        _channel = null;

        if (_currentSession != null)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // A fresh context loads the stored row. The loop records a failure on the in-memory
            // session, which is why the Failed status is read from _currentSession.
            var session = await db.ScanSessions.FindAsync(_currentSession.Id);
            if (session != null)
            {
                session.EndedAt = DateTime.UtcNow;
                // Example: with no failure, boundaries [AutoAccept, NeedsReview] give Pending and
                // [AutoAccept, SeparatorSheet] give Completed; a Failed status from the loop
                // always wins.
                session.Status = _currentSession.Status == ScanSessionStatus.Failed
                    ? ScanSessionStatus.Failed
                    : _sessionBoundaries.Any(b =>
                    b.Status == BoundaryStatus.UserModified || b.Status == BoundaryStatus.NeedsReview)
                    ? ScanSessionStatus.Pending
                    : ScanSessionStatus.Completed;
                // These totals come from the in-memory lists, so they count only pages that
                // finished step 3 of ProcessSinglePageAsync, not every page received.
                session.TotalPagesReceived = _sessionPages.Count;
                session.PagesProcessed = _analysisResults.Count;
                // SeparatorSheet boundaries count as resolved here, using the same rule as the
                // progress counters in ProcessSinglePageAsync.
                session.BoundariesResolved = _sessionBoundaries.Count(b =>
                    b.Status is BoundaryStatus.AutoAccept or BoundaryStatus.AutoReject or BoundaryStatus.SeparatorSheet);
                session.BoundariesPendingReview = _sessionBoundaries.Count(b =>
                    b.Status is BoundaryStatus.NeedsReview or BoundaryStatus.UserModified);
                await db.SaveChangesAsync();
            }
        }

        lock (_progressLock)
        {
            _progress.IsComplete = true;
            _progress.StatusMessage = "Hoàn tất phân tích trang.";
        }
        NotifyProgress();

        // The event receives the in-memory session object, not the entity just saved, so EndedAt
        // and the totals written above are not set on it here.
        if (_currentSession != null)
            PipelineCompleted?.Invoke(_currentSession);
    }

    /// <summary>
    /// Get boundaries that need human review.
    /// </summary>
    public IReadOnlyList<PageBoundary> GetBoundariesNeedingReview()
    {
        // BoundaryIndex is the right-hand page's scan sequence, so this ordering lists boundaries
        // in scan order.
        return _sessionBoundaries
            .Where(b => b.Status is BoundaryStatus.NeedsReview or BoundaryStatus.UserModified)
            .OrderBy(b => b.BoundaryIndex)
            .ToList();
    }

    /// <summary>
    /// Get all session pages.
    /// </summary>
    public IReadOnlyList<RawPage> GetSessionPages() => _sessionPages.AsReadOnly();

    /// <summary>
    /// Get all session boundaries.
    /// </summary>
    public IReadOnlyList<PageBoundary> GetSessionBoundaries() => _sessionBoundaries.AsReadOnly();

    /// <summary>
    /// Current session reference.
    /// </summary>
    public ScanSession? CurrentSession => _currentSession;

    // ────────────────────────────────────────────────
    // Background processing loop
    // ────────────────────────────────────────────────

    private async Task ProcessPagesAsync(CancellationToken ct)
    {
        try
        {
            // The _channel expression is evaluated once when the loop starts, so the loop keeps
            // reading the same channel even after the field is set to null.
            await foreach (var input in _channel!.Reader.ReadAllAsync(ct))
            {
                // Pages are processed strictly one after another; step 4 depends on the previous
                // page already being in the lists.
                await ProcessSinglePageAsync(input, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown
        }
        catch (Exception ex)
        {
            // Any unhandled exception marks session as Failed
            _channel?.Writer.TryComplete(ex);
            // Completing the writer with the exception makes later enqueues throw, and pages still
            // queued are not processed. The Failed status goes both on the in-memory session,
            // which FinishScanAsync checks, and on the stored row.
            if (_currentSession != null)
            {
                _currentSession.LastError = ex.Message;
                _currentSession.Status = ScanSessionStatus.Failed;

                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var session = await db.ScanSessions.FindAsync(_currentSession.Id);
                if (session != null)
                {
                    session.LastError = ex.Message;
                    session.Status = ScanSessionStatus.Failed;
                    await db.SaveChangesAsync();
                }
            }
        }
    }

    /// <summary>
    /// Handles one page in five steps, each database write in its own short-lived scope, so each
    /// step is saved before the next begins. A crash leaves the page and the earlier boundaries
    /// stored for RecoverSessionAsync.
    /// </summary>
    private async Task ProcessSinglePageAsync(RawPageInput input, CancellationToken ct)
    {
        // Drops the page without storing it when no session or profile is loaded.
        if (_currentSession == null || _currentProfile == null) return;

        // Step 1: Save raw page to DB (checkpoint)
        RawPage rawPage;
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            rawPage = new RawPage
            {
                ScanSessionId = _currentSession.Id,
                ScanSequence = input.ScanSequence,
                OriginalFilePath = input.ImageFilePath,
                Width = input.Width,
                Height = input.Height,
                Dpi = input.Dpi,
                FileSize = input.FileSize,
                Side = input.Side
            };

            db.RawPages.Add(rawPage);
            // The raw page is saved before analysis, so it is stored even if analysis or a later
            // step throws.
            await db.SaveChangesAsync(ct);
        }

        // Step 2: Run page analysis
        PageAnalysisResult analysis;
        // The catch below also takes an OperationCanceledException raised through ct, so
        // cancellation during analysis surfaces only at the next call that uses ct.
        try
        {
            analysis = await _pageAnalyzer.AnalyzeAsync(
                input.ImageFilePath,
                _currentProfile,
                _projectCode,
                textBreakCandidate: true,
                ct: ct);
        }
        catch (Exception)
        {
            // Analysis failed — pipeline continues with an empty result
            analysis = new PageAnalysisResult();
        }

        // Step 3: Update RawPage with analysis results
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // The page is reloaded in a new context because the first scope is disposed; if it is
            // not found, the unanalysed instance from step 1 is what goes into the lists.
            var pageWithAnalysis = await db.RawPages.FindAsync(new object[] { rawPage.Id }, ct);
            if (pageWithAnalysis != null)
            {
                pageWithAnalysis.IsBlankPage = analysis.IsBlank;
                pageWithAnalysis.BlankScore = analysis.BlankScore;
                pageWithAnalysis.FileHash = analysis.FileHash;
                pageWithAnalysis.QuickOcrText = analysis.QuickOcrText;
                pageWithAnalysis.OcrConfidence = analysis.OcrConfidence;
                pageWithAnalysis.LayoutHash = analysis.LayoutHash;
                pageWithAnalysis.IsSeparatorSheet = analysis.SeparatorResult?.IsSeparator ?? false;
                // IsAnalyzed is set even when analysis failed; the page then carries the empty
                // result's values.
                pageWithAnalysis.IsAnalyzed = true;

                if (analysis.SeparatorResult?.Payload != null)
                {
                    pageWithAnalysis.SeparatorPayloadJson = System.Text.Json.JsonSerializer.Serialize(analysis.SeparatorResult.Payload);
                }

                if (analysis.ExtractedIdentifiers.Count > 0)
                {
                    pageWithAnalysis.ExtractedIdentifiersJson = System.Text.Json.JsonSerializer.Serialize(analysis.ExtractedIdentifiers);
                }

                // With no separator result, the null-propagated count is null, the comparison is
                // false, and no barcode JSON is written.
                if (analysis.SeparatorResult?.AllBarcodes.Count > 0)
                {
                    pageWithAnalysis.BarcodeResultsJson = System.Text.Json.JsonSerializer.Serialize(analysis.SeparatorResult.AllBarcodes);
                }

                // The lists receive the entity loaded by this context, which is no longer tracked
                // once the scope ends.
                rawPage = pageWithAnalysis;
                await db.SaveChangesAsync(ct);
            }
        }

        // Both lists are appended together, which keeps their indexes aligned.
        _sessionPages.Add(rawPage);
        _analysisResults.Add(analysis);

        // Step 4: Evaluate boundary with previous page (sequential)
        if (_sessionPages.Count > 1)
        {
            // Example: after the third page, Count is 3, so prevIndex is 1 and the boundary joins
            // the second and third pages; the first page produces no boundary.
            var prevIndex = _sessionPages.Count - 2;
            var leftPage = _sessionPages[prevIndex];
            var leftAnalysis = _analysisResults[prevIndex];

            // ConsecutiveBlankCount includes the current page, because it was already appended; if
            // the current page is not blank, the count is 0.
            var boundaryEval = _ruleEngine.Evaluate(new BoundaryEvaluationContext
            {
                LeftPage = leftPage,
                RightPage = rawPage,
                Profile = _currentProfile,
                LeftAnalysis = leftAnalysis,
                RightAnalysis = analysis,
                RightTextMatches = analysis.TextBreakMatches,
                LeftTextMatches = leftAnalysis.TextBreakMatches,
                ConsecutiveBlankCount = ComputeConsecutiveBlankCount()
            });

            // Create boundary (in its own scope for checkpoint)
            PageBoundary boundary;
            using (var scope = _scopeFactory.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // BoundaryIndex takes the right page's ScanSequence, and the rule engine's signals
                // are stored as JSON alongside its decision.
                boundary = new PageBoundary
                {
                    ScanSessionId = _currentSession.Id,
                    LeftRawPageId = leftPage.Id,
                    RightRawPageId = rawPage.Id,
                    BoundaryIndex = rawPage.ScanSequence,
                    Status = boundaryEval.Status,
                    IsSplit = boundaryEval.IsSplit,
                    SplitProbability = boundaryEval.SplitProbability,
                    DecisionSource = boundaryEval.DecisionSource,
                    Reason = boundaryEval.Reason,
                    SignalsJson = System.Text.Json.JsonSerializer.Serialize(boundaryEval.Signals)
                };

                // Separator sheets — classify boundary as SeparatorSheet
                if (rawPage.IsSeparatorSheet)
                {
                    // A separator right page overrides only the status; IsSplit, probability,
                    // source and reason keep the rule engine's values.
                    boundary.Status = BoundaryStatus.SeparatorSheet;
                }

                db.PageBoundaries.Add(boundary);
                await db.SaveChangesAsync(ct);
            }

            _sessionBoundaries.Add(boundary);

            lock (_progressLock)
            {
                _progress.BoundariesEvaluated++;
                // Each evaluated boundary increments exactly one of the two counters, so
                // auto-resolved plus needing review equals evaluated.
                if (boundary.Status is BoundaryStatus.AutoAccept or BoundaryStatus.AutoReject or BoundaryStatus.SeparatorSheet)
                    _progress.BoundariesAutoResolved++;
                else
                    _progress.BoundariesNeedingReview++;
            }
        }

        // Step 5: Update session checkpoint
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var session = await db.ScanSessions.FindAsync(new object[] { _currentSession.Id }, ct);
            if (session != null)
            {
                // The checkpoint records the scan sequence of the last page handled and the number
                // of pages analysed so far.
                session.LastCheckpointPageIndex = input.ScanSequence;
                session.PagesProcessed = _analysisResults.Count;
                await db.SaveChangesAsync(ct);
            }
        }

        lock (_progressLock)
        {
            _progress.PagesAnalyzed++;
            _progress.StatusMessage = $"Đã phân tích {_progress.PagesAnalyzed}/{_progress.TotalPagesReceived} trang";
        }
        NotifyProgress();
    }

    /// <summary>
    /// Counts blank pages at the end of the list, stopping at the first non-blank one. Example:
    /// blank flags [false, true, true] give 2, [true, false] gives 0, and an empty list gives 0.
    /// </summary>
    private int ComputeConsecutiveBlankCount()
    {
        // Walk back through session pages, counting consecutive blanks
        var count = 0;
        for (var i = _sessionPages.Count - 1; i >= 0; i--)
        {
            if (!_sessionPages[i].IsBlankPage) break;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Copies the counters under the lock and raises the event after releasing it. Handlers run on
    /// the calling thread, which for analysis updates is the background loop, so a slow handler
    /// delays the next page.
    /// </summary>
    private void NotifyProgress()
    {
        PipelineProgress snapshot;
        lock (_progressLock)
        {
            snapshot = new PipelineProgress
            {
                TotalPagesReceived = _progress.TotalPagesReceived,
                PagesAnalyzed = _progress.PagesAnalyzed,
                BoundariesEvaluated = _progress.BoundariesEvaluated,
                BoundariesAutoResolved = _progress.BoundariesAutoResolved,
                BoundariesNeedingReview = _progress.BoundariesNeedingReview,
                TentativeDocumentsFormed = _progress.TentativeDocumentsFormed,
                IsComplete = _progress.IsComplete,
                StatusMessage = _progress.StatusMessage
            };
        }
        ProgressChanged?.Invoke(snapshot);
    }

    // ────────────────────────────────────────────────
    // Session Recovery (crash-resilient)
    // ────────────────────────────────────────────────

    /// <summary>
    /// Try to recover a failed scan session from SQLite.
    /// Restores _sessionPages, _sessionBoundaries, and marks session as recovered.
    /// </summary>
    public async Task<ScanSession?> RecoverSessionAsync(Guid sessionId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var session = await db.ScanSessions
            .Include(s => s.SeparationProfile)
            .FirstOrDefaultAsync(s => s.Id == sessionId);

        // Only sessions still marked Failed are recovered; an unknown id or any other status
        // returns null without touching pipeline state.
        if (session == null || session.Status != ScanSessionStatus.Failed)
            return null;

        // Load committed pages and boundaries
        var rawPages = await db.RawPages
            .Where(rp => rp.ScanSessionId == sessionId)
            .OrderBy(rp => rp.ScanSequence)
            .ToListAsync();

        var boundaries = await db.PageBoundaries
            .Where(pb => pb.ScanSessionId == sessionId)
            .OrderBy(pb => pb.BoundaryIndex)
            .ToListAsync();

        // Only the session, its stored profile, the pages and the boundaries are replaced.
        // _analysisResults, _projectCode, the progress counters and the channel are left as they
        // were, and no processing loop starts. If the session has no linked profile,
        // _currentProfile becomes null.
        _currentSession = session;
        _currentProfile = session.SeparationProfile;
        _sessionPages.Clear();
        _sessionPages.AddRange(rawPages);
        _sessionBoundaries.Clear();
        _sessionBoundaries.AddRange(boundaries);

        // Mark session as recovered for review
        session.Status = ScanSessionStatus.Recovered;
        // The Recovered status is saved, so recovering the same session a second time returns
        // null.
        await db.SaveChangesAsync();

        return session;
    }

    public void Dispose()
    {
        // Cancelling ends the loop's ReadAllAsync with an OperationCanceledException that the loop
        // ignores; the task is not awaited, so it may still be finishing a page when this returns.
        _cts?.Cancel();
        _cts?.Dispose();
        _channel = null;
    }
}

/// <summary>
/// Internal page input for pipeline queue.
/// </summary>
internal class RawPageInput
{
    /// <summary>
    /// These values are copied as given into the RawPage created in step 1 of
    /// ProcessSinglePageAsync.
    /// </summary>
    public string ImageFilePath { get; set; } = string.Empty;
    public int ScanSequence { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Dpi { get; set; }
    public string Side { get; set; } = "Front";
    public long FileSize { get; set; }
}
