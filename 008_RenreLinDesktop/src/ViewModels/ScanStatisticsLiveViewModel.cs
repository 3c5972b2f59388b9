/*
 * Turns a scan statistics snapshot into display strings, progress values and star-sized column
 * widths for a WPF statistics panel. Reset puts every displayed value back to zero or placeholder
 * text at the start of a scan, and Clear uses it with null to return to an idle state. Apply and
 * ApplyHistorical both go through ApplyCore, which formats totals, averages and OCR quality, then
 * calls ApplyStages for the three stage indicators and ApplyPhaseShares for the proportional phase
 * bar, and finally rebuilds the two row collections. HasSlowestPages, IsEmpty and ShowBar are
 * computed rather than generated, so their change notifications are raised by hand whenever their
 * inputs change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;
using RenreLin.Domain.ValueObjects;

namespace RenreLin.ViewModels;

public sealed partial class ScanStatisticsLiveViewModel : ObservableObject
{
    /// <summary>
    /// Every label and format string in this class is looked up through the shared localization
    /// instance, so the exact rendering of numbers, units and placeholders depends on its
    /// resources.
    /// </summary>
    private static LocalizationService L => LocalizationService.Instance;

    public string TitleText => L["ScanStats.Title"];

    /// <summary>
    /// Reset(null) leaves IsRunningStatus true and StatusText set to the live label, so the next
    /// two lines must run after it to end in an idle, hidden-bar state.
    /// </summary>
    public void Clear()
    {
        Reset(null);
        IsRunningStatus = false;
        StatusText = string.Empty;
    }

    public ObservableCollection<ScanStatsPageRow> SlowestPages { get; } = new();
    public ObservableCollection<ScanStatsStepRow> Steps { get; } = new();

    [ObservableProperty] private bool _isRunningStatus;
    /// <summary>
    /// This reads the collection count, and adding or clearing rows raises no change for it, so
    /// Reset and ApplyCore call OnPropertyChanged for it after each rebuild.
    /// </summary>
    public bool HasSlowestPages => SlowestPages.Count > 0;
    public bool IsEmpty => !HasData;
    public bool ShowBar => HasData || IsRunningStatus;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private bool _isHistorical;

    /// <summary>
    /// ShowBar depends on IsRunningStatus, so bindings must be told it changed too.
    /// </summary>
    partial void OnIsRunningStatusChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBar));
    }

    /// <summary>
    /// IsEmpty and ShowBar are both derived from HasData and need their own notifications.
    /// </summary>
    partial void OnHasDataChanged(bool value)
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowBar));
    }

    /// <summary>
    /// Accepts null, so every snapshot-derived value falls back to "—", 0 or empty text. It sets
    /// HasData false and IsRunningStatus true, which keeps ShowBar true while the scan is starting
    /// with no pages yet.
    /// </summary>
    public void Reset(ScanStatisticsSnapshot? snapshot)
    {
        IsHistorical = false;
        HasData = false;
        IsRunningStatus = true;
        StatusText = L["ScanStats.Live"];
        SessionText = FormatSession(snapshot);
        // When snapshot is null, IsNullOrWhiteSpace(null) is true, so the dereference in the false
        // branch is never reached.
        ScannerText = string.IsNullOrWhiteSpace(snapshot?.ScannerName) ? "—" : snapshot.ScannerName;
        DuplexText = snapshot?.IsDuplex == true ? L["ScanStats.Duplex"] : "—";
        IsDuplex = snapshot?.IsDuplex ?? false;
        DpiText = L.Format("ScanStats.DpiFormat", snapshot?.Dpi ?? 0);
        StartedAtText = snapshot is null ? "—" : FormatDateTime(snapshot.StartedAt);
        PagesValue = "0";
        ScanDurationValue = FormatDuration(0);
        ProcessingDurationValue = FormatDuration(0);
        OcrDurationValue = FormatDuration(0);
        TotalDurationValue = FormatDuration(0);
        QueueWaitValue = FormatDuration(0);
        ScanSpeedValue = L.Format("ScanStats.PagesPerMinuteFormat", 0.0);
        AvgScanMsValue = L.Format("ScanStats.MsFormat", 0.0);
        AvgProcessingMsValue = L.Format("ScanStats.MsFormat", 0.0);
        AvgOcrMsValue = L.Format("ScanStats.MsFormat", 0.0);
        ElapsedText = FormatClock(0);
        ProcessedValue = "0";
        FailedValue = "0";
        BlankValue = "0";
        OcrCompletedValue = "0";
        OcrFailedValue = "0";
        OcrSuccessRateValue = "—";
        AvgConfidenceValue = "—";
        HasOcrData = false;
        OcrQualityText = L["ScanStats.OcrDisabled"];
        ResetStages();

        // All six phases get equal one-star widths so the bar shows even segments until real
        // durations arrive, the same fallback ApplyPhaseShares uses for a zero total.
        PreparePhaseWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        ScanPhaseWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        ProcessingTailPhaseWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        OcrPhaseWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        AnalysisPhaseWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        FinalizePhaseWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        PrepareShareText = ScanShareText = ProcessingTailShareText = OcrShareText =
            AnalysisShareText = FinalizeShareText = "—";
        PrepareDurationValue = FormatDuration(0);
        ProcessingTailDurationValue = FormatDuration(0);
        AnalysisDurationValue = FormatDuration(0);
        FinalizeDurationValue = FormatDuration(0);
        SlowestPages.Clear();
        OnPropertyChanged(nameof(HasSlowestPages));
        Steps.Clear();
    }

    /// <summary>
    /// A null snapshot is ignored, leaving the previous display unchanged.
    /// </summary>
    public void Apply(ScanStatisticsSnapshot snapshot)
    {
        if (snapshot is null) return;
        ApplyCore(snapshot, historical: false);
    }

    public void ApplyHistorical(ScanStatisticsSnapshot snapshot)
    {
        if (snapshot is null) return;
        ApplyCore(snapshot, historical: true);
    }

    /// <summary>
    /// Order matters here: ScanDurationValue, ProcessingDurationValue and OcrDurationValue are set
    /// before ApplyStages, which copies them into the stage detail text, and the OCR rate and
    /// confidence strings are set before OcrQualityText embeds them.
    /// </summary>
    private void ApplyCore(ScanStatisticsSnapshot snapshot, bool historical)
    {
        IsHistorical = historical;
        // A snapshot with zero pages received counts as empty even if it has timings.
        HasData = snapshot.PagesReceived > 0;
        // A historical snapshot never shows as running, even if its stored status is Running.
        IsRunningStatus = !historical && snapshot.Status == ScanStatisticsStatus.Running;
        StatusText = historical
            ? L["ScanStats.LastScan"] 
            : snapshot.Status switch
            {
                ScanStatisticsStatus.Completed => L["ScanStats.Completed"],
                ScanStatisticsStatus.Cancelled => L["ScanStats.Cancelled"],
                ScanStatisticsStatus.Failed => L["ScanStats.Failed"],
                _ => L["ScanStats.Live"]
            };
        SessionText = FormatSession(snapshot);
        ScannerText = string.IsNullOrWhiteSpace(snapshot.ScannerName) ? "—" : snapshot.ScannerName;
        DuplexText = snapshot.IsDuplex ? L["ScanStats.Duplex"] : "—";
        IsDuplex = snapshot.IsDuplex;
        DpiText = L.Format("ScanStats.DpiFormat", snapshot.Dpi);
        StartedAtText = FormatDateTime(snapshot.StartedAt);
        PagesValue = snapshot.PagesReceived.ToString("N0");
        ScanDurationValue = FormatDuration(snapshot.ScanDurationMs);
        ProcessingDurationValue = FormatDuration(snapshot.ProcessingDurationMs);
        TotalDurationValue = FormatDuration(snapshot.TotalDurationMs);
        PrepareDurationValue = FormatDuration(snapshot.PrepareDurationMs);
        ProcessingTailDurationValue = FormatDuration(snapshot.ProcessingTailDurationMs);
        AnalysisDurationValue = FormatDuration(snapshot.AnalysisDurationMs);
        // The finalize figure is re-split time plus other time, the same grouping ApplyPhaseShares
        // uses for the finalize segment.
        FinalizeDurationValue = FormatDuration(
            snapshot.ReSplitDurationMs + snapshot.OtherDurationMs);
        QueueWaitValue = FormatDuration(snapshot.QueueWaitTotalMs);
        ElapsedText = FormatClock(snapshot.TotalDurationMs);

        // OCR is treated as present when any page was attempted or any OCR time was recorded;
        // otherwise its duration shows "—" instead of zero.
        var hasOcrData = snapshot.PagesOcrCompleted + snapshot.PagesOcrFailed > 0 ||
                         snapshot.OcrPageMsTotal > 0;
        HasOcrData = hasOcrData;
        OcrDurationValue = hasOcrData ? FormatDuration(snapshot.OcrDurationMs) : "—";

        // Example: 30 pages in 45000 ms gives 30 * 60000 / 45000 = 40 pages per minute. A zero
        // scan duration yields 0 instead of dividing by zero.
        var pagesPerMinute = snapshot.ScanDurationMs > 0
            ? snapshot.PagesReceived * 60000.0 / snapshot.ScanDurationMs
            : 0;
        ScanSpeedValue = L.Format("ScanStats.PagesPerMinuteFormat", pagesPerMinute);
        // Averages scan time over all received pages, e.g. 45000 ms / 30 pages = 1500 ms.
        AvgScanMsValue = L.Format(
            "ScanStats.MsFormat",
            snapshot.PagesReceived > 0
                ? (double)snapshot.ScanDurationMs / snapshot.PagesReceived
                : 0);

        // Only pages whose ProcessingSucceeded is exactly true count, so null and false are
        // excluded. Example: two such pages at 200 and 400 ms average 300 ms.
        var processedPages = snapshot.Pages.Where(p => p.ProcessingSucceeded == true).ToList();
        AvgProcessingMsValue = L.Format(
            "ScanStats.MsFormat",
            processedPages.Count > 0
                ? processedPages.Sum(p => p.ProcessingDurationMs) / (double)processedPages.Count
                : 0);

        // Unlike the processing average, which shows 0 with no pages, the OCR average shows "—"
        // when no page has OcrSucceeded equal to true.
        var ocrPages = snapshot.Pages.Where(p => p.OcrSucceeded == true).ToList();
        AvgOcrMsValue = ocrPages.Count > 0
            ? L.Format("ScanStats.MsFormat", ocrPages.Sum(p => p.OcrDurationMs) / (double)ocrPages.Count)
            : "—";

        ProcessedValue = snapshot.PagesProcessed.ToString("N0");
        FailedValue = snapshot.PagesFailed.ToString("N0");
        BlankValue = snapshot.PagesBlank.ToString("N0");
        OcrCompletedValue = snapshot.PagesOcrCompleted.ToString("N0");
        OcrFailedValue = snapshot.PagesOcrFailed.ToString("N0");
        // Example: 9 completed and 1 failed gives 100 * 9 / 10 = 90 percent. With nothing
        // attempted the rate is "—", which avoids dividing by zero.
        var ocrAttempted = snapshot.PagesOcrCompleted + snapshot.PagesOcrFailed;
        OcrSuccessRateValue = ocrAttempted > 0
            ? L.Format("ScanStats.PercentFormat", 100d * snapshot.PagesOcrCompleted / ocrAttempted)
            : "—";
        AvgConfidenceValue = snapshot.AverageOcrConfidence.HasValue
            ? L.Format("ScanStats.PercentFormat", snapshot.AverageOcrConfidence.Value)
            : "—";
        // Builds on the two strings just set, so with OCR data but no attempts or confidence it
        // can contain "—" placeholders.
        OcrQualityText = hasOcrData
            ? L.Format("ScanStats.OcrQualityFormat", OcrSuccessRateValue, AvgConfidenceValue)
            : L["ScanStats.OcrDisabled"];

        ApplyStages(snapshot);
        ApplyPhaseShares(snapshot);

        SlowestPages.Clear();
        // Keeps the five pages with the largest processing plus OCR time, dropping pages where
        // both are zero. LINQ ordering is stable, so ties keep snapshot order.
        foreach (var page in snapshot.Pages
                     .Where(p => p.ProcessingDurationMs + p.OcrDurationMs > 0)
                     .OrderByDescending(p => p.ProcessingDurationMs + p.OcrDurationMs)
                     .Take(5))
        {
            // A missing PageNumber falls back to Sequence + 1, so sequence 0 shows as page 1. OCR
            // time shows "—" only when OcrSucceeded is null, so a failed OCR still shows its
            // duration.
            SlowestPages.Add(new ScanStatsPageRow
            {
                PageText = (page.PageNumber ?? (page.Sequence + 1)).ToString("N0"),
                ScanText = FormatDuration(page.ScanDurationMs),
                QueueText = FormatDuration(page.QueueWaitMs),
                ProcessingText = FormatDuration(page.ProcessingDurationMs),
                OcrText = page.OcrSucceeded is null ? "—" : FormatDuration(page.OcrDurationMs)
            });
        }
        // Needed because clearing and refilling SlowestPages raises no change for the computed
        // HasSlowestPages.
        OnPropertyChanged(nameof(HasSlowestPages));

        Steps.Clear();
        // Shows at most the first eight steps in the snapshot's own order; no sorting is applied.
        foreach (var step in snapshot.Steps.Take(8))
        {
            Steps.Add(new ScanStatsStepRow
            {
                StepText = step.StepName,
                CountText = step.Count.ToString("N0"),
                AverageText = L.Format("ScanStats.MsFormat", step.AverageMs),
                TotalText = FormatDuration(step.TotalMs)
            });
        }
    }

    /// <summary>
    /// Puts all three stage indicators into a pending, zero-progress, determinate state; only Reset
    /// calls it, and ApplyStages later overwrites every value it sets.
    /// </summary>
    private void ResetStages()
    {
        ScanStageText = L["ScanStats.StagePending"];
        ScanStageDetail = string.Empty;
        ScanProgress = 0;
        IsScanIndeterminate = false;
        IsScanStageDone = false;

        ProcessingStageText = L["ScanStats.StagePending"];
        ProcessingStageDetail = string.Empty;
        ProcessingProgress = 0;
        IsProcessingIndeterminate = false;
        IsProcessingStageDone = false;

        OcrStageText = L["ScanStats.StagePending"];
        OcrStageDetail = string.Empty;
        OcrProgress = 0;
        IsOcrIndeterminate = false;
        IsOcrStageDone = false;
    }

    /// <summary>
    /// Each stage is derived from completion timestamps and counters rather than a stored stage
    /// field. A scan counts as done once it has a completion time or the session is no longer
    /// running, so cancelled and failed scans show a full scan bar. While running without a
    /// completion time, the scan stage passes started as false and reads as pending with an
    /// indeterminate bar.
    /// </summary>
    private void ApplyStages(ScanStatisticsSnapshot snapshot)
    {
        var isRunning = snapshot.Status == ScanStatisticsStatus.Running;
        var pages = snapshot.PagesReceived;

        // scan
        bool scanDone = snapshot.ScanCompletedAt is not null || !isRunning;
        ScanStageText = StageText(scanDone, isRunning, snapshot.ScanCompletedAt.HasValue);
        ScanStageDetail = $"{L.Format("ScanStats.CountPagesFormat", pages)} · {ScanDurationValue}";
        ScanProgress = scanDone ? 100 : 0;
        IsScanIndeterminate = !scanDone;
        IsScanStageDone = scanDone;

        // processing
        bool processingDone = snapshot.ProcessingCompletedAt is not null;
        bool processingStarted = snapshot.PagesProcessed > 0 || snapshot.ProcessingDurationMs > 0 ||
                                 processingDone;
        // If processing never started and the session has stopped, the stage is labelled skipped
        // instead of stopped.
        bool inlineProcessing = !processingStarted && !isRunning;
        ProcessingStageText = inlineProcessing
            ? L["ScanStats.StageSkipped"]
            : StageText(processingDone, isRunning, processingStarted);
        var processingDetail = L.Format("ScanStats.ProcessedCountFormat", snapshot.PagesProcessed, pages);
        ProcessingStageDetail = processingStarted
            ? $"{processingDetail} · {ProcessingDurationValue}"
            : processingDetail;
        // Example: 12 of 30 pages processed gives 40. The clamp keeps it within 0 to 100 if the
        // processed count exceeds received pages, and zero received pages gives 0.
        ProcessingProgress = processingDone
            ? 100
            : pages > 0 ? Math.Clamp(100.0 * snapshot.PagesProcessed / pages, 0, 100) : 0;
        // The bar spins only while running with no pages received yet; once pages arrive it shows
        // a real fraction.
        IsProcessingIndeterminate = !processingDone && pages == 0 && isRunning;
        IsProcessingStageDone = processingDone;

        // OCR
        var ocrAttempted = snapshot.PagesOcrCompleted + snapshot.PagesOcrFailed;
        bool ocrStarted = ocrAttempted > 0 || snapshot.OcrPageMsTotal > 0;
        // A completion time alone does not mark OCR done; with no attempts and no OCR time it
        // stays not started, and after the session stops it reads as skipped.
        bool ocrDone = ocrStarted && snapshot.OcrCompletedAt is not null;
        bool inlineOcr = !ocrStarted && !isRunning;
        OcrStageText = inlineOcr
            ? L["ScanStats.StageSkipped"]
            : StageText(ocrDone, isRunning, ocrStarted);
        OcrStageDetail = ocrStarted
            ? $"{L.Format("ScanStats.ProcessedCountFormat", ocrAttempted, pages)} · {OcrDurationValue}"
            : "—";
        // Counts failed attempts as progress too, e.g. 5 completed plus 1 failed out of 30 pages
        // gives 20.
        OcrProgress = ocrDone
            ? 100
            : pages > 0 ? Math.Clamp(100.0 * ocrAttempted / pages, 0, 100) : 0;
        IsOcrIndeterminate = !ocrStarted && isRunning;
        IsOcrStageDone = ocrDone;
    }

    /// <summary>
    /// Precedence is done, then running, then pending, then stopped. For example, a cancelled
    /// session whose processing started but never finished shows stopped.
    /// </summary>
    private string StageText(bool done, bool isRunning, bool started)
    {
        if (done) return L["ScanStats.StageDone"];
        if (isRunning && started) return L["ScanStats.StageRunning"];
        if (isRunning) return L["ScanStats.StagePending"];
        return L["ScanStats.StageStopped"];
    }

    /// <summary>
    /// Negative durations are clamped to zero so they cannot shrink the total or produce negative
    /// widths. Example: prepare 1000, scan 6000, tail 0, OCR 2000, analysis 500 and finalize 500 ms
    /// total 10000, giving shares of 10, 60, 0, 20, 5 and 5 percent.
    /// </summary>
    private void ApplyPhaseShares(ScanStatisticsSnapshot snapshot)
    {
        var prepareMs = Math.Max(0L, snapshot.PrepareDurationMs);
        var scanMs = Math.Max(0L, snapshot.ScanDurationMs);
        var tailMs = Math.Max(0L, snapshot.ProcessingTailDurationMs);
        var ocrMs = Math.Max(0L, snapshot.OcrDurationMs);
        var analysisMs = Math.Max(0L, snapshot.AnalysisDurationMs);
        var finalizeMs = Math.Max(0L, snapshot.ReSplitDurationMs) + Math.Max(0L, snapshot.OtherDurationMs);
        var total = prepareMs + scanMs + tailMs + ocrMs + analysisMs + finalizeMs;

        // A zero total would divide by zero, so it falls back to the same equal widths and "—"
        // texts that Reset uses.
        if (total <= 0)
        {
            PreparePhaseWidth = ScanPhaseWidth = ProcessingTailPhaseWidth = OcrPhaseWidth =
                AnalysisPhaseWidth = FinalizePhaseWidth = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            PrepareShareText = ScanShareText = ProcessingTailShareText = OcrShareText =
                AnalysisShareText = FinalizeShareText = "—";
            return;
        }

        // Star weights are the raw millisecond values, so column widths come out proportional to
        // the times behind the share texts.
        PreparePhaseWidth = ToStar(prepareMs);
        ScanPhaseWidth = ToStar(scanMs);
        ProcessingTailPhaseWidth = ToStar(tailMs);
        OcrPhaseWidth = ToStar(ocrMs);
        AnalysisPhaseWidth = ToStar(analysisMs);
        FinalizePhaseWidth = ToStar(finalizeMs);
        PrepareShareText = L.Format("ScanStats.PhaseShareFormat", 100d * prepareMs / total);
        ScanShareText = L.Format("ScanStats.PhaseShareFormat", 100d * scanMs / total);
        ProcessingTailShareText = L.Format("ScanStats.PhaseShareFormat", 100d * tailMs / total);
        OcrShareText = L.Format("ScanStats.PhaseShareFormat", 100d * ocrMs / total);
        AnalysisShareText = L.Format("ScanStats.PhaseShareFormat", 100d * analysisMs / total);
        FinalizeShareText = L.Format("ScanStats.PhaseShareFormat", 100d * finalizeMs / total);
    }

    /// <summary>
    /// Zero or negative values collapse the column to zero stars. Positive values become star
    /// weights with a minimum of 0.5.
    /// </summary>
    private static System.Windows.GridLength ToStar(double value)
    {
        if (value <= 0) return new System.Windows.GridLength(0, System.Windows.GridUnitType.Star);
        return new System.Windows.GridLength(Math.Max(0.5, value), System.Windows.GridUnitType.Star);
    }

    /// <summary>
    /// The label uses the batch code, then the project code, then the first 8 hex digits of
    /// ScanSessionId, then of Id. The "N" format writes a Guid as 32 hex digits with no hyphens, so
    /// the slice is always valid.
    /// </summary>
    private static string FormatSession(ScanStatisticsSnapshot? snapshot)
    {
        if (snapshot is null) return string.Empty;
        var session = !string.IsNullOrWhiteSpace(snapshot.BatchCode)
            ? snapshot.BatchCode
            : !string.IsNullOrWhiteSpace(snapshot.ProjectCode)
                ? snapshot.ProjectCode
                : snapshot.ScanSessionId?.ToString("N")[..8] ?? snapshot.Id.ToString("N")[..8];
        return $"{L["ScanStats.Session"]}: {session}";
    }

    /// <summary>
    /// UTC values are converted to local time. Local and unspecified kinds are shown unchanged with
    /// a fixed day/month/year pattern, whatever the localization.
    /// </summary>
    private static string FormatDateTime(DateTime value)
    {
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return local.ToString("dd/MM/yyyy HH:mm:ss");
    }

    /// <summary>
    /// Negative input shows as zero. Below 1000 ms it shows milliseconds, below 60000 seconds (e.g.
    /// 4500 gives 4.5), and otherwise minutes (e.g. 90000 gives 1.5).
    /// </summary>
    private static string FormatDuration(long ms)
    {
        var safe = Math.Max(0, ms);
        if (safe < 1000)
            return L.Format("ScanStats.MsFormat", (double)safe);
        if (safe < 60000)
            return L.Format("ScanStats.SecondsFormat", safe / 1000.0);
        return L.Format("ScanStats.MinutesFormat", safe / 60000.0);
    }

    /// <summary>
    /// Under an hour it shows mm:ss, e.g. 125000 ms gives 02:05. From one hour on, hours are
    /// uncapped, e.g. 3725000 ms gives 1:02:05.
    /// </summary>
    private static string FormatClock(long ms)
    {
        var span = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:D2}:{span.Seconds:D2}"
            : $"{span.Minutes:D2}:{span.Seconds:D2}";
    }

    /// <summary>
    /// These generated observable properties hold preformatted text. The initial values apply only
    /// until the first Reset or Apply replaces them.
    /// </summary>
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _sessionText = string.Empty;
    [ObservableProperty] private string _scannerText = string.Empty;
    [ObservableProperty] private string _duplexText = string.Empty;
    [ObservableProperty] private bool _isDuplex;
    [ObservableProperty] private string _dpiText = string.Empty;
    [ObservableProperty] private string _startedAtText = string.Empty;
    [ObservableProperty] private string _pagesValue = "0";
    [ObservableProperty] private string _scanDurationValue = string.Empty;
    [ObservableProperty] private string _processingDurationValue = string.Empty;
    [ObservableProperty] private string _ocrDurationValue = string.Empty;
    [ObservableProperty] private string _totalDurationValue = string.Empty;
    [ObservableProperty] private string _queueWaitValue = string.Empty;
    [ObservableProperty] private string _scanSpeedValue = string.Empty;
    [ObservableProperty] private string _avgScanMsValue = string.Empty;
    [ObservableProperty] private string _avgProcessingMsValue = string.Empty;
    [ObservableProperty] private string _avgOcrMsValue = string.Empty;
    [ObservableProperty] private string _elapsedText = string.Empty;
    [ObservableProperty] private string _processedValue = "0";
    [ObservableProperty] private string _failedValue = "0";
    [ObservableProperty] private string _blankValue = "0";
    [ObservableProperty] private string _ocrCompletedValue = "0";
    [ObservableProperty] private string _ocrFailedValue = "0";
    [ObservableProperty] private string _ocrSuccessRateValue = string.Empty;
    [ObservableProperty] private string _avgConfidenceValue = string.Empty;
    [ObservableProperty] private bool _hasOcrData;
    [ObservableProperty] private string _ocrQualityText = "—";
    [ObservableProperty] private string _scanStageText = string.Empty;
    [ObservableProperty] private string _scanStageDetail = string.Empty;
    /// <summary>
    /// The progress values run from 0 to 100 and are set by ApplyStages.
    /// </summary>
    [ObservableProperty] private double _scanProgress;
    [ObservableProperty] private bool _isScanIndeterminate;
    [ObservableProperty] private bool _isScanStageDone;
    [ObservableProperty] private string _processingStageText = string.Empty;
    [ObservableProperty] private string _processingStageDetail = string.Empty;
    [ObservableProperty] private double _processingProgress;
    [ObservableProperty] private bool _isProcessingIndeterminate;
    [ObservableProperty] private bool _isProcessingStageDone;
    [ObservableProperty] private string _ocrStageText = string.Empty;
    [ObservableProperty] private string _ocrStageDetail = string.Empty;
    [ObservableProperty] private double _ocrProgress;
    [ObservableProperty] private bool _isOcrIndeterminate;
    [ObservableProperty] private bool _isOcrStageDone;

    /// <summary>
    /// Star-sized widths for the six phase segments start equal, matching the fallback used by
    /// Reset and ApplyPhaseShares.
    /// </summary>
    [ObservableProperty] private System.Windows.GridLength _preparePhaseWidth =
        new(1, System.Windows.GridUnitType.Star);
    [ObservableProperty] private System.Windows.GridLength _scanPhaseWidth =
        new(1, System.Windows.GridUnitType.Star);
    [ObservableProperty] private System.Windows.GridLength _processingTailPhaseWidth =
        new(1, System.Windows.GridUnitType.Star);
    [ObservableProperty] private System.Windows.GridLength _ocrPhaseWidth =
        new(1, System.Windows.GridUnitType.Star);
    [ObservableProperty] private System.Windows.GridLength _analysisPhaseWidth =
        new(1, System.Windows.GridUnitType.Star);
    [ObservableProperty] private System.Windows.GridLength _finalizePhaseWidth =
        new(1, System.Windows.GridUnitType.Star);
    /// <summary>
    /// Each share text is a percentage of the summed phase time, or "—" when that sum is zero.
    /// </summary>
    [ObservableProperty] private string _prepareShareText = string.Empty;
    [ObservableProperty] private string _scanShareText = string.Empty;
    [ObservableProperty] private string _processingTailShareText = string.Empty;
    [ObservableProperty] private string _ocrShareText = string.Empty;
    [ObservableProperty] private string _analysisShareText = string.Empty;
    [ObservableProperty] private string _finalizeShareText = string.Empty;
    /// <summary>
    /// FinalizeDurationValue combines re-split and other time, matching the finalize segment width
    /// and share.
    /// </summary>
    [ObservableProperty] private string _prepareDurationValue = string.Empty;
    [ObservableProperty] private string _processingTailDurationValue = string.Empty;
    [ObservableProperty] private string _analysisDurationValue = string.Empty;
    [ObservableProperty] private string _finalizeDurationValue = string.Empty;
}
