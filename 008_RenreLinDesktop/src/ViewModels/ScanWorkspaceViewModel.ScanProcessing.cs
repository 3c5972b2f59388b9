/*
 * Runs one scan command from start to finish: it checks licence, quota, scanner hardware, network
 * storage and disk space, then connects to the scanner, pulls pages one at a time, saves each file
 * and database row, and shows each page in the UI as it arrives. When auto-processing is on, saved
 * pages go into a bounded channel that several parallel workers drain through image processing.
 * Two cancellation tokens are kept apart, so Stop ends page pulling without aborting processing.
 * Statistics, break-point session state and a later OCR pass are fed along the way. The finally
 * block resets UI state and settles the final statistics status.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WpfApp = System.Windows.Application;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;
using RenreLin.Scanner.Abstractions;
using RenreLin.Shared.Helpers;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel
{
    /// <summary>
    /// True only while the scan selects its target document node in the browser tree, and cleared
    /// right after that assignment.
    /// </summary>
    private bool _isBrowserUpdatingSelection;
    /// <summary>
    /// Returns this same instance, so the browser-style selection call below goes to this view
    /// model's own state.
    /// </summary>
    private ScanWorkspaceViewModel DataSourcesBrowserViewModel => this;
    /// <summary>
    /// Write-only alias that sends the value to SelectedDocumentNode.
    /// </summary>
    private DocumentNode? SelectedNode { set => SelectedDocumentNode = value; }

    /// <summary>
    /// The CommunityToolkit source generator turns this into an async command, StartScanCommand,
    /// that the view can bind to.
    /// </summary>
    [RelayCommand]
    private async Task StartScanAsync()
    {
        // Feature gate comes first: an unlicensed scan stops here with the lock reason shown in
        // the status bar and in a warning box.
        if (!_licenseManager.IsFeatureAllowed("Scan"))
        {
            StatusText = _licenseManager.GetFeatureLockReason("Scan");
            ShowScanMessageBox(StatusText, LocalizationService.Instance["scanpipe.S002"], MessageBoxImage.Warning);
            return;
        }

        // When the page quota looks used up and a licence file exists, one online refresh is tried
        // before giving up, because new quota may only be known to the server.
        if (!_licenseManager.ValidatePhysicalPageQuota(out var scanQuotaMsg))
        {
            if (_licenseManager.HasLicenseFile)
            {
                try
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        // WhenAny limits the wait to 2.5 seconds. The refresh task is not
                        // cancelled and may finish later in the background. The server address
                        // comes from settings, with a built-in fallback. Any exception, including
                        // from reading the setting, is swallowed so the recheck below still runs.
                        await Task.WhenAny(
                            _licenseManager.RefreshOnlineAsync(await _appSettingsService.GetValueAsync("LicenseServerUrl") ?? "https://licensing.example/admin"),
                            Task.Delay(2500));
                    }
                }
                catch { }
            }

            // Recheck after the refresh. The box is shown only while a WPF Application exists, but
            // the status text is set either way.
            if (!_licenseManager.ValidatePhysicalPageQuota(out scanQuotaMsg))
            {
                StatusText = scanQuotaMsg;
                if (WpfApp.Current != null)
                    ShowScanMessageBox(scanQuotaMsg, LocalizationService.Instance["scanpipe.S002"], MessageBoxImage.Warning);
                return;
            }
        }

        // A project and a batch are both needed, because storage paths and the target document
        // come from them.
        if (SelectedProject == null || SelectedBatch == null)
        {
            StatusText = LocalizationService.Instance["scanpipe.S014"];
            return;
        }
        if (SelectedScanner == null)
        {
            StatusText = LocalizationService.Instance["scanpipe.S003"];
            return;
        }

        // A blank serial becomes null. The later identity comparison needs a non-blank accepted
        // serial, so a scanner without a serial is always checked again after it opens.
        string? scanAcceptedScannerSerial = string.IsNullOrWhiteSpace(SelectedScanner.SerialNumber)
            ? null
            : SelectedScanner.SerialNumber.Trim();
        string scanAcceptedScannerName = SelectedScanner.Name;

        // Kiểm tra thiết bị quét có nằm trong phạm vi hợp lý không (không có trong file → phản hồi)
        var hwResult = _licenseManager.ValidateScannerHardware(SelectedScanner.SerialNumber, SelectedScanner.Name);
        // First hardware check, made on the scanner as listed in the UI, before any device session
        // is opened.
        if (!hwResult.Success)
        {
            StatusText = hwResult.Message;
            ShowScanMessageBox(hwResult.Message, LocalizationService.Instance["scanpipe.S011"], MessageBoxImage.Warning);
            return;
        }

        // The profile's storage path wins only if it is non-empty and the directory already
        // exists; otherwise the project path is used.
        string storagePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
            ? SelectedScanProfile.StoragePath
            : SelectedProject.StoragePath;

        // Pre-flight: verify network path is accessible before scanning
        if (StoragePathValidator.IsNetworkPath(storagePath)
            && !StoragePathValidator.IsNetworkPathAccessible(storagePath))
        {
            // Unreachable network storage ends the command before the scanner is touched, so no
            // page is pulled with nowhere to write it.
            StatusText = LocalizationService.Instance["scanpipe.S005"];
            ShowScanMessageBox(
                LocalizationService.Instance["sp2.X01"]
                + LocalizationService.Instance.Format("spipeI.T001", storagePath)
                + LocalizationService.Instance["sp2.X02"]
                + LocalizationService.Instance["sp2.X03"]
                + LocalizationService.Instance["sp2.X04"]
                + LocalizationService.Instance["scanpipe.S025"],
                LocalizationService.Instance["scanpipe.S007"], MessageBoxImage.Error);
            return;
        }

        // Pre-flight: warn if disk space is critically low (<100 MB)
        long diskFree = StoragePathValidator.GetAvailableFreeSpace(storagePath);
        // A negative result from the free-space query skips this check. The limit is 100 × 1024 ×
        // 1024 = 104,857,600 bytes. For example, 52,428,800 bytes free is below it and is shown as
        // 50 MB.
        if (diskFree >= 0 && diskFree < 100L * 1024 * 1024)
        {
            StatusText = LocalizationService.Instance["scanpipe.S024"];
            ShowScanMessageBox(
                LocalizationService.Instance.Format("spipeI.T002", diskFree / (1024.0 * 1024.0))
                + LocalizationService.Instance["scanpipe.S010"]
                + LocalizationService.Instance["scanpipe.S015"],
                LocalizationService.Instance["scanpipe.S001"], MessageBoxImage.Warning);
            return;
        }

        // Reuse or create scan CTS so Stop can cancel it
        _scanCts?.Dispose();
        // Kept in the field so a Stop elsewhere can cancel it. It is disposed and cleared in the
        // finally block.
        _scanCts = new CancellationTokenSource();
        // ct governs pulling pages from the scanner and is linked to _scanCts.
        using var scanCts = CreateLinkedOperationCts(_scanCts);
        var ct = scanCts.Token;

        // procCts is built without _scanCts. Cancelling _scanCts therefore stops the page stream
        // while processing, the break-point session and queue writes keep running under procCt.
        using var procCts = CreateLinkedOperationCts(null);
        var procCt = procCts.Token;

        IsScanning = true;
        IsScanProgressIndeterminate = true;
        ScanProgressPercent = 0;
        ScanProgressText = LocalizationService.Instance["scanpipe.S020"];
        StatusText = LocalizationService.Instance["scanpipe.S021"];
        // These three locals are read in the finally block to choose the final statistics status.
        var scanFailed = false;
        var deferredOcrStarted = false;
        ScanStatisticsCollector? statsCollector = null;

        try
        {
        // Everything from here to the outer catch is covered by the error handling and the finally
        // cleanup, including early returns.
        statsCollector = StartScanStatisticsSession();
        // Connect to scanner
        var scanner = await _scannerService.ConnectAsync(SelectedScanner, ct);
        ClearScannerDeviceError();

        // TWAIN có thể mở nguồn khác theo thiết bị người dùng đang chọn. Kiểm tra lại
        // serial/tên thực tế trước mọi thao tác quét để tránh bỏ qua hạn ngạch của máy khác.
        if (scanner?.Info is not null)
        {
            string? actualScannerSerial = scanner.Info.SerialNumber?.Trim();
            // A recheck is skipped only when the accepted serial is non-blank and both the serial
            // and the name match, ignoring case.
            bool sameAcceptedScanner = !string.IsNullOrWhiteSpace(scanAcceptedScannerSerial)
                && string.Equals(actualScannerSerial, scanAcceptedScannerSerial, StringComparison.OrdinalIgnoreCase)
                && string.Equals(scanner.Info.Name, scanAcceptedScannerName, StringComparison.OrdinalIgnoreCase);
            if (!sameAcceptedScanner)
            {
                var postOpenCheck = _licenseManager.ValidateScannerHardware(scanner.Info.SerialNumber, scanner.Info.Name);
                if (!postOpenCheck.Success)
                {
                    // The device handle is released before returning. The finally block still
                    // resets the scanning state.
                    scanner.Dispose();
                    StatusText = postOpenCheck.Message;
                    ShowScanMessageBox(postOpenCheck.Message, LocalizationService.Instance["scanpipe.S011"], MessageBoxImage.Warning);
                    return;
                }

                // After a successful recheck, the opened device's identity becomes the accepted
                // one, so the first-page check below can match it and skip a second validation.
                if (!string.IsNullOrWhiteSpace(actualScannerSerial))
                {
                    scanAcceptedScannerSerial = actualScannerSerial;
                    scanAcceptedScannerName = scanner.Info.Name;
                }
            }
        }

        // Tied to procCt, not ct, so stopping the scan does not tear the session down while pages
        // are still being finished.
        var bp = await StartBreakPointSessionAsync(procCt);
        statsCollector.SetScanSessionId(_breakPipeline?.CurrentSession?.Id);
        // Without a selected profile, a default ScanProfile is used and the quick-scan options are
        // applied to it before it is sent to the device.
        ScanProfile profile = SelectedScanProfile ?? new ScanProfile();
        ApplyQuickScanOptionsToProfile(profile);
        await scanner.ApplyProfileAsync(profile, ct);
        statsCollector.UpdateScannerInfo(SelectedScanner?.Name, profile.Duplex, profile.Resolution);
        UpdateScanStatisticsLive(true);

        // Scanner events may arrive off the UI thread, so the handlers marshal through this
        // dispatcher.
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        EventHandler<ScanProgressEventArgs> progressHandler = (_, e) =>
        {
            dispatcher.BeginInvoke(() =>
            {
                // Driver progress shows only until the first page reaches Pages. After that,
                // per-page processing progress drives the bar. For example, page 3 of 12 gives
                // 25%, and an unknown or zero total gives 0.
                if (this.Pages.Count == 0)
                {
                    ScanProgressPercent = e.TotalPages > 0 ? e.CurrentPage * 100.0 / e.TotalPages.Value : 0;
                    ScanProgressText = e.Message ?? string.Empty;
                }
            });
        };

        string? fatalScannerError = null;
        string? fatalScannerMessage = null;
        // Records the last device error without throwing. The message is shown only after the
        // stream ends, and only if the scan was not stopped and no quota message applies. Paper
        // jams get their own localized text.
        EventHandler<ScanErrorEventArgs> errorHandler = (sender, e) =>
        {
            fatalScannerError = e.ErrorMessage;
            fatalScannerMessage = ScannerErrorClassifier.FromMessage(e.ErrorMessage) == ScannerErrorKind.PaperJam
                ? LocalizationService.Instance["scanpipe.S022"]
                : LocalizationService.Instance.Format("spipeI.T024", e.ErrorMessage);
        };

        scanner.Progress += progressHandler;
        scanner.Error += errorHandler;

        // Same selection rule as storagePath, so pages are written where the pre-flight checks
        // looked.
        var batchStoragePath = !string.IsNullOrEmpty(SelectedScanProfile?.StoragePath) && Directory.Exists(SelectedScanProfile.StoragePath)
            ? SelectedScanProfile.StoragePath
            : SelectedProject.StoragePath;
        // The batch is captured once, so a selection change during the scan cannot redirect page
        // counts to another batch.
        var scanBatch = SelectedBatch;
        var batchCode = scanBatch.Code;
        var originalsPath = _storageService.GetOriginalsPath(batchStoragePath, batchCode);
        var thumbDir = _storageService.GetThumbnailsPath(batchStoragePath, batchCode);
        Directory.CreateDirectory(originalsPath);
        Directory.CreateDirectory(thumbDir);

        // Not cancellable: the target document must exist before any page row refers to it.
        var targetDoc = await GetOrCreateActiveScanDocumentAsync(SelectedBatch, CancellationToken.None);

        await dispatcher.InvokeAsync(() =>
        {
            var docNode = Documents.FirstOrDefault(d => d.Id == targetDoc.Id);
            // The flag is raised only around the assignment that selects the target document node.
            _isBrowserUpdatingSelection = true; DataSourcesBrowserViewModel.SelectedNode = docNode; _isBrowserUpdatingSelection = false;
        });

        // Tiếp nối số thứ tự trang nếu phiên quét diễn ra nhiều lần (đồng bộ dựa trên DB)
        var maxPNum = await _pageRepository.GetMaxPageNumberAsync(targetDoc.Id);
        int pageOffset = maxPNum;

        var scannedPages = new List<RenreLin.Domain.Entities.Page>();
        var scannedPageVms = new List<PageViewModel>();
        int scannedCount = 0;
        var pipeline = new RenreLin.Imaging.ImagePipeline();
        var procProfile = GetProcessingProfileForSelectedScanProfile();
        Channel<Page>? processQueue = null;
        Task? processWorker = null;
        int processedCount = 0;
        int receivedCount = 0;
        // Keyed by page id. pageSequences holds the zero-based scan order used by the statistics,
        // and queueEnqueuedAt holds the UTC time each page entered the channel.
        var pageSequences = new System.Collections.Concurrent.ConcurrentDictionary<Guid, int>();
        var queueEnqueuedAt = new System.Collections.Concurrent.ConcurrentDictionary<Guid, DateTime>();

        // Runs on the parallel workers. A new DI scope per page gives each concurrent call its own
        // ImageProcessingService and its scoped dependencies. It updates statistics, the page
        // overlay and the progress bar, and it does not rethrow ordinary failures, so one bad page
        // does not stop the others.
        async Task ProcessSinglePageAsync(Page page, CancellationToken procCt)
        {
            var processingStartedAtUtc = DateTime.UtcNow;
            statsCollector.MarkProcessingStarted(processingStartedAtUtc);
            var processingStopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var imgService = scope.ServiceProvider.GetRequiredService<ImageProcessingService>();
                var result = await imgService.ProcessPageFastAsync(page, batchStoragePath, batchCode, procProfile, procCt);
                processingStopwatch.Stop();
                // Statistics are recorded only for pages that still have a sequence entry.
                // Removing the enqueue time makes queue wait count once, clamped at zero against
                // clock skew.
                if (pageSequences.TryGetValue(page.Id, out var seq))
                {
                    var queueWaitMs = 0L;
                    if (queueEnqueuedAt.TryRemove(page.Id, out var enqueuedAtUtc))
                    {
                        queueWaitMs = (long)Math.Max(0d, (processingStartedAtUtc - enqueuedAtUtc).TotalMilliseconds);
                    }

                    // The pipeline's own total duration is preferred. The stopwatch is used only
                    // when that total is zero.
                    var processingMs = result.TotalDuration.TotalMilliseconds > 0
                        ? (long)result.TotalDuration.TotalMilliseconds
                        : processingStopwatch.ElapsedMilliseconds;
                    statsCollector.RecordQueueWait(seq, queueWaitMs);
                    statsCollector.RecordProcessing(seq, processingMs, result.Success,
                        result.StepResults.Select(s => (s.StepName, (long)s.Duration.TotalMilliseconds)), result.IsBlankPage);
                    UpdateScanStatisticsLive(false);
                }
                await dispatcher.InvokeAsync(() =>
                {
                    if (FindPageViewModel(page.Id) is { } p) { p.IsProcessing = false; p.HasProcessingError = false; }
                    UpdateScanProcessingSummary();
                });
                // Người gọi tăng processedCount sau khi hàm này xong
                var done = Volatile.Read(ref processedCount) + 1;
                var received = Volatile.Read(ref receivedCount);
                // Updates every second page and at the last received page to limit UI churn. The
                // bar runs from 10% to 90%. For example, 4 done of 8 gives 10 + 0.5 × 80 = 50%.
                if (done % 2 == 0 || done == received)
                    dispatcher.BeginInvoke(() => { ScanProgressPercent = 10 + (received > 0 ? (double)done / received : 0) * 80; ScanProgressText = LocalizationService.Instance.Format("spipeI.T005", done, Math.Max(done, received)); });
            }
            catch (OperationCanceledException) { await dispatcher.InvokeAsync(() => { if (FindPageViewModel(page.Id) is { } p) p.IsProcessing = false; UpdateScanProcessingSummary(); }); throw; }
            catch (Exception ex)
            {
                // The failed page is recorded as unsuccessful with stopwatch time and no step
                // results. Then the page is marked in the UI with HasProcessingError.
                if (pageSequences.TryGetValue(page.Id, out var seq))
                {
                    var queueWaitMs = 0L;
                    if (queueEnqueuedAt.TryRemove(page.Id, out var enqueuedAtUtc))
                    {
                        queueWaitMs = (long)Math.Max(0d, (processingStartedAtUtc - enqueuedAtUtc).TotalMilliseconds);
                    }
                    statsCollector.RecordQueueWait(seq, queueWaitMs);
                    statsCollector.RecordProcessing(seq, processingStopwatch.ElapsedMilliseconds, false, Array.Empty<(string, long)>(), false);
                    UpdateScanStatisticsLive(false);
                }
                RegisterBackgroundFailure(page.Id, LocalizationService.Instance["scanpipe.S016"], ex);
                await dispatcher.InvokeAsync(() =>
                {
                    if (FindPageViewModel(page.Id) is { } p) { p.IsProcessing = false; p.HasProcessingError = true; }
                    UpdateScanProcessingSummary();
                });
            }
        }

        // Closes the processing queue and waits until the worker has processed every queued page.
        async Task ProcessAllPagesAsync(List<Page> pages)
        {
            processQueue?.Writer.TryComplete();
            if (processWorker != null)
                await processWorker;
            // The page list here is used only to clear overlays once the queue is drained.
            await dispatcher.InvokeAsync(() =>
            {
                foreach (var page in pages)
                    if (FindPageViewModel(page.Id) is { } p) p.IsProcessing = false;
                UpdateScanProcessingSummary();
            });
        }

        {
            var batchStartTime = DateTime.UtcNow;
            statsCollector.MarkScanStarted(batchStartTime);

            // The first page's wait is measured from the batch start, and each later wait from the
            // page before it.
            DateTime lastPageScanEnd = batchStartTime;

        if (IsAutoProcessEnabled)
        {
            // Capacity 8 with Wait mode: once 8 pages are pending, the scan loop's WriteAsync
            // waits, which slows pulling to match processing. There is one writer, the scan loop,
            // and several readers.
            var options = new BoundedChannelOptions(8)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = true
            };
            Channel<Page> queue = Channel.CreateBounded<Page>(options);
            processQueue = queue;

            // One core is left free, and the count is clamped between 1 and 4. For example, 8
            // processors give 4 workers, and 2 processors give 1.
            int workerCount = Math.Min(
                4,
                Math.Max(1, Environment.ProcessorCount - 1));

            // Started before the first page so processing overlaps scanning. Reading stops when
            // the writer completes or procCt is cancelled.
            processWorker = Task.Run(async () =>
            {
                await Parallel.ForEachAsync(
                    queue.Reader.ReadAllAsync(procCt),
                    new ParallelOptions { MaxDegreeOfParallelism = workerCount, CancellationToken = procCt },
                    async (page, token) =>
                    {
                        // Read before processing, because ProcessSinglePageAsync removes this
                        // entry.
                        var enqueuedAt = queueEnqueuedAt.TryGetValue(page.Id, out var queuedTime)
                            ? queuedTime
                            : (DateTime?)null;
                        await ProcessSinglePageAsync(page, procCt: token).ConfigureAwait(false);
                        Interlocked.Increment(ref processedCount);
                        // Removing the sequence ends tracking for this page. The recorded wait
                        // runs from enqueue to now, so it covers queue time plus processing time.
                        if (pageSequences.TryRemove(page.Id, out var seq))
                        {
                            double totalWaitMs = enqueuedAt.HasValue
                                ? (DateTime.UtcNow - enqueuedAt.Value).TotalMilliseconds
                                : 0;
                            statsCollector.RecordPageOcr(
                                seq,
                                page.Id,
                                page.PageNumber,
                                totalWaitMs,
                                DateTime.UtcNow);
                        }
                    }).ConfigureAwait(false);
            });
        }

        // Stream-pull: consume scanner output as plain IAsyncEnumerable (D1).
        string? hwQuotaError = null;
        // hwQuotaError keeps only the first quota message. hwQuotaExceededExtra counts pages that
        // were pulled but dropped.
        int hwQuotaExceededExtra = 0;
        try
        {
            // No token is given to the enumerator. Cancellation reaches the stream only through
            // ct, which was passed to BuildScanPageStream, and await using disposes the enumerator
            // on every exit.
            await using var scanStream = BuildScanPageStream(scanner, ct).GetAsyncEnumerator(CancellationToken.None);
            while (await scanStream.MoveNextAsync())
            {
                var rawPage = scanStream.Current;
                // A processing cancel stops pulling at once. A scan stop is left to the stream
                // itself.
                if (procCt.IsCancellationRequested) break;

                // HW tiering: nếu quota đã cạn, KHÔNG dùng break — scanner có thể có bộ đệm ADF
                // mà nếu ta dừng pull, thiết bị dừng hút giấy → kẹt giấy. Thay vào đó ta đếm +
                // xóa file để trang được drain khỏi scanner, nhưng không lưu vào tài liệu.
                if (!_licenseManager.ValidatePhysicalPageQuota(out string hwStopMsg))
                {
                    if (hwQuotaError == null) hwQuotaError = hwStopMsg;
                    hwQuotaExceededExtra++;
                    if (!string.IsNullOrEmpty(rawPage.FilePath) && File.Exists(rawPage.FilePath))
                    {
                        try { File.Delete(rawPage.FilePath); } catch { }
                    }
                    RequestAutoScanStop();
                    // Queued again for each dropped page while the loop keeps draining the feeder.
                    dispatcher.BeginInvoke(_showQuotaExceededMessage);
                    continue;
                }

                // Only re-probe hardware at the first real page. The cached device is already
                // open; invalidating the cache forced a second NAPS2/WIA session setup and a
                // second ADF lead-edge acquisition that could miss the first printed side.
                if (scannedCount == 0 && scanner?.Info is not null)
                {
                    string? actualScannerSerial = scanner.Info.SerialNumber?.Trim();
                    bool sameAcceptedScanner = !string.IsNullOrWhiteSpace(scanAcceptedScannerSerial)
                        && string.Equals(actualScannerSerial, scanAcceptedScannerSerial, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(scanner.Info.Name, scanAcceptedScannerName, StringComparison.OrdinalIgnoreCase);
                    if (!sameAcceptedScanner)
                    {
                        var postOpenCheck = _licenseManager.ValidateScannerHardware(scanner.Info.SerialNumber, scanner.Info.Name);
                        if (!postOpenCheck.Success)
                        {
                            if (!string.IsNullOrEmpty(rawPage.FilePath) && File.Exists(rawPage.FilePath))
                            {
                                try { File.Delete(rawPage.FilePath); } catch { }
                            }
                            // Cancelling _scanCts makes ct report cancelled. With no page saved
                            // yet, the cancelled path below then removes the empty auto-created
                            // document.
                            _scanCts?.Cancel();
                            await dispatcher.InvokeAsync(() =>
					            {
					                StatusText = postOpenCheck.Message;
					                ShowScanMessageBox(postOpenCheck.Message, LocalizationService.Instance["scanpipe.S011"], MessageBoxImage.Warning);
					            });
                            break;
                        }

                        if (!string.IsNullOrWhiteSpace(actualScannerSerial))
                        {
                            scanAcceptedScannerSerial = actualScannerSerial;
                            scanAcceptedScannerName = scanner.Info.Name;
                        }
                    }
                }

                // UTC, so the wait between pages is not skewed by local clock changes.
                var now = DateTime.UtcNow;
                long waitMs = (long)Math.Max(0, (now - lastPageScanEnd).TotalMilliseconds);
                lastPageScanEnd = now;

                // Incremented before naming the file, so the number matches the page number. For
                // example, with offset 12 the first page has "_013_" in its name (D3 pads to three
                // digits). The six GUID characters keep names unique within the same second.
                scannedCount++;
                ColorMode scanColorMode = SelectedScanProfile != null ? SelectedScanProfile.ColorMode : ColorMode.Color;
                string physicalExt = RenreLin.Imaging.ImagePipeline.GetOptimalScanExtension(scanColorMode);
                var originalFilePath = Path.Combine(originalsPath, $"scan_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{pageOffset + scannedCount:D3}_{Guid.NewGuid().ToString("N").Substring(0, 6)}{physicalExt}");
                string? preThumb = null;

                bool hasTempFile = !string.IsNullOrEmpty(rawPage.FilePath) && File.Exists(rawPage.FilePath);
                bool hasImageData = rawPage.ImageData.Length != 0;
                // A scanner may hand over a temp file, which is moved so no copy is made, or raw
                // bytes, which are written. The thumbnail is made in the same background task.
                if (hasTempFile || hasImageData)
                {
                    string tempFile = rawPage.FilePath;
                    byte[] rawBytes = rawPage.ImageData;
                    string? generatedThumb = null;

                    await Task.Run(async () =>
                    {
                        if (hasTempFile)
                        {
                            File.Move(tempFile, originalFilePath);
                        }
                        else
                        {
                            await File.WriteAllBytesAsync(originalFilePath, rawBytes);
                        }
                        generatedThumb = pipeline.GenerateThumbnail(originalFilePath, thumbDir);
                    }, procCt);
                    preThumb = generatedThumb;
                    if (hasTempFile)
                    {
                        try { File.Delete(tempFile); } catch (Exception) { }
                    }
                }
                else
                {
                    // A page with neither a file nor bytes is not saved. The status reports its
                    // position in the scan.
                    await dispatcher.InvokeAsync(() => StatusText = LocalizationService.Instance.Format("scannerError.PageReadFailed", scannedCount));
                    continue;
                }

                // Second thumbnail attempt. If it fails too, the original image is used as the
                // thumbnail path.
                if (string.IsNullOrEmpty(preThumb))
                {
                    try
                    {
                        preThumb = await Task.Run(() => pipeline.GenerateThumbnail(originalFilePath, thumbDir), procCt);
                    }
                    catch (Exception) { }
                }

                // DPI falls back to 300 when no profile is selected.
                var page = new RenreLin.Domain.Entities.Page
                {
                    DocumentId = targetDoc.Id,
                    PageNumber = pageOffset + scannedCount,
                    OriginalFilePath = originalFilePath,
                    ThumbnailPath = !string.IsNullOrEmpty(preThumb) ? preThumb : originalFilePath,
                    ProcessedFilePath = null,
                    Dpi = SelectedScanProfile?.Resolution ?? 300,
                    ColorMode = scanColorMode,
                    QcStatus = QcStatus.Approved
                };

                // DB write must be awaited (not fire-and-forget) so concurrent worker SaveChangesAsync
                // calls don't race with this context, and scannedPages is fully populated before
                // any processing or UI state is accessed.
                page = await _pageRepository.AddAsync(page);
                // Quota is charged one page per saved page. Drained pages above are not charged.
                _licenseManager.RecordPhysicalPagesScanned(1);
                // During auto-scan, the repeated scans stop once the remaining physical pages
                // reach zero.
                if (IsAutoScanEnabled && _licenseManager.GetRemainingPhysicalPages() <= 0)
                    RequestAutoScanStop();

                // Zero-based, matching the sequence given to the statistics collector just below.
                pageSequences[page.Id] = scannedCount - 1;
                statsCollector.RecordPageScan(scannedCount - 1, page.Id, page.PageNumber, waitMs, now);
                UpdateScanStatisticsLive(force: false);

                // The "processing" overlay is shown from the start only when a worker is actually
                // draining the queue.
                var pvm = new PageViewModel(page) { IsProcessing = processQueue != null };
                scannedPages.Add(page);
                scannedPageVms.Add(pvm);

                // With duplex on, odd counts are Front and even counts are Back. For example,
                // pages 1, 2, 3 give Front, Back, Front. The index passed is zero-based.
                await EnqueueBreakPointPageAsync(page, originalFilePath, pageOffset + scannedCount - 1, (SelectedScanProfile?.Duplex ?? false) ? (scannedCount % 2 == 1 ? "Front" : "Back") : "Front");

                // Whole-batch progressive UI: mọi trang append liên tục vào Pages khi trang được quét
                await dispatcher.InvokeAsync(() =>
                {
                    this.Pages.Add(pvm);
                    // The first page that arrives becomes the selected page so the viewer shows it
                    // at once.
                    if (this.Pages.Count == 1) SelectedPage = pvm;
                });

                // Enqueue to Channel (backpressure via BoundedChannel)
                if (processQueue != null)
                {
                    // Counted before the write, so progress math already includes a page that is
                    // waiting for channel space.
                    Interlocked.Increment(ref receivedCount);
                    queueEnqueuedAt[page.Id] = DateTime.UtcNow;
                    await processQueue.Writer.WriteAsync(page, procCt);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !procCt.IsCancellationRequested)
        {
        }

        statsCollector.MarkScanCompleted(DateTime.UtcNow);
        UpdateScanStatisticsLive(force: true);
        PersistScanStatisticsSnapshot(statsCollector);

        // The device error text is used only when the run ended on its own, with no stop and no
        // quota message.
        if (fatalScannerError != null && !ct.IsCancellationRequested && string.IsNullOrEmpty(hwQuotaError))
        {
            await dispatcher.InvokeAsync(() => StatusText = fatalScannerMessage);
        }
        // On Stop, the status shows how many pages were kept. With none, the queue is drained and
        // the auto-created document removed, and there is nothing else to do.
        if (ct.IsCancellationRequested)
        {
            StatusText = LocalizationService.Instance.Format("spipeI.T009", scannedPages.Count);
            if (scannedPages.Count == 0)
            {
                await ProcessAllPagesAsync(scannedPages);
                await RemoveEmptyAutoGeneratedDocumentAsync(targetDoc);
                return;
            }
        }

        int totalToProcess = scannedPages.Count;
        // Reached when every pulled page was dropped for quota or failed to read. The quota text
        // wins over the generic message.
        if (totalToProcess == 0)
        {
            // All pages rejected by hardware quota — nothing was scanned
            StatusText = !string.IsNullOrEmpty(hwQuotaError)
                ? hwQuotaError
                : LocalizationService.Instance["scanpipe.S004"];
            await ProcessAllPagesAsync(scannedPages);
            await RemoveEmptyAutoGeneratedDocumentAsync(targetDoc);
            if (!string.IsNullOrEmpty(hwQuotaError) && WpfApp.Current != null)
                await dispatcher.InvokeAsync(_showQuotaStatusMessageOnly);
            return;
        }

        // Kích hoạt xử lý ảnh tự động nếu tùy chọn được bật (bỏ qua nếu bị hủy)
        if (IsAutoProcessEnabled)
        {
            // Hiển thị overlay "Đang xử lý ảnh" trên các trang đang xếp hàng (trên UI thread)
            await dispatcher.InvokeAsync(() =>
            {
                // Overlays are set on all pages from this scan. ProcessAllPagesAsync clears them
                // once the queue is drained.
                foreach (var vm in scannedPageVms)
                {
                    vm.IsProcessing = true;
                }
            });

            if (processQueue != null)
                await ProcessAllPagesAsync(scannedPages); // Chỉ process các trang vừa quét

            // Persist document reference and corrected batch page count. Final image
            // persistence runs inside the serialized ProcessQueueAsync context.
            using (var scope = _scopeFactory.CreateScope())
            {
                var pageRepo = scope.ServiceProvider.GetRequiredService<RenreLin.Domain.Interfaces.IPageRepository>();
                await pageRepo.UpdateRangePreservingTraceAsync(scannedPages, procCt);
            }
        }

        bool batchActualPagesChanged = false;
        // The batch count is changed on the UI thread because the batch object is bound to the
        // view.
        await dispatcher.InvokeAsync(() =>
        {
            if (scanBatch != null)
            {
                scanBatch.ActualPages += scannedPages.Count;
                batchActualPagesChanged = true;
            }
        });

        // Errors saving the document or batch are swallowed, so the scan still counts as finished.
        try
        {
            await _documentRepository.UpdateAsync(targetDoc);
            if (batchActualPagesChanged && scanBatch != null)
                await _batchService.UpdateBatchAsync(scanBatch);
        }
        catch (Exception) { }

        if (totalToProcess > 0 && _licenseManager.HasLicenseFile)
        {
            var licenseServerUrl = await _appSettingsService.GetValueAsync("LicenseServerUrl") ?? "https://licensing.example/admin";
            // Fire-and-forget refresh so the local quota can catch up with the server. Errors are
            // ignored.
            _ = Task.Run(async () =>
            {
                try { await _licenseManager.RefreshOnlineAsync(licenseServerUrl); } catch { }
            });
        }

        if (totalToProcess > 0)
            await FinishBreakPointSessionAsync(procCt);
        else
            DisposeBreakPointSession();

        // Hiển thị messagebox mềm cảnh báo hạn ngạch phần cứng ở bước CUỐI CÙNG để tránh đối lập với thông báo mặc định xử lý ảnh
        if (!string.IsNullOrEmpty(hwQuotaError))
        {
            // Built from fixed text, not localization keys. The wording depends on whether extra
            // sheets were drained out or further sheets were stopped.
            string partialQuotaMsg =
                $"Đã xuất và xử lý thành công {totalToProcess} trang trong hạn mức bản quyền.\n\n" +
                (hwQuotaExceededExtra > 0
                    ? $"{hwQuotaExceededExtra} trang giấy vượt hạn mức trong khay đã được máy quét đẩy nốt ra ngoài (để tránh kẹt giấy) và không lưu vào tài liệu:\n{hwQuotaError}"
                    : $"Các trang giấy tiếp theo đã được dừng lại:\n{hwQuotaError}");
            string warningTitle = LocalizationService.Instance["scanpipe.S002"];

            await dispatcher.InvokeAsync(() => StatusText = hwQuotaError);

            // ApplicationIdle priority puts this box after UI work already queued, so it appears
            // last.
            if (WpfApp.Current != null)
                dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new Action(() => ShowScanMessageBox(partialQuotaMsg, warningTitle, MessageBoxImage.Warning)));
        }

        // OCR text recognition (post-processing after image pipeline completion)
        var pagesForOcr = scannedPages.Where(p => !p.IsDeleted).ToList();
        // If neither OCR feature is licensed, only the lock reason is shown and OCR is skipped.
        if (IsAutoOcrEnabled && pagesForOcr.Count > 0
            && !_licenseManager.IsFeatureAllowed("OcrBasic")
            && !_licenseManager.IsFeatureAllowed("OcrPaddle"))
        {
            var lockMsg = _licenseManager.GetFeatureLockReason("OcrBasic");
            await dispatcher.InvokeAsync(() => StatusText = lockMsg);
        }
        else if (IsAutoOcrEnabled && pagesForOcr.Count > 0)
        {
            // Marks statistics as still running in the finally block, because OCR goes on after
            // this method returns.
            deferredOcrStarted = true;
            // Linked only to _emergencyCts, so neither Stop nor the processing token ends this
            // pass. Pages are recognized one at a time in order.
            var linkedDeferredCts = CancellationTokenSource.CreateLinkedTokenSource(_emergencyCts.Token);
            _ = Task.Run(async () =>
            {
                using (linkedDeferredCts)
                {
                    foreach (var ocrPage in pagesForOcr)
                    {
                        if (linkedDeferredCts.IsCancellationRequested) break;
                        await RunOcrAsync(ocrPage, linkedDeferredCts.Token);
                    }
                }
            });
        }

        }  // end block scope (var declarations for Batch)
        }
        catch (OperationCanceledException)
        {
            // Reached by a processing cancel, or by a cancel not absorbed by the filtered catch
            // around the page loop.
            StatusText = LocalizationService.Instance["scanpipe.S023"];
        }
        catch (Exception ex)
        {
            // Device faults get advice text, turn auto-scan off and show the device error panel.
            // Other errors show their innermost message. The scanner list is refreshed in both
            // cases.
            scanFailed = true;
            var scannerErrorKind = ScannerErrorClassifier.Classify(ex);
            bool isScannerDeviceError = ScannerErrorClassifier.RequiresDeviceAttention(scannerErrorKind);
            string deviceErrorMessage = isScannerDeviceError
                ? LocalizationService.Instance[ScannerErrorClassifier.GetAdviceKey(scannerErrorKind)]
                : LocalizationService.Instance.Format("spipeI.T016", GetInnermostMessage(ex));
            StatusText = deviceErrorMessage;
            if (isScannerDeviceError)
            {
                IsAutoScanEnabled = false;
                ShowScannerDeviceError(deviceErrorMessage);
            }
            ShowScanMessageBox(
                deviceErrorMessage, LocalizationService.Instance["scanpipe.S008"],
                isScannerDeviceError ? MessageBoxImage.Warning : MessageBoxImage.Error);
            await RefreshScannersCoreAsync(deviceErrorMessage);
        }
        finally
        {
            try
            {
                var activeCollector = _scanStatisticsCollector;
                if (activeCollector is not null)
                {
                    // Precedence: Failed, then processing cancelled, then Running while deferred
                    // OCR continues, then scan stopped, then Completed. For example, a Stop
                    // followed by OCR starting gives Running.
                    var finalStatus = scanFailed
                        ? ScanStatisticsStatus.Failed
                        : procCt.IsCancellationRequested
                            ? ScanStatisticsStatus.Cancelled
                            : deferredOcrStarted
                                ? ScanStatisticsStatus.Running
                                : ct.IsCancellationRequested
                                    ? ScanStatisticsStatus.Cancelled
                                    : ScanStatisticsStatus.Completed;

                    activeCollector.SetStatus(finalStatus);
                    if (finalStatus == ScanStatisticsStatus.Failed)
                        activeCollector.SetError(StatusText);
                    activeCollector.MarkScanCompleted(DateTime.UtcNow);
                    // While deferred OCR runs, the OCR end time and the statistics timer are left
                    // open.
                    if (!deferredOcrStarted)
                    {
                        activeCollector.MarkOcrCompleted(DateTime.UtcNow);
                        StopScanStatisticsTimer();
                    }
                    UpdateScanStatisticsLive(force: true);
                    PersistScanStatisticsSnapshot(activeCollector);
                }
            }
            catch (Exception)
            {
            }

            // Release the in-process singleton before closing the database session.
            DisposeBreakPointSession();

            // Clear any lingering "Processing..." overlays on pages that were queued but not yet processed
            try
            {
                // Clears overlays left behind when the queue was abandoned by a cancel or an
                // error.
                foreach (var vm in Pages)
                    if (vm.IsProcessing) vm.IsProcessing = false;
            }
            catch { }
            // Không SaveChangesAsync từ main context — races với ProcessQueueAsync worker context
            // Mỗi ProcessQueueAsync tự persist trạng thái

            if (_activeScanOperations > 0)
                Interlocked.Decrement(ref _activeScanOperations);

            // Cleared so a later Stop does not cancel a disposed source.
            _scanCts?.Dispose();
            _scanCts = null;

            // Resets the scan UI, including auto-scan waiting state, and releases the auto-scan
            // stop token.
            IsScanning = false;
            IsScanProgressIndeterminate = true;
            ScanProgressPercent = 0;
            ScanProgressText = string.Empty;
            IsAutoScanWaitingForPaper = false;
            AutoScanStatusText = string.Empty;
            try { _autoScanStopCts?.Dispose(); } catch { }
            _autoScanStopCts = null;
        }
    }
}
