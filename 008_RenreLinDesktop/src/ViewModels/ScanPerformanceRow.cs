using System.Globalization;
using RenreLin.Application.Services;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.ViewModels;

/// <summary>
/// One row of the lokale Scan-Statistik: all display strings are pre-formatted so the
/// statistics page only binds. Durations are a human-readable "—" when the figure is unknown;
/// the OCR confidence stays "—" for legacy rows whose per-page confidence was never persisted.
/// </summary>
public sealed class ScanPerformanceRow
{
    private const string EmptyText = "—";

    public Guid Id { get; init; }

    public string ScannerName { get; init; } = EmptyText;

    public DateTime StartedAt { get; init; }

    /// <summary>Pre-formatted "Projekt / Charge" text (the em dash when neither code is present).</summary>
    public string ProjectBatchText { get; init; } = EmptyText;

    public int Pages { get; init; }

    public string ScanDurationText { get; init; } = EmptyText;

    public string ProcessingDurationText { get; init; } = EmptyText;

    public string OcrDurationText { get; init; } = EmptyText;

    public string PagesPerMinuteText { get; init; } = EmptyText;

    public string AverageProcessingMsText { get; init; } = EmptyText;

    /// <summary>
    /// The persisted average OCR confidence, kept as a double so the statistics page can compare it
    /// against thresholds; null when confidence was not collected.
    /// </summary>
    public double? OcrConfidence { get; init; }

    public string OcrConfidenceText { get; init; } = EmptyText;

    public ScanStatisticsStatus Status { get; init; }

    public string StatusText { get; init; } = EmptyText;

    /// <summary>Builds a row from a persisted <see cref="ScanStatisticsSummary"/>, localising the status.</summary>
    public static ScanPerformanceRow From(ScanStatisticsSummary summary)
    {
        // A null summary throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(summary);

        // The per-page average uses the summed per-page time when there is one and otherwise the
        // total processing duration. For example, 6000 ms over 12 pages gives 500 ms. With zero
        // pages it passes 0, which FormatDuration shows as the em dash.
        var row = new ScanPerformanceRow
        {
            Id = summary.Id,
            // SQLite returns Kind = Unspecified even when the UTC writer set DateTimeKind.Utc; without
            // the correction every inspection-period row showed a 1 h offset (other read models compensate the same way).
            StartedAt = summary.StartedAt.Kind == DateTimeKind.Utc
                ? summary.StartedAt.ToLocalTime()
                : DateTime.SpecifyKind(summary.StartedAt, DateTimeKind.Utc).ToLocalTime(),

            ScannerName = string.IsNullOrWhiteSpace(summary.ScannerName) ? EmptyText : summary.ScannerName.Trim(),
            ProjectBatchText = BuildProjectBatchText(summary.ProjectCode, summary.BatchCode),
            Pages = summary.PagesReceived,
            ScanDurationText = FormatDuration(summary.ScanDurationMs),
            ProcessingDurationText = FormatDuration(summary.ProcessingDurationMs),
            OcrDurationText = FormatDuration(summary.OcrDurationMs),
            PagesPerMinuteText = summary.PagesPerMinute.ToString("F1", CultureInfo.CurrentCulture),
            // Durchsatz = Summe der ECHTEN Per-Seite-Verarbeitungszeit ÷ Seiten — Worker ist Doppelspur-seriell
            // — die Bandbreite (Seiten/min) liegt um den Faktor 2 darüber.
            AverageProcessingMsText = FormatDuration(summary.PagesReceived > 0
                ? (summary.ProcessingPageMsTotal > 0
                    ? (double)summary.ProcessingPageMsTotal / summary.PagesReceived
                    : (double)summary.ProcessingDurationMs / summary.PagesReceived)
                : 0d),

            OcrConfidence = summary.AverageOcrConfidence,
            OcrConfidenceText = summary.AverageOcrConfidence is { } confidence
                ? confidence.ToString("F1", CultureInfo.CurrentCulture) + " %"
                : EmptyText,

            StatusText = TranslateStatus(summary.Status),
            Status = summary.Status,
        };

        return row;
    }

    /// <summary>
    /// Formats a millisecond count into a human-readable duration (milliseconds, seconds or minutes),
    /// or the em dash for an unknown figure.
    /// </summary>
    public static string FormatDuration(double milliseconds)
    {
        // Zero, negative, NaN and infinite values all mean unknown and show the em dash, so a real
        // zero duration also shows as unknown.
        if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds <= 0d)
            return EmptyText;

        // Each resource format receives the value as {0}. Below 1 000 ms it is shown in
        // milliseconds. Up to 59 999 ms it is shown in seconds (2 500 ms gives 2.5). From 60 000
        // ms it is shown in minutes (90 000 ms gives 1.5).
        if (milliseconds < 1_000d)
            return string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.Instance["ScanStats.MsFormat"],
                milliseconds);

        if (milliseconds < 60_000d)
            return string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.Instance["ScanStats.SecondsFormat"],
                milliseconds / 1_000d);

        return string.Format(
            CultureInfo.CurrentCulture,
            LocalizationService.Instance["ScanStats.MinutesFormat"],
            milliseconds / 60_000d);
    }

    /// <summary>
    /// Whitespace-only codes count as absent, and present codes are trimmed. A single code is shown
    /// without the separator.
    /// </summary>
    private static string BuildProjectBatchText(string projectCode, string batchCode)
    {
        var project = string.IsNullOrWhiteSpace(projectCode) ? null : projectCode.Trim();
        var batch = string.IsNullOrWhiteSpace(batchCode) ? null : batchCode.Trim();

        return (project, batch) switch
        {
            (null, null) => EmptyText,
            (null, _) => batch!,
            (_, null) => project!,
            _ => project + " / " + batch,
        };
    }

    /// <summary>
    /// Statuses without a resource key show the raw enum name instead of a localised text.
    /// </summary>
    private static string TranslateStatus(ScanStatisticsStatus status) => status switch
    {
        ScanStatisticsStatus.Running => LocalizationService.Instance["ScanStats.Live"],
        ScanStatisticsStatus.Completed => LocalizationService.Instance["ScanStats.Completed"],
        ScanStatisticsStatus.Cancelled => LocalizationService.Instance["ScanStats.Cancelled"],
        ScanStatisticsStatus.Failed => LocalizationService.Instance["ScanStats.Failed"],
        _ => status.ToString(),
    };
}
