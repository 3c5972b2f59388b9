/*
 * Describes a project that owns batches and can name default scan and separation profiles and an
 * assigned workstation; the navigation properties are left out of JSON, so only their ids
 * serialize.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

/// <summary>
/// Represents a project in the system
/// </summary>
public class Project : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// ProjectCode and ProjectLegacyCode are NotMapped, so unlike Code they exist only in memory
    /// and are neither saved nor loaded with the entity.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string? ProjectCode { get; set; }
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string? ProjectLegacyCode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Client { get; set; }
    public string? Description { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? Manager { get; set; }
    public ProjectStatus Status { get; set; } = ProjectStatus.Draft;
    public string StoragePath { get; set; } = string.Empty;
    public Guid? DefaultScanProfileId { get; set; }
    public Guid? DefaultSeparationProfileId { get; set; }

    [JsonIgnore]
    public ScanProfile? DefaultScanProfile { get; set; }

    [JsonIgnore]
    public SeparationProfile? DefaultSeparationProfile { get; set; }
    public Guid? AssignedWorkstationId { get; set; }
    
    [JsonIgnore]
    public ICollection<Batch> Batches { get; set; } = new List<Batch>();
}
