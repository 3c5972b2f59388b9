/*
 * Entity for one stored file of a document version, linked by DocumentVersionId; the navigation
 * back to the version is left out of System.Text.Json serialization.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DocumentVersionFile : BaseEntity
{
    public Guid DocumentVersionId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public long FileSize { get; set; }

    [JsonIgnore]
    public DocumentVersion DocumentVersion { get; set; } = default!;
}
