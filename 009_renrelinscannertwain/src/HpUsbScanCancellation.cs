using RenreLin.Scanner.Abstractions;

namespace RenreLin.Scanner.Twain;

/// <summary>
/// HP USB scanners: reads the USB identity (hardware serial, PnP id) of a present HP device
/// without opening a TWAIN session, and stands for a USB-level stop of a running HP scan.
/// The HP USB stop sequence is not available to this program, so <see cref="TryPrepare"/>
/// returns null and the TWAIN driver's own cancellation is used.
/// </summary>
internal sealed class HpUsbScanCancellation
{
    private const string HpVendorId = "VID_03F0";

    private static IReadOnlyList<ImagingDevicePresenceEntry>? s_hpUsbDevices;
    private static IReadOnlyList<ImagingDevicePresenceEntry>? s_presentDevices;
    private static int s_preWarmRunning;

    private HpUsbScanCancellation()
    {
    }

    /// <summary>Builds the HP USB device cache on the thread pool (one build at a time).</summary>
    public static void PreWarmCacheInBackground()
    {
        if (!OperatingSystem.IsWindows()) return;
        if (Interlocked.CompareExchange(ref s_preWarmRunning, 1, 0) != 0) return;
        Task.Run(() =>
        {
            try
            {
                RefreshCache();
            }
            catch
            {
            }
            finally
            {
                Volatile.Write(ref s_preWarmRunning, 0);
            }
        });
    }

    /// <summary>
    /// Serial and PnP id of the one present HP USB device whose name matches
    /// <paramref name="sourceName"/>. False when none or several match.
    /// </summary>
    public static bool TryGetFastHpUsbMetadata(string? sourceName, out string? serial, out string? pnpDeviceId)
    {
        serial = null;
        pnpDeviceId = null;
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(sourceName)) return false;

        var hpDevices = Volatile.Read(ref s_hpUsbDevices) ?? RefreshCache();
        if (hpDevices is null || hpDevices.Count == 0) return false;

        var present = Volatile.Read(ref s_presentDevices);
        var matches = hpDevices
            .Where(d => ScannerPresenceMatcher.MatchIgnoringTransport(sourceName, d.MatchNames.ToList()) == ScannerPresenceMatch.Strong)
            .Select(d => (Entry: d, Serial: ImagingDevicePresence.ExtractSerialFromPnpDeviceId(d.PnpDeviceId, present)))
            .Where(m => !string.IsNullOrWhiteSpace(m.Serial))
            .ToList();
        if (matches.Select(m => m.Serial).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) return false;

        serial = matches[0].Serial;
        pnpDeviceId = matches.Select(m => m.Entry.PnpDeviceId)
            .FirstOrDefault(p => !p.Contains("&MI_", StringComparison.OrdinalIgnoreCase)) ?? matches[0].Entry.PnpDeviceId;
        return true;
    }

    /// <summary>Prepares a USB-level stop for a feeder scan on <paramref name="info"/>; null when none can be made.</summary>
    public static HpUsbScanCancellation? TryPrepare(ScannerInfo info) => null;

    /// <summary>Sends the USB stop; false when the device did not take it.</summary>
    public bool TryCancel() => false;

    /// <summary>True when the device reports it has stopped moving paper.</summary>
    public bool IsDeviceIdle() => false;

    private static IReadOnlyList<ImagingDevicePresenceEntry>? RefreshCache()
    {
        if (!OperatingSystem.IsWindows()) return null;

        var present = ImagingDevicePresence.GetPresentDevices();
        if (present is null) return null;

        var hp = present
            .Where(d => d.PnpDeviceId.Contains(HpVendorId, StringComparison.OrdinalIgnoreCase)
                        && ScannerPresenceMatcher.ClassifyPnpTransport(d.PnpDeviceId) == ScannerTransportKind.Usb)
            .ToList();
        Volatile.Write(ref s_presentDevices, present);
        Volatile.Write(ref s_hpUsbDevices, hp);
        return hp;
    }
}
