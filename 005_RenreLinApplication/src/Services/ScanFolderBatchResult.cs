namespace RenreLin.Application.Services;

/// <summary>
/// Outcome returned by the import callback for one ScanFolderBatch.
/// </summary>
public sealed class ScanFolderBatchResult
{
    /// <summary>
    /// Kết quả sau khi callback import xử lý job:
    /// <list type="bullet">
    ///   <item><c>true</c> → job đã được xử lý</item>
    ///   <item><c>false</c> → job cần thử lại</item>
    /// </list>
    /// </summary>
    public bool Handled { get; init; }

    /// <summary>Ghi chú trạng thái (thành công hoặc lỗi) hiển thị cho người dùng.</summary>
    public string? Message { get; init; }

    /// <summary>Danh sách tệp bị lỗi khi xử lý job.</summary>
    public IReadOnlyList<string> FailedFiles { get; init; } = Array.Empty<string>();
    public static ScanFolderBatchResult Ok(string? message = null) => new()
    {
        Handled = true,
        Message = message,
    };
    /// <summary>
    /// Handled = false marks the job to be tried again, and a message is required to explain why.
    /// </summary>
    public static ScanFolderBatchResult Retry(string message) => new()
    {
        Handled = false,
        Message = message,
    };

    /// <summary>Trả về kết quả đã xử lý thành công cùng danh sách tệp bị lỗi.</summary>
    public static ScanFolderBatchResult WithFailures(IReadOnlyList<string> failedFiles, string message) => new()
    {
        Handled = true,
        FailedFiles = failedFiles,
        Message = message,
    };
}
