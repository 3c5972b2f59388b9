/*
 * Journals one structural operation on a batch, keeping JSON of the state before and after it
 * along with counts of its impact.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

public class DocumentStructureJournal : BaseEntity
{
    public Guid BatchId { get; set; }
    public Guid? ScanSessionId { get; set; }
    public StructureOperationType OperationType { get; set; }
    public string? AppliedBy { get; set; }
    public string? Reason { get; set; }
    
    // Serialized JSON of state before operation for inversion
    public string? BeforeJson { get; set; }
    // Serialized JSON of state after operation
    public string? AfterJson { get; set; }
    
    /// <summary>
    /// IsUndone and UndoneByJournalId are separate properties; nothing here keeps them consistent
    /// with each other.
    /// </summary>
    public bool IsUndone { get; set; } = false;
    public Guid? UndoneByJournalId { get; set; }
    
    // Statistics of impact
    public int PagesMoved { get; set; }
    public int DocumentsCreated { get; set; }
    public int DocumentsArchived { get; set; }

    [JsonIgnore]
    public Batch? Batch { get; set; }
}
