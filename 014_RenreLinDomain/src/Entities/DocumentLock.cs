/*
 * Marks one document as locked by a workstation and owner from LockTime to LockExpiry. Both times
 * have no default and are DateTime.MinValue until set.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DocumentLock : BaseEntity
{
    public Guid DocumentId { get; set; }
    public Guid WorkstationId { get; set; }
    public string LockOwner { get; set; } = string.Empty;
    public DateTime LockTime { get; set; }
    public DateTime LockExpiry { get; set; }

    [JsonIgnore]
    public Document Document { get; set; } = default!;
    [JsonIgnore]
    public Workstation Workstation { get; set; } = default!;
}
