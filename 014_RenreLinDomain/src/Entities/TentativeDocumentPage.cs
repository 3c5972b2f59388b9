/*
 * Join row that places one raw page at a position within a tentative document; IncludeInOutput,
 * true by default, lets a page stay in the grouping while being flagged for exclusion.
 */
using RenreLin.Domain.Common;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Mapping table linking a RawPage to a TentativeDocument
/// </summary>
public class TentativeDocumentPage : BaseEntity
{
    public Guid TentativeDocumentId { get; set; }
    public Guid RawPageId { get; set; }
    public int PageOrder { get; set; }
    public bool IncludeInOutput { get; set; } = true;

    [JsonIgnore]
    public TentativeDocument? TentativeDocument { get; set; }

    [JsonIgnore]
    public RawPage? RawPage { get; set; }
}
