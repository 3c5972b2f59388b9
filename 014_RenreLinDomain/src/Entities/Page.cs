/*
 * Holds one logical page of a document with its file paths, image properties, OCR and QC state and
 * naming settings. DisplayName builds the UI label: in Custom or AutoMetadata mode a non-blank
 * CustomName is returned as is, otherwise the text falls back to "Trang {PageNumber}" plus a
 * mode-specific suffix, and every other mode yields just "Trang {PageNumber}". For PageNumber 3 in
 * Custom mode with CustomName "  ", the label is "Trang 3 (Chưa đặt tên)".
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Represents a page in the document
/// </summary>
public class Page : BaseEntity
{
    public Guid DocumentId { get; set; }
    public Guid? RawPageId { get; set; }
    public Guid? ScanSessionId { get; set; }
    public int PageNumber { get; set; }
    public string OriginalFilePath { get; set; } = string.Empty;
    public string? ProcessedFilePath { get; set; }
    public string? ThumbnailPath { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Dpi { get; set; }
    public ColorMode ColorMode { get; set; } = ColorMode.Color;
    public long FileSize { get; set; }
    public string? FileHash { get; set; }
    public int Rotation { get; set; }
    public OcrStatus OcrStatus { get; set; } = OcrStatus.None;
    public double? OcrConfidence { get; set; }
    public QcStatus QcStatus { get; set; } = QcStatus.NotChecked;
    public bool IsBlankPage { get; set; }
    public double? BlankScore { get; set; }
    public PageNamingMode NamingMode { get; set; } = PageNamingMode.Auto;
    public string? CustomName { get; set; }
    public PageType PageType { get; set; } = PageType.Unknown;
    public DetectedPageType DetectedPageType { get; set; } = DetectedPageType.Unknown;
    public string? Notes { get; set; }
    public string? ProcessingStepsJson { get; set; }
    /// <summary>
    /// NotMapped keeps this UI selection flag out of the database, so it is false again whenever a
    /// page is loaded.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public bool IsSelectedForProcessing { get; set; } = false;

    /// <summary>
    /// Computed display name for UI based on naming mode
    /// </summary>
    public string DisplayName => NamingMode switch
    {
        PageNamingMode.Custom => !string.IsNullOrWhiteSpace(CustomName) ? CustomName! : $"Trang {PageNumber} (Chưa đặt tên)",
        PageNamingMode.AutoMetadata => !string.IsNullOrWhiteSpace(CustomName) ? CustomName! : $"Trang {PageNumber} (Tự động)",
        _ => $"Trang {PageNumber}"
    };

    [JsonIgnore]
    public Document? Document { get; set; }
}
