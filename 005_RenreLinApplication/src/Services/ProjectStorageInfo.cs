/*
 * Holds a project's storage totals, split by category, with its batch and file counts, and renders
 * each byte total as readable text through one shared formatter.
 */
using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services;

public record ProjectStorageInfo(
    Guid ProjectId,
    string ProjectCode,
    string ProjectName,
    string? StoragePath,
    long TotalSizeBytes,
    long OriginalsSizeBytes,
    long ProcessedSizeBytes,
    long ThumbnailsSizeBytes,
    long OcrSizeBytes,
    long ExportsSizeBytes,
    int BatchCount,
    int FileCount,
    ProjectStatus Status = ProjectStatus.Active
)
{
    public string TotalSizeFormatted => FormatBytes(TotalSizeBytes);
    public string OriginalsSizeFormatted => FormatBytes(OriginalsSizeBytes);
    public string ProcessedSizeFormatted => FormatBytes(ProcessedSizeBytes);
    public string ThumbnailsSizeFormatted => FormatBytes(ThumbnailsSizeBytes);
    public string OcrSizeFormatted => FormatBytes(OcrSizeBytes);
    public string ExportsSizeFormatted => FormatBytes(ExportsSizeBytes);
    /// <summary>
    /// Set separately through an initializer; nothing in this record computes it from the sizes.
    /// </summary>
    public double PercentOfTotal { get; init; }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB, then prints two
    /// decimals. For example, 1536 becomes 1.5 and prints "1.50 KB". Sizes past TB stay in TB with
    /// a larger number, and negative input gives "N/A".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "N/A";
        if (bytes == 0) return "0 B";
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        int order = 0;
        double size = bytes;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:F2} {sizes[order]}";
    }
}
