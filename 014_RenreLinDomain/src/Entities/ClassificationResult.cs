/*
 * Stores one classification outcome for a document: the predicted type and labels, a confidence
 * enum with an optional numeric score, JSON strings for reasoning and extracted metadata, and
 * confirmation details. NeedsReview is stored on its own and is not derived from Confidence here.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class ClassificationResult : BaseEntity
{
    public Guid DocumentId { get; set; }
    public Guid? ProfileId { get; set; }
    public string? PredictedDocumentType { get; set; }
    public string? PredictedLabels { get; set; }
    public RenreLin.Domain.Enums.ClassificationConfidence Confidence { get; set; }
    public double? ConfidenceScore { get; set; }
    public string? ClassificationMethod { get; set; }
    public string? ReasoningJson { get; set; }
    public string? ExtractedMetadataJson { get; set; }
    /// <summary>
    /// IsConfirmed, ConfirmedBy and ConfirmedAt are separate properties, and the class does not
    /// keep them in step.
    /// </summary>
    public bool IsConfirmed { get; set; }
    public string? ConfirmedBy { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public string? PreviousDocumentType { get; set; }
    public bool NeedsReview { get; set; }

    [JsonIgnore]
    public Document Document { get; set; } = default!;
}
