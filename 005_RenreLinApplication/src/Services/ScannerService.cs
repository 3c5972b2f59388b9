/*
 * Finds scanners through the registered providers, picks which one the UI should show, and holds
 * the one open device. Discovery reads two settings, queries the preferred protocol's providers
 * first, drops offline entries unless allowed, and sorts by connection priority. It queries the
 * remaining providers only when the preferred set is narrower than all available ones. The
 * selection and matching helpers are static and relate entries for one physical scanner seen
 * through different protocols. The open device is the only mutable state: ConnectAsync always
 * releases the old one through Disconnect before opening another.
 */
using RenreLin.Domain.Interfaces;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Application.Services;

public class ScannerService
{
    private readonly IEnumerable<IScannerProvider> _providers;
    private readonly IAppSettingsService _appSettingsService;
    /// <summary>
    /// Set only by ConnectAsync and cleared only by Disconnect, so at most one device is held open
    /// at a time.
    /// </summary>
    private IScannerDevice? _activeDevice;

    public ScannerService(IEnumerable<IScannerProvider> providers, IAppSettingsService appSettingsService)
    {
        _providers = providers;
        _appSettingsService = appSettingsService;
    }

    public IScannerDevice? ActiveDevice => _activeDevice;

    /// <summary>The registered scanner providers (backends) this service discovers through.</summary>
    public IEnumerable<IScannerProvider> Providers => _providers;

    /// <summary>
    /// Runs the full discovery, including the fallback phase, but discards its note and warnings.
    /// </summary>
    public async Task<IReadOnlyList<ScannerInfo>> GetAllScannersAsync(CancellationToken ct = default)
    {
        var discovery = await DiscoverScannersAsync(ct);
        return discovery.Scanners;
    }

    public async Task<ScannerSetupInfo> GetSetupInfoAsync(CancellationToken ct = default)
    {
        var discovery = await DiscoverScannersAsync(ct);
        // Ready means at least one scanner survived filtering, even if it was found only in the
        // fallback phase.
        var state = discovery.Scanners.Count > 0 ? ScannerSetupState.Ready : ScannerSetupState.NoDevice;
        // A null warning list becomes an empty array, so callers need no null check.
        return new ScannerSetupInfo(state, discovery.Scanners.Count, discovery.Note, discovery.Warnings ?? Array.Empty<string>());
    }

    /// <summary>
    /// Finds all connected scanners, preferring the configured protocol but falling back to other
    /// installed, non-simulation providers when none are found over the preferred protocol.
    /// </summary>
    public async Task<ScannerDiscoveryResult> DiscoverScannersAsync(CancellationToken ct = default)
    {
        // A missing setting counts as "All", and "All" skips the fallback phase.
        var selectedProtocol = await _appSettingsService.GetValueAsync("ScannerConnectionProtocol", ct) ?? "All";
        var isAll = string.Equals(selectedProtocol, "All", StringComparison.OrdinalIgnoreCase);

        var includeOfflineValue = await _appSettingsService.GetValueAsync("ScannerIncludeOfflineDevices", ct);
        // Only the text "true", in any case, includes offline devices; null or any other value
        // keeps online devices only.
        var includeOffline = string.Equals(includeOfflineValue, "true", StringComparison.OrdinalIgnoreCase);

        var availableProviders = _providers.Where(p => p.IsAvailable && !p.IsSimulation).ToList();
        // Simulation providers are left out in "All" mode; with a named protocol, one is added
        // only when its InterfaceName equals that protocol.
        if (!isAll)
        {
            availableProviders.AddRange(_providers.Where(p => p.IsAvailable && p.IsSimulation
                && string.Equals(p.InterfaceName, selectedProtocol, StringComparison.OrdinalIgnoreCase)));
        }

        // Phase 1: ưu tiên giao thức đã chọn — mỗi giao thức riêng, nhanh và ít nhiễu
        var preferred = isAll
            ? availableProviders
            : availableProviders.Where(p => string.Equals(p.InterfaceName, selectedProtocol, StringComparison.OrdinalIgnoreCase)).ToList();

        // In "All" mode, preferred is the same list instance as availableProviders, so the count
        // check below always holds.
        var scanners = await QueryProvidersAsync(preferred, ct);
        var preferredScanners = FilterAndSortDiscovered(scanners, includeOffline);
        // Warnings are read after the query, so each provider's LastFailureReason is read only
        // once it has been called.
        var warnings = CollectWarnings(preferred);

        // Example: protocol "TWAIN" with only TWAIN providers available gives equal counts, so the
        // result returns here with a null note.
        if (isAll || preferred.Count == availableProviders.Count)
        {
            return new ScannerDiscoveryResult(preferredScanners, null, warnings);
        }

        // Phase 2: tự động quét thêm qua các giao thức khác để xem còn máy scan nào đang kết nối
        var otherProviders = availableProviders.Except(preferred).ToList();
        // The other providers are queried only now, after the preferred ones, and in their
        // registration order.
        scanners = await QueryProvidersAsync(otherProviders, ct);
        // The two groups are filtered and sorted apart, so preferred results stay ahead unless
        // OrderCrossProtocolPriority promotes local devices.
        var otherScanners = FilterAndSortDiscovered(scanners, includeOffline);

        foreach (var w in CollectWarnings(otherProviders))
            warnings.Add(w);

        var combined = OrderCrossProtocolPriority(preferredScanners, otherScanners);

        string? note = null;
        // A note is written only when nothing was found or the preferred protocol found nothing;
        // extra devices from other protocols add no note.
        if (combined.Count == 0)
        {
            note = $"Không tìm thấy thiết bị quét nào đang kết nối (giao thức ưu tiên: {selectedProtocol}).";
        }
        else if (preferredScanners.Count == 0)
        {
            // Each interface is named once, e.g. three WIA entries and one TWAIN entry give "WIA,
            // TWAIN" in the order of combined.
            var foundInterfaces = string.Join(", ", combined.Select(s => s.Interface).Distinct());
            note = $"Không tìm thấy thiết bị quét qua {selectedProtocol}. " +
                   $"Đã tự động tìm qua {foundInterfaces} và thấy {combined.Count} thiết bị — vui lòng chọn đúng máy quét của bạn.";
        }

        return new ScannerDiscoveryResult(combined, note, warnings);
    }

    /// <summary>
    /// Produces one "Interface: reason" line per provider whose LastFailureReason is not blank.
    /// </summary>
    private static List<string> CollectWarnings(IEnumerable<IScannerProvider> providers)
    {
        var list = new List<string>();
        foreach (var p in providers)
        {
            var reason = p.LastFailureReason;
            if (!string.IsNullOrWhiteSpace(reason))
                list.Add($"{p.InterfaceName}: {reason}");
        }
        return list;
    }

    public async Task<IScannerDevice> ConnectAsync(ScannerInfo scanner, CancellationToken ct = default)
    {
        // The interface match here is case-sensitive, unlike the discovery filters, and the first
        // available provider wins.
        var provider = _providers.FirstOrDefault(p => p.InterfaceName == scanner.Interface && p.IsAvailable)
            ?? throw new InvalidOperationException($"No provider available for interface '{scanner.Interface}'.");

        // The old device is released before opening, so if OpenAsync throws, _activeDevice stays
        // null rather than pointing at the old device.
        Disconnect();
        _activeDevice = await provider.OpenAsync(scanner, ct);
        return _activeDevice;
    }

    public void Disconnect()
    {
        // Dispose errors are swallowed and the finally always clears the field, so a failed
        // dispose still leaves the service with no device.
        try { _activeDevice?.Dispose(); } catch (Exception) { /* best-effort */ }
        finally { _activeDevice = null; }
    }

    /// <summary>Always releases the current scanner so another app can use it.</summary>
    public void EnsureReleased() => Disconnect();

    /// <summary>
    /// Manual reconnect/reset: same as disconnect.
    /// </summary>
    public void ResetConnection() => Disconnect();

    /// <summary>
    /// After a discovery scan, pick the scanner to show: keep the previous choice when the same
    /// physical device is still connected (TWAIN/ISIS before WIA), otherwise auto-select a local device.
    /// </summary>
    public static ScannerInfo? SelectScannerAfterDiscovery(
        IReadOnlyList<ScannerInfo> discoveredScanners,
        ScannerInfo? previousSelected,
        IReadOnlyList<ScannerInfo>? previousScanners = null)
    {
        // Null or empty input gives null; after this check ordered[0] at the end cannot fail.
        if (discoveredScanners == null || discoveredScanners.Count == 0)
            return null;

        // Every FirstOrDefault below relies on this order to pick the highest-priority candidate.
        var ordered = OrderByConnectionPriority(discoveredScanners);

        // Join cổng mới: chọn máy mới xuất hiện (quy trình dò cổng)
        if (previousScanners is { Count: > 0 })
        {
            // Discovered entries that match any previous entry, online or not, by identity or by
            // physical device.
            var continuingScanners = ordered
                .Where(d => previousScanners.Any(prev => prev.IsSameDeviceAs(d) || IsSamePhysicalScanner(prev, d)))
                .ToList();

            // A discovered entry is in continuingScanners whenever it matches a previous entry,
            // because IsSamePhysicalScanner is true for the same reference. So only a device
            // absent from the previous list can win here, and it wins over the previous choice.
            var newOnline = ordered.FirstOrDefault(s =>
                s.IsOnline
                && !ScannerPresenceMatcher.IsNetworkOnlySource(s.Name)
                && !previousScanners.Any(prev => prev.IsOnline && IsSamePhysicalScanner(prev, s))
                && !continuingScanners.Any(cont => IsSamePhysicalScanner(cont, s)));
            if (newOnline != null)
                return newOnline;
        }

        if (previousSelected != null)
        {
            // Matches the previous choice by exact Id plus Interface first, then by
            // IsSameDeviceAs, then by physical device across protocols.
            var match = ordered.FirstOrDefault(s =>
                       string.Equals(s.Id, previousSelected.Id, StringComparison.OrdinalIgnoreCase)
                       && string.Equals(s.Interface, previousSelected.Interface, StringComparison.OrdinalIgnoreCase))
                   ?? ordered.FirstOrDefault(s => s.IsSameDeviceAs(previousSelected))
                   ?? ordered.FirstOrDefault(s => IsSamePhysicalScanner(s, previousSelected));
            if (match != null)
            {
                // Cùng model: nếu đang dùng WIA hoặc TWAIN bridge, ưu tiên driver TWAIN gốc đang online
                var useNativeNotWiaTwain =
                    IsWiaTwainBridge(match)
                    || string.Equals(match.Interface, "WIA", StringComparison.OrdinalIgnoreCase);

                if (useNativeNotWiaTwain)
                {
                    var nativeTwain = ordered.FirstOrDefault(s =>
                        s.IsOnline
                        && !ScannerPresenceMatcher.IsNetworkOnlySource(s.Name)
                        && string.Equals(s.Interface, "TWAIN", StringComparison.OrdinalIgnoreCase)
                        && !IsWiaTwainBridge(s)
                        && IsSamePhysicalScanner(s, match));
                    if (nativeTwain != null)
                    {
                        // True when an online native TWAIN entry with the same trimmed Id was
                        // already in the previous list.
                        var wasNativeTwainOnFirstList = previousScanners != null
                            && previousScanners.Any(p => p.IsOnline
                                && string.Equals(p.Interface, "TWAIN", StringComparison.OrdinalIgnoreCase)
                                && !IsWiaTwainBridge(p)
                                && string.Equals(p.Id?.Trim(), nativeTwain.Id?.Trim(), StringComparison.OrdinalIgnoreCase));

                        // A bridge is always swapped for native TWAIN; a plain WIA choice is kept
                        // if that native TWAIN entry was already online last time.
                        if (IsWiaTwainBridge(match) || !wasNativeTwainOnFirstList)
                            return nativeTwain;
                    }
                }

                // An offline match is kept only when nothing is online; otherwise the fallback
                // below picks an online device.
                if (match.IsOnline || !ordered.Any(s => s.IsOnline))
                    return match;
            }
        }

        // The fallbacks are the first online local entry, then any online entry, then the top of
        // the order.
        return ordered.FirstOrDefault(s => s.IsOnline && !ScannerPresenceMatcher.IsNetworkOnlySource(s.Name))
               ?? ordered.FirstOrDefault(s => s.IsOnline)
               ?? ordered[0];
    }

    /// <summary>Nhận diện cùng một máy vật lý dù khác giao thức (WIA/TWAIN/ISIS) hoặc biến thể chữ ký Canon.</summary>
    public static bool IsSamePhysicalScanner(ScannerInfo? a, ScannerInfo? b)
    {
        if (a == null || b == null)
            return false;
        // The checks below run from strongest to weakest evidence, and a decisive check returns at
        // once.
        if (ReferenceEquals(a, b) || a.IsSameDeviceAs(b))
            return true;

        // Nguồn chỉ qua mạng (WSD) và máy local không bao giờ coi là cùng một máy.
        if (ScannerPresenceMatcher.IsNetworkOnlySource(a.Name)
            != ScannerPresenceMatcher.IsNetworkOnlySource(b.Name))
            return false;

        // When both serials are usable they settle the result either way: different serials give
        // false even if the names agree.
        var serialA = NormalizeHardwareSerial(a.SerialNumber);
        var serialB = NormalizeHardwareSerial(b.SerialNumber);
        if (!string.IsNullOrEmpty(serialA) && !string.IsNullOrEmpty(serialB))
            return string.Equals(serialA, serialB, StringComparison.OrdinalIgnoreCase);

        // A direct PnP id match proves sameness; otherwise, when both ids yield VID/PID, that
        // comparison is final.
        if (!string.IsNullOrWhiteSpace(a.PnpDeviceId) && !string.IsNullOrWhiteSpace(b.PnpDeviceId))
        {
            if (ScannerPresenceMatcher.PnpIdMatches(a.PnpDeviceId, new[] { b.PnpDeviceId }))
                return true;

            var vidPidA = ExtractVidPid(a.PnpDeviceId);
            var vidPidB = ExtractVidPid(b.PnpDeviceId);
            if (!string.IsNullOrEmpty(vidPidA) && !string.IsNullOrEmpty(vidPidB))
                return string.Equals(vidPidA, vidPidB, StringComparison.OrdinalIgnoreCase);
        }

        // Conflicting model tokens veto every name-based match that follows.
        if (ScannerPresenceMatcher.HasConflictingModelTokens(a.Name, b.Name))
            return false;

        if (ScannerPresenceMatcher.EvaluateMatchStrength(a.Name, b.Name, a.PnpDeviceId, b.PnpDeviceId)
            != ScannerPresenceMatch.None)
            return true;

        if (ScannerPresenceMatcher.IsSameVendorFamily(a.Name, a.PnpDeviceId, b.Name, b.PnpDeviceId))
            return true;

        // The transport-ignoring match is tried in both directions, each name against the other
        // side's name, display name and PnP id.
        if (ScannerPresenceMatcher.MatchIgnoringTransport(
                a.Name,
                new[] { b.Name, b.WindowsDisplayName ?? string.Empty, b.PnpDeviceId ?? string.Empty })
            != ScannerPresenceMatch.None)
            return true;

        if (ScannerPresenceMatcher.MatchIgnoringTransport(
                b.Name,
                new[] { a.Name, a.WindowsDisplayName ?? string.Empty, a.PnpDeviceId ?? string.Empty })
            != ScannerPresenceMatch.None)
            return true;

        return false;
    }

    /// <summary>
    /// Scanner ưu tiên: đang online → máy local → TWAIN → ISIS → TWAIN bridge → WIA.
    /// WSD/None: chỉ dùng làm máy scan khi không còn máy local đang online.
    /// </summary>
    private static List<ScannerInfo> OrderByConnectionPriority(IEnumerable<ScannerInfo> scanners)
    {
        // Sort keys in order: online, local before network-only, protocol priority, has serial, no
        // driver decoration, then discovery order. Example: two online local entries, TWAIN (4)
        // and WIA (1), put TWAIN first.
        return scanners
            .Select((scanner, index) => (scanner, index))
            .OrderByDescending(x => x.scanner.IsOnline)
            .ThenBy(x => ScannerPresenceMatcher.IsNetworkOnlySource(x.scanner.Name) ? 1 : 0)
            .ThenByDescending(x => EffectiveProtocolPriority(x.scanner))
            .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.scanner.SerialNumber))
            .ThenBy(x => ScannerDisplayName.HasDriverDecoration(x.scanner.Name) ? 1 : 0)
            .ThenBy(x => x.index)
            .Select(x => x.scanner)
            .ToList();
    }

    /// <summary>
    /// Khi các máy tìm thấy qua giao thức ưu tiên đều chỉ là nguồn mạng mà giao thức khác có máy
    /// local đang online → đưa máy local lên trước (giữ thứ tự bên trong mỗi nhóm).
    /// </summary>
    private static List<ScannerInfo> OrderCrossProtocolPriority(
        List<ScannerInfo> preferredScanners,
        List<ScannerInfo> otherScanners)
    {
        // Promotion needs both groups non-empty; otherwise the lists are simply joined.
        if (preferredScanners.Count > 0 && otherScanners.Count > 0)
        {
            var preferredAreNetworkOnly = preferredScanners.All(s => ScannerPresenceMatcher.IsNetworkOnlySource(s.Name));
            var otherHasLocal = otherScanners.Any(s =>
                s.IsOnline && !ScannerPresenceMatcher.IsNetworkOnlySource(s.Name));
            if (preferredAreNetworkOnly && otherHasLocal)
            {
                // Example: preferred WIA finds only network-only entries while TWAIN finds one
                // online local entry; the result is that local entry, then the WIA entries, then
                // the rest.
                var localOthers = otherScanners
                    .Where(s => s.IsOnline && !ScannerPresenceMatcher.IsNetworkOnlySource(s.Name))
                    .ToList();
                // The remaining others are offline or network-only entries, which stay after the
                // preferred group.
                var restOthers = otherScanners.Except(localOthers).ToList();
                return localOthers.Concat(preferredScanners).Concat(restOthers).ToList();
            }
        }

        return preferredScanners.Concat(otherScanners).ToList();
    }

    /// <summary>
    /// Merge duplicate scanner records that share the same display label and source kind,
    /// keeping records with different serial numbers apart, while preserving the original discovery order.
    /// </summary>
    private static List<ScannerInfo> DeduplicateScanners(IEnumerable<ScannerInfo> scanners)
    {
        // Zero or one entry needs no merging.
        var list = scanners.ToList();
        if (list.Count <= 1)
        {
            return list;
        }

        // clusters keeps the order in which keys first appear; the dictionary only locates a
        // cluster by its key.
        var clusters = new List<List<(ScannerInfo scanner, int index)>>();
        var bySerial = new Dictionary<string, List<(ScannerInfo scanner, int index)>>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < list.Count; i++)
        {
            var scanner = list[i];
            // The key is label plus source kind, so a network-only entry never merges with a local
            // one of the same label.
            var key = BuildDedupeKey(scanner);
            if (!bySerial.TryGetValue(key, out var cluster))
            {
                cluster = new List<(ScannerInfo, int)>();
                bySerial[key] = cluster;
                clusters.Add(cluster);
            }

            cluster.Add((scanner, i));
        }

        var merged = new List<(ScannerInfo scanner, int index)>();
        foreach (var cluster in clusters)
        {
            var distinctSerials = cluster
                .Select(x => NormalizeSerial(x.scanner.SerialNumber))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With two or more distinct serials, the cluster is split by serial; entries without a
            // serial share the empty-string group.
            if (distinctSerials.Count > 1)
            {
                foreach (var group in cluster.GroupBy(x => NormalizeSerial(x.scanner.SerialNumber) ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    merged.Add(PickPreferred(group));
                }

                continue;
            }

            // With one serial or none, the whole cluster collapses to its best entry.
            merged.Add(PickPreferred(cluster));
        }

        // Survivors are put back in the order of their own original indexes.
        return merged
            .OrderBy(x => x.index)
            .Select(x => x.scanner)
            .ToList();
    }

    private static List<ScannerInfo> FilterAndSortDiscovered(List<ScannerInfo> list, bool includeOffline)
    {
        // When offline devices are excluded, this filter is the only place they are dropped.
        IEnumerable<ScannerInfo> filtered = includeOffline ? list : list.Where(s => s.IsOnline);
        return OrderByConnectionPriority(filtered);
    }

    private static string BuildDedupeKey(ScannerInfo scanner)
    {
        // A blank display label falls back to Id.
        var label = scanner.DisplayLabel?.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            label = scanner.Id;
        }

        var sourceKind = ScannerPresenceMatcher.IsNetworkOnlySource(scanner.Name) ? "net" : "local";
        // Example: label "Scanner A" on a local source gives "SCANNER A|local".
        return label.ToUpperInvariant() + "|" + sourceKind;
    }

    private static (ScannerInfo scanner, int index) PickPreferred(IEnumerable<(ScannerInfo scanner, int index)> group)
    {
        // Unlike OrderByConnectionPriority, having a serial ranks above protocol priority here.
        return group
            .OrderByDescending(x => x.scanner.IsOnline)
            .ThenBy(x => ScannerPresenceMatcher.IsNetworkOnlySource(x.scanner.Name) ? 1 : 0)
            .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.scanner.SerialNumber))
            .ThenByDescending(x => EffectiveProtocolPriority(x.scanner))
            .ThenBy(x => ScannerDisplayName.HasDriverDecoration(x.scanner.Name) ? 1 : 0)
            .ThenBy(x => x.index)
            .First();
    }

    /// <summary>
    /// A TWAIN bridge gets 2, which places it below ISIS (3) and above WIA (1).
    /// </summary>
    private static int EffectiveProtocolPriority(ScannerInfo scanner)
        => IsWiaTwainBridge(scanner) ? 2 : ProtocolPriority(scanner.Interface);

    /// <summary>TWAIN driver có tên WIA/Canon bridge trên Windows 11.</summary>
    public static bool IsWiaTwainBridge(ScannerInfo? scanner)
        => scanner is not null
           && string.Equals(scanner.Interface, "TWAIN", StringComparison.OrdinalIgnoreCase)
           && ScannerPresenceMatcher.IsWiaTwainBridgeName(scanner.Name);

    /// <summary>
    /// The value is trimmed and uppercased, so " twain " counts as TWAIN; null or unknown protocols
    /// get 0.
    /// </summary>
    private static int ProtocolPriority(string? interfaceName) => interfaceName?.Trim().ToUpperInvariant() switch
    {
        "TWAIN" => 4,
        "ISIS" => 3,
        "WIA" => 1,
        _ => 0
    };

    /// <summary>
    /// Returns the trimmed serial, or null for null or blank input.
    /// </summary>
    private static string? NormalizeSerial(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
        {
            return null;
        }

        var trimmed = serial.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// Chuẩn hoá serial để so khớp WIA vs TWAIN.
    /// Chỉ giữ chữ và số, viết hoa.
    /// Placeholder 0000–0003 hoặc toàn số 0 coi là không có serial.
    /// </summary>
    private static string? NormalizeHardwareSerial(string? rawSerial)
    {
        if (string.IsNullOrWhiteSpace(rawSerial))
        {
            return null;
        }

        // Example: " ab-12 34 " becomes "AB1234".
        var normalized = new string(rawSerial.Trim().ToUpperInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());

        // Such values yield null, so IsSamePhysicalScanner falls through to the PnP and name
        // checks.
        if (normalized.Length == 0
            || normalized is "0000" or "0001" or "0002" or "0003"
            || normalized.All(c => c == '0'))
        {
            return null;
        }

        return normalized;
    }

    /// <summary>Trích VID_xxxx&amp;PID_xxxx từ PNP device id (biến thể USB/WIA/Parallel Canon PIXMA).</summary>
    private static string? ExtractVidPid(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
        {
            return null;
        }

        // Example: "USB\VID_1111&PID_2222&MI_00\X" splits into segments, and
        // "VID_1111&PID_2222&MI_00" gives "VID_1111&PID_2222".
        foreach (var segment in pnpDeviceId.Split(new[] { '\\', '#' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!segment.StartsWith("VID_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var miIdx = segment.IndexOf("&MI_", StringComparison.OrdinalIgnoreCase);
            // IndexOf returns -1 when no "&MI_" is present, so the whole segment is returned
            // uppercased.
            if (miIdx <= 0)
            {
                return segment.ToUpperInvariant();
            }

            return segment[..miIdx].ToUpperInvariant();
        }

        // No segment starting with "VID_" means no VID/PID, and the caller skips that comparison.
        return null;
    }

    /// <summary>
    /// Providers are awaited one after another, and results keep provider order.
    /// </summary>
    private static async Task<List<ScannerInfo>> QueryProvidersAsync(IEnumerable<IScannerProvider> providers, CancellationToken ct)
    {
        var scanners = new List<ScannerInfo>();
        foreach (var provider in providers)
        {
            try
            {
                var found = await provider.GetAvailableScannersAsync(ct);
                scanners.AddRange(found);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // One provider failing (no driver, WIA service off, etc.) must not hide the others.
            }
        }
        return scanners;
    }
}
