using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Represents a single continuous scan event within a batch
/// </summary>
public class ScanSession : BaseEntity
{
    public Guid BatchId { get; set; }

    public Guid? SeparationProfileId { get; set; }
    
    /// <summary>
    /// Version of the SeparationProfile used for this session (to preserve result consistency if config changes)
    /// </summary>
    public int SeparationProfileVersion { get; set; }
    /// <summary>
    /// A new session starts in Started with StartedAt set in UTC at construction. EndedAt stays
    /// null until the session is closed.
    /// </summary>
    public ScanSessionStatus Status { get; set; } = ScanSessionStatus.Started;
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? EndedAt { get; set; }
    public int TotalPagesReceived { get; set; }
    public int PagesProcessed { get; set; }
    public int BoundariesResolved { get; set; }
    public int BoundariesPendingReview { get; set; }
    public int TentativeDocumentsCreated { get; set; }
    public int DocumentsCommitted { get; set; }
    
    /// <summary>
    /// Conveyor Belt: Last known page index that reached Stage III (Passive Scan).
    /// Used for resume point calculation.
    /// </summary>
    public int LastCheckpointPageIndex { get; set; } = -1;
    
    public string? LastError { get; set; }
    public string? ScannerName { get; set; }
    public bool IsDuplex { get; set; }

    /// <summary>
    /// All navigations are excluded from JSON, so a session serializes without its batch, profile
    /// or raw pages.
    /// </summary>
    [JsonIgnore]
    public Batch? Batch { get; set; }

    [JsonIgnore]
    public SeparationProfile? SeparationProfile { get; set; }

    [JsonIgnore]
    public ICollection<RawPage> RawPages { get; set; } = new List<RawPage>();
}
