namespace RenreLin.Shared.Helpers;

/// <summary>
/// Kết quả kiểm tra đường dẫn lưu trữ NAS / mạng.
/// </summary>
public record StoragePathValidationResult(
    StoragePathValidationLevel Level,
    string Message,
    string? NormalizedPath = null)
{
    /// <summary>
    /// Warning still counts as valid. Only Error makes this false, so a Warning is both valid and
    /// needs confirmation.
    /// </summary>
    public bool IsValid => Level != StoragePathValidationLevel.Error;

    /// <summary>
    /// Có thể lưu nếu chấp nhận (Valid) hoặc đã xác nhận cảnh báo ở UI.
    /// </summary>
    public bool NeedsConfirmation => Level == StoragePathValidationLevel.Warning;

    /// <summary>
    /// Non-error results return an empty string, never the message.
    /// </summary>
    public string ErrorMessage => Level == StoragePathValidationLevel.Error ? Message : string.Empty;

    public static StoragePathValidationResult Fail(string message, string? normalizedPath = null) =>
        new(StoragePathValidationLevel.Error, message, normalizedPath);

    public static StoragePathValidationResult Ok(string normalizedPath, string message = "Đường dẫn lưu trữ hợp lệ.") =>
        new(StoragePathValidationLevel.Valid, message, normalizedPath);
}
