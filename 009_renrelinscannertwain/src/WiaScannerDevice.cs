/*
 * Wraps a WIA scanner reached through late-bound COM calls and exposes it as an IScannerDevice.
 * ApplyProfileAsync stores a profile, and ConfigureDeviceProperties later writes it onto the
 * connected device: it picks feeder, flatbed or duplex handling and, for one source mode, a page
 * count. Connecting and page transfer go through retry loops that block the calling thread with
 * Thread.Sleep between attempts and report each wait through the Progress event. Both loops give
 * up and return null when cancellation is requested. Status flags and error codes are kept as
 * constants for the scanning code to test against.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Scanner.Abstractions;
using System;
using System.Linq;
using System.Threading.Channels;

namespace RenreLin.Scanner.Twain;

public partial class WiaScannerDevice : IScannerDevice, IDisposable
{
    private const int WIA_DIP_DEV_NAME = 7;
    private const int WIA_DPS_DOCUMENT_HANDLING_SELECT = 3088;
    private const int WIA_DPS_DOCUMENT_HANDLING_STATUS = 3087;
    private const int WIA_DPS_PAGES = 3096;
    private const int WIA_DPS_PAGE_SIZE = 3097;
    private const int WIA_DPS_PAGE_WIDTH = 3098;
    private const int WIA_DPS_PAGE_HEIGHT = 3099;
    private const int WIA_PAGE_CUSTOM = 2;
    private const int FEEDER = 1;
    private const int FLATBED = 2;
    private const int DUPLEX = 4;

    /// <summary>
    /// Bits of the document handling status. The error mask 3640 is the sum of the cover, path
    /// cover, jam, multiple feed, attention and lamp bits (8+16+32+512+1024+2048), so ANDing a
    /// status with it keeps only those error bits.
    /// </summary>
    public const int FEED_READY = 1,
        FLAT_READY = 2,
        DUP_READY = 4,
        FLAT_COVER_UP = 8,
        PATH_COVER_UP = 16,
        PAPER_JAM = 32,
        MULTIPLE_FEED = 512,
        DEVICE_ATTENTION = 1024,
        LAMP_ERR = 2048,
        FEEDER_STATUS_ERROR_MASK = 3640;

    public const int WIA_IPA_DATATYPE = 4103;
    public const int WIA_IPA_DEPTH = 4104;
    public const int WIA_IPS_CUR_INTENT = 6146;
    public const int WIA_IPS_XRES = 6147;
    public const int WIA_IPS_YRES = 6148;
    public const int WIA_IPS_XPOS = 6149;
    public const int WIA_IPS_YPOS = 6150;
    public const int WIA_IPS_XEXTENT = 6151;
    public const int WIA_IPS_YEXTENT = 6152;
    public const int WIA_IPS_BRIGHTNESS = 6154;
    public const int WIA_IPS_CONTRAST = 6155;
    public const int WIA_DATA_THRESHOLD = 0;
    public const int WIA_DATA_DITHER = 1;
    public const int WIA_DATA_GRAYSCALE = 2;
    public const int WIA_DATA_COLOR = 3;

    public const int WIA_INTENT_NONE = 0;
    public const int WIA_INTENT_IMAGE_TYPE_COLOR = 1;
    public const int WIA_INTENT_IMAGE_TYPE_GRAYSCALE = 2;
    public const int WIA_INTENT_IMAGE_TYPE_TEXT = 4;
    private const int WIA_INTENT_COLOR = 1;

    private volatile bool _feederSensorStuckTrue;

    private const uint WIA_ERROR_BUSY = 2149646342u;

    private const uint WIA_ERROR_PAPER_EMPTY = 2149646339u;

    private const uint WIA_ERROR_GENERAL = 2149646337u;

    private const uint WIA_ERROR_PAPER_JAM = 2149646338u;

    private const uint WIA_ERROR_COVER_OPEN = 2149646358u;

    private const uint WIA_ERROR_WARMING_UP = 2149646343u;

    private const int MAX_RETRY_ATTEMPTS = 5;

    /// <summary>
    /// Set by ApplyProfileAsync and read by ConfigureDeviceProperties. While it is null, no device
    /// properties are written.
    /// </summary>
    private ScanProfile _currentProfile;

    public ScannerInfo Info { get; }

    public ScannerCapabilities Capabilities { get; }

    public bool IsConnected { get; private set; }

    public event EventHandler<ScanProgressEventArgs> Progress;

    public event EventHandler<ScanErrorEventArgs> Error;

    /// <summary>
    /// Capabilities are a fixed list built here, not queried from the hardware, and IsConnected
    /// starts true without any call to the device.
    /// </summary>
    public WiaScannerDevice(ScannerInfo info)
    {
        Info = info;
        IsConnected = true;
        ScannerCapabilities obj = new ScannerCapabilities();
        obj.SupportsFlatbed = true;
        obj.SupportsAdf = true;
        obj.SupportsDuplex = true;
        obj.SupportedResolutions = new int[] { 150, 200, 300, 400, 600 };
        obj.SupportedPaperSizes = new string[] { "A4", "A3", "Letter" };
        obj.SupportedColorModes = new string[] { "Color", "Grayscale", "BlackWhite" };
        Capabilities = obj;
    }

    /// <summary>
    /// Only stores the profile, and the token is not observed. Nothing reaches the device until
    /// ConfigureDeviceProperties runs, so a profile applied after configuration has no effect on
    /// that device.
    /// </summary>
    public Task ApplyProfileAsync(ScanProfile profile, CancellationToken ct = default(CancellationToken))
    {
        _currentProfile = profile;
        return Task.CompletedTask;
    }

    public IAsyncEnumerable<ScannedPage> ScanAsync([EnumeratorCancellation] CancellationToken ct = default(CancellationToken))
    {
        return ScanAsync_Iterator(ct);
    }

    /// <summary>
    /// Tries Connect up to MAX_RETRY_ATTEMPTS times. Two specific COM HResults are retried with a
    /// progress message and the delay at index attempt-1. Any other exception is retried silently,
    /// with the index clamped to the table's last entry. On the final attempt neither filter
    /// matches, so the exception reaches the caller.
    /// </summary>
    private object ConnectWithRetry(object targetDeviceInfo, CancellationToken ct)
    {
        int attempt = 1;
        while (attempt <= MAX_RETRY_ATTEMPTS)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }
            try
            {
                return ((dynamic)targetDeviceInfo).Connect();
            }
            catch (COMException ex) when ((ex.HResult == -2145320954 || ex.HResult == -2145320953) && attempt < MAX_RETRY_ATTEMPTS)
            {
                int millisecondsTimeout = BACKOFF_DELAYS_MS[attempt - 1];
                this.Progress?.Invoke(this, new ScanProgressEventArgs
                {
                    CurrentPage = 0,
                    Message = $"Scanner đang bận, thử lại lần {attempt}/{MAX_RETRY_ATTEMPTS} (chờ {(double)millisecondsTimeout / 1000.0:F1}s)..."
                });
                // Blocks the current thread for the whole delay. A cancellation requested during
                // the sleep is noticed only at the next loop check.
                Thread.Sleep(millisecondsTimeout);
                attempt++;
                continue;
            }
            catch (Exception) when (attempt < MAX_RETRY_ATTEMPTS)
            {
                Thread.Sleep(BACKOFF_DELAYS_MS[Math.Min(attempt - 1, BACKOFF_DELAYS_MS.Length - 1)]);
                attempt++;
                continue;
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike ConnectWithRetry, only one HResult is retried here. Other COM errors are rethrown at
    /// once, and non-COM exceptions are not caught at all. On the fifth attempt the retry filter
    /// fails, so the second catch rethrows that error too.
    /// </summary>
    private object TransferWithRetry(object scanItem, int pageIndex, CancellationToken ct)
    {
        int attempt = 1;
        while (attempt <= MAX_RETRY_ATTEMPTS)
        {
            if (ct.IsCancellationRequested)
            {
                return null;
            }
            try
            {
                return ((dynamic)scanItem).Transfer(WIA_FORMAT_BMP);
            }
            catch (COMException ex) when (ex.HResult == -2145320954 && attempt < MAX_RETRY_ATTEMPTS)
            {
                int millisecondsTimeout = BACKOFF_DELAYS_MS[attempt - 1];
                this.Progress?.Invoke(this, new ScanProgressEventArgs
                {
                    CurrentPage = pageIndex,
                    Message = $"Scanner bận, thử lại trang {pageIndex} lần {attempt}/{MAX_RETRY_ATTEMPTS} (chờ {(double)millisecondsTimeout / 1000.0:F1}s)..."
                });
                Thread.Sleep(millisecondsTimeout);
                attempt++;
                continue;
            }
            catch (COMException)
            {
                // A bare throw keeps the original stack trace. Any transfer error other than the
                // retried one, or the retried one after the last attempt, goes straight to the
                // caller.
                throw;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks the device info properties looking for the device-name ID. Returns the trimmed name,
    /// or null when the name is missing or blank or when any property access throws.
    /// </summary>
    private static string ReadWiaDeviceName(object deviceInfo)
    {
        try
        {
            foreach (dynamic item in (IEnumerable)((dynamic)deviceInfo).Properties)
            {
                if ((int)item.PropertyID == WIA_DIP_DEV_NAME)
                {
                    dynamic value = item.Value?.ToString();
                    return (string)(!string.IsNullOrWhiteSpace(value) ? value.Trim() : null);
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// A null profile skips everything. The two property writes sit in separate try blocks, so a
    /// device that rejects the handling selection still gets the page count. Failures in either
    /// block are swallowed without any event.
    /// </summary>
    private void ConfigureDeviceProperties(object device)
    {
        if (_currentProfile == null)
        {
            return;
        }

        try
        {
            // Example: flatbed gives 2; feeder with duplex gives 1|4 = 5; feeder without duplex
            // stays 1.
            int flags = 1;
            if (_currentProfile.Source == ScanSource.Flatbed)
            {
                flags = 2;
            }
            else
            {
                flags = 1;
                if (_currentProfile.Duplex)
                {
                    flags |= 4;
                }
            }

            SetWiaProperty(((dynamic)device).Properties, WIA_DPS_DOCUMENT_HANDLING_SELECT, flags);
        }
        catch (Exception)
        {
        }

        // The page count is written only when Source has the enum's zero value and a limit
        // applies. For any other source, or for Unlimited, the method ends here.
        if (_currentProfile.Source != 0 || _currentProfile.PageLimitMode == PageLimitMode.Unlimited)
        {
            return;
        }

        try
        {
            int pageCount;
            switch (_currentProfile.PageLimitMode)
            {
                case PageLimitMode.SinglePage:
                    pageCount = 1;
                    break;
                case PageLimitMode.CustomLimit:
                    // A custom limit of 0 or less falls back to one page; MaxPages 3 writes 3.
                    pageCount = ((_currentProfile.MaxPages <= 0) ? 1 : _currentProfile.MaxPages);
                    break;
                default:
                    pageCount = 1;
                    break;
            }

            SetWiaProperty(((dynamic)device).Properties, WIA_DPS_PAGES, pageCount);
        }
        catch (Exception)
        {
        }
    }
}
