/*
 * Collects timing and outcome figures for a scan: ScanStatisticsSession holds per-run totals and
 * milestones, and each ScanStatisticsPage row records one page's scan, queue, processing and OCR
 * durations and results, linked back through SessionId. The session's ids are optional, and its
 * project code, batch code and scanner name are copied in as plain values, so the statistics stay
 * readable without loading the related entities.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.Domain.Entities;

public class ScanStatisticsSession : BaseEntity
{
    public Guid? ScanSessionId { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? BatchId { get; set; }

    public string? ProjectCode { get; set; }
    public string? BatchCode { get; set; }
    public string? ScannerName { get; set; }
    public bool IsDuplex { get; set; }
    public int Dpi { get; set; }

    public ScanStatisticsStatus Status { get; set; } = ScanStatisticsStatus.Unknown;

    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ScanCompletedAt { get; set; }
    public DateTime? ProcessingCompletedAt { get; set; }
    public DateTime? OcrCompletedAt { get; set; }

    /// <summary>
    /// All duration fields are whole milliseconds stored as long.
    /// </summary>
    public long ScanDurationMs { get; set; }
    public long ProcessingDurationMs { get; set; }
    public long OcrDurationMs { get; set; }
    public long TotalDurationMs { get; set; }
    public long PrepareDurationMs { get; set; }
    public long ProcessingTailDurationMs { get; set; }
    public long OtherDurationMs { get; set; }
    public long AnalysisDurationMs { get; set; }
    public long ReSplitDurationMs { get; set; }
    public long QueueWaitTotalMs { get; set; }
    public long ProcessingPageMsTotal { get; set; }
    public long OcrPageMsTotal { get; set; }

    /// <summary>
    /// These page counters are plain integers set by whatever writes the row; nothing here keeps
    /// them in step with the Pages collection.
    /// </summary>
    public int PagesReceived { get; set; }
    public int PagesProcessed { get; set; }
    public int PagesFailed { get; set; }
    public int PagesBlank { get; set; }
    public int PagesOcrCompleted { get; set; }
    public int PagesOcrFailed { get; set; }

    public double? AverageOcrConfidence { get; set; }

    /// <summary>Human-readable summary of failures (written once at session close).</summary>
    public string? ErrorSummary { get; set; }

    /// <summary>Serialized <see cref="VHScan.Services.Scanning.ScanTimingSummary"/> for measurement + per-step breakdown.</summary>
    public string? StepsJson { get; set; }

    [JsonIgnore]
    public ICollection<ScanStatisticsPage> Pages { get; set; } = new List<ScanStatisticsPage>();
}

public class ScanStatisticsPage : BaseEntity
{
    public Guid SessionId { get; set; }
    public int Sequence { get; set; }

    /// <summary>
    /// WiaPageId / pageIndex (0-based). Logical page may not be materialized yet at
    /// scanner-event time, so this is resolved via WiaPageId lookup later.
    /// </summary>
    public Guid? PageId { get; set; }
    /// <summary>
    /// Nullable because the logical page may not exist yet when the scanner event is recorded.
    /// </summary>
    public int? PageNumber { get; set; }

    public long ScanDurationMs { get; set; }
    public long QueueWaitMs { get; set; }
    public long ProcessingDurationMs { get; set; }
    public long OcrDurationMs { get; set; }

    /// <summary>
    /// Null means that stage has not reported yet; true or false is its outcome.
    /// </summary>
    public bool? ProcessingSucceeded { get; set; }
    public bool? OcrSucceeded { get; set; }
    public double? OcrConfidence { get; set; }
    public bool IsBlank { get; set; }

    /// <summary>Stage name where this page failed, or null if processing succeeded.</summary>
    public string? FailureStage { get; set; }

    /// <summary>
    /// Left out of JSON, so a serialized page does not carry its whole session.
    /// </summary>
    [JsonIgnore]
    public ScanStatisticsSession? Session { get; set; }
}
