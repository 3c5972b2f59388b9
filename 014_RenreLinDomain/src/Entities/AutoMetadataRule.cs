/*
 * Stores a per-project rule that pairs a regex Pattern with a source type (Barcode by default), a
 * target metadata field name and a page number.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class AutoMetadataRule : BaseEntity
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// JsonIgnore keeps the Project object out of serialized JSON, so only ProjectId is written.
    /// </summary>
    [JsonIgnore]
    public Project Project { get; set; } = default!;

    public string SourceType { get; set; } = "Barcode";
    public string Pattern { get; set; } = string.Empty; // Regex, например ^(\d{10})$
    public string TargetFieldName { get; set; } = string.Empty; // Имя поля метаданных
    public int ApplyToPageNumber { get; set; } = 1;
}
