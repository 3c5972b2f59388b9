/*
 * Drains the page channel on one background loop, running each scanned page through a scoped
 * ImageProcessingService and feeding its timings into the statistics collector. Pages with a known
 * sequence number get queue-wait and processing times recorded. Then the page's processing flag is
 * cleared on the UI dispatcher and the summary is refreshed. A failed page is registered and the
 * loop moves on, while cancellation clears the flag and rethrows, ending the loop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    // Consumes the page channel asynchronously and runs the fast processing pipeline per page.
    internal async Task RunImageProcessingLoopAsync()
    {
        // The scope lives for the whole loop, so one service instance handles every page.
        using var scope = _scopeFactory.CreateScope();
        var imgService = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();
        await foreach (var page in queue.Reader.ReadAllAsync(procCt))
        {
            var processingStartedAtUtc = DateTime.UtcNow;
            statsCollector.MarkProcessingStarted(processingStartedAtUtc);
            var exportStopwatch = Stopwatch.StartNew();
            try
            {
                var result = await imgService.ProcessPageFastAsync(page, storagePath, batchCode, procProfile, procCt);
                exportStopwatch.Stop();
                // Pages without a sequence number skip statistics but still get their UI state
                // updated below.
                if (pageSequences.TryGetValue(page.Id, out var seq))
                {
                    var queueWaitMs = 0L;
                    if (queueEnqueuedAt.TryRemove(page.Id, out var enqueuedAtUtc))
                    {
                        // TryRemove also drops the enqueue entry. A negative gap is clamped to
                        // zero, so enqueued at 100 ms and started at 350 ms gives 250.
                        queueWaitMs = (long)Math.Max(0d, (processingStartedAtUtc - enqueuedAtUtc).TotalMilliseconds);
                    }

                    // The service's own total duration is preferred, and the stopwatch is used
                    // only when that total is zero.
                    var processingMs = result.TotalDuration.TotalMilliseconds > 0
                        ? (long)result.TotalDuration.TotalMilliseconds
                        : exportStopwatch.ElapsedMilliseconds;

                    statsCollector.RecordQueueWait(seq, queueWaitMs);
                    statsCollector.RecordProcessing(
                        seq,
                        processingMs,
                        result.Success,
                        result.StepResults.Select(s => (s.StepName, (long)s.Duration.TotalMilliseconds)),
                        result.IsBlankPage);
                    UpdateScanStatisticsLive(false);
                }
                await dispatcher.InvokeAsync(() =>
                {
                    if (FindPageViewModel(page.Id) is { } p) { p.IsProcessing = false; p.HasProcessingError = false; }
                    UpdateScanProcessingSummary();
                });
                var done = Interlocked.Increment(ref processedCount);
                var received = Volatile.Read(ref receivedCount);
                // Progress is posted every second page or when done reaches received. It maps onto
                // 10–90 percent, so 2 of 4 gives 10 + 0.5 × 80 = 50. BeginInvoke does not wait for
                // the UI.
                if (done % 2 == 0 || done == received)
                    dispatcher.BeginInvoke(() => { ScanProgressPercent = 10 + (received > 0 ? (double)done / received : 0) * 80; ScanProgressText = LocalizationService.Instance.Format("spipeI.T005", done, Math.Max(done, received)); });
            }
            catch (OperationCanceledException) { await dispatcher.InvokeAsync(() => { if (FindPageViewModel(page.Id) is { } p) p.IsProcessing = false; UpdateScanProcessingSummary(); }); throw; }
            catch (Exception ex)
            {
                if (pageSequences.TryGetValue(page.Id, out var seq))
                {
                    var queueWaitMs = 0L;
                    if (queueEnqueuedAt.TryRemove(page.Id, out var enqueuedAtUtc))
                    {
                        queueWaitMs = (long)Math.Max(0d, (processingStartedAtUtc - enqueuedAtUtc).TotalMilliseconds);
                    }
                    statsCollector.RecordQueueWait(seq, queueWaitMs);
                    // A failure is recorded as unsuccessful with the stopwatch time and no step
                    // timings.
                    statsCollector.RecordProcessing(seq, exportStopwatch.ElapsedMilliseconds, false, Array.Empty<(string, long)>(), false);
                    UpdateScanStatisticsLive(false);
                }
                // The exception is not rethrown, so the loop continues with the next page.
                RegisterBackgroundFailure(page.Id, LocalizationService.Instance["scanpipe.S016"], ex);
                await dispatcher.InvokeAsync(() =>
                {
                    if (FindPageViewModel(page.Id) is { } p) { p.IsProcessing = false; p.HasProcessingError = true; }
                    UpdateScanProcessingSummary();
                });
            }
        }
    }
}
