namespace RenreLin.ViewModels;

/// <summary>
/// Item dùng để hiển thị kết quả tìm kiếm cài đặt.
/// </summary>
public class SettingSearchItem
{
    /// <summary>
    /// Tên thuộc tính hoặc tiêu đề cài đặt.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Mô tả ngắn hiển thị dưới tiêu đề (tooltip/subtitle).
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Key danh mục (vd: "System", "Font", "Scanner") để điều hướng.
    /// </summary>
    public string CategoryKey { get; init; } = string.Empty;

    /// <summary>
    /// Tên danh mục hiển thị trong kết quả tìm kiếm.
    /// </summary>
    public string CategoryName { get; init; } = string.Empty;

    /// <summary>
    /// Icon Symbol để hiển thị trong danh sách kết quả.
    /// </summary>
    public Wpf.Ui.Controls.SymbolRegular Icon { get; init; } = Wpf.Ui.Controls.SymbolRegular.Settings24;

    /// <summary>
    /// Từ khóa bổ sung để tìm kiếm (không hiển thị).
    /// </summary>
    public string Keywords { get; init; } = string.Empty;
}
