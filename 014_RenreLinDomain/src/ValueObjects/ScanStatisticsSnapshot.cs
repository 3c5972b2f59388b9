/*
 * Holds statistics for one scan run as an immutable snapshot record, with per-page and per-step
 * detail carried as lists of mutable classes. A filter record narrows queries, a summary record is
 * the lightweight row those queries return, and an aggregate record holds totals over a window.
 * The summary and aggregate compute their rates and per-page averages from stored totals,
 * returning 0 whenever a divisor is 0 instead of dividing.
 */
using System;
using System.Collections.Generic;

namespace RenreLin.Domain.ValueObjects;

/// <summary>Per-scan-run completion state.</summary>
public enum ScanStatisticsStatus
{
    /// <summary>
    /// InProgress is an alias of Running, and Paused is set explicitly to 5 so it follows Unknown
    /// (4) without reusing a value.
    /// </summary>
    Running,
    Completed,
    Cancelled,
    Failed,
    Unknown,
    InProgress = Running,
    Paused = 5
}

/// <summary>
/// Per-scan-run statistics snapshot. Immutable. Persisted independently of
/// <see cref="RenreLin.Domain.Entities.ProcessingProfile"/> so historical
/// rows are never mutated when the user tweaks settings later.
/// </summary>
public sealed record ScanStatisticsSnapshot
{
    public Guid Id { get; init; }
    public Guid? BatchId { get; init; }
    public Guid? ScannerDeviceProfileId { get; init; }
    public Guid? ProcessingProfileId { get; init; }

    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }

    /// <summary>
    /// SessionId is a string, while ScanSessionId further down is a separate nullable Guid; both
    /// can be set on the same snapshot.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;
    public string Side { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Running, so a snapshot built without setting Status reads as still in progress.
    /// </summary>
    public ScanStatisticsStatus Status { get; init; } = ScanStatisticsStatus.Running;

    // Counts (Acquired >= Accepted >= Processed)
    public int Acquired { get; init; }
    public int Accepted { get; init; }
    public int Discarded { get; init; }
    public int Error { get; init; }

    // Quality aggregates (0..100; Deskew in degrees)
    public double? Brightness { get; init; }
    public double? Contrast { get; init; }
    public double? Dust { get; init; }
    public double? Lift { get; init; }
    public double? Deskew { get; init; }
    public double? Despeckle { get; init; }

    // Performance aggregates
    public long TotalDurationMs { get; init; }
    /// <summary>
    /// Stored as given rather than derived from TotalDurationMs, unlike
    /// ScanStepStatistics.AverageMs, which is computed.
    /// </summary>
    public long AvgDurationMs { get; init; }
    public int RetryCount { get; init; }
    public long TotalBytes { get; init; }

    // Actor / device
    public string? MachineName { get; init; }
    public string? OperatingSystem { get; init; }
    public string? UserName { get; init; }

    // Profile snapshots (JSON)
    public string? ProcessingProfileJson { get; init; }
    public string? ScannerCapabilitiesJson { get; init; }
    public string? AcquisitionSettingsJson { get; init; }
    public string? QualityThresholdsJson { get; init; }
    /// <summary>
    /// A free-form string kept separately from ErrorSummary below.
    /// </summary>
    public string? Errors { get; init; }

    // Mirror of the ScanStatisticsSession / ScanStatisticsPage entities
    public Guid? ScanSessionId { get; init; }
    public Guid? ProjectId { get; init; }
    public string? ProjectCode { get; init; }
    public string? BatchCode { get; init; }
    public string? ScannerName { get; init; }
    public bool IsDuplex { get; init; }
    public int Dpi { get; init; }
    public DateTime? ScanCompletedAt { get; init; }
    public DateTime? ProcessingCompletedAt { get; init; }
    public DateTime? OcrCompletedAt { get; init; }
    public long ScanDurationMs { get; init; }
    public long ProcessingDurationMs { get; init; }
    public long OcrDurationMs { get; init; }
    public long PrepareDurationMs { get; init; }
    public long ProcessingTailDurationMs { get; init; }
    public long OtherDurationMs { get; init; }
    public long AnalysisDurationMs { get; init; }
    public long ReSplitDurationMs { get; init; }
    public long QueueWaitTotalMs { get; init; }
    public long ProcessingPageMsTotal { get; init; }
    public long OcrPageMsTotal { get; init; }
    public int PagesReceived { get; init; }
    public int PagesProcessed { get; init; }
    public int PagesFailed { get; init; }
    public int PagesBlank { get; init; }
    public int PagesOcrCompleted { get; init; }
    public int PagesOcrFailed { get; init; }
    public double? AverageOcrConfidence { get; init; }
    public string? ErrorSummary { get; init; }
    /// <summary>
    /// Both lists default to empty collections, so a snapshot built without them can be enumerated
    /// with no null check.
    /// </summary>
    public IReadOnlyList<ScanPageStatistics> Pages { get; init; } = [];
    public IReadOnlyList<ScanStepStatistics> Steps { get; init; } = [];
}

/// <summary>Per-page timings of a scan run (mirrors ScanStatisticsPage).</summary>
public sealed class ScanPageStatistics
{
    /// <summary>
    /// Sequence is a plain int, whereas PageId and PageNumber are nullable, so a page can have
    /// timings recorded before any page row or number exists.
    /// </summary>
    public int Sequence { get; set; }
    public Guid? PageId { get; set; }
    public int? PageNumber { get; set; }
    public long ScanDurationMs { get; set; }
    public long QueueWaitMs { get; set; }
    public long ProcessingDurationMs { get; set; }
    public long OcrDurationMs { get; set; }
    /// <summary>
    /// Nullable bools: null means no outcome was recorded, which is distinct from an explicit
    /// false.
    /// </summary>
    public bool? ProcessingSucceeded { get; set; }
    public bool? OcrSucceeded { get; set; }
    public double? OcrConfidence { get; set; }
    public bool IsBlank { get; set; }
    public string? FailureStage { get; set; }
}

/// <summary>Total time spent in one image-processing step over a scan run.</summary>
public sealed class ScanStepStatistics
{
    public string StepName { get; set; } = string.Empty;
    public int Count { get; set; }
    public long TotalMs { get; set; }
    /// <summary>
    /// Integer division truncates; for example, TotalMs 1000 over Count 3 gives 333, and Count 0
    /// gives 0 instead of throwing.
    /// </summary>
    public long AverageMs => Count > 0 ? TotalMs / Count : 0;
}

/// <summary>Filter for querying scan statistics.</summary>
public sealed record ScanStatisticsFilter
{
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public Guid? BatchId { get; init; }
    public ScanStatisticsStatus? Status { get; init; }
    public string? SearchText { get; init; }
    public Guid? ProjectId { get; init; }
    public string? ScannerName { get; init; }
    /// <summary>
    /// A filter built without Limit caps results at 100.
    /// </summary>
    public int Limit { get; init; } = 100;
}

/// <summary>Lightweight row returned by filter queries.</summary>
public sealed record ScanStatisticsSummary
{
    public Guid Id { get; init; }
    public Guid? BatchId { get; init; }
    public string? BatchName { get; init; }
    public DateTime StartedAt { get; init; }
    public string SessionId { get; init; } = string.Empty;
    public int Acquired { get; init; }
    public int Accepted { get; init; }
    public int Discarded { get; init; }
    public int Error { get; init; }
    public long TotalDurationMs { get; init; }
    public double? Contrast { get; init; }
    public double? Dust { get; init; }
    public ScanStatisticsStatus Status { get; init; }
    public Guid? ProjectId { get; init; }
    public string? ProjectCode { get; init; }
    public string? BatchCode { get; init; }
    public string? ScannerName { get; init; }
    public bool IsDuplex { get; init; }
    public int Dpi { get; init; }
    public DateTime? FinishedAt { get; init; }
    public long ScanDurationMs { get; init; }
    public long ProcessingDurationMs { get; init; }
    public long OcrDurationMs { get; init; }
    public int PagesReceived { get; init; }
    public int PagesProcessed { get; init; }
    public int PagesFailed { get; init; }
    public int PagesBlank { get; init; }
    public int PagesOcrCompleted { get; init; }
    public double? AverageOcrConfidence { get; init; }
    public long ProcessingPageMsTotal { get; init; }
    public long OcrPageMsTotal { get; init; }
    /// <summary>
    /// Computed as PagesReceived * 60000.0 / ScanDurationMs; for example, 30 pages over 45000 ms
    /// gives 40 pages per minute, and a zero duration gives 0.
    /// </summary>
    public double PagesPerMinute => ScanDurationMs > 0 ? PagesReceived * 60000.0 / ScanDurationMs : 0;
}

/// <summary>Aggregated rollup over a filter window.</summary>
public sealed record ScanStatisticsAggregate
{
    public int SessionCount { get; init; }
    public int TotalAcquired { get; init; }
    public int TotalAccepted { get; init; }
    public int TotalDiscarded { get; init; }
    public int TotalError { get; init; }
    public double AvgContrast { get; init; }
    public double AvgDust { get; init; }
    public long TotalDurationMs { get; init; }
    /// <summary>
    /// Each entry pairs a batch id with a display label and its accepted count.
    /// </summary>
    public IReadOnlyList<(Guid BatchId, string Label, int Accepted)> TopBatches { get; init; } = [];
    public int PageCount { get; init; }
    public int FailedPageCount { get; init; }
    public long TotalScanMs { get; init; }
    public long TotalProcessingMs { get; init; }
    public long TotalOcrMs { get; init; }
    public long TotalProcessingPageMs { get; init; }
    public long TotalOcrPageMs { get; init; }
    public double? AverageOcrConfidence { get; init; }
    /// <summary>
    /// Divides total scan time by PageCount; for example, 12000 ms over 8 pages gives 1500 ms per
    /// page.
    /// </summary>
    public double AverageScanMsPerPage => PageCount > 0 ? (double)TotalScanMs / PageCount : 0d;
    /// <summary>
    /// Uses TotalProcessingPageMs when it is positive and otherwise falls back to
    /// TotalProcessingMs; for example, with 4 pages, a per-page total of 0 and a run total of 2000
    /// ms, the result is 500.
    /// </summary>
    public double AverageProcessingMsPerPage => PageCount > 0 ? (double)(TotalProcessingPageMs > 0 ? TotalProcessingPageMs : TotalProcessingMs) / PageCount : 0d;
    /// <summary>
    /// Same fallback as processing: the per-page OCR total is used when positive, otherwise the
    /// run-level OCR total.
    /// </summary>
    public double AverageOcrMsPerPage => PageCount > 0 ? (double)(TotalOcrPageMs > 0 ? TotalOcrPageMs : TotalOcrMs) / PageCount : 0d;
    /// <summary>
    /// Uses PageCount against TotalScanMs; for example, 120 pages over 90000 ms gives 80 pages per
    /// minute.
    /// </summary>
    public double AveragePagesPerMinute => TotalScanMs > 0 ? PageCount * 60000.0 / TotalScanMs : 0d;
}
