using System;
using System.Collections.Generic;

namespace RenreLin.Domain.ValueObjects;

/// <summary>Per-scan-run completion state.</summary>
public enum ScanStatisticsStatus
{
    Running,
    Completed,
    Cancelled,
    Failed,
    Unknown
}

/// <summary>
/// Per-scan-run statistics snapshot. Immutable. Persisted independently of
/// <see cref="RenreLin.Domain.Entities.ProcessingProfile"/> so historical
/// rows are never mutated when the user tweaks settings later.
/// </summary>
public sealed record ScanStatisticsSnapshot
{
    public Guid? Id { get; init; }
    public Guid? BatchId { get; init; }
    public Guid? ScannerDeviceProfileId { get; init; }
    public Guid? ProcessingProfileId { get; init; }

    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }

    public string SessionId { get; init; } = string.Empty;
    public string Side { get; init; } = string.Empty;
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
    public string? Errors { get; init; }
}

/// <summary>Filter for querying scan statistics.</summary>
public sealed record ScanStatisticsFilter
{
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public Guid? BatchId { get; init; }
    public ScanStatisticsStatus? Status { get; init; }
    public string? SearchText { get; init; }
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
    public IReadOnlyList<(Guid BatchId, string Label, int Accepted)> TopBatches { get; init; } = [];
}
