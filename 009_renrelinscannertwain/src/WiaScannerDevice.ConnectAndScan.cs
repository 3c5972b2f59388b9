/*
 * Runs one WIA scan session on a dedicated STA thread and streams the pages to an async caller
 * through an unbounded channel. The iterator starts the thread and yields whatever the thread
 * writes. The thread finds and connects the configured device, configures it, and then pulls pages
 * in a loop. It maps WIA COM error codes to retries, a normal stop, or fatal Error events. The two
 * sides share a linked cancellation source and a disconnect flag. On exit the iterator cancels,
 * waits for the thread, and deletes the temp files of unread pages.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using RenreLin.Scanner.Abstractions;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;

namespace RenreLin.Scanner.Twain;

public partial class WiaScannerDevice : IScannerDevice, IDisposable
{
    #region Scan Operations

    /// <summary>
    /// Runs <see cref="ConnectAndScan"/> on its own STA thread (WIA COM needs one) and yields the
    /// pages it writes to the channel. When the caller stops early the scan is cancelled and the
    /// temp files of pages nobody read are deleted.
    /// </summary>
    private async IAsyncEnumerable<ScannedPage> ScanAsync_Iterator([EnumeratorCancellation] CancellationToken ct)
    {
        // Unbounded, so the STA thread's TryWrite never waits on a slow reader; it fails only
        // after the writer is completed.
        var channel = Channel.CreateUnbounded<ScannedPage>();
        // Cancelled by the caller's token or by the finally block below, so the scan thread sees a
        // single token for both kinds of stop.
        using var teardown = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A one-element array stands in for a shared int, because a lambda cannot capture a ref
        // local; its element is passed by ref into ConnectAndScan.
        var consumerDisconnected = new int[1];
        var staThread = new Thread(() => ConnectAndScan(channel, teardown.Token, ref consumerDisconnected[0]))
        {
            IsBackground = true,
            Name = "WIA-ScanThread"
        };
        staThread.SetApartmentState(ApartmentState.STA);
        staThread.Start();

        try
        {
            await foreach (var page in channel.Reader.ReadAllAsync())
            {
                yield return page;
            }
        }
        finally
        {
            // Volatile write so the scan thread's Volatile.Read sees the disconnect before it
            // tries to publish another page.
            Volatile.Write(ref consumerDisconnected[0], 1);
            try { teardown.Cancel(); } catch { }
            // The wait for the thread runs on the thread pool, so the iterator's own thread is not
            // tied up while the scan thread finishes.
            await Task.Run(() => WaitForStaThreadExit(staThread));

            // Drained only after the scan thread has exited, so no page can be written after this
            // loop has checked the channel.
            while (channel.Reader.TryRead(out var leftover))
            {
                if (!string.IsNullOrEmpty(leftover.FilePath) && File.Exists(leftover.FilePath))
                {
                    try { File.Delete(leftover.FilePath); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// Every failure path completes the channel without an exception, so the reader's loop ends
    /// normally and callers learn of errors only through the Error event.
    /// </summary>
    private void ConnectAndScan(
        Channel<ScannedPage> channel,
        CancellationToken scanCt,
        ref int consumerDisconnected)
    {
        int pageCount = 0;
        // Each COM object is held in its own local so the outer finally can release all of them,
        // including ones obtained before a failure.
        dynamic? wiaManager = null;
        dynamic? deviceInfo = null;
        dynamic? deviceIdRef = null;
        dynamic? device = null;
        dynamic? itemsRef = null;
        dynamic? scanItem = null;

        try
        {
            var managerType = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (managerType is null)
            {
                var waEx = new InvalidOperationException("WIA DeviceManager không khả dụng trên hệ thống này.");
                Error?.Invoke(this, new ScanErrorEventArgs { ErrorMessage = waEx.Message, Exception = waEx, IsFatal = true });
                channel.Writer.TryComplete(null);
                return;
            }

            wiaManager = Activator.CreateInstance(managerType)!;
            
            deviceInfo = wiaManager.DeviceInfos;
            // Returns the list of available devices as well as any match, so the not-found message
            // can name what is connected.
            var target = ResolveTargetDeviceInfo((object)deviceInfo, Info, out var availableDevices);
            
            if (target is { } resolvedTarget)
            {
                deviceIdRef = deviceInfo.Item(resolvedTarget.Index);
            }

            if (deviceIdRef == null)
            {
                var availableNames = availableDevices.Count > 0
                    ? string.Join("; ", availableDevices.Select(d => $"{d.Name} (ID: {d.DeviceId})"))
                    : "(không có thiết bị quét nào)";
                var notFoundEx = new InvalidOperationException(
                    $"Không tìm thấy scanner '{Info.Name}' (ID: {Info.Id}). " +
                    $"Thiết bị quét hiện có: {availableNames}. " +
                    "Vui lòng bấm nút 'Làm mới thiết bị quét' ở thanh trên rồi chọn lại máy quét.");
                Error?.Invoke(this, new ScanErrorEventArgs { ErrorMessage = notFoundEx.Message, Exception = notFoundEx, IsFatal = true });
                channel.Writer.TryComplete(null);
                return;
            }

            // A null result covers both a busy device and cancellation; the busy error is raised
            // only when no cancellation was requested.
            device = ConnectWithRetry(deviceIdRef, scanCt);

            if (device == null)
            {
                if (!scanCt.IsCancellationRequested)
                {
                    var busyEx = new InvalidOperationException(
                        $"Thiết bị quét '{Info.Name}' đang bị bận bởi tiến trình khác. " +
                        "Đã thử 5 lần với backoff lũy tiến. " +
                        "Vui lòng đóng các ứng dụng khác đang dùng scanner và thử lại.");
                    Error?.Invoke(this, new ScanErrorEventArgs { ErrorMessage = busyEx.Message, Exception = busyEx, IsFatal = true });
                }
                channel.Writer.TryComplete(null);
                return;
            }

            ConfigureDeviceProperties(device);

            // With no profile the wait defaults to 500 ms; zero or a negative value skips it.
            var stabilizationDelay = _currentProfile?.StabilizationDelayMs ?? 500;
            if (stabilizationDelay > 0)
            {
                Progress?.Invoke(this, new ScanProgressEventArgs { CurrentPage = 0, Message = $"Đang chờ scanner ổn định ({stabilizationDelay}ms)..." });
                // Checked before sleeping because Thread.Sleep cannot be cancelled.
                if (scanCt.IsCancellationRequested)
                {
                    channel.Writer.TryComplete(null);
                    return;
                }
                Thread.Sleep(stabilizationDelay);
            }

            itemsRef = device.Items;
            
            if ((int)itemsRef.Count == 0)
            {
                var noSourceEx = new InvalidOperationException("Scanner không có nguồn quét (scan source).");
                Error?.Invoke(this, new ScanErrorEventArgs { ErrorMessage = noSourceEx.Message, Exception = noSourceEx, IsFatal = true });
                channel.Writer.TryComplete(null);
                return;
            }

            // WIA automation collections are 1-based, so this is the first scan source.
            scanItem = itemsRef.Item(1);
            ConfigureScanItemProperties(scanItem);

            int scannedCount = 0;
            bool keepScanning = true;

            var tempDir = Path.Combine(Path.GetTempPath(), "RenreLin_WIA");
            Directory.CreateDirectory(tempDir);

            // True for every source except Flatbed, including when there is no profile.
            var useFeeder = _currentProfile?.Source != ScanSource.Flatbed;
            // Feeder scans get no pause between pages; a flatbed uses InterPageDelayMs, which
            // defaults to 1000 ms.
            var betweenPageDelayMs = useFeeder ? 0 : (_currentProfile?.InterPageDelayMs ?? 1000);

            var pageLimitMode = _currentProfile?.PageLimitMode ?? PageLimitMode.AllPages;
            // A limit of 0 means no limit. For example, OnePage gives 1, NPages with MaxPages 3
            // gives 3, and NPages with MaxPages 0 falls through to 0.
            var maxPages = pageLimitMode switch
            {
                PageLimitMode.OnePage => 1,
                PageLimitMode.NPages when _currentProfile!.MaxPages > 0 => _currentProfile.MaxPages,
                _ => 0
            };

            int feederPaperEmptyCount = 0;
            
            // In duplex mode an odd pageCount means the last page was a front. After cancellation
            // the loop still runs once more, so the matching back is not lost.
            while (keepScanning && (!scanCt.IsCancellationRequested || 
                   (_currentProfile?.Duplex == true && pageCount % 2 == 1)))
            {
                dynamic? transferred = null;
                try
                {
                    // Retry branches below decrement pageCount, so a retried page keeps its
                    // number.
                    pageCount++;

                    // This token is set to None for the back side of a duplex pair when
                    // cancellation has arrived, so the transfer for page 4 still runs after a
                    // cancel that came during page 3.
                    var activeCt = _currentProfile?.Duplex == true && (pageCount % 2 == 0) && scanCt.IsCancellationRequested
                        ? CancellationToken.None : scanCt;

                    Progress?.Invoke(this, new ScanProgressEventArgs { CurrentPage = pageCount, Message = $"Đang quét trang {pageCount}..." });

                    transferred = TransferWithRetry(scanItem, pageCount, activeCt);

                    // Setting keepScanning to false makes the loop condition end the scan. The
                    // continue also skips the flatbed break and the delay.
                    if (transferred == null && activeCt.IsCancellationRequested)
                    {
                        keepScanning = false;
                        continue;
                    }

                    // A null result without cancellation gets one plain BMP transfer. Its COM
                    // errors go to the handlers below.
                    if (transferred == null)
                    {
                        transferred = scanItem.Transfer(WIA_FORMAT_BMP);
                    }

                    // Pages beyond the limit are still transferred but are not saved or published.
                    // For example, with maxPages 1, page 2 is dropped, and the loop goes on until
                    // the feeder reports it is empty.
                    if (maxPages > 0 && pageCount > maxPages)
                    {
                        feederPaperEmptyCount = 0;
                        continue;
                    }

                    var resolution = _currentProfile?.Resolution ?? 300;
                    int imgWidth = (int)transferred.Width;
                    int imgHeight = (int)transferred.Height;
                    int imgRes = resolution;

                    // HorizontalResolution may not be available on every transfer; the profile
                    // resolution (default 300) is kept if reading it throws.
                    try 
                    { 
                        imgRes = (int)transferred.HorizontalResolution; 
                    } 
                    catch { }

                    // A GUID file name keeps pages from concurrent or earlier scans from
                    // overwriting each other in the shared temp folder.
                    var bmpPath = Path.Combine(tempDir, $"wia_scan_{Guid.NewGuid():N}.bmp");
                    transferred.SaveFile(bmpPath);

                    var imageData = File.ReadAllBytes(bmpPath);
                    var side = "Front";
                    
                    // In duplex mode pages alternate starting with the front: odd numbers are
                    // Front and even numbers are Back.
                    if (_currentProfile?.Duplex == true)
                    {
                        side = (pageCount % 2 == 0) ? "Back" : "Front";
                    }

                    var page = new ScannedPage
                    {
                        ImageData = imageData,
                        FilePath = bmpPath,
                        Width = imgWidth,
                        Height = imgHeight,
                        Dpi = imgRes > 0 ? imgRes : resolution,
                        PageIndex = pageCount - 1,
                        Side = side
                    };

                    // If the reader is gone or the writer is already completed, the just-saved
                    // file would have no owner, so it is deleted here and scanning stops.
                    if (Volatile.Read(ref consumerDisconnected) != 0 || !channel.Writer.TryWrite(page))
                    {
                        try { if (File.Exists(bmpPath)) File.Delete(bmpPath); } catch { }
                        break;
                    }
                    
                    scannedCount++;
                    Progress?.Invoke(this, new ScanProgressEventArgs { CurrentPage = pageCount, Message = $"Đã quét trang {pageCount} ({imgWidth}x{imgHeight} @ {imgRes} DPI, {side})" });
                    
                    if (scanCt.IsCancellationRequested)
                    {
                        // Outside duplex mode a cancel stops at once. In duplex mode it stops only
                        // after an even, back-side page.
                        var stopNow = !(_currentProfile?.Duplex == true) || (pageCount % 2 == 0);
                        if (stopNow) break;
                    }

                    // Resets the general-error retry budget, so only consecutive failures count
                    // toward the limit of three.
                    feederPaperEmptyCount = 0;
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    var errorCode = (uint)comEx.HResult;

                    // An empty feeder is the normal end of a feeder batch, so it stops without an
                    // Error event. If the feeder still reports pages, the sensor is marked as
                    // stuck instead.
                    if (errorCode == WIA_ERROR_PAPER_EMPTY)
                    {
                        if (TryReadFeederHasPages(device, scanItem, out bool fedReady) && fedReady)
                        {
                            MarkFeederSensorStuckTrue();
                        }
                        break;
                    }

                    // The first three consecutive general errors are treated as the feeder still
                    // loading: a 300 ms wait, then the same page number again. The fourth ends the
                    // scan.
                    if (errorCode == WIA_ERROR_GENERAL)
                    {
                        feederPaperEmptyCount++;
                        if (feederPaperEmptyCount <= 3)
                        {
                            Progress?.Invoke(this, new ScanProgressEventArgs { CurrentPage = pageCount, Message = $"Scanner đang nạp giấy, chờ... ({feederPaperEmptyCount}/{3})" });
                            Thread.Sleep(300);
                            pageCount--;
                        }
                        else
                        {
                            if (TryReadFeederHasPages(device, scanItem, out bool hasPages) && hasPages)
                            {
                                MarkFeederSensorStuckTrue();
                            }

                            // The fatal error is shown only if nothing was scanned, so a batch
                            // that produced pages ends quietly.
                            if (scannedCount == 0 && !scanCt.IsCancellationRequested)
                            {
                                Error?.Invoke(this, new ScanErrorEventArgs
                                {
                                    ErrorMessage = "Không thể lấy dữ liệu hình ảnh từ máy quét (WIA_ERROR_GENERAL). Vui lòng thử rút cáp USB kết nối hoặc tắt/bật lại máy quét.",
                                    Exception = comEx,
                                    IsFatal = true
                                });
                            }
                            break;
                        }
                    }
                    else if (errorCode == WIA_ERROR_PAPER_JAM)
                    {
                        Error?.Invoke(this, new ScanErrorEventArgs
                        {
                            ErrorMessage = $"Kẹt giấy tại trang {pageCount}! Vui lòng gỡ giấy kẹt và thử lại.",
                            Exception = comEx,
                            IsFatal = true
                        });
                        break;
                    }
                    else if (errorCode == WIA_ERROR_COVER_OPEN)
                    {
                        Error?.Invoke(this, new ScanErrorEventArgs
                        {
                            ErrorMessage = "Nắp scanner đang mở. Vui lòng đóng nắp và thử lại.",
                            Exception = comEx,
                            IsFatal = true
                        });
                        break;
                    }
                    else if (errorCode == WIA_ERROR_WARMING_UP)
                    {
                        Progress?.Invoke(this, new ScanProgressEventArgs
                        {
                            CurrentPage = pageCount,
                            Message = "Scanner đang khởi động (warming up), chờ 3 giây..."
                        });

                        // Warm-up retries have no count limit and keep the same page number.
                        Thread.Sleep(3000);
                        pageCount--;
                    }
                    else
                    {
                        // Any other COM code is fatal, but it is not reported when it happens
                        // during a cancel.
                        if (!scanCt.IsCancellationRequested)
                        {
                            Error?.Invoke(this, new ScanErrorEventArgs
                            {
                                ErrorMessage = $"Lỗi WIA trang {pageCount}: 0x{errorCode:X8} - {comEx.Message}",
                                Exception = comEx,
                                IsFatal = true
                            });
                        }

                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (!scanCt.IsCancellationRequested)
                    {
                        Error?.Invoke(this, new ScanErrorEventArgs
                        {
                            ErrorMessage = $"Lỗi quét trang {pageCount}: {ex.Message}",
                            Exception = ex,
                            IsFatal = true
                        });
                    }
                    break;
                }
                finally
                {
                    // Released on every path, including skipped and retried pages, so each page's
                    // COM image is freed before the next transfer.
                    SafeReleaseComObject(transferred);
                }

                // A flatbed yields exactly one page per scan.
                if (!useFeeder)
                    break;

                if (betweenPageDelayMs > 0 && !scanCt.IsCancellationRequested)
                {
                    Progress?.Invoke(this, new ScanProgressEventArgs 
                    { 
                        CurrentPage = pageCount, 
                        Message = $"Chờ scanner ổn định ({betweenPageDelayMs}ms)..." 
                    });
                    System.Threading.Thread.Sleep(betweenPageDelayMs);
                }
            }

            // The reported total counts only published pages. Retries and pages past the limit are
            // excluded.
            Progress?.Invoke(this, new ScanProgressEventArgs { CurrentPage = scannedCount, TotalPages = scannedCount, Message = $"Quét hoàn thành — {scannedCount} trang." });
            channel.Writer.TryComplete();
        }
        catch (Exception ex)
        {
            if (!scanCt.IsCancellationRequested)
            {
                Error?.Invoke(this, new ScanErrorEventArgs { ErrorMessage = ex.Message, Exception = ex, IsFatal = true });
            }
            // Completed without an exception, to match the other exit paths.
            channel.Writer.TryComplete();
        }
        finally
        {
            // Released in reverse order of acquisition, so child objects go before the device and
            // manager they came from.
            SafeReleaseComObject(scanItem);
            SafeReleaseComObject(itemsRef);
            SafeReleaseComObject(device);
            SafeReleaseComObject(deviceIdRef);
            SafeReleaseComObject(deviceInfo);
            SafeReleaseComObject(wiaManager);
        }
    }

    #endregion
}
