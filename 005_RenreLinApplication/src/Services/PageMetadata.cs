namespace RenreLin.Application.Services;

/// <summary>Thông tin định danh của trang gửi kèm khi xử lý ảnh từ màn hình quét.</summary>
public sealed class PageMetadata
{
    /// <summary>
    /// Codes default to empty so an unset identifier is never null.
    /// </summary>
    public string ProjectCode { get; set; } = string.Empty;
    public string DocumentCode { get; set; } = string.Empty;
    public string BatchCode { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public int ActualWidth { get; set; }
    public int ActualHeight { get; set; }
}
