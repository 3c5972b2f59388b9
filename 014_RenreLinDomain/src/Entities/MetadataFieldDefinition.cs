/*
 * Describes one input field of a metadata template: its key and label, data type, required and
 * unique flags, and the default, placeholder, regex and numeric bounds that constrain values,
 * ordered among its siblings by SortOrder.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Defines a single metadata field within a template
/// </summary>
public class MetadataFieldDefinition : BaseEntity
{
    public Guid TemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public MetadataFieldType DataType { get; set; } = MetadataFieldType.Text;
    public bool IsRequired { get; set; }
    public string? DefaultValue { get; set; }
    public string? RegexValidation { get; set; }
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public string? Placeholder { get; set; }
    public string? SelectOptions { get; set; }
    public bool IsUnique { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// Template is left out of JSON, so serializing a field does not pull in its parent template.
    /// </summary>
    [JsonIgnore]
    public MetadataTemplate? Template { get; set; }
}
