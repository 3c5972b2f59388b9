using System.Diagnostics;
using RenreLin.Application.Services;
using RenreLin.Domain.Interfaces;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.ViewModels;

/// <summary>Giao thức quét: Auto (mọi giao thức, "All" trong Cài đặt) hoặc InterfaceName của một IScannerProvider.</summary>
public enum ScanServiceBackend { Auto, TWAIN, WIA, ISIS }

/// <summary>Kết quả dò qua một giao thức. ReadinessBackend: giao thức thật sự trả lời (WIA khi mọi máy TWAIN là cầu WIA-TWAIN).</summary>
public sealed record ScanServiceAttempt(ScanServiceBackend Backend, int DeviceCount, ScanServiceBackend ReadinessBackend, string? Reason)
{
    public bool IsRecoverable => DeviceCount == 0;
    public ScannerErrorKind FailureCategory => ScannerErrorClassifier.FromMessage(Reason);
    public string Outcome => IsRecoverable ? ScanLogOutcomes.Skipped : ScanLogOutcomes.Accepted;
}

public sealed record ScanServiceFallback(string Message);

public sealed record ScanServiceRecovery(ScanServiceBackend Backend, string Message);

public sealed record ScanServiceSelection(
    IReadOnlyList<ScannerInfo> Devices,
    ScanServiceBackend PreferredBackend,
    ScanServiceBackend ActiveBackend,
    ScanServiceFallback? Fallback,
    IReadOnlyList<ScanServiceAttempt> Attempts,
    ScannerInfo? PreferredDevice);

public sealed record ScanServiceResolution(ScanServiceSelection Selection, ScanServiceRecovery? Recovery);

/// <summary>
/// Dò máy quét qua ScannerService và các IScannerProvider của nó, tìm máy đã nhớ.
/// Lỗi máy quét khi kích hoạt được ghi nhận (TryApplyRecovery): lần dò kế tiếp bỏ máy đã nhớ; chỉ một lần liên tiếp.
/// </summary>
public sealed class ScanServiceHost(ScannerService scannerService)
{
    private ScanServiceRecovery? _pendingRecovery;
    private bool _lastResolutionRecovered;

    public IReadOnlyList<ScanServiceBackend> GetAvailableBackends()
        => [ScanServiceBackend.Auto, .. scannerService.Providers
            .Where(p => p.IsAvailable)
            .Select(p => ToBackend(p.InterfaceName))
            .Where(b => b != ScanServiceBackend.Auto)
            .Distinct()];

    public async Task<ScanServiceResolution> ResolveDevicesAsync(
        ScanServiceBackend preference,
        string? preferredDeviceId = null,
        string? preferredDeviceName = null,
        string? preferredDriverKind = null,
        bool clearPreferredDevice = false,
        CancellationToken ct = default)
    {
        // The pending recovery is taken and cleared before discovery, so it applies to exactly one
        // resolution. The flag set next lets TryApplyRecovery refuse a second recovery straight
        // after this one.
        var recovery = _pendingRecovery;
        _pendingRecovery = null;
        _lastResolutionRecovered = recovery is not null;

        // ScannerService dò theo giao thức ưu tiên (ScannerConnectionProtocol) rồi tự tìm qua giao thức khác.
        var discovery = await scannerService.DiscoverScannersAsync(ct);
        var devices = discovery.Scanners;

        // There is one attempt per available provider whose name maps to a known backend. Devices
        // are matched to providers by interface name, ignoring case.
        var attempts = scannerService.Providers
            .Where(p => p.IsAvailable && ToBackend(p.InterfaceName) != ScanServiceBackend.Auto)
            .Select(p =>
            {
                var found = devices.Where(d => string.Equals(d.Interface, p.InterfaceName, StringComparison.OrdinalIgnoreCase)).ToList();
                var backend = ToBackend(p.InterfaceName);
                // WIA is reported only when every device on this protocol is a WIA-TWAIN bridge.
                // With no devices, the protocol itself is kept.
                var readiness = found.Count > 0 && found.All(ScannerService.IsWiaTwainBridge) ? ScanServiceBackend.WIA : backend;
                return new ScanServiceAttempt(backend, found.Count, readiness, p.LastFailureReason);
            })
            .ToList();

        var used = devices.Select(d => ToBackend(d.Interface)).Distinct().ToList();
        // The preference wins only if some found device actually uses it. Otherwise a single
        // backend in use becomes active, and zero or several give Auto. For example, a TWAIN
        // preference with devices only on WIA makes WIA active.
        var active = preference != ScanServiceBackend.Auto && used.Contains(preference) ? preference
            : used.Count == 1 ? used[0]
            : ScanServiceBackend.Auto;

        // After a recovery, or on request, the remembered device is not matched, so no device is
        // preselected.
        var preferredDevice = clearPreferredDevice || recovery is not null
            ? null
            : devices.FirstOrDefault(d => ScanWorkspaceViewModel.MatchesRememberedScanner(d, preferredDeviceId, preferredDeviceName, preferredDriverKind));

        var selection = new ScanServiceSelection(
            devices,
            preference,
            active,
            discovery.Note is null ? null : new ScanServiceFallback(discovery.Note),
            attempts,
            preferredDevice);
        return new ScanServiceResolution(selection, recovery);
    }

    /// <summary>Lỗi máy quét nhận diện được: ghi nhận để dò lại không theo máy đã nhớ. Lỗi khác hoặc lỗi lặp lại ngay sau một lần phục hồi: false.</summary>
    public bool TryApplyRecovery(Exception ex, ScanServiceBackend preference)
    {
        var kind = ScannerErrorClassifier.Classify(ex);
        // Unknown errors are never recovered. A failure that follows a recovered resolution also
        // returns false, so recoveries never happen twice in a row.
        if (kind == ScannerErrorKind.Unknown || _lastResolutionRecovered)
            return false;

        _pendingRecovery = new ScanServiceRecovery(preference, LocalizationService.Instance[ScannerErrorClassifier.GetAdviceKey(kind)]);
        return true;
    }

    /// <summary>
    /// Null, empty or unrecognised names become Auto, which both lists above filter out.
    /// Enum.TryParse also accepts numeric text, so "2" maps to WIA.
    /// </summary>
    private static ScanServiceBackend ToBackend(string? interfaceName)
        => Enum.TryParse<ScanServiceBackend>(interfaceName, ignoreCase: true, out var backend) ? backend : ScanServiceBackend.Auto;
}

/// <summary>Thiết lập máy quét (AppSettings): giao thức ưu tiên và máy quét dùng lần trước.</summary>
public sealed class ScannerSettings
{
    public string? ScanServicePreference { get; set; }
    public string? LastScannerDeviceId { get; set; }
    public string? LastScannerName { get; set; }
    public string? LastScannerDriverKind { get; set; }
}

/// <summary>Đọc ScannerSettings một lần; chỉ ghi lại máy quét đã nhớ (giao thức do trang Cài đặt lưu).</summary>
public sealed class ScannerSettingsService(IAppSettingsService appSettings)
{
    /// <summary>
    /// Settings are loaded on first access and cached. Edits made to this instance are what
    /// SaveRememberedScannerAsync writes.
    /// </summary>
    public ScannerSettings Current => field ??= Task.Run(LoadAsync).GetAwaiter().GetResult();

    private async Task<ScannerSettings> LoadAsync()
    {
        // An empty stored value reads as null, so an unset value has a single form.
        async Task<string?> Read(string key) => await appSettings.GetValueAsync(key) is { Length: > 0 } value ? value : null;
        return new ScannerSettings
        {
            ScanServicePreference = await Read("ScannerConnectionProtocol"),
            LastScannerDeviceId = await Read("LastScannerDeviceId"),
            LastScannerName = await Read("LastScannerName"),
            LastScannerDriverKind = await Read("LastScannerDriverKind"),
        };
    }

    public async Task SaveRememberedScannerAsync()
    {
        // Null is stored as an empty string, which Read turns back into null on the next load.
        await appSettings.SetValueAsync("LastScannerDeviceId", Current.LastScannerDeviceId ?? string.Empty, "Scanner");
        await appSettings.SetValueAsync("LastScannerName", Current.LastScannerName ?? string.Empty, "Scanner");
        await appSettings.SetValueAsync("LastScannerDriverKind", Current.LastScannerDriverKind ?? string.Empty, "Scanner");
    }
}

/// <summary>Nhật ký chẩn đoán ra Debug, như phần còn lại của chương trình.</summary>
public static class AppLogger
{
    public static void Info(string message) => Debug.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
}

public static class ScanLogOutcomes
{
    public const string Accepted = "Accepted";
    public const string Skipped = "Skipped";
    public const string Selected = "Selected";
}

/// <summary>Một bước của phiên dò máy quét trong nhật ký: ghi lúc mở và lúc đóng.</summary>
public sealed class ScanLogScope : IDisposable
{
    private readonly string _text;

    private ScanLogScope(string text)
    {
        _text = text;
        AppLogger.Info($"[ScanLog] begin {text}");
    }

    public static ScanLogScope Create(string sessionId, string correlationId, string driverKind, string stage, string? outcome = null)
        => new($"stage={stage} driver={driverKind} outcome={outcome ?? "-"} session={sessionId} correlation={correlationId}");

    public void Dispose() => AppLogger.Info($"[ScanLog] end {_text}");
}

/// <summary>Chẩn đoán một lần dò máy quét: mã phiên chạy ứng dụng, mã tương quan của lần dò, tóm tắt và thời gian.</summary>
public sealed class ScannerDiagnosticsScope : IDisposable
{
    /// <summary>
    /// Static, so one value is shared by every scope in the process. CorrelationId is new for each
    /// scope.
    /// </summary>
    private static readonly string AppSessionId = Guid.NewGuid().ToString("N");
    private readonly Stopwatch _watch = Stopwatch.StartNew();

    public string SessionId => AppSessionId;
    public string CorrelationId { get; } = Guid.NewGuid().ToString("N");

    public static ScannerDiagnosticsScope CreateForScanServiceDiscovery(
        ScanServiceBackend preferredBackend,
        ScanServiceBackend activeBackend,
        ScanServiceFallback? fallback,
        IReadOnlyList<ScanServiceAttempt> attempts)
    {
        var scope = new ScannerDiagnosticsScope();
        // The device total is summed over attempts, so devices from providers outside the known
        // backends are not counted.
        AppLogger.Info($"[ScanDiagnostics] discovery {scope.CorrelationId}: preferred={preferredBackend}, active={activeBackend}, fallback={fallback?.Message ?? "none"}, devices={attempts.Sum(a => a.DeviceCount)} over {attempts.Count} backend(s)");
        return scope;
    }

    public void Dispose() => AppLogger.Info($"[ScanDiagnostics] discovery {CorrelationId} done in {_watch.ElapsedMilliseconds} ms");
}
