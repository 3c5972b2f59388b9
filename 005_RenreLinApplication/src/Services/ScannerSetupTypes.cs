using RenreLin.Scanner.Abstractions;

namespace RenreLin.Application.Services;

/// <summary>
/// Kết quả dò tìm máy scan — tách khỏi <see cref="IScannerService"/> để
/// nhiều nơi (màn hình Cấu hình scan, ScanViewModel) có thể dùng chung
/// dữ liệu phát hiện thay vì duplicate logic try/catch quanh FindSources.
/// </summary>
public record ScannerDiscoveryResult(
    IReadOnlyList<ScannerInfo> Scanners,
    string? Note = null,
    IReadOnlyList<string>? Warnings = null);

/// <summary>
/// Trạng thái thiết lập máy scan cho một lần khởi động/kiểm tra cụ thể:
/// Note/Warnings là kết quả dò VÀO LÚC kiểm tra (không còn dùng OperationalNote
/// thiếu ngữ cảnh làm câu chữ hiển thị chính), kèm trạng thái tham chiếu tiện
/// dùng ở nơi hiển thị (modal on-boarding, thanh tình trạng khi bỏ qua).
/// </summary>
public record ScannerSetupInfo(
    ScannerSetupState State,
    int DeviceCount,
    string? Note,
    IReadOnlyList<string> Warnings)
{
    /// <summary>True khi cần nhắc người dùng thiết lập — chưa có thiết bị nào.</summary>
    public bool NeedsSetup => State == ScannerSetupState.NoDevice;
}
