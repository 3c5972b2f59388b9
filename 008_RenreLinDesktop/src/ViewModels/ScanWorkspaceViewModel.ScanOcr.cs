using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Threading;
using RenreLin.Barcode;
using RenreLin.Imaging;
using RenreLin.Ocr.Abstractions;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Runs OCR sequentially over the provided pages inside a single DI scope
    /// so repository/DbContext calls do not cross the scan pipeline's scope boundary.
    /// </summary>
    private async Task RunScanOcrAsync(
        List<Page> pagesForOcr,
        Document targetDoc,
        ScanStatisticsCollector statsCollector,
        IReadOnlyDictionary<Guid, int> pageSequences,
        List<PageViewModel> scannedPageVms,
        Dispatcher dispatcher,
        CancellationTokenSource linkedDeferredCts,
        Action scheduleScanStatsAutoClear)
    {
        // This method owns linkedDeferredCts and disposes it on every exit path.
        using (linkedDeferredCts)
        {
            var ct = linkedDeferredCts.Token;
            try
            {
                // Short-circuit when cancellation is already requested before any OCR work.
                ct.ThrowIfCancellationRequested();
                using var scope = _scopeFactory.CreateScope();
                var ocr = scope.ServiceProvider.GetRequiredService<OcrService>();
                var meta = scope.ServiceProvider.GetRequiredService<MetadataService>();
                var pages = scope.ServiceProvider.GetRequiredService<IPageRepository>();
                var docs = scope.ServiceProvider.GetRequiredService<IDocumentRepository>();
                // Capture the OCR profile once per OCR batch since the profile is stable during a batch.
                var ocrProfile = GetOcrProfileForSelectedScanProfile();
                // Load the target document once per batch.
                var targetDocInScope = await docs.GetByIdAsync(targetDoc.Id, ct);
                // okCount goes up when a page reaches its OCR attempt, before the result is known.
                // It stays zero only if every page or its document was missing.
                var okCount = 0;
                // Start the OCR clock of the live statistics as the OCR pass begins.
                statsCollector.MarkOcrStarted(DateTime.UtcNow);

                for (var pageIdx = 0; pageIdx < pagesForOcr.Count; pageIdx++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Fetch a fresh page entity from THIS scope to avoid
                    // stale-tracking, context re-creation, and double-processing.
                    var pageInScope = await pages.GetByIdAsync(pagesForOcr[pageIdx].Id, ct);
                    if (pageInScope is null) continue;

                    // The target document loaded once is reused when the page still belongs to it.
                    // Otherwise the page's current document is loaded.
                    var doc = targetDocInScope?.Id == pageInScope.DocumentId
                        ? targetDocInScope
                        : await docs.GetByIdAsync(pageInScope.DocumentId, ct);
                    if (doc is null) continue; // Document deleted before OCR ran — skip silently.

                    try
                    {
                        okCount++;
                        var ocrStopwatch = Stopwatch.StartNew();
                        var ocrResult = await ocr.RecognizePageAsync(pageInScope, ocrProfile, SelectedProject.Code, doc.Code, ct);
                        ocrStopwatch.Stop();

                        // Record the per-page OCR sequence carried by the scan pipeline.
                        if (pageSequences.TryGetValue(pageInScope.Id, out var seq))
                        {
                            // The engine's reported duration is preferred. Wall-clock time is the
                            // fallback when the engine reports zero.
                            var duration = ocrResult.Duration.TotalMilliseconds > 0
                                ? (long)ocrResult.Duration.TotalMilliseconds
                                : ocrStopwatch.ElapsedMilliseconds;
                            statsCollector.RecordOcr(seq, duration, ocrResult.Success, ocrResult.MeanConfidence);

                            // Refresh the live status bar immediately on each page.
                            UpdateScanStatisticsLive(false);
                        }

                        // Cache OCR text so search queries avoid per-keystroke DB reads.
                        AddToOcrCache(pageInScope.Id, ocrResult);

                        if (IsAutoMetadataEnabled && ocrResult.Success)
                        {
                            ct.ThrowIfCancellationRequested();

                            var detectedCodes = new List<BarcodeResult>();
                            await meta.AutoExtractMetadataAsync(doc, detectedCodes, ocrResult.FullText, Path.GetFileName(pageInScope.OriginalFilePath), ct);
                        }

                        await dispatcher.InvokeAsync(() =>
                        {
                            // The page may not be in the visible Pages list, so the view models
                            // collected during this scan are used as a fallback.
                            var pageVmInBatch = FindPageViewModel(pageInScope.Id)
                                ?? scannedPageVms.FirstOrDefault(p => p.Id == pageInScope.Id);
                            if (pageVmInBatch is not null)
                                pageVmInBatch.OcrStatus = pageInScope.OcrStatus;

                            if (SelectedPage?.Id == pageInScope.Id)
                            {
                                ApplyOcrResultForDisplay(ocrResult, null);
                                SelectedPageOcrConfidence = ocrResult.MeanConfidence;
                                SelectedPageOcrDuration = $"{ocrResult.Duration.TotalSeconds:F1}s";
                                SelectedPageOcrStatusText = ocrResult.Success
                                    ? LocalizationService.Instance["Scv.S048"]
                                    : LocalizationService.Instance["Scv.S100"];
                            }
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the outer handler marks the whole run
                        // Cancelled instead of counting this page as failed.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Record a failed OCR attempt so the page status moves
                        // from Queued -> Failed and the running percent advances.
                        if (pageSequences.TryGetValue(pageInScope.Id, out var failSeq))
                        {
                            // A failed page is recorded with zero duration and no confidence.
                            statsCollector.RecordOcr(failSeq, 0, false, null);
                            UpdateScanStatisticsLive(false);
                        }
                        RegisterBackgroundFailure(pageInScope.Id, LocalizationService.Instance["scanpipe.S009"], ex);
                    }
                }

                // Finalize the statistics after all pages were processed.
                if (okCount == 0)
                {
                    statsCollector.SetStatus(ScanStatisticsStatus.Failed);
                    statsCollector.SetError(LocalizationService.Instance["scanpipe.S009"]);
                    await dispatcher.InvokeAsync(ClearOcrProgress);
                }
                else if (statsCollector.Status == ScanStatisticsStatus.Running)
                {
                    // Only a Running run becomes Completed. Any status already set elsewhere is
                    // kept.
                    statsCollector.SetStatus(ScanStatisticsStatus.Completed);
                }

                statsCollector.MarkOcrCompleted(DateTime.UtcNow);
                // Final stats refresh, then schedule the auto-clear of the status chip.
                UpdateScanStatisticsLive(true);
                // Order matters here: final refresh, persist the snapshot, stop the timer, then
                // schedule the auto-clear on the UI thread.
                PersistScanStatisticsSnapshot(statsCollector);
                StopScanStatisticsTimer();
                await dispatcher.InvokeAsync(scheduleScanStatsAutoClear);
            }
            catch (OperationCanceledException)
            {
                // Surface the cancellation while the OCR pipeline was still mid-flight.
                statsCollector.MarkOcrCompleted(DateTime.UtcNow);
                statsCollector.SetStatus(ScanStatisticsStatus.Cancelled);
                UpdateScanStatisticsLive(true);
                PersistScanStatisticsSnapshot(statsCollector);
                StopScanStatisticsTimer();
                await dispatcher.InvokeAsync(ApplyOcrCancelledStatus);
            }
            catch (Exception)
            {
                // Record the failure so users see the pipeline died instead of spinning forever.
                statsCollector.SetStatus(ScanStatisticsStatus.Failed);
                // No auto-clear is scheduled on this path, so the Failed status stays visible.
                statsCollector.SetError(LocalizationService.Instance["scanpipe.S009"]);
                statsCollector.MarkOcrCompleted(DateTime.UtcNow);
                UpdateScanStatisticsLive(true);
                PersistScanStatisticsSnapshot(statsCollector);
                StopScanStatisticsTimer();
            }
        }
    }

    private void ShowScanErrorStatus(ScanErrorEventArgs args)
    {
        StatusText = LocalizationService.Instance.Format("spipeI.T004", args.ErrorMessage);
    }

    /// <summary>
    /// Runs the given number of OCR workers concurrently over the bounded page queue.
    /// </summary>
    private async Task RunConcurrentOcrPipelineAsync(
        Channel<Page> queue,
        int workerCount,
        CancellationToken ct)
    {
        // All workers read from the same channel reader, so each queued page goes to exactly one
        // worker. If ct is already cancelled, Task.Run does not start the worker and WhenAll
        // throws OperationCanceledException.
        var worker = () => OcrWorkerAsync(queue.Reader, ct);
        var tasks = new List<Task>(workerCount);
        for (var i = 0; i < workerCount; i++)
            tasks.Add(Task.Run(worker, ct));
        await Task.WhenAll(tasks);
    }
}
