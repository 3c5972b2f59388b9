using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Services;

/// <summary>Thông tin ngôn ngữ (hiển thị giao diện + hỗ trợ OCR).</summary>
public record LanguageInfo(
    string Code,
    string NativeName,
    string EnglishName,
    string FlagIcon = "",
    bool IsBuiltIn = true)
{
    /// <summary>Hiển thị: Cờ + tên bản địa.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(FlagIcon)
        ? NativeName
        : $"{FlagIcon} {NativeName}";
}
