/*
 * Collects timing and per-page outcomes for one scan session from several callers and turns them
 * into a snapshot. Every read and write takes the same lock, so stage callbacks may arrive on
 * different threads. StartSession resets all state. Record* calls keyed by page sequence create
 * page entries on demand, and Mark* calls store the first timestamp for each phase. BuildSnapshot
 * copies the pages and aggregates, then derives phase durations, a wall-clock total and an "other"
 * remainder from the stored timestamps.
 */
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Application.Services;

public sealed class ScanStatisticsCollector
{
    /// <summary>
    /// Single lock guarding every field below, including the page and step dictionaries.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Set once per instance and not reset by StartSession, so repeated sessions on one collector
    /// share the same snapshot Id.
    /// </summary>
    private readonly Guid _id = Guid.NewGuid();
    /// <summary>
    /// Keyed by the caller's page sequence; a page exists once any Record* call has mentioned its
    /// sequence.
    /// </summary>
    private readonly Dictionary<int, ScanPageStatistics> _pages = [];
    /// <summary>
    /// Ordinal comparer, so step names that differ only in case are aggregated separately.
    /// </summary>
    private readonly Dictionary<string, StepAggregate> _steps = new(StringComparer.Ordinal);

    /// <summary>
    /// Left at default(DateTime) until StartSession runs; BuildSnapshot treats that value as "no
    /// session" and reports zero durations.
    /// </summary>
    private DateTime _startedAt;
    private Guid? _projectId;
    private Guid? _batchId;
    private string? _projectCode;
    private string? _batchCode;
    private string? _scannerName;
    private bool _isDuplex;
    private int _dpi;
    private Guid? _scanSessionId;
    private ScanStatisticsStatus _status;
    private string? _error;
    private DateTime? _scanCompletedAt;
    private DateTime? _processingCompletedAt;
    private DateTime? _ocrCompletedAt;
    private DateTime? _scanStartedAt;
    private DateTime? _processingStartedAt;
    private DateTime? _ocrStartedAt;
    private long _analysisMs;
    private long _resplitMs;

    public Guid Id => _id;

    public ScanStatisticsStatus Status
    {
        get
        {
            lock (_sync)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Resets everything except Id, so a reused collector starts each session with no pages, steps,
    /// timestamps or error.
    /// </summary>
    public void StartSession(
        DateTime startedAt,
        Guid? projectId,
        Guid? batchId,
        string? projectCode,
        string? batchCode,
        string? scannerName,
        bool isDuplex,
        int dpi)
    {
        lock (_sync)
        {
            _startedAt = startedAt;
            _projectId = projectId;
            _batchId = batchId;
            _projectCode = projectCode;
            _batchCode = batchCode;
            _scannerName = scannerName;
            _isDuplex = isDuplex;
            // Non-positive DPI is stored as 0, for example -5 becomes 0.
            _dpi = dpi > 0 ? dpi : 0;
            _pages.Clear();
            _steps.Clear();
            // The scan session id is cleared here and must be set again through SetScanSessionId.
            _scanSessionId = null;
            _status = ScanStatisticsStatus.InProgress;
            _error = null;
            _scanCompletedAt = null;
            _processingCompletedAt = null;
            _ocrCompletedAt = null;
            _scanStartedAt = null;
            _processingStartedAt = null;
            _ocrStartedAt = null;
            _analysisMs = 0;
            _resplitMs = 0;
        }
    }

    /// <summary>
    /// A blank scanner name or a non-positive DPI keeps the previous value, but the duplex flag is
    /// always overwritten.
    /// </summary>
    public void UpdateScannerInfo(string? scannerName, bool isDuplex, int dpi)
    {
        lock (_sync)
        {
            if (!string.IsNullOrWhiteSpace(scannerName)) _scannerName = scannerName;
            _isDuplex = isDuplex;
            if (dpi > 0) _dpi = dpi;
        }
    }

    public void RecordPageScan(int sequence, Guid? pageId, int? pageNumber, long scanMs, DateTime receivedAt)
    {
        lock (_sync)
        {
            var page = GetOrCreatePage(sequence);
            // Ids and numbers only overwrite when supplied, so a later call without them keeps
            // earlier values.
            if (pageId.HasValue) page.PageId = pageId;
            if (pageNumber.HasValue) page.PageNumber = pageNumber;
            page.ScanDurationMs = Math.Max(0, scanMs);
        }
    }

    public void RecordQueueWait(int sequence, long waitMs)
    {
        lock (_sync)
        {
            GetOrCreatePage(sequence).QueueWaitMs = Math.Max(0, waitMs);
        }
    }

    /// <summary>
    /// Stores the processing result on the page and adds step timings to session-wide per-name
    /// totals.
    /// </summary>
    public void RecordProcessing(int sequence, long processingMs, bool success, IEnumerable<(string Name, long DurationMs)>? steps, bool isBlank)
    {
        lock (_sync)
        {
            var page = GetOrCreatePage(sequence);
            page.ProcessingDurationMs = Math.Max(0, processingMs);
            page.ProcessingSucceeded = success;
            page.IsBlank = isBlank;
            if (!success)
            {
                page.FailureStage = "Processing";
            }
            else if (page.FailureStage == "Processing")
            {
                page.FailureStage = null;
            }

            // The page fields are already updated, so a null step list only skips the aggregation.
            if (steps == null) return;
            // Blank step names are skipped and repeated names accumulate. For example, two pages
            // each reporting step "X" at 10 ms give Count 2 and TotalMs 20.
            foreach (var (name, duration) in steps)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!_steps.TryGetValue(name, out var agg))
                {
                    agg = new StepAggregate();
                    _steps[name] = agg;
                }
                agg.Count++;
                agg.TotalMs += Math.Max(0, duration);
            }
        }
    }

    public void RecordOcr(int sequence, long ocrMs, bool success, double? confidence)
    {
        lock (_sync)
        {
            var page = GetOrCreatePage(sequence);
            page.OcrDurationMs = Math.Max(0, ocrMs);
            page.OcrSucceeded = success;
            page.OcrConfidence = confidence;
            if (!success)
            {
                page.FailureStage = "Ocr";
            }
            else if (page.FailureStage == "Ocr")
            {
                page.FailureStage = null;
            }
        }
    }

    /// <summary>
    /// Unlike RecordOcr, this sets neither OcrSucceeded nor confidence, so pages recorded only this
    /// way do not count toward ocrUsed or the OCR page counts.
    /// </summary>
    public void RecordPageOcr(int sequence, Guid? pageId, int? pageNumber, double ocrMs, DateTime completedAt)
    {
        lock (_sync)
        {
            var page = GetOrCreatePage(sequence);
            if (pageId.HasValue) page.PageId = pageId;
            if (pageNumber.HasValue) page.PageNumber = pageNumber;
            // The cast truncates fractions, for example 12.9 becomes 12, before negatives are
            // clamped to zero.
            page.OcrDurationMs = Math.Max(0, (long)ocrMs);
        }
    }

    public void MarkScanStarted(DateTime at)
    {
        // ??= keeps the first timestamp, so later calls have no effect until StartSession clears
        // it.
        lock (_sync) _scanStartedAt ??= at;
    }

    public void MarkProcessingStarted(DateTime at)
    {
        lock (_sync) _processingStartedAt ??= at;
    }

    public void MarkOcrStarted(DateTime at)
    {
        lock (_sync) _ocrStartedAt ??= at;
    }

    /// <summary>Ghi nhận thời gian phân tích hạng mục theo Directory (xóa prefix intro — Bước 1, 2, 3).</summary>
    public void RecordAnalysis(long elapsedMs)
    {
        // Overwrites rather than adds, so only the last reported analysis time is kept.
        lock (_sync) _analysisMs = Math.Max(0, elapsedMs);
    }

    /// <summary>Ghi nhận thời gian ghép lại file sau khi sửa hạng mục theo Directory (Bước 5).</summary>
    public void RecordReSplit(long elapsedMs)
    {
        lock (_sync) _resplitMs = Math.Max(0, elapsedMs);
    }

    public void MarkScanCompleted(DateTime at)
    {
        lock (_sync) _scanCompletedAt ??= at;
    }

    public void MarkProcessingCompleted(DateTime at)
    {
        lock (_sync) _processingCompletedAt ??= at;
    }

    public void MarkOcrCompleted(DateTime at)
    {
        lock (_sync) _ocrCompletedAt ??= at;
    }

    public void SetStatus(ScanStatisticsStatus status)
    {
        lock (_sync) _status = status;
    }

    public void SetScanSessionId(Guid? scanSessionId)
    {
        lock (_sync) _scanSessionId = scanSessionId;
    }

    public void SetError(string? error)
    {
        // Whitespace-only errors are stored as null, so ErrorSummary is either null or meaningful
        // text.
        lock (_sync) _error = string.IsNullOrWhiteSpace(error) ? null : error;
    }

    /// <summary>
    /// Open phases are measured up to now. When now is omitted this is DateTime.UtcNow, so recorded
    /// timestamps must be on the same clock.
    /// </summary>
    public ScanStatisticsSnapshot BuildSnapshot(DateTime? now = null)
    {
        lock (_sync)
        {
            var effectiveNow = now ?? DateTime.UtcNow;
            var pages = new List<ScanPageStatistics>(_pages.Count);
            // Pages are copied into new objects in sequence order, so later Record* calls do not
            // change a returned snapshot.
            foreach (var p in _pages.Values.OrderBy(p => p.Sequence))
            {
                pages.Add(new ScanPageStatistics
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
                    FailureStage = p.FailureStage
                });
            }

            // Steps are ordered by total time descending, with ties broken by ordinal name.
            var steps = _steps.Select(kvp => new ScanStepStatistics
                {
                    StepName = kvp.Key,
                    Count = kvp.Value.Count,
                    TotalMs = kvp.Value.TotalMs
                })
                .OrderByDescending(s => s.TotalMs)
                .ThenBy(s => s.StepName, StringComparer.Ordinal)
                .ToList();

            var received = pages.Count;
            var processingSucceeded = pages.Count(p => p.ProcessingSucceeded == true);
            // A page failing both processing and OCR is counted once.
            var pagesFailed = pages.Count(p => p.ProcessingSucceeded == false || p.OcrSucceeded == false);
            var pagesBlank = pages.Count(p => p.IsBlank);
            var pagesOcrCompleted = pages.Count(p => p.OcrSucceeded == true);
            var pagesOcrFailed = pages.Count(p => p.OcrSucceeded == false);
            var confidences = pages
                .Where(p => p.OcrSucceeded == true && p.OcrConfidence.HasValue)
                .Select(p => p.OcrConfidence!.Value)
                .ToList();
            // Averages only pages with successful OCR and a confidence value; the result is null
            // when there are none.
            double? avgConfidence = confidences.Count > 0 ? confidences.Average() : null;

            // A stage counts as used once any page has a recorded result for it, success or
            // failure.
            var processingUsed = pages.Any(p => p.ProcessingSucceeded.HasValue);
            var ocrUsed = pages.Any(p => p.OcrSucceeded.HasValue);

            var hasSession = _startedAt != default;
            // Without MarkScanStarted, the scan phase is measured from the session start, which
            // makes prepareMs zero.
            var scanStart = _scanStartedAt ?? _startedAt;

            var scanMs = 0L;
            if (hasSession)
            {
                // A scan that is not yet completed is measured up to effectiveNow.
                scanMs = (long)Duration(scanStart, _scanCompletedAt ?? effectiveNow);
            }

            var processingMs = 0L;
            if (hasSession && (processingUsed || _processingStartedAt.HasValue))
            {
                // Processing start falls back to scan completion and then to scan start when no
                // explicit start was marked.
                var processingFrom = _processingStartedAt ?? _scanCompletedAt ?? scanStart;
                processingMs = (long)Duration(processingFrom, _processingCompletedAt ?? effectiveNow);
            }

            var ocrMs = 0L;
            if (hasSession && (ocrUsed || _ocrStartedAt.HasValue))
            {
                // OCR start falls back through processing completion, scan completion and then
                // scan start.
                var ocrFrom = _ocrStartedAt ?? _processingCompletedAt ?? _scanCompletedAt ?? scanStart;
                ocrMs = (long)Duration(ocrFrom, _ocrCompletedAt ?? effectiveNow);
            }

            var totalMs = 0L;
            if (hasSession)
            {
                // Wall-clock: từ Session_Begin đến kết thúc pha dài nhất (OCR, Processing, hoặc frontend xong)
                var sessionEnd = _ocrCompletedAt
                    ?? ((_ocrStartedAt.HasValue || ocrUsed)
                        ? effectiveNow
                        : (_processingStartedAt.HasValue && !_processingCompletedAt.HasValue)
                            ? effectiveNow
                            : (_scanStartedAt.HasValue && !_scanCompletedAt.HasValue)
                                ? effectiveNow
                                : _processingCompletedAt ?? _scanCompletedAt ?? effectiveNow);
                // For example, with the session at 0 s, scan completed at 10 s, processing
                // completed at 12 s and no OCR, sessionEnd is the processing completion and
                // totalMs is 12000. Any phase that started but has not completed pushes the end to
                // effectiveNow instead.
                totalMs = (long)Duration(_startedAt, sessionEnd);
            }
            var processingPageMsTotal = pages.Sum(p => p.ProcessingDurationMs);
            var ocrPageMsTotal = pages.Sum(p => p.OcrDurationMs);

            // Prepare: DriverUiActivity_SessionBegin (StartSession → StartScan)
            var prepareMs = hasSession ? (long)Duration(_startedAt, scanStart) : 0L;

            // Processing tail: WIA thoát trước khi frontend xong patch ảnh (hiếm — để khớp wall-clock)
            var processingTailMs = 0L;
            // The tail is counted only when both completions are marked and processing finished
            // after the scan.
            if (_scanCompletedAt is { } scanDone && _processingCompletedAt is { } procDone && procDone > scanDone)
            {
                processingTailMs = (long)Duration(scanDone, procDone);
            }

            // Other = wall-clock − Prepare − Scan − Tail − OCR − Analysis − ReSplit
            var coveredMs = prepareMs + scanMs + processingTailMs + ocrMs + _analysisMs + _resplitMs;
            // processingMs is not part of the sum. Continuing the example with the scan started at
            // 1 s gives prepare 1000, scan 9000 and tail 2000, so covered is 12000 and other is 0.
            // The floor at zero handles parts that add up to more than the total.
            var otherMs = Math.Max(0, totalMs - coveredMs);

            return new ScanStatisticsSnapshot
            {
                Id = _id,
                ScanSessionId = _scanSessionId,
                ProjectId = _projectId,
                BatchId = _batchId,
                ProjectCode = _projectCode,
                BatchCode = _batchCode,
                ScannerName = _scannerName,
                IsDuplex = _isDuplex,
                Dpi = _dpi,
                Status = _status,
                StartedAt = _startedAt,
                ScanCompletedAt = _scanCompletedAt,
                ProcessingCompletedAt = _processingCompletedAt,
                OcrCompletedAt = _ocrCompletedAt,
                ScanDurationMs = scanMs,
                ProcessingDurationMs = processingMs,
                OcrDurationMs = ocrMs,
                TotalDurationMs = totalMs,
                PrepareDurationMs = prepareMs,
                ProcessingTailDurationMs = processingTailMs,
                OtherDurationMs = otherMs,
                AnalysisDurationMs = _analysisMs,
                ReSplitDurationMs = _resplitMs,
                QueueWaitTotalMs = pages.Sum(p => p.QueueWaitMs),
                ProcessingPageMsTotal = processingPageMsTotal,
                OcrPageMsTotal = ocrPageMsTotal,
                PagesReceived = received,
                PagesProcessed = processingSucceeded,
                PagesFailed = pagesFailed,
                PagesBlank = pagesBlank,
                PagesOcrCompleted = pagesOcrCompleted,
                PagesOcrFailed = pagesOcrFailed,
                AverageOcrConfidence = avgConfidence,
                ErrorSummary = _error,
                Pages = pages,
                Steps = steps
            };

            // Clamps negative spans to zero, so out-of-order timestamps never give negative
            // durations.
            double Duration(DateTime from, DateTime to) => Math.Max(0, (to - from).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Callers must already hold _sync because the dictionary is not thread-safe.
    /// </summary>
    private ScanPageStatistics GetOrCreatePage(int sequence)
    {
        if (!_pages.TryGetValue(sequence, out var p))
        {
            p = new ScanPageStatistics { Sequence = sequence };
            _pages[sequence] = p;
        }
        return p;
    }

    /// <summary>
    /// Mutable running totals per step name, updated in place through the dictionary reference in
    /// RecordProcessing.
    /// </summary>
    private sealed class StepAggregate
    {
        public int Count;
        public long TotalMs;
    }
}
