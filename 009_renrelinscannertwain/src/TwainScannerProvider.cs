/*
 * Lists the TWAIN sources on Windows and turns each into a ScannerInfo with its online state, PnP
 * device id, serial and Windows display name. OpenAsync wraps a chosen ScannerInfo in a
 * TwainScannerDevice. Listing runs inside Task.Run, does nothing while a scan is active, and holds
 * a session gate from TwainScannerDevice while the TWAIN session is open. A second pass fills a
 * missing serial or PnP id from matching online peers, and then background warm-ups start for the
 * HP driver, the HP USB cancellation cache and one preferred device. Exceptions inside the session
 * are swallowed, so callers get whatever the list held when the failure happened.
 */
using NTwain;
using NTwain.Data;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Scanner.Twain;

public class TwainScannerProvider : IScannerProvider
{
    public string InterfaceName => "TWAIN";
    /// <summary>
    /// Availability depends only on the operating system. No data source manager is probed here.
    /// </summary>
    public bool IsAvailable => OperatingSystem.IsWindows();
    public async Task<IReadOnlyList<ScannerInfo>> GetAvailableScannersAsync(
        CancellationToken ct = default)
    {
        return await Task.Run<IReadOnlyList<ScannerInfo>>(() =>
        {
            var scanners = new List<ScannerInfo>();
            // While a scan is running, an empty list is returned and no second session is opened.
            if (TwainScannerDevice.IsScanActive)
                return scanners;

            // The gate is disposed at the end of this block, which is after the finally below has
            // closed the session.
            using (var sessionGate = TwainScannerDevice.AcquireSessionGate(4000))
            {
                TwainSession? session = null;
                try
                {
                    var identity = TWIdentity.CreateFromAssembly(
                        DataGroups.Image, typeof(TwainScannerProvider).Assembly);
                    session = new TwainSession(identity);

                    var rc = session.Open();
                    // When Open fails, the list stays empty, but the best-device selection and the
                    // return below still run.
                    if (rc == ReturnCode.Success)
                    {
                        var sources = session.GetSources().ToList();
                        ImagingDevicePresence.Invalidate();
                        var imgDevices = ImagingDevicePresence.GetPresentDevices();
                        // knownIds and pnpIds stay null when no device list is returned, and they
                        // are passed on as null.
                        var knownIds = imgDevices?.SelectMany(d => d.MatchNames).ToList();
                        var pnpIds = imgDevices
                            ?.Select(d => d.PnpDeviceId)
                            .Where(id => !string.IsNullOrWhiteSpace(id))
                            .Cast<string>()
                            .ToList();
                        // The returned states are read by index as onlineStates[i], so they must
                        // line up with the order of sources.
                        var onlineStates = ScannerPresenceMatcher.ResolveOnlineStates(
                            sources.Select(s => s.Name).ToList(),
                            null,
                            knownIds,
                            pnpIds);
                        var presentWithPnp = ImagingDevicePresence.GetPresentImagingDevicesWithPnpId(
                            imgDevices);

                        for (var i = 0; i < sources.Count; i++)
                        {
                            var s = sources[i];
                            var isOnline = onlineStates[i];
                            var scannerPnp = ImagingDevicePresence.TryFindPresentPnpDeviceId(
                                s.Name, presentWithPnp);
                            var serial = ImagingDevicePresence.ExtractSerialFromPnpDeviceId(
                                scannerPnp, imgDevices);
                            var winName = ImagingDevicePresence.ResolveWindowsDisplayName(
                                scannerPnp, s.Name, imgDevices);
                            // The TWAIN source name serves as both the id and the display name of
                            // the entry.
                            scanners.Add(new ScannerInfo(s.Name, s.Name, "TWAIN Driver", "TWAIN", isOnline, serial, scannerPnp, winName));
                        }

                        // Si el serial o el PnP quedaron vacíos, los toma del único otro
                        // origen online equivalente (mismo modelo o mismo vendor).
                        for (var i = 0; i < scanners.Count; i++)
                        {
                            var target = scanners[i];
                            // Offline and network-only entries are skipped, as are entries that
                            // already have both a serial and a PnP id.
                            if (!target.IsOnline || ScannerPresenceMatcher.IsNetworkOnlySource(target.Name))
                                continue;
                            if (!string.IsNullOrWhiteSpace(target.SerialNumber)
                                && !string.IsNullOrWhiteSpace(target.PnpDeviceId))
                                continue;

                            // A peer must be a different, online, non-network entry with no
                            // conflicting model tokens, and it must pass at least one of three
                            // tests: a match strength other than None, the same vendor family, or
                            // a transport-insensitive name match. Entries fixed earlier in this
                            // loop are already replaced in scanners, so later targets see their
                            // filled values.
                            var peerSerials = scanners
                                .Where((other, idx) => idx != i
                                                       && other.IsOnline
                                                       && !ScannerPresenceMatcher.IsNetworkOnlySource(other.Name)
                                                       && !ScannerPresenceMatcher.HasConflictingModelTokens(target.Name, other.Name)
                                                       && (ScannerPresenceMatcher.EvaluateMatchStrength(
                                                               target.Name,
                                                               other.Name,
                                                               target.PnpDeviceId,
                                                               other.PnpDeviceId) != ScannerPresenceMatch.None
                                                           || ScannerPresenceMatcher.IsSameVendorFamily(
                                                               target.Name,
                                                               target.PnpDeviceId,
                                                               other.Name,
                                                               other.PnpDeviceId)
                                                           || ScannerPresenceMatcher.MatchIgnoringTransport(
                                                               target.Name,
                                                               new[]
                                                               {
                                                                   other.Name,
                                                                   other.WindowsDisplayName ?? string.Empty,
                                                                   other.PnpDeviceId ?? string.Empty
                                                               }) != 0))
                                .ToList();
                            // Serials are normalized, blanks are dropped and duplicates that
                            // differ only in case are merged. A serial is adopted only when
                            // exactly one value remains: peers with "ABC1" and "abc1" give one
                            // value, while "ABC1" and "XYZ2" leave the serial empty.
                            var peerSerial = peerSerials
                                .Select(s => ImagingDevicePresence.NormalizeHardwareSerial(s.SerialNumber))
                                .Where(s => !string.IsNullOrWhiteSpace(s))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
                            var serial = target.SerialNumber;
                            var pnp = target.PnpDeviceId;
                            if (string.IsNullOrWhiteSpace(serial) && peerSerial.Count == 1)
                                serial = peerSerial[0];

                            if (string.IsNullOrWhiteSpace(pnp))
                            {
                                // PnP ids follow the same single-distinct-value rule but are not
                                // normalized first.
                                var peerPnp = peerSerials
                                    .Select(s => s.PnpDeviceId)
                                    .Where(p => !string.IsNullOrWhiteSpace(p))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToList();
                                if (peerPnp.Count == 1)
                                    pnp = peerPnp[0];
                            }

                            // The HP fallback runs only when no serial was found, and it uses the
                            // possibly borrowed PnP id to resolve the vendor family. The second
                            // metadata value from the fast lookup is discarded.
                            if (string.IsNullOrWhiteSpace(serial)
                                && string.Equals(
                                    ScannerPresenceMatcher.ResolveVendorFamily(target.Name, pnp),
                                    "HP",
                                    StringComparison.OrdinalIgnoreCase)
                                && HpUsbScanCancellation.TryGetFastHpUsbMetadata(target.Name, out var fastHpSerial, out _))
                            {
                                serial = fastHpSerial;
                            }

                            // The record is rebuilt with a with expression only when a value
                            // changed under ordinal comparison. Unchanged entries keep their
                            // original instance.
                            if (!string.Equals(serial, target.SerialNumber, StringComparison.Ordinal)
                                || !string.Equals(pnp, target.PnpDeviceId, StringComparison.Ordinal))
                            {
                                scanners[i] = target with { SerialNumber = serial, PnpDeviceId = pnp };
                            }
                        }

                        // Precalienta el DS de HP (ver
                        // TwainScannerDevice.EnsureHpTwainDriverPinnedInBackground).
                        if (scanners.Any(s => s.IsOnline))
                            TwainScannerDevice.EnsureHpTwainDriverPinnedInBackground();

                        // Pre-lectura HP USB: construye la caché de cancelación en
                        // segundo plano.
                        if (scanners.Any(s => s.IsOnline &&
                                              string.Equals(
                                                  ScannerPresenceMatcher.ResolveVendorFamily(
                                                      s.Name, s.PnpDeviceId),
                                                  "HP",
                                                  StringComparison.OrdinalIgnoreCase)))
                        {
                            // This runs only when at least one online entry resolves to the HP
                            // vendor family.
                            HpUsbScanCancellation.PreWarmCacheInBackground();
                        }
                    }
                }
                catch (Exception)
                {
                    // Twain source enumeration failed
                }
                finally
                {
                    try
                    {
                        // The session is closed only if the DSM is open. Exceptions from Close are
                        // swallowed so the gate still gets disposed and the list is still
                        // returned.
                        if (session != null && session.IsDsmOpen)
                            session.Close();
                    }
                    catch (Exception) { }
                }
            }

            // The candidate must be online, not network-only and not the WIA TWAIN bridge. Entries
            // with a serial rank first, then names without driver decoration. Ties keep list order
            // because OrderBy is stable.
            var best = scanners
                .Where(s => s.IsOnline && !ScannerPresenceMatcher.IsNetworkOnlySource(s.Name))
                // Excluye el puente TWAIN de WIA
                .Where(s => !ScannerPresenceMatcher.IsWiaTwainBridgeName(s.Name))
                .OrderByDescending(s => !string.IsNullOrWhiteSpace(s.SerialNumber))
                .ThenByDescending(s => !ScannerDisplayName.HasDriverDecoration(s.Name))
                .FirstOrDefault();
            // Pre-warm is scheduled after the gate has been released, with an 800 ms delay. It is
            // skipped when no entry qualifies.
            if (best != null)
                TwainScannerDevice.SchedulePreWarm(best, delayMs: 800);

            return scanners;
        });
    }
    public Task<IScannerDevice> OpenAsync(ScannerInfo scanner,
        CancellationToken ct = default)
    {
        // No device I/O happens here: the device is constructed synchronously and returned as an
        // already completed task.
        return Task.FromResult<IScannerDevice>(new TwainScannerDevice(scanner));
    }
}
