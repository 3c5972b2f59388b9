/*
 * Records one batch of documents in a project: expected and actual document and page counts, an
 * overall Status, separate statuses for scan, OCR, QC and export, and capture and processing
 * progress. Every status starts at Draft or NotStarted. Project, SeparationProfile and Documents
 * are marked JsonIgnore, so serialized output carries only ProjectId and SeparationProfileId, not
 * the related objects.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

public class Batch : BaseEntity
{
    public Guid ProjectId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// Expected and actual counts are independent ints; nothing here keeps them equal or recomputes
    /// the actual values.
    /// </summary>
    public int ExpectedDocuments { get; set; }
    public int ActualDocuments { get; set; }
    public int ExpectedPages { get; set; }
    public int ActualPages { get; set; }
    public BatchStatus Status { get; set; } = BatchStatus.Draft;
    public BatchStatus ScanStatus { get; set; } = BatchStatus.Draft;
    public BatchStatus OcrStatus { get; set; } = BatchStatus.Draft;
    public BatchStatus QcStatus { get; set; } = BatchStatus.Draft;
    public BatchStatus ExportStatus { get; set; } = BatchStatus.Draft;
    public CaptureStatus CaptureStatus { get; set; } = CaptureStatus.NotStarted;
    public ProcessingStatus ProcessingStatus { get; set; } = ProcessingStatus.NotStarted;
    public Guid? AssignedWorkstationId { get; set; }
    public Guid? SeparationProfileId { get; set; }
    /// <summary>
    /// A free-form string stored next to the optional profile id; this class neither parses nor
    /// validates it.
    /// </summary>
    public string? SeparationOverrideJson { get; set; }
    public bool IsSyncSourceBatch { get; set; }

    [JsonIgnore]
    public Project Project { get; set; } = default!;
    [JsonIgnore]
    public SeparationProfile? SeparationProfile { get; set; }
    [JsonIgnore]
    public ICollection<Document> Documents { get; set; } = new List<Document>();
}
