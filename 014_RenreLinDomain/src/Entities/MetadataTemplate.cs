/*
 * Groups field definitions for one document type, optionally scoped to a project through
 * ProjectId; Fields starts as an empty list, so a new template can be filled without a null check.
 */
using RenreLin.Domain.Common;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Template defining metadata fields that must be filled for documents
/// </summary>
public class MetadataTemplate : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? ProjectId { get; set; }
    public string? SpatialFingerprintJson { get; set; }
    public bool RequiresQrFlag { get; set; }
    
    [JsonIgnore]
    public Project? Project { get; set; }

    [JsonIgnore]
    public ICollection<MetadataFieldDefinition> Fields { get; set; } = new List<MetadataFieldDefinition>();
}
