using System.Diagnostics;
using System.Runtime.CompilerServices;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Application.Services;

/// <summary>
/// <para>
/// Drives the <c>Automatically scan documents</c> mode. The coordinator watches the feeder and calls
/// <see cref="IScannerDevice.ScanAsync"/> again each time another stack of sheets is loaded. The session ends
/// when it is stopped or when no page has arrived within the configured idle time.
/// </para>
/// <para>
/// <b>Sensor-probe fallback.</b> <see cref="IScannerDevice.HasPaperInFeederAsync"/> returns <c>null</c> when the
/// backend cannot report the feeder state, and it may also throw. The coordinator then switches the idle wait
/// <b>permanently</b> to probe-by-scan. It does the same when the sensor reports paper but the scan that follows
/// delivers no page.
/// </para>
/// </summary>
public sealed class AutoScanCoordinator
{
    /// <summary>State transitions are broadcast through here.</summary>
    /// <remarks>
    /// Event handlers are invoked synchronously on the coordinator's thread. Exceptions thrown by a handler are
    /// swallowed.
    /// </remarks>
    public event EventHandler<AutoScanStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Drives an auto-scan session against <paramref name="device"/> and yields every captured page.
    /// </summary>
    /// <param name="device">An initialised device that is not busy with a job.</param>
    /// <param name="options">Tuning knobs; <c>null</c> → <see cref="AutoScanOptions"/> defaults.</param>
    /// <param name="ct">
    /// Hard abort. It is linked with the token passed to the enumerator. For a cooperative end that keeps the
    /// pages already scanned, cancel <see cref="AutoScanOptions.GracefulStop"/> instead. The session then ends
    /// with <see cref="AutoScanState.Stopped"/> and no exception is thrown.
    /// </param>
    /// <returns>One <see cref="ScannedPage"/> per sheet, in feeder order.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="device"/> is <c>null</c> (raised on enumeration).</exception>
    /// <exception cref="OperationCanceledException">
    /// <paramref name="ct"/> was cancelled while waiting or scanning.
    /// </exception>
    public async IAsyncEnumerable<ScannedPage> RunAsync(
        IScannerDevice device, AutoScanOptions? options = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // In an async iterator this check runs on the first MoveNextAsync, not when RunAsync is
        // called.
        ArgumentNullException.ThrowIfNull(device);
        options ??= new AutoScanOptions();

        ct.ThrowIfCancellationRequested();

        var totalPages = 0;
        var batchNumber = 0;
        var emptyProbes = 0;
        var sensorBroken = false;
        var firstBatch = true;
        var stopRequested = false;
        var timedOut = false;
        // Measures the idle time since the last page. It starts at session start and is restarted
        // on every page.
        var sinceLastPage = Stopwatch.StartNew();

        // Either token ends the loop. A hard cancel then throws after the loop rather than
        // reporting a final state.
        while (!ct.IsCancellationRequested && !options.GracefulStop.IsCancellationRequested)
        {
            // The idle budget counts from the last page delivered, across waits, empty probes and
            // delays.
            if (TimedOut(options, sinceLastPage))
            {
                timedOut = true;
                break;
            }

            var paperConfirmed = false;
            // The first batch is scanned at once, without waiting for the feeder.
            if (!firstBatch)
            {
                Raise(
                    AutoScanState.WaitingForPaper,
                    options.PreferFeederSensor && !sensorBroken
                        ? "Scan tự động: khay đã hết giấy — đang chờ nạp thêm..."
                        : "Scan tự động: đang dò khay nạp...",
                    batchNumber, totalPages, probing: emptyProbes > 0 || sensorBroken);

                var waitResult = await WaitForPaperAsync(device, options, ct, sensorBroken).ConfigureAwait(false);
                // sensorBroken only ever goes from false to true. Once it is true,
                // WaitForPaperAsync returns Probe(true) at once and it stays true.
                sensorBroken = waitResult.SensorBroken;

                if (waitResult.Stopped)
                {
                    stopRequested = true;
                    break;
                }

                if (waitResult.TimedOut)
                {
                    timedOut = true;
                    break;
                }

                // A probing result skips the PaperDetected event and the settle delay; the scan
                // itself serves as the probe.
                if (!waitResult.Probing)
                {
                    // The sensor confirmed paper: announce it, then let the sheet settle in the pick rollers.
                    paperConfirmed = true;
                    Raise(AutoScanState.PaperDetected, "Scan tự động: đã phát hiện giấy — bắt đầu nạp...",
                        batchNumber, totalPages, probing: false);
                    if (!await DelayAsync(options.PaperStabilizationMs, ct, options.GracefulStop).ConfigureAwait(false))
                    {
                        stopRequested = true;
                        break;
                    }
                }
            }

            firstBatch = false;

            batchNumber++;
            Raise(AutoScanState.Scanning, $"Scan tự động: đang quét khay thứ {batchNumber}...",
                batchNumber - 1, totalPages, probing: false);

            var pagesInBatch = 0;
            // Only the hard token reaches ScanAsync, so a graceful stop never interrupts a batch
            // in progress. It is seen only in delays and at the loop check.
            await foreach (var page in device.ScanAsync(ct).ConfigureAwait(false))
            {
                pagesInBatch++;
                totalPages++;
                sinceLastPage.Restart();
                yield return page;
            }

            // The sensor reported paper but the scan delivered nothing: the sensor cannot be trusted, so the rest
            // of the session uses probe-by-scan.
            if (pagesInBatch == 0 && paperConfirmed)
            {
                sensorBroken = true;
            }

            Raise(AutoScanState.BatchCompleted,
                pagesInBatch > 0
                    ? $"Scan tự động: khay thứ {batchNumber} xong ({pagesInBatch} trang)."
                    : "Scan tự động: khay trống, chưa có trang nào.",
                pagesInBatch, totalPages, probing: false);

            if (pagesInBatch == 0)
            {
                // Nothing came out — either the feeder is empty or the device refused to scan.
                // Don't back off more than MaxProbeIntervalMs so a human loading a page does not wait long,
                // and don't exit the loop: the operator may still be loading the next page.
                emptyProbes++;
                // The back-off grows with each empty probe in a row. With PollIntervalMs 300 and
                // MaxProbeIntervalMs 3000, the delays are 500, 1000, 1500 and so on, capped at
                // 3000.
                var delay = ComputeProbeDelayMs(options, emptyProbes);
                if (!await DelayAsync(delay, ct, options.GracefulStop).ConfigureAwait(false))
                {
                    stopRequested = true;
                    break;
                }

                continue;
            }

            // Any delivered page resets the back-off to its floor.
            emptyProbes = 0;
            Raise(AutoScanState.WaitingForPaper,
                $"Scan tự động: đã quét {pagesInBatch} trang — chờ xác nhận hết khay...",
                pagesInBatch, totalPages, probing: false);

            // Short debounce before the feeder is checked again.
            if (!await DelayAsync(options.IdleDelayMs, ct, options.GracefulStop).ConfigureAwait(false))
            {
                stopRequested = true;
                break;
            }
        }

        // On a hard cancel this throws, so no final state event is raised.
        ct.ThrowIfCancellationRequested();
        // A stop takes precedence over a timeout. A loop that ended because the graceful token was
        // seen at the loop check also reports Stopped.
        Raise(
            stopRequested ? AutoScanState.Stopped :
            timedOut ? AutoScanState.TimedOut :
            AutoScanState.Stopped,
            stopRequested
                ? $"Scan tự động: đã tắt — kết thúc phiên với {totalPages} trang."
                : timedOut
                    ? $"Scan tự động: hết thời gian chờ giấy — kết thúc phiên với {totalPages} trang."
                    : $"Scan tự động: kết thúc phiên với {totalPages} trang.",
            pagesInBatch: 0, pagesInSession: totalPages, probing: false);
    }

    /// <summary>
    /// Blocks until the feeder sensor reports paper, the sensor turns out to be unusable, a stop is requested,
    /// or the overall wait deadline elapses.
    /// </summary>
    /// <returns>
    /// <c>PaperReady=true</c> → sensor confirmed paper;
    /// <c>Probing=true</c> (and <c>PaperReady=true</c>) → the sensor is not used or is broken: the caller should go
    /// straight to probe-by-scan; <c>Stopped=true</c> → <paramref name="options"/>' graceful-stop token fired;
    /// <c>TimedOut=true</c> → the total deadline elapsed without any sheet showing up.
    /// </returns>
    private static async Task<WaitResult> WaitForPaperAsync(
        IScannerDevice device, AutoScanOptions options, CancellationToken ct, bool sensorBroken)
    {
        if (sensorBroken || !options.PreferFeederSensor)
        {
            // Either we already know the sensor lies, or the caller refused to touch the sensor at all.
            // From here on we only speak the "probe-by-scan" dialect.
            return WaitResult.Probe(sensorBroken: sensorBroken);
        }

        // Sensor polls are at least 200 ms apart, whatever PollIntervalMs says.
        var interval = Math.Max(200, options.PollIntervalMs);
        var waited = Stopwatch.StartNew();

        while (!ct.IsCancellationRequested && !options.GracefulStop.IsCancellationRequested)
        {
            bool? paper;
            try
            {
                paper = await device.HasPaperInFeederAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // Any failure while reading the sensor → fall back to probe-by-scan for the rest of this session.
                return WaitResult.Probe(sensorBroken: true);
            }

            if (paper == true)
            {
                return WaitResult.Ready();
            }

            if (paper == null)
            {
                // Backend cannot tell us — go straight to probe mode instead of waiting for a signal that will
                // never show up.
                return WaitResult.Probe(sensorBroken: true);
            }

            // This deadline counts from the start of this wait, separately from the session's
            // last-page timer. A MaxIdleWaitMs of zero or less disables both.
            if (options.MaxIdleWaitMs > 0 && waited.ElapsedMilliseconds >= options.MaxIdleWaitMs)
            {
                return WaitResult.Timeout();
            }

            if (!await DelayAsync(interval, ct, options.GracefulStop).ConfigureAwait(false))
            {
                return WaitResult.Stop();
            }
        }

        // Also reached on a hard cancel. The caller then breaks out, and its
        // ThrowIfCancellationRequested raises the exception.
        return WaitResult.Stop();
    }

    /// <summary>Linear back-off for "empty probe" rounds, capped by <see cref="AutoScanOptions.MaxProbeIntervalMs"/>.</summary>
    private static int ComputeProbeDelayMs(AutoScanOptions options, int emptyProbes)
    {
        var floor = Math.Max(500, options.PollIntervalMs);
        var max = Math.Max(floor, options.MaxProbeIntervalMs);
        // The factor is capped at 8, so without MaxProbeIntervalMs the delay never exceeds 9 ×
        // floor.
        var factor = Math.Clamp(emptyProbes - 1, 0, 8); // 1x .. 9x of the floor, before the cap kicks in
        // The multiplication is done in long, so a large PollIntervalMs cannot overflow int before
        // the cap applies.
        return (int)Math.Min((long)floor * (1 + factor), max);
    }

    /// <summary>True when the caller's wait budget is configured and already spent.</summary>
    private static bool TimedOut(AutoScanOptions options, Stopwatch sinceLastPage) =>
        options.MaxIdleWaitMs > 0 && sinceLastPage.ElapsedMilliseconds >= options.MaxIdleWaitMs;

    /// <summary>
    /// Waits <paramref name="milliseconds"/> or until either token is cancelled.
    /// </summary>
    /// <returns>
    /// <c>true</c> when the delay ran to completion; <c>false</c> when the soft token fired first. Cancellation of
    /// the hard token is rethrown.
    /// </returns>
    private static async Task<bool> DelayAsync(int milliseconds, CancellationToken hardCt, CancellationToken softCt)
    {
        // A zero or negative delay returns at once but still reports a soft stop that has already
        // fired.
        if (milliseconds <= 0)
        {
            return !softCt.IsCancellationRequested;
        }

        // The linked token ends the delay on either cancellation and is disposed when the method
        // returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(hardCt, softCt);
        try
        {
            await Task.Delay(milliseconds, linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!hardCt.IsCancellationRequested)
        {
            // Soft stop: not a real cancellation — the caller decides how the session wants to end.
            return false;
        }
    }

    private void Raise(AutoScanState state, string message, int pagesInBatch, int pagesInSession, bool probing)
    {
        // Copying the delegate to a local keeps the call valid if a handler unsubscribes
        // concurrently.
        var handler = StateChanged;
        if (handler is null) return;
        try
        {
            handler(this, new AutoScanStateChangedEventArgs
            {
                State = state,
                Message = message,
                PagesInBatch = pagesInBatch,
                PagesInSession = pagesInSession,
                ProbingByScan = probing
            });
        }
        catch (Exception)
        {
            // A broken handler must never tear down the scan loop (the loop still feeds pages to the consumer).
        }
    }

    /// <summary>
    /// Feeder-wait result. Either <see cref="PaperReady"/> is <c>true</c> (with <see cref="Probing"/> saying
    /// whether this was a genuine sensor signal or a probe-by-scan round), or one of the session-end states
    /// (<see cref="Stopped"/> / <see cref="TimedOut"/>) is set.
    /// </summary>
    /// <param name="PaperReady">The loop should start a scan iteration: either real paper or a probe round.</param>
    /// <param name="SensorBroken">
    /// The device's feeder sensor is silent or refused to answer. Permanent for the session once true.
    /// </param>
    /// <param name="Probing">The sensor was not used; the caller should probe by scanning.</param>
    /// <param name="Stopped">The caller-supplied graceful-stop token fired during the wait.</param>
    /// <param name="TimedOut">The configured <see cref="AutoScanOptions.MaxIdleWaitMs"/> deadline elapsed.</param>
    private readonly record struct WaitResult(
        bool PaperReady,
        bool SensorBroken,
        bool Probing,
        bool Stopped,
        bool TimedOut)
    {
        /// <summary>
        /// Ready is the only result that triggers the settle delay and counts as sensor-confirmed
        /// paper.
        /// </summary>
        public static WaitResult Ready() => new(
            PaperReady: true, SensorBroken: false, Probing: false, Stopped: false, TimedOut: false);

        /// <summary>No evidence of paper yet — use the caller's probe-by-scan heuristic instead.</summary>
        public static WaitResult Probe(bool sensorBroken) => new(
            PaperReady: true, SensorBroken: sensorBroken, Probing: true, Stopped: false, TimedOut: false);

        public static WaitResult Stop() => new(
            PaperReady: false, SensorBroken: false, Probing: false, Stopped: true, TimedOut: false);

        public static WaitResult Timeout() => new(
            PaperReady: false, SensorBroken: false, Probing: false, Stopped: false, TimedOut: true);
    }
}
