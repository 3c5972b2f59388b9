/*
 * Holds one batch's identity, owning project, expected and actual document and page counts,
 * per-stage status codes and timestamps in an immutable record whose init-only properties are
 * fixed once created.
 */
namespace RenreLin.Shared.DTOs;

public record BatchDto
{
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a batch built without a code carries an empty value rather
    /// than null.
    /// </summary>
    public string Code { get; init; } = string.Empty;
    public Guid ProjectId { get; init; }
    public string? Description { get; init; }
    public string? CreatedBy { get; init; }
    public int ExpectedDocuments { get; init; }
    public int ActualDocuments { get; init; }
    public int ExpectedPages { get; init; }
    public int ActualPages { get; init; }
    public int Status { get; init; }
    public int ScanStatus { get; init; }
    public int OcrStatus { get; init; }
    public int QcStatus { get; init; }
    public int ExportStatus { get; init; }
    public int CaptureStatus { get; init; }
    public int ProcessingStatus { get; init; }
    public Guid? AssignedWorkstationId { get; init; }
    public long Version { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}
