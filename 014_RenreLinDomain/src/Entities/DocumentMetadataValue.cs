/*
 * Holds one metadata value for a document against a field definition. The value is a nullable
 * string whatever type the field defines.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DocumentMetadataValue : BaseEntity
{
    public Guid DocumentId { get; set; }
    public Guid FieldDefinitionId { get; set; }
    public string? Value { get; set; }

    [JsonIgnore]
    public Document Document { get; set; } = default!;
    [JsonIgnore]
    public MetadataFieldDefinition FieldDefinition { get; set; } = default!;
}
