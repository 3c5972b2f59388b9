namespace RenreLin.Shared.DTOs;

/// <summary>
/// DTO for page data transfer between client and server.
/// </summary>
public record PageDto
{
    /// <summary>
    /// Gets the unique page identifier.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the parent document identifier.
    /// </summary>
    public Guid DocumentId { get; init; }

    /// <summary>
    /// Gets the page number within the document.
    /// </summary>
    public int PageNumber { get; init; }

    /// <summary>
    /// Gets the original file path.
    /// </summary>
    public string OriginalFilePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets the processed file path.
    /// </summary>
    public string? ProcessedFilePath { get; init; }

    /// <summary>
    /// Gets the thumbnail path.
    /// </summary>
    public string? ThumbnailPath { get; init; }

    /// <summary>
    /// Gets the image width in pixels.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// Gets the image height in pixels.
    /// </summary>
    public int Height { get; init; }

    /// <summary>
    /// Gets the DPI resolution.
    /// </summary>
    public int Dpi { get; init; }

    /// <summary>
    /// Gets the color mode.
    /// </summary>
    public int ColorMode { get; init; }

    /// <summary>
    /// Gets the file size in bytes.
    /// </summary>
    public long FileSize { get; init; }

    /// <summary>
    /// Gets the SHA-256 hash.
    /// </summary>
    public string? FileHash { get; init; }

    /// <summary>
    /// Gets the rotation angle.
    /// </summary>
    public int Rotation { get; init; }

    /// <summary>
    /// Gets the OCR processing status.
    /// </summary>
    public int OcrStatus { get; init; }

    /// <summary>
    /// Gets the QC status.
    /// </summary>
    public int QcStatus { get; init; }

    /// <summary>
    /// Gets a value indicating whether the page is blank.
    /// </summary>
    public bool IsBlankPage { get; init; }

    /// <summary>
    /// Gets the blank page score.
    /// </summary>
    public double? BlankScore { get; init; }

    /// <summary>
    /// Gets the naming mode.
    /// </summary>
    public int NamingMode { get; init; }

    /// <summary>
    /// Gets the custom name.
    /// </summary>
    public string? CustomName { get; init; }

    /// <summary>
    /// Gets notes about the page.
    /// </summary>
    public string? Notes { get; init; }

    /// <summary>
    /// Gets the processing steps as JSON.
    /// </summary>
    public string? ProcessingStepsJson { get; init; }

    /// <summary>
    /// Gets the version for concurrency.
    /// </summary>
    public long Version { get; init; }

    /// <summary>
    /// Gets the creation date.
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Gets the last update date.
    /// </summary>
    public DateTime? UpdatedAt { get; init; }
}
