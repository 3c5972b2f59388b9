/*
 * Stores one numbered version of a document with its metadata JSON and files. IsCurrent is a
 * per-row flag, and nothing here ensures that only one version of a document has it set.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DocumentVersion : BaseEntity
{
    public Guid DocumentId { get; set; }
    public int VersionNumber { get; set; }
    public string? Comment { get; set; }
    public string? CreatedBy { get; set; }
    public string? MetadataJson { get; set; }
    public bool IsCurrent { get; set; }

    [JsonIgnore]
    public Document Document { get; set; } = default!;
    [JsonIgnore]
    public ICollection<DocumentVersionFile> Files { get; set; } = new List<DocumentVersionFile>();
}
