using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Scanner.Twain;

/// <summary>
/// Hardware-presence check for Windows scanner driver stacks. Used to filter WIA ghost
/// devices and seed TWAIN enumeration with the OS's device list.
///
/// <para>Presence is decided from a WMI scan of <c>Win32_PnPEntity</c>: imaging-class rows
/// first, then a USB-prefix scan filtered by known scanner vendor IDs. Entries are keyed by
/// PNPDeviceID, and <c>VID&amp;PID</c> plus the hardware serial segment are used to tell
/// devices apart that report identical display names.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ImagingDevicePresence
{
    private static readonly object Gate = new();

    private static IReadOnlyList<ImagingDevicePresenceEntry>? _cache;
    private static DateTime _cacheAt = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Known scanner manufacturer VID codes (uppercase, no prefix). Used to allow PnP scan
    /// fallback when PNPClass is absent for some WIA scanner paths.
    /// </summary>
    private static readonly string[] KnownScannerVendorIds =
    {
        "VID_04F9", // Brother
        "VID_04C5", // Fujitsu
        "VID_04A9", // Canon
        "VID_1083",
        "VID_04B8", // Epson
        "VID_040A", // Kodak
        "VID_0638",
        "VID_07B3",
        "VID_03F0", // HP
        "VID_05DA",
        "VID_0924", // Xerox
        "VID_043D", // Lexmark
        "VID_04E8", // Samsung
        "VID_0482",
        "VID_04DA", // Panasonic
        "VID_132B",
        "VID_05CA", // Ricoh
        "VID_2997",
        "VID_04A7",
        "VID_2B75",
    };

    /// <summary>
    /// PNP device classes that are definitely NOT scanners. Used to exclude non-scanner USB
    /// devices from PnP scan snapshots.
    /// </summary>
    private static readonly HashSet<string> NonScannerPnpClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Keyboard", "Mouse", "HIDClass", "Media", "AudioEndpoint", "Bluetooth",
        "DiskDrive", "Volume", "Net", "Biometric", "SmartCardReader",
        "Monitor", "Display", "Battery",
    };

    /// <summary>
    /// Enumeration of imaging-class PnP devices, with each entry carrying all distinct WMI
    /// display names attributed to it. Returns <c>null</c> when the WMI queries fail.
    /// Empty list means WMI ran but no imaging devices were present.
    /// </summary>
    public static IReadOnlyList<ImagingDevicePresenceEntry>? GetPresentDevices()
    {
        // Non-Windows returns null, the same as a WMI failure.
        if (!OperatingSystem.IsWindows())
            return null;

        lock (Gate)
        {
            // The TTL is measured on UtcNow, so local clock shifts do not extend or cut short the
            // 5 second window. Invalidate clears the list, and that alone forces a requery.
            if (_cache is not null && DateTime.UtcNow - _cacheAt < CacheTtl)
                return _cache;
        }

        // WMI runs outside the lock, so callers that miss the cache together may each query, and
        // the last write wins. A null result never replaces the cache, so a failure is retried on
        // the next call.
        var fresh = Query();
        if (fresh is not null)
        {
            lock (Gate)
            {
                _cache = fresh;
                _cacheAt = DateTime.UtcNow;
            }
        }
        return fresh;
    }

    /// <summary>
    /// Drops the in-memory presence cache so the next enumeration re-runs WMI.
    /// </summary>
    public static void Invalidate()
    {
        lock (Gate)
        {
            _cache = null;
            _cacheAt = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Flat, deduplicated set of every match name reported by every present imaging device.
    /// Callers that need per-device attribution should use <see cref="GetPresentDevices"/>.
    /// </summary>
    public static IReadOnlyCollection<string> GetPresentImagingDeviceNames()
    {
        var entries = GetPresentDevices();
        if (entries is null)
            return Array.Empty<string>();

        // Names are deduplicated case-insensitively, so the same name from different properties or
        // devices appears once.
        return entries.SelectMany(d => d.MatchNames).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Flat list of <c>(Name, PnpDeviceId)</c> tuples — one row per name on each entry, plus
    /// one name-less row per entry with a non-blank <c>PnpDeviceId</c> and no names.
    /// Callers that don't pass an explicit <paramref name="entries"/> reuse the shared cache
    /// via <see cref="GetPresentDevices"/>.
    /// </summary>
    public static IReadOnlyCollection<(string Name, string PnpDeviceId)> GetPresentImagingDevicesWithPnpId(
        IReadOnlyList<ImagingDevicePresenceEntry>? entries = null)
    {
        var list = entries ?? GetPresentDevices();
        if (list is null || list.Count == 0)
            return Array.Empty<(string, string)>();

        var outList = new List<(string, string)>();
        foreach (var d in list)
        {
            bool any = false;
            foreach (var n in d.Names)
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                outList.Add((n, d.PnpDeviceId));
                any = true;
            }

            // Entries without a usable name still yield an id-only row, so matching by PnP ID can
            // still find them.
            if (!any && !string.IsNullOrWhiteSpace(d.PnpDeviceId))
                outList.Add((string.Empty, d.PnpDeviceId));
        }
        return outList;
    }

    /// <summary>
    /// Resolves a PnP device ID (and optional source name) to the WMI display name of the
    /// same device or VID/PID instance.
    /// </summary>
    public static string? ResolveWindowsDisplayName(
        string? pnpId,
        string? sourceName,
        IReadOnlyList<ImagingDevicePresenceEntry>? present = null)
    {
        present ??= GetPresentDevices();
        if (present is null || present.Count == 0)
            return null;

        var ranked = new List<ImagingDevicePresenceEntry>();

        if (!string.IsNullOrWhiteSpace(pnpId))
        {
            foreach (var entry in present)
            {
                // Each entry is tested on its own so id matches keep the order of the present
                // list.
                if (ScannerPresenceMatcher.PnpIdMatches(pnpId, new[] { entry.PnpDeviceId }))
                    ranked.Add(entry);
            }

            var vidPid = ExtractVidPid(pnpId);
            if (!string.IsNullOrEmpty(vidPid))
            {
                foreach (var entry in present)
                {
                    // Skips entries already added by exact id so the list holds no duplicates.
                    if (ranked.Contains(entry))
                        continue;
                    if (string.Equals(
                            ExtractVidPid(entry.PnpDeviceId),
                            vidPid,
                            StringComparison.OrdinalIgnoreCase))
                        ranked.Add(entry);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(sourceName) && ranked.Count > 0)
        {
            // Name filtering of the id matches only happens for USB device paths without an
            // interface segment; interface or non-USB ids keep every VID&PID match. The filter can
            // empty the list, leaving only the name matches added next.
            var disambiguationSafe = !string.IsNullOrWhiteSpace(pnpId)
                && !pnpId.Contains("&MI_", StringComparison.OrdinalIgnoreCase)
                && (pnpId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)
                    || pnpId.StartsWith("USB#", StringComparison.OrdinalIgnoreCase)
                    || pnpId.StartsWith("\\\\?\\usb#", StringComparison.OrdinalIgnoreCase));

            if (disambiguationSafe)
            {
                ranked = ranked
                    .Where(e => ScannerPresenceMatcher.MatchIgnoringTransport(
                            sourceName,
                            e.MatchNames.ToList()) == ScannerPresenceMatch.ExactOrNormalized)
                    .ToList();
            }
        }

        // Name matches from all present entries go after the id matches, so id matches keep
        // priority. Ordering by a bool descending puts entries whose first name has no driver
        // decoration first.
        foreach (var entry in present
            .Select(entry => (Entry: entry, Match: ScannerPresenceMatcher.MatchIgnoringTransport(
                sourceName,
                entry.MatchNames.ToList())))
            .Where(x => x.Match == ScannerPresenceMatch.ExactOrNormalized)
            .OrderByDescending(x => !ScannerDisplayName.HasDriverDecoration(x.Entry.Names.FirstOrDefault()))
            .Select(x => x.Entry))
        {
            if (!ranked.Contains(entry))
                ranked.Add(entry);
        }

        // Returns the first name in ranked order that survives normalization and is not a generic
        // description.
        foreach (var entry in ranked)
        {
            foreach (var raw in entry.Names)
            {
                var normalized = ScannerDisplayName.Normalize(raw);
                if (string.IsNullOrWhiteSpace(normalized))
                    continue;
                if (IsGenericDeviceDescription(raw) || IsGenericDeviceDescription(normalized))
                    continue;

                return normalized;
            }
        }

        return null;
    }

    private static bool IsGenericDeviceDescription(string? value)
    {
        return ScannerDisplayName.IsGenericDeviceName(value);
    }

    /// <summary>
    /// Resolves the WMI PnP device ID for a scanner presence probe. Only returns an ID when
    /// the matching rows resolve to a single physical device (one serial or one VID&amp;PID),
    /// so sibling models with the same base name are not confused.
    /// </summary>
    public static string? TryFindPresentPnpDeviceId(
        string? deviceName,
        IReadOnlyCollection<(string Name, string PnpDeviceId)>? presentCandidates = null)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return null;

        var candidates = presentCandidates ?? GetPresentImagingDevicesWithPnpId();
        if (candidates.Count == 0)
            return null;

        var exact = new List<string>();
        var normalized = new List<string>();
        foreach (var (name, pnpId) in candidates)
        {
            if (string.IsNullOrWhiteSpace(pnpId))
                continue;

            var match = ScannerPresenceMatcher.Match(deviceName, new[] { name, pnpId });
            if (match == ScannerPresenceMatch.ExactOrNormalized &&
                !exact.Contains(pnpId, StringComparer.OrdinalIgnoreCase))
                exact.Add(pnpId);
            else if (match == ScannerPresenceMatch.NormalizedBeyondParentheticals &&
                     !normalized.Contains(pnpId, StringComparer.OrdinalIgnoreCase))
                normalized.Add(pnpId);
        }

        // Exact matches take precedence; parenthetical-insensitive matches are used only when no
        // exact match exists.
        var pool = exact.Count > 0 ? exact : normalized;
        if (pool.Count == 0)
            return null;
        // A single match is still lifted to its parent composite id when that parent is unique.
        if (pool.Count == 1)
            return ResolveRootUsbPnpIdIfNeeded(pool[0], candidates);

        // Prefer parent USB serial when multiple rows match.
        var serialMatches = pool
            .Select(p => ResolveRootUsbPnpIdIfNeeded(p, candidates))
            .Select(p => ExtractSerialFromPnpDeviceId(p))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Example: rows "USB\VID_x&PID_y&MI_00\..." and "USB\VID_x&PID_y\ABC12345" both resolve to
        // the parent, giving one serial, so the first pooled row with a serial is returned.
        // Distinct serials fall through to the VID&PID test below.
        if (serialMatches.Count == 1)
        {
            foreach (var candidate in pool)
            {
                var resolved = ResolveRootUsbPnpIdIfNeeded(candidate, candidates);
                if (!string.IsNullOrWhiteSpace(ExtractSerialFromPnpDeviceId(resolved)))
                    return resolved;
            }
        }

        var vidPids = pool
            .Select(ExtractVidPid)
            .Where(vp => !string.IsNullOrWhiteSpace(vp))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // All pooled ids share one VID&PID, so the first is returned; two or more VID&PIDs give
        // null rather than a guess.
        if (vidPids.Count == 1)
            return ResolveRootUsbPnpIdIfNeeded(pool[0], candidates);

        return null;
    }

    /// <returns>
    /// Hardware serial segment following the VID/PID segment of the PNPDeviceID, or null when
    /// absent. Segments containing <c>&amp;</c> or starting with <c>{</c> are not treated as a
    /// device serial.
    /// <para>
    /// For interface paths (<c>&amp;MI_</c>), the serial is taken from the unique parent device
    /// with the same VID&amp;PID in <paramref name="presentDevices"/>, or null when not unique.
    /// </para>
    /// </returns>
    public static string? ExtractSerialFromPnpDeviceId(
        string? pnpDeviceId,
        IReadOnlyList<ImagingDevicePresenceEntry>? presentDevices = null)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
            return null;

        if (pnpDeviceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
        {
            // Without the present list, an interface path yields no serial.
            if (presentDevices is null)
                return null;

            var vidPid = ExtractVidPid(pnpDeviceId);
            if (string.IsNullOrEmpty(vidPid))
                return null;

            // Only parent rows with the same VID&PID count. Two physical units give two serials
            // and therefore null.
            var uniqueSerials = presentDevices
                .Where(d => !d.PnpDeviceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
                .Where(d => string.Equals(ExtractVidPid(d.PnpDeviceId), vidPid, StringComparison.OrdinalIgnoreCase))
                .Select(d => ExtractDirectSerialFromPnpId(d.PnpDeviceId))
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only a unique physical device for this VID&PID is trusted.
            return uniqueSerials.Count == 1 ? uniqueSerials[0] : null;
        }

        return ExtractDirectSerialFromPnpId(pnpDeviceId);
    }

    /// <summary>
    /// Normalises firmware / WIA serial strings for comparison (uppercase, letters and digits only).
    /// </summary>
    public static string? NormalizeHardwareSerial(string? rawSerial)
    {
        if (string.IsNullOrWhiteSpace(rawSerial))
            return null;

        var normalized = new string(rawSerial.Trim().ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

        // Short serials are rejected before any other check. Example: " ab-12 cd3 " becomes
        // "AB12CD3".
        if (normalized.Length < 5)
            return null;

        if (normalized is "0000" or "0001" or "0002" or "0003")
            return null;

        // Serials made only of zeros carry no identity and are rejected.
        if (normalized.All(c => c == '0'))
            return null;

        return normalized;
    }

    /// <summary>
    /// USB Composite parent PnP IDs have no <c>&amp;MI_</c> segment; WIA user symbols often
    /// carry the interface path. When multiple candidates match by name, prefer the parent.
    /// </summary>
    private static string ResolveRootUsbPnpIdIfNeeded(
        string pnpId,
        IReadOnlyCollection<(string Name, string PnpDeviceId)> candidates)
    {
        // Already the parent composite device or non-USB — return as-is.
        if (!pnpId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
            return pnpId;

        var vidPid = ExtractVidPid(pnpId);
        if (string.IsNullOrEmpty(vidPid))
            return pnpId;

        var parentIds = candidates
            .Select(c => c.PnpDeviceId)
            .Where(id => !string.IsNullOrWhiteSpace(id)
                && !id.Contains("&MI_", StringComparison.OrdinalIgnoreCase)
                && string.Equals(ExtractVidPid(id), vidPid, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(ExtractDirectSerialFromPnpId(id)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The parent is used only when exactly one parent row with a serial shares the VID&PID;
        // otherwise the interface id is kept.
        return parentIds.Count == 1 ? parentIds[0] : pnpId;
    }

    private static string? ExtractDirectSerialFromPnpId(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
            return null;

        // Interface paths (USB\VID&PID&MI_NN\...) do not carry a physical serial,
        // so never extract one from them.
        if (pnpDeviceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
            return null;

        var parts = pnpDeviceId.Split(new[] { '\\', '#' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (!parts[i].StartsWith("VID_", StringComparison.OrdinalIgnoreCase))
                continue;

            var serial = parts[i + 1].Trim();
            // A segment with '&' or starting with '{' is not taken as a serial, and the loop stops
            // here.
            if (string.IsNullOrEmpty(serial) || serial.Contains('&') || serial.StartsWith('{'))
                return null;

            return NormalizeHardwareSerial(serial);
        }

        return null;
    }

    private static string? ExtractVidPid(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
            return null;

        foreach (var part in pnpDeviceId.Split(new[] { '\\', '#' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!part.StartsWith("VID_", StringComparison.OrdinalIgnoreCase))
                continue;

            // Strip &MI_ suffix from interface paths (VID_04DA&PID_8016&MI_0001 → VID_04DA&PID_8016)
            var miIdx = part.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
            // Uppercased so that set and dictionary keys built from VID&PID compare consistently.
            // The test is > 0 because a VID_ segment never starts with "&MI_".
            return miIdx > 0 ? part[..miIdx].ToUpperInvariant() : part.ToUpperInvariant();
        }

        return null;
    }

    private static List<ImagingDevicePresenceEntry>? Query()
    {
        var devices = new Dictionary<string, ImagingDevicePresenceEntry>(StringComparer.OrdinalIgnoreCase);
        bool classQuerySucceeded = false;

        // --- Query 1: Image class, usbscan service, WSD print devices, eSCL network devices, DOT4 or USBPRINT ---
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Caption, Description, PNPDeviceID FROM Win32_PnPEntity " +
                "WHERE PNPClass = 'Image' " +
                "OR Service = 'usbscan' " +
                "OR PNPClass = 'WSDPrintDevice' " +
                "OR PNPDeviceID LIKE 'SWD\\\\Escl%' " +
                "OR PNPDeviceID LIKE 'SWD\\\\DAFWSDProvider%' " +
                "OR PNPDeviceID LIKE 'DOT4%' " +
                "OR PNPDeviceID LIKE 'USBPRINT%'");
            using var raw = searcher.Get();
            // Every row from the first query is accepted without the vendor filter.
            Collect(raw, devices, requireKnownVendor: false);
            classQuerySucceeded = true;
        }
        catch (Exception)
        {
            // Falls through to the USB scan. Don't cache the failure.
        }

        // --- Query 2: USB-prefix fallback scan (PNPClass may be missing) ---
        // Applies the known-vendor-VID filter to generic USB\ rows.
        try
        {
            // Built from query 1 keys before query 2 runs. Keys that are display names have no
            // VID&PID and drop out.
            var scannerVidPids = new HashSet<string>(devices.Keys.Select(ExtractVidPid).Where(vp => !string.IsNullOrEmpty(vp)).Select(vp => vp!), StringComparer.OrdinalIgnoreCase);
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Caption, Description, PNPDeviceID, PNPClass, Service " +
                "FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'");
            using var raw = searcher.Get();
            Collect(raw, devices, requireKnownVendor: true, scannerVidPids: scannerVidPids);
            // Set by either query; one successful query is enough to return a list.
            classQuerySucceeded = true;
        }
        catch (Exception)
        {
        }

        // At least one query succeeded — that's enough to be authoritative.
        // If both failed, returning null lets the caller fall back to the unfiltered list.
        if (!classQuerySucceeded)
            return null;

        // --- Post-pass: propagate shared display names across entries with the same VID&PID ---
        // A composite USB device exposes several interfaces; some rows lack usable display
        // names while others provide them. Names are harvested from any entry that has them
        // and applied to entries without names sharing the same VID&PID.
        if (devices.Count > 1)
        {
            // Per VID&PID, the names of the first named entry enumerated are used.
            var nameByVidPid = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

            // Collect names from entries that have them
            foreach (var entry in devices.Values)
            {
                if (entry.Names.Count == 0)
                    continue;

                var vidPid = ExtractVidPid(entry.PnpDeviceId);
                if (!string.IsNullOrEmpty(vidPid) && !nameByVidPid.ContainsKey(vidPid))
                    nameByVidPid[vidPid] = entry.Names;
            }

            // Apply collected names to entries that have none
            var keys = devices.Keys.ToList();
            // Iterates a snapshot of the keys because entries are replaced while looping.
            foreach (var key in keys)
            {
                var entry = devices[key];
                if (entry.Names.Count > 0)
                    continue;

                var vidPid = ExtractVidPid(entry.PnpDeviceId);
                if (!string.IsNullOrEmpty(vidPid) && nameByVidPid.TryGetValue(vidPid, out var names))
                    devices[key] = new ImagingDevicePresenceEntry(names, entry.PnpDeviceId);
            }
        }

        return devices.Values.ToList();
    }

    private static void Collect(
        ManagementObjectCollection collection,
        IDictionary<string, ImagingDevicePresenceEntry> devices,
        bool requireKnownVendor,
        ISet<string>? scannerVidPids = null)
    {
        foreach (ManagementObject obj in collection)
        {
            using (obj)
            {
                // A missing PNPDeviceID becomes an empty string, so entries never carry a null id.
                var pnpId = obj["PNPDeviceID"]?.ToString() ?? string.Empty;

                if (requireKnownVendor)
                {
                    // Devices sharing a VID&PID already found by the first query are accepted
                    // without the vendor and class checks.
                    var vidPid = ExtractVidPid(pnpId);
                    bool sameVidAsKnownScanner = !string.IsNullOrEmpty(vidPid)
                                                 && scannerVidPids != null
                                                 && scannerVidPids.Contains(vidPid);

                    // Vendor matching is a substring test anywhere in the PNPDeviceID.
                    if (!sameVidAsKnownScanner && !IsKnownScannerVendor(pnpId))
                        continue;

                    // Class and service exclusions apply only to rows admitted by vendor ID; rows
                    // sharing a VID&PID with a query 1 device skip them.
                    if (!sameVidAsKnownScanner)
                    {
                        // Exclude non-scanner PNP classes even if vendor matches
                        var pnpClass = TryGetPropertyString(obj, "PNPClass");
                        var service = TryGetPropertyString(obj, "Service");
                        if (!string.IsNullOrWhiteSpace(pnpClass) && NonScannerPnpClasses.Contains(pnpClass))
                            continue;
                        if (string.Equals(service, "usbhub", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(service, "USBHUB3", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                }

                var names = new List<string>(3);
                foreach (var prop in new[] { "Name", "Caption", "Description" })
                {
                    var value = obj[prop]?.ToString();
                    if (string.IsNullOrWhiteSpace(value))
                        continue;
                    if (IsGenericDeviceDescription(value))
                        continue;
                    if (names.Contains(value, StringComparer.OrdinalIgnoreCase))
                        continue;
                    names.Add(value);
                }

                if (names.Count == 0 && string.IsNullOrWhiteSpace(pnpId))
                    continue;

                // Rows with no PNPDeviceID are keyed by their first name, which the check above
                // guarantees exists. A later row with the same key replaces the earlier one, so
                // query 2 rows overwrite query 1 rows for the same device.
                var key = string.IsNullOrWhiteSpace(pnpId) ? names[0] : pnpId;
                devices[key] = new ImagingDevicePresenceEntry(names, pnpId);
            }
        }
    }

    private static string? TryGetPropertyString(ManagementObject obj, string propertyName)
    {
        // PNPClass and Service are selected only by query 2. A property that is not present makes
        // the indexer throw, which is reported here as null.
        try { return obj[propertyName]?.ToString(); }
        catch { return null; }
    }

    private static bool IsKnownScannerVendor(string pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
            return false;

        foreach (var vendorId in KnownScannerVendorIds)
        {
            if (pnpDeviceId.Contains(vendorId, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
