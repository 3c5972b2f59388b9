/*
 * Holds a proposed grouping of raw pages from a scan session before it becomes a real document;
 * TentativePages link the pages in order, and CommittedDocumentId with CommittedAt record the
 * commit.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Grouping of raw pages before metadata entry and final commit
/// </summary>
public class TentativeDocument : BaseEntity
{
    public Guid ScanSessionId { get; set; }
    public int SequenceInSession { get; set; }
    public TentativeDocumentStatus Status { get; set; } = TentativeDocumentStatus.Draft;
    public string? SuggestedDocumentType { get; set; }
    public string? SeparatorMetadataJson { get; set; }
    /// <summary>
    /// FirstPageIndex, LastPageIndex and PageCount are stored separately from TentativePages, so
    /// any code that changes the grouping has to keep them consistent.
    /// </summary>
    public int FirstPageIndex { get; set; }
    public int LastPageIndex { get; set; }
    public int PageCount { get; set; }
    public Guid? CommittedDocumentId { get; set; }
    public DateTime? CommittedAt { get; set; }

    [JsonIgnore]
    public ScanSession? ScanSession { get; set; }

    [JsonIgnore]
    public Document? CommittedDocument { get; set; }

    [JsonIgnore]
    public ICollection<TentativeDocumentPage> TentativePages { get; set; } = new List<TentativeDocumentPage>();
}
