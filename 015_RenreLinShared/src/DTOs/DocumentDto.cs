/*
 * Describes one document inside a batch, linked through BatchId, as an immutable record; record
 * equality compares every property, so copies with identical values are equal.
 */
namespace RenreLin.Shared.DTOs;

public record DocumentDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public Guid BatchId { get; init; }
    public string? DocumentType { get; init; }
    public string? Title { get; init; }
    public int SortOrder { get; init; }
    public int PageCount { get; init; }
    public int OcrStatus { get; init; }
    public int QcStatus { get; init; }
    public int CaptureStatus { get; init; }
    public int ProcessingStatus { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Holds tags as one nullable string rather than as a collection.
    /// </summary>
    public string? Tags { get; init; }
    public int RepositoryStatus { get; init; }
    public long Version { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}
