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
    public string Icon { get; init; } = "Settings24";

    /// <summary>
    /// Từ khóa bổ sung để tìm kiếm (không hiển thị).
    /// </summary>
    public string Keywords { get; init; } = string.Empty;

    /// <summary>
    /// Tiêu đề, mô tả song ngữ: ghi vào Title/Description theo ngôn ngữ hiện tại.
    /// </summary>
    public string TitleVi { init { if (!RenreLin.Application.Services.LocalizationService.Instance.IsEnglish) Title = value; } }

    /// <summary>
    /// Only the setter matching the language active when the item is built writes Title, so items
    /// created before a language switch keep their old text.
    /// </summary>
    public string TitleEn { init { if (RenreLin.Application.Services.LocalizationService.Instance.IsEnglish) Title = value; } }

    public string DescriptionVi { init { if (!RenreLin.Application.Services.LocalizationService.Instance.IsEnglish) Description = value; } }

    public string DescriptionEn { init { if (RenreLin.Application.Services.LocalizationService.Instance.IsEnglish) Description = value; } }

    /// <summary>
    /// Nhóm cài đặt: tên hiển thị và danh mục điều hướng tương ứng.
    /// </summary>
    public string Section
    {
        // This sets CategoryName and CategoryKey together. In an initializer that also sets
        // CategoryKey directly, whichever assignment comes last wins.
        init
        {
            CategoryName = value;
            // The match is exact and case-sensitive. A section label not listed here, including a
            // reworded one, navigates to "General".
            CategoryKey = value switch
            {
                "Storage & DB" => "Storage",
                "Hardware Configuration" => "Scanner",
                "OCR & Extraction" => "OcrAi",
                "License Management" => "License",
                "Updates" => "Update",
                "Data Synchronization" => "Sync",
                "Digital Signing" => "Signing",
                _ => "General"
            };
        }
    }

    /// <summary>
    /// Tên control đích của cài đặt trên trang.
    /// </summary>
    public string TargetControlName { get; init; } = string.Empty;
}
