using RenreLin.Scanner.Abstractions;

namespace RenreLin.Scanner.Twain;

/// <summary>
/// ISIS scanner interface. The program ships no ISIS driver toolkit, so no ISIS driver can be
/// loaded: the provider reports itself unavailable, lists no scanners and cannot open one.
/// </summary>
public class IsisScannerProvider : IScannerProvider
{
    private const string NoIsisDriverReason = "Không có trình điều khiển ISIS nào dùng được trên máy này.";

    public string InterfaceName => "ISIS";
    public bool IsAvailable => false;
    public string? LastFailureReason => NoIsisDriverReason;

    public Task<IReadOnlyList<ScannerInfo>> GetAvailableScannersAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ScannerInfo>>(Array.Empty<ScannerInfo>());

    public Task<IScannerDevice> OpenAsync(ScannerInfo scanner, CancellationToken ct = default)
        => Task.FromException<IScannerDevice>(new NotSupportedException(
            $"Không mở được máy quét '{scanner.Name}' qua ISIS: {NoIsisDriverReason}"));
}
