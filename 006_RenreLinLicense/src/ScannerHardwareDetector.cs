/*
 * Lists scanner-like USB devices through WMI Win32_PnPEntity queries on Windows and compares their
 * instance serials and names with a presented serial or model name. GetPresentScanners builds full
 * device records. It fills a missing serial or name from other entries that share a VID/PID, and
 * keeps the result in a 15-second static cache guarded by CacheGate. GetConnectedUsbScannerSerials
 * runs its own uncached query and returns serial strings only; IsScannerConnected matches against
 * those. TryResolveScannerByName picks one device by name, first with ScannerNameMatchesModel and
 * then with ScannerNameSharesVendor, both built on the model-aware tokenizer and the token sets at
 * the end. A test override, when set, replaces WMI enumeration everywhere, and off Windows the WMI
 * paths return empty or false.
 */
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace RenreLin.License;

/// <summary>
/// Detects whether a scanner USB device is currently connected (for final license validation after enrollment).
/// Windows only; returns false on other platforms.
/// </summary>
public static class ScannerHardwareDetector
{
    /// <summary>
    /// Guards reads and writes of the two cache fields so the list and its timestamp change
    /// together. The WMI query itself runs outside the lock, so callers arriving after expiry may
    /// each query, and whichever finishes last sets the cache.
    /// </summary>
    private static readonly object CacheGate = new object();
    /// <summary>
    /// Null means nothing is cached. Callers always receive a ToList copy, so they cannot change
    /// the cached list.
    /// </summary>
    private static IReadOnlyList<ConnectedScannerDevice>? _cachedPresentScanners;
    /// <summary>
    /// UTC time of the last store; reset to MinValue together with the list by InvalidateCache.
    /// </summary>
    private static DateTime _cachedPresentScannersAt = DateTime.MinValue;
    /// <summary>
    /// A device plugged in after a query stays unseen by GetPresentScanners for up to 15 seconds
    /// unless InvalidateCache is called.
    /// </summary>
    private static readonly TimeSpan PresentScannersCacheTtl = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Matched case-insensitively as substrings of the PNP device ID in IsLikelyScannerDevice. A
    /// VID match alone classifies every device of that vendor as a scanner, whatever its PID.
    /// </summary>
    private static readonly string[] KnownScannerVendorIds =
    [
        "VID_04F9", // Brother
        "VID_04C5", // Ricoh / Fujitsu
        "VID_04A9", // Canon
        "VID_1083", // Epson
        "VID_04B8", // Epson
        "VID_040A", // Kodak / Xerox
        "VID_0638", // Ricoh
        "VID_07B3", // Plustek
        "VID_03F0", // HP
        "VID_05DA", // Lexmark / Konica
    ];

    /// <summary>Overrides <see cref="GetPresentScanners"/> for tests only. When set, returns this list regardless of OS.</summary>
    public static Func<IReadOnlyList<ConnectedScannerDevice>>? PresentScannersOverride
    {
        // While this returns a delegate, GetPresentScanners, GetConnectedUsbScannerSerials and
        // IsScannerConnected use it instead of WMI, on any OS.
        get => _presentScannersOverride;
        set
        {
            _presentScannersOverride = value;
            // Clearing on every assignment means that once the override is removed, the next
            // GetPresentScanners call queries WMI rather than returning a list cached before the
            // override was set.
            InvalidateCache();
        }
    }

    private static Func<IReadOnlyList<ConnectedScannerDevice>>? _presentScannersOverride;

    /// <summary>
    /// Clears the short-lived WMI cache (call after USB plug/unplug or in tests).
    /// </summary>
    public static void InvalidateCache()
    {
        // Both fields are reset under the same lock, so a concurrent reader never sees a cleared
        // list with a fresh timestamp or the reverse.
        lock (CacheGate)
        {
            _cachedPresentScanners = null;
            _cachedPresentScannersAt = DateTime.MinValue;
        }
    }

    /// <summary>
    /// True when <paramref name="normalizedSerial"/> is a real hardware serial, not a generic VID/PID placeholder.
    /// </summary>
    public static bool IsValidHardwareSerial(string? normalizedSerial)
    {
        // Whitespace-only, null or '&'-containing values fail before splitting. For example,
        // "VID_aaaa&PID_bbbb" is rejected here.
        if (string.IsNullOrWhiteSpace(normalizedSerial))
            return false;

        if (normalizedSerial.Contains('&'))
            return false;

        // The value is split by ScannerSerialNormalizer.SplitNormalized and every segment must
        // pass the single-token check. A split that yields no segments rejects the whole value.
        var segments = ScannerSerialNormalizer.SplitNormalized(normalizedSerial);
        if (segments.Count == 0)
            return false;

        return segments.All(IsSingleValidHardwareSerial);
    }

    private static bool IsSingleValidHardwareSerial(string token)
    {
        // Tokens shorter than five characters fail here, so "1234" is rejected while "A1B2C3" can
        // pass.
        if (string.IsNullOrWhiteSpace(token) || token.Length < 5)
            return false;

        if (token.Contains('&'))
            return false;

        if (token == "0000" || token == "0001" || token == "0002" || token == "0003")
            return false;

        // Rejects an all-zero token of any length, such as "000000"; one non-zero character is
        // enough to pass.
        var allZero = true;
        for (var i = 0; i < token.Length; i++)
        {
            if (token[i] != '0')
            {
                allZero = false;
                break;
            }
        }

        return !allZero;
    }

    /// <summary>
    /// True when the WMI device metadata looks like an imaging/scanner peripheral.
    /// </summary>
    public static bool IsLikelyScannerDevice(string? name, string? pnpClass, string? service, string? pnpDeviceId = null)
    {
        // Three tiers are checked in order, and the first hit returns true: a known vendor ID
        // inside the device ID, then the Image or Camera class or the usbscan service, then
        // model-style fragments anywhere in the name.
        if (!string.IsNullOrWhiteSpace(pnpDeviceId))
        {
            foreach (var vid in KnownScannerVendorIds)
            {
                if (pnpDeviceId.Contains(vid, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        // Class and service are compared whole and case-insensitively, so a device with no
        // vendor-ID hit still counts when the system binds it to the usbscan driver.
        if (string.Equals(pnpClass, "Image", StringComparison.OrdinalIgnoreCase)
            || string.Equals(pnpClass, "Camera", StringComparison.OrdinalIgnoreCase)
            || string.Equals(service, "usbscan", StringComparison.OrdinalIgnoreCase))
            return true;

        // Each fragment is a case-insensitive substring test, so it may sit anywhere in the name.
        if (!string.IsNullOrWhiteSpace(name)
            && (name.Contains("Scanner", StringComparison.OrdinalIgnoreCase)
                || name.Contains("ScanSnap", StringComparison.OrdinalIgnoreCase)
                || name.Contains("ScanJet", StringComparison.OrdinalIgnoreCase)
                || name.Contains("ADS-", StringComparison.OrdinalIgnoreCase)
                || name.Contains("fi-", StringComparison.OrdinalIgnoreCase)
                || name.Contains("DR-", StringComparison.OrdinalIgnoreCase)))
            return true;

        return false;
    }

    /// <summary>
    /// Enumerates all scanner-like PnP devices currently present in Windows.
    /// </summary>
    public static List<ConnectedScannerDevice> GetPresentScanners()
    {
        // The override skips the OS check and the cache entirely. ToList hands the caller its own
        // list.
        if (PresentScannersOverride is { } presentScannersOverride)
            return presentScannersOverride().ToList();

        // result collects scanner-like devices. compositeFallback holds other devices that
        // resolved a serial, and is returned only when result stays empty.
        var result = new List<ConnectedScannerDevice>();
        var compositeFallback = new List<ConnectedScannerDevice>();

        // Off Windows the method returns an empty list without reading or writing the cache.
        if (!OperatingSystem.IsWindows())
            return result;

        lock (CacheGate)
        {
            // A cache hit younger than the TTL is returned as a copy, without a WMI query.
            if (_cachedPresentScanners != null
                && DateTime.UtcNow - _cachedPresentScannersAt < PresentScannersCacheTtl)
            {
                return _cachedPresentScanners.ToList();
            }
        }

        try
        {
            // The doubled escaping leaves two backslashes in the WQL text, which WQL reads as one
            // literal backslash, so the LIKE matches device IDs beginning with "USB\". Image-class
            // and usbscan devices are included even when not USB-enumerated.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Caption, Description, PNPDeviceID, DeviceID, Service, PNPClass, Manufacturer, Status, ConfigManagerErrorCode " +
                "FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\%' OR PNPClass = 'Image' OR Service = 'usbscan'");
            using var collection = searcher.Get();

            // One tuple per candidate; SerialRaw may be null and IsTypicalScanner records the
            // first classification before any VID/PID grouping.
            var rawDevices = new List<(string Name, string? Manufacturer, string RawDeviceId, string PnpClass, string Service, string? SerialRaw, bool IsTypicalScanner)>();

            foreach (ManagementBaseObject obj in collection)
            {
                using (obj)
                {
                    // Devices reporting Status "Error" are dropped.
                    var status = obj["Status"]?.ToString();
                    if (string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A non-zero ConfigManagerErrorCode drops the device. If the value cannot be
                    // converted to an integer, the device is kept.
                    var errorCode = obj["ConfigManagerErrorCode"];
                    if (errorCode != null)
                    {
                        try
                        {
                            if (Convert.ToInt32(errorCode) != 0)
                                continue;
                        }
                        catch
                        {
                            // ignore
                        }
                    }

                    // Prefers PNPDeviceID and falls back to DeviceID; a device with neither is
                    // skipped.
                    var pnpDeviceId = obj["PNPDeviceID"]?.ToString() ?? obj["DeviceID"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(pnpDeviceId))
                        continue;

                    // The display name falls back from Name to Caption to Description, then to
                    // empty.
                    var name = obj["Name"]?.ToString() ?? obj["Caption"]?.ToString() ?? obj["Description"]?.ToString() ?? string.Empty;
                    var manufacturer = obj["Manufacturer"]?.ToString();
                    var service = obj["Service"]?.ToString() ?? string.Empty;
                    var pnpClass = obj["PNPClass"]?.ToString() ?? string.Empty;

                    var isTypicalScanner = IsLikelyScannerDevice(name, pnpClass, service, pnpDeviceId);
                    var pnpDeviceIdUpper = pnpDeviceId;
                    // A USB device that is not scanner-like is still kept, because the grouping
                    // passes below let it lend a serial to, or borrow a name from, other entries
                    // with the same VID/PID.
                    var isUsbCandidate = pnpDeviceIdUpper.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase);

                    if (!isTypicalScanner && !isUsbCandidate)
                        continue;

                    // Null for interface IDs containing &MI_ and for Windows-generated instance
                    // IDs; see ExtractSerialFromPnpDeviceId.
                    var rawSerial = ExtractSerialFromPnpDeviceId(pnpDeviceId);
                    rawDevices.Add((name, manufacturer, pnpDeviceId, pnpClass, service, rawSerial, isTypicalScanner));
                }
            }

            // First pass: per VID/PID, collect the distinct serials seen and remember a
            // scanner-like name that is not a "Composite" name. When several qualify, the last one
            // seen overwrites the earlier ones.
            var knownDeviceNams = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var knownNames = new Dictionary<string, (string Name, string? Manufacturer)>(StringComparer.OrdinalIgnoreCase);

            foreach (var d in rawDevices)
            {
                var vidPid = ExtractVidPid(d.RawDeviceId);
                if (!string.IsNullOrEmpty(vidPid))
                {
                    if (!string.IsNullOrEmpty(d.SerialRaw))
                    {
                        if (!knownDeviceNams.TryGetValue(vidPid, out var serials))
                        {
                            serials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            knownDeviceNams[vidPid] = serials;
                        }
                        serials.Add(d.SerialRaw!);
                    }

                    if (d.IsTypicalScanner && !string.IsNullOrWhiteSpace(d.Name) && !d.Name.Contains("Composite", StringComparison.OrdinalIgnoreCase))
                    {
                        knownNames[vidPid] = (d.Name, d.Manufacturer);
                    }
                }
            }

            // Second pass. Despite its name, seenSerials is keyed by RawDeviceId, so it only drops
            // repeated device IDs in the WMI results.
            var seenSerials = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in rawDevices)
            {
                if (seenSerials.Add(d.RawDeviceId))
                {
                    var resolvedName = d.Name;
                    var resolvedMfr = d.Manufacturer;
                    var resolvedSerial = d.SerialRaw;
                    var isTypicalScanner = d.IsTypicalScanner;

                    var vidPid = ExtractVidPid(d.RawDeviceId);
                    if (!string.IsNullOrEmpty(vidPid))
                    {
                        // A serial is borrowed only when exactly one distinct serial exists for
                        // this VID/PID. With an interface "USB\VID_aaaa&PID_bbbb&MI_00\..." and a
                        // parent "USB\VID_aaaa&PID_bbbb\SN12345", the interface gets SN12345. Two
                        // attached units of the same model give two serials, and nothing is
                        // borrowed.
                        if (string.IsNullOrEmpty(resolvedSerial) && knownDeviceNams.TryGetValue(vidPid, out var serialsForVid) && serialsForVid.Count == 1)
                        {
                            resolvedSerial = serialsForVid.First();
                        }

                        // An empty or "Composite" name is replaced by the remembered scanner name
                        // for the VID/PID. Adopting that name also promotes the device to
                        // scanner-like, which moves it from the fallback list into result.
                        if (string.IsNullOrWhiteSpace(resolvedName) || resolvedName.Contains("Composite", StringComparison.OrdinalIgnoreCase))
                        {
                            if (knownNames.TryGetValue(vidPid, out var knownInfo))
                            {
                                resolvedName = knownInfo.Name;
                                if (string.IsNullOrWhiteSpace(resolvedMfr))
                                {
                                    resolvedMfr = knownInfo.Manufacturer;
                                }
                                isTypicalScanner = true;
                            }
                        }
                    }

                    var device = new ConnectedScannerDevice(resolvedName, resolvedMfr, d.RawDeviceId, resolvedSerial);
                    // Non-scanner devices without any serial are discarded entirely.
                    if (isTypicalScanner)
                    {
                        result.Add(device);
                    }
                    else if (!string.IsNullOrEmpty(resolvedSerial))
                    {
                        compositeFallback.Add(device);
                    }
                }
            }
        }
        catch
        {
            // WMI unavailable
        }

        // Fallback devices appear only when no scanner-like device was found. Anything gathered
        // before a WMI exception is still used.
        var resolvedResult = result.Count > 0 ? result : compositeFallback;

        lock (CacheGate)
        {
            // An empty result is cached too, so repeated calls within the TTL do not query WMI
            // again.
            _cachedPresentScanners = resolvedResult;
            _cachedPresentScannersAt = DateTime.UtcNow;
        }

        return resolvedResult.ToList();
    }

    /// <summary>
    /// Tries to find a unique scanner device in <paramref name="presentScanners"/> matching the given
    /// model/driver name. Returns null when no device matches or when several devices match ambiguously.
    /// </summary>
    public static ConnectedScannerDevice? TryResolveScannerByName(
        string scannerName,
        IReadOnlyList<ConnectedScannerDevice>? presentScanners = null)
    {
        if (string.IsNullOrWhiteSpace(scannerName))
            return null;

        // With no list supplied, the live enumeration is used, including its 15-second cache.
        var devices = presentScanners ?? GetPresentScanners();

        // Strict model matching runs first. The looser vendor-sharing match is tried only when no
        // device matched by model.
        var nameMatches = devices
            .Where(s => ScannerNameMatchesModel(scannerName, s.Name, s.Manufacturer))
            .ToList();

        if (nameMatches.Count == 0)
        {
            nameMatches = devices
                .Where(s => ScannerNameSharesVendor(scannerName, s.Name, s.Manufacturer))
                .ToList();
        }

        if (nameMatches.Count == 0)
            return null;
        if (nameMatches.Count == 1)
            return nameMatches[0];

        // Several matches: accept only when all of them report the same serial.
        var withSerials = nameMatches.Where(m => !string.IsNullOrWhiteSpace(m.SerialNumber)).ToList();
        // Devices without a serial are ignored here. If every serial-bearing match normalizes to
        // the same value, such as two interfaces of one unit both reporting SN12345, the first
        // serial-bearing match is returned.
        if (withSerials.Count > 0)
        {
            var distinctSerials = withSerials
                .Select(m => ScannerSerialNormalizer.Normalize(m.SerialNumber))
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (distinctSerials.Count == 1)
                return withSerials[0];
        }

        // Reached when no match carries a serial, or when the serials differ, so the name is
        // ambiguous.
        return null;
    }

    /// <summary>
    /// True when the target name carries no model token and shares a known vendor brand
    /// or another significant token with the compared name or manufacturer.
    /// </summary>
    public static bool ScannerNameSharesVendor(string targetName, string? compareName, string? manufacturer = null)
    {
        if (string.IsNullOrWhiteSpace(targetName))
            return false;

        // If the target has a strong model token (digit+letter), a vendor-only match is not allowed
        if (ExtractCoreModelTokens(TokenizeModelAware(targetName, collapseHyphens: true), TokenizeModelAware(targetName, collapseHyphens: false)).Count > 0)
            return false;

        // Collapsed and raw tokenizations are pooled so that both "XR4500" and "XR" with "4500"
        // are available for comparison.
        var targetTokens = TokenizeModelAware(targetName, collapseHyphens: true);
        var targetTokensRaw = TokenizeModelAware(targetName, collapseHyphens: false);
        var allTargetTokens = new HashSet<string>(targetTokens, StringComparer.OrdinalIgnoreCase);
        allTargetTokens.UnionWith(targetTokensRaw);

        var compareTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(compareName))
        {
            // Compare-side tokens come from the raw tokenizer only, and the manufacturer's tokens
            // are pooled with the name's.
            compareTokens.UnionWith(TokenizeModelAware(compareName, collapseHyphens: false));
        }

        if (!string.IsNullOrWhiteSpace(manufacturer))
        {
            compareTokens.UnionWith(TokenizeModelAware(manufacturer, collapseHyphens: false));
        }

        // Any known brand name shared
        foreach (var vendorToken in KnownVendorTokens)
        {
            // True when a KnownVendorTokens entry appears on both sides, in any case.
            if (allTargetTokens.Contains(vendorToken) && compareTokens.Contains(vendorToken))
                return true;
        }

        // Look for any other significant shared model token (at least 3 letters/digits)
        foreach (var token in allTargetTokens)
        {
            // Otherwise any shared non-noise token of three or more characters is enough.
            if (token.Length >= 3 && !NoiseTokens.Contains(token) && compareTokens.Contains(token))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when two scanner/driver names refer to the same model (Win32 vs TWAIN abbreviation).
    /// </summary>
    public static bool ScannerNameMatchesModel(string targetName, string? modelOrCompareName, string? vendor = null)
    {
        // Comma or semicolon lists in either the name or the vendor switch to pairwise matching;
        // any pair that matches makes the whole call true.
        if (string.IsNullOrWhiteSpace(targetName))
            return false;

        // Handle side-by-side comparison with parallel comma/semicolon splitting
        if ((!string.IsNullOrWhiteSpace(modelOrCompareName) && (modelOrCompareName.Contains(',') || modelOrCompareName.Contains(';'))) ||
            (!string.IsNullOrWhiteSpace(vendor) && (vendor.Contains(',') || vendor.Contains(';'))))
        {
            // TrimEntries without RemoveEmptyEntries can yield empty parts;
            // ScannerNameMatchesSingleModel treats an empty model as missing.
            var modelParts = string.IsNullOrWhiteSpace(modelOrCompareName) 
                ? new List<string>() 
                : modelOrCompareName.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries).ToList();
            
            var vendorParts = string.IsNullOrWhiteSpace(vendor) 
                ? new List<string>() 
                : vendor.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries).ToList();

            // Parts pair by index. A list with exactly one part is reused for every index; a
            // longer list that runs out yields null. Model "A,B" with vendor "V" gives (A,V) and
            // (B,V). Model "A,B,C" with vendor "V1,V2" gives (A,V1), (B,V2) and (C,null).
            var groupCount = Math.Max(modelParts.Count, vendorParts.Count);
            for (var i = 0; i < groupCount; i++)
            {
                var m = i < modelParts.Count ? modelParts[i] : (modelParts.Count == 1 ? modelParts[0] : null);
                var v = i < vendorParts.Count ? vendorParts[i] : (vendorParts.Count == 1 ? vendorParts[0] : null);
                
                if (ScannerNameMatchesSingleModel(targetName, m, v))
                    return true;
            }
            return false;
        }

        return ScannerNameMatchesSingleModel(targetName, modelOrCompareName, vendor);
    }

    private static bool ScannerNameMatchesSingleModel(string targetName, string? modelOrCompareName, string? vendor = null)
    {
        if (string.IsNullOrWhiteSpace(targetName))
            return false;

        // Targets with fewer than two letters or digits never match.
        var targetNorm = NormalizeAlphaNumeric(targetName);
        if (targetNorm.Length < 2)
            return false;

        var targetTokens = TokenizeModelAware(targetName, collapseHyphens: true);
        var targetTokensRaw = TokenizeModelAware(targetName, collapseHyphens: false);
        var allTargetTokens = new HashSet<string>(targetTokens, StringComparer.OrdinalIgnoreCase);
        allTargetTokens.UnionWith(targetTokensRaw);

        // With no model name, a vendor token of two or more characters must appear as a target
        // token or inside the normalized target.
        if (string.IsNullOrWhiteSpace(modelOrCompareName))
        {
            if (string.IsNullOrWhiteSpace(vendor))
                return false;

            return TokenizeModelAware(vendor, collapseHyphens: false)
                .Any(vt => vt.Length >= 2 && (allTargetTokens.Contains(vt) || targetNorm.Contains(vt, StringComparison.OrdinalIgnoreCase)));
        }

        var compareNorm = NormalizeAlphaNumeric(modelOrCompareName);
        if (compareNorm.Length < 2)
            return false;

        var compareTokens = TokenizeModelAware(modelOrCompareName, collapseHyphens: true);
        var compareTokensRaw = TokenizeModelAware(modelOrCompareName, collapseHyphens: false);
        var allCompareTokens = new HashSet<string>(compareTokens, StringComparer.OrdinalIgnoreCase);
        allCompareTokens.UnionWith(compareTokensRaw);

        // Core tokens are the letter-and-digit or long all-digit identifiers from
        // ExtractCoreModelTokens.
        var targetCore = ExtractCoreModelTokens(targetTokens, targetTokensRaw);
        var compareCore = ExtractCoreModelTokens(compareTokens, compareTokensRaw);

        // Once the compare name has core tokens, only they decide. Target "XR-4500 TWAIN" gives
        // core tokens XR4500 and 4500, and compare "XR-4500W" gives XR4500W and 4500W. Neither
        // XR4500W nor 4500W appears among the target tokens or inside "XR4500TWAIN", but XR4500W
        // starts with the four-plus-character target token XR4500, so the prefix loop returns
        // true.
        if (compareCore.Count > 0)
        {
            foreach (var mt in compareCore)
            {
                if (targetCore.Contains(mt) || allTargetTokens.Contains(mt) || (mt.Length >= 4 && targetNorm.Contains(mt, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                foreach (var tt in targetCore)
                {
                    if ((mt.Length >= 4 && tt.StartsWith(mt, StringComparison.OrdinalIgnoreCase)) ||
                        (tt.Length >= 4 && mt.StartsWith(tt, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }
            // A compare name with core tokens that match none of the target's is rejected, even if
            // other words are shared.
            return false;
        }

        // Without core tokens, one normalized name containing the other is enough, provided the
        // compare side has at least four characters.
        if (compareNorm.Length >= 4 && (targetNorm.Contains(compareNorm, StringComparison.OrdinalIgnoreCase) || compareNorm.Contains(targetNorm, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Last resort: a shared non-noise token of four or more characters. A KnownVendorTokens
        // entry counts only when it is the compare name's sole token, so a shared brand alone
        // cannot link two multi-word names.
        foreach (var token in allCompareTokens)
        {
            if (token.Length >= 4 && !NoiseTokens.Contains(token))
            {
                // A vendor name alone only counts when the compared name has no other token
                if (!KnownVendorTokens.Contains(token, StringComparer.OrdinalIgnoreCase) || allCompareTokens.Count <= 1)
                {
                    if (allTargetTokens.Contains(token))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Enumerates USB scanner devices currently present in Windows.
    /// Returns an empty list when no scanner hardware is detected.
    /// </summary>
    public static List<string> GetConnectedUsbScannerSerials()
    {
        // The override path normalizes, validates and de-duplicates serials from every override
        // device, with no scanner-likeness filter.
        if (PresentScannersOverride is { } presentScannersOverride)
        {
            return presentScannersOverride()
                .Select(d => ScannerSerialNormalizer.Normalize(d.SerialNumber))
                .Where(s => !string.IsNullOrEmpty(s) && IsValidHardwareSerial(s))
                .Select(s => s!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // results gets scanner-like serials first; fallback serials are appended after. Unlike
        // GetPresentScanners, the fallback is always merged, not only when no scanner was found.
        var results = new List<string>();
        var compositeFallback = new List<string>();

        if (!OperatingSystem.IsWindows())
            return results;

        try
        {
            // Same device filter as GetPresentScanners but fewer columns; this path never reads or
            // writes the cache.
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, PNPDeviceID, Name, Service, PNPClass, Status, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE DeviceID LIKE 'USB\\\\%' OR PNPClass = 'Image' OR Service = 'usbscan'");
            using var collection = searcher.Get();

            foreach (ManagementBaseObject obj in collection)
            {
                using (obj)
                {
                    var status = obj["Status"]?.ToString();
                    if (string.Equals(status, "Error", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var errorCode = obj["ConfigManagerErrorCode"];
                    if (errorCode != null)
                    {
                        try
                        {
                            if (Convert.ToInt32(errorCode) != 0)
                                continue;
                        }
                        catch
                        {
                            // ignore
                        }
                    }

                    var pnpDeviceId = obj["PNPDeviceID"]?.ToString() ?? obj["DeviceID"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(pnpDeviceId))
                        continue;

                    // Devices without a valid serial are skipped outright. Unlike
                    // GetPresentScanners, nothing is borrowed from sibling interfaces.
                    var serial = ExtractSerialFromPnpDeviceId(pnpDeviceId);
                    if (serial is null)
                        continue;

                    var name = obj["Name"]?.ToString() ?? string.Empty;
                    var service = obj["Service"]?.ToString() ?? string.Empty;
                    var pnpClass = obj["PNPClass"]?.ToString() ?? string.Empty;

                    if (IsLikelyScannerDevice(name, pnpClass, service, pnpDeviceId))
                    {
                        // Case-insensitive linear de-duplication, so the returned order follows
                        // first appearance.
                        if (!results.Contains(serial, StringComparer.OrdinalIgnoreCase))
                            results.Add(serial);
                    }
                    else if (!compositeFallback.Contains(serial, StringComparer.OrdinalIgnoreCase))
                    {
                        compositeFallback.Add(serial);
                    }
                }
            }
        }
        catch
        {
            // WMI unavailable or access denied
        }

        // Appends fallback serials not already listed, keeping scanner-like serials ahead of them.
        foreach (var serial in compositeFallback)
        {
            if (!results.Contains(serial, StringComparer.OrdinalIgnoreCase))
                results.Add(serial);
        }

        return results;
    }

    /// <summary>
    /// Extracts the USB device instance segment from a Windows PNP device ID.
    /// Returns null when the ID does not encode a stable serial (multi-function composite devices).
    /// </summary>
    public static string? ExtractSerialFromPnpDeviceId(string pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
            return null;

        // Interface IDs containing &MI_ never carry their own serial.
        if (pnpDeviceId.Contains("&MI_", StringComparison.OrdinalIgnoreCase))
            return null;

        // Splitting on both '\' and '#' handles plain instance IDs and '#'-separated path forms.
        // "USB\VID_aaaa&PID_bbbb\SN12345" yields USB, VID_aaaa&PID_bbbb and SN12345, and the part
        // after the VID_ segment becomes the candidate.
        var parts = pnpDeviceId.Split(['\\', '#'], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (!parts[i].StartsWith("VID_", StringComparison.OrdinalIgnoreCase))
                continue;

            var candidate = parts[i + 1].Trim();
            // Windows-generated instance IDs contain '&', and '{' starts a GUID; either means
            // there is no hardware serial. Only the first VID_ segment is considered, because
            // every branch returns.
            if (string.IsNullOrEmpty(candidate) || candidate.Contains('&') || candidate.StartsWith('{'))
                return null;

            var normalized = ScannerSerialNormalizer.Normalize(candidate);
            // The serial is returned in normalized form, and only when it passes
            // IsValidHardwareSerial.
            return IsValidHardwareSerial(normalized) ? normalized : null;
        }

        return null;
    }

    /// <summary>
    /// Checks whether a USB scanner with the given serial number is currently connected.
    /// </summary>
    public static bool IsScannerConnected(string? targetSerial)
    {
        if (string.IsNullOrWhiteSpace(targetSerial))
            return false;

        // The presented serial is normalized and validated first, so a placeholder or too-short
        // value is false even when a device would match it.
        var normalizedPresented = ScannerSerialNormalizer.Normalize(targetSerial);
        if (string.IsNullOrEmpty(normalizedPresented) || !IsValidHardwareSerial(normalizedPresented))
            return false;

        if (PresentScannersOverride is { } presentScannersOverride)
        {
            // Override devices are compared by ScannerSerialNormalizer.IsMatch on their raw
            // SerialNumber.
            return presentScannersOverride().Any(d => ScannerSerialNormalizer.IsMatch(d.SerialNumber, normalizedPresented));
        }

        if (!OperatingSystem.IsWindows())
            return false;

        // Uses the uncached serial enumeration, so a device plugged in is seen at once,
        // independent of the GetPresentScanners cache.
        foreach (var connectedSerial in GetConnectedUsbScannerSerials())
        {
            if (ScannerSerialNormalizer.IsMatch(connectedSerial, normalizedPresented))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Extracts the VID_XXXX&amp;PID_XXXX part from a PnPDeviceID, without any &amp;MI_XX suffix.
    /// </summary>
    private static string? ExtractVidPid(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
            return null;

        // "USB\VID_aaaa&PID_bbbb&MI_01\..." yields "VID_AAAA&PID_BBBB". Upper-casing lets
        // interfaces and their parent share one dictionary key.
        var parts = pnpDeviceId.Split(['\\', '#'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            if (part.StartsWith("VID_", StringComparison.OrdinalIgnoreCase))
            {
                var miIndex = part.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
                // IndexOf returns -1 when there is no &MI_ suffix. Zero cannot occur, because the
                // part starts with "VID_".
                if (miIndex <= 0)
                    return part.ToUpperInvariant();

                return part[..miIndex].ToUpperInvariant();
            }
        }

        return null;
    }

    /// <summary>
    /// Strips all non-alphanumeric characters and converts to uppercase for identifier comparison.
    /// </summary>
    private static string NormalizeAlphaNumeric(string value)
    {
        // char.IsLetterOrDigit also keeps non-ASCII letters and digits, upper-cased with invariant
        // rules.
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToUpperInvariant(c));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Tokenizes a name so that model alphanumeric string is preserved, and generic driver-type suffixes are treated as noise.
    /// </summary>
    private static HashSet<string> TokenizeModelAware(string value, bool collapseHyphens)
    {
        // Tokens are upper-cased and de-duplicated, and any NoiseTokens entry is dropped when
        // flushed.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = new StringBuilder();

        void Flush()
        {
            if (current.Length == 0) return;

            var raw = current.ToString().ToUpperInvariant();

            if (!NoiseTokens.Contains(raw))
                tokens.Add(raw);
            current.Clear();
        }

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (char.IsLetterOrDigit(c))
            {
                current.Append(c);
                continue;
            }

            // With collapsing on, a hyphen or underscore between a token and a following letter or
            // digit is skipped, joining the parts: "XR-4500" becomes XR4500 and "A-B-C" becomes
            // ABC.
            if (collapseHyphens && (c == '-' || c == '_'))
            {
                if (current.Length > 0 && i + 1 < value.Length && char.IsLetterOrDigit(value[i + 1]))
                {
                    var currentStr = current.ToString().ToUpperInvariant();
                    // Prefixes TW, WIA, USB, VHD and VHS are kept apart instead. "TW-XR100"
                    // flushes TW, which is dropped as noise, and leaves XR100 rather than TWXR100.
                    if (currentStr is not ("TW" or "WIA" or "USB" or "VHD" or "VHS"))
                    {
                        continue;
                    }
                }
            }

            // Any other separator, or a hyphen at the end or before a non-alphanumeric, ends the
            // current token.
            Flush();
        }

        // Flushes the last token, which no separator follows.
        Flush();
        return tokens;
    }

    /// <summary>
    /// Filters a set of raw and collapsed tokens to extract core model identifiers (must have at least 3 chars, contain letters AND digits).
    /// </summary>
    private static HashSet<string> ExtractCoreModelTokens(HashSet<string> collapsedTokens, HashSet<string> rawTokens)
    {
        var coreTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Collapsed tokens that are strong model identifiers (at least 3 characters, with at least one digit and one letter)
        foreach (var t in collapsedTokens)
        {
            // Collapsed tokens qualify with three or more characters containing at least one
            // letter and one digit, such as XR4500.
            if (!NoiseTokens.Contains(t) && t.Length >= 3 && t.Any(char.IsDigit) && t.Any(char.IsLetter))
            {
                coreTokens.Add(t);
            }
        }

        // Raw tokens that are strong model identifiers containing both letters and digits (or 4+ digit numeric-only models)
        foreach (var t in rawTokens)
        {
            if (!NoiseTokens.Contains(t))
            {
                // Raw tokens also qualify when all-digit with four or more digits: 4500 counts,
                // but 32 or X1 do not.
                bool isStrong = (t.Length >= 3 && t.Any(char.IsDigit) && t.Any(char.IsLetter)) ||
                                (t.Length >= 4 && t.All(char.IsDigit));

                if (isStrong)
                {
                    coreTokens.Add(t);
                }
            }
        }

        return coreTokens;
    }

    /// <summary>
    /// Common noise/driver type tokens that should be ignored when determining model compatibility.
    /// </summary>
    private static readonly HashSet<string> NoiseTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "TWAIN",
        "WIA",
        "ISIS",
        "USB",
        "SCANNER",
        "SCAN",
        "DRIVER",
        "DEVICE",
        "SOURCE",
        "TW",
        "DS",
        "PORT",
        "PORTS",
        "INTERFACE",
        "COMPOSITE",
        "WINDOWS",
        "RENRELIN",
        "VHDOC",
        "NETWORK",
        "LAN",
        "ETHERNET",
        "WSD",
        "X86",
        "X64",
        "32",
        "64",
        "SERIES"
    };

    /// <summary>
    /// Known scanner vendor names.
    /// </summary>
    private static readonly string[] KnownVendorTokens =
    [
        "BROTHER", "CANON", "EPSON", "FUJITSU", "RICOH", "PFU", "KODAK", "ALARIS", "AVISION", "PLUSTEK",
        "MICROTEK", "XEROX", "LEXMARK", "SAMSUNG", "PANASONIC", "KONICA", "MINOLTA", "HP", "HEWLETT",
        "PACKARD", "SCANJET", "SCANSNAP", "AMBIR", "MUSTEK", "UMAX", "VISIONEER"
    ];
}
