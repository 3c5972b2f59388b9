namespace RenreLin.Domain.Common;

/// <summary>
/// Common base for all persisted entities
/// </summary>
public abstract class BaseEntity
{
    /// <summary>
    /// Id and CreatedAt (UTC) are set at construction, so an unsaved entity already has both.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public long Version { get; set; }
}
