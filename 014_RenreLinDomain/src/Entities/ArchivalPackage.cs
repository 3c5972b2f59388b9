/*
 * Tracks one archival package, which starts as a SIP in Draft status. ItemCount and TotalSizeBytes
 * start at zero, ManifestSha256 starts empty, and PackagedAtUtc and ArchivedAtUtc stay null until
 * code elsewhere sets them.
 */
using System.Text.Json.Serialization;
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;

namespace RenreLin.Domain.Entities;

public class ArchivalPackage : BaseEntity
{
    public string PackageIdentifier { get; set; } = string.Empty; // SIP_{YEAR}_{SEQNUM}
    public ArchivalPackageType PackageType { get; set; } = ArchivalPackageType.SIP;
    public ArchivalPackageStatus Status { get; set; } = ArchivalPackageStatus.Draft;
    public string Title { get; set; } = string.Empty;
    public int ItemCount { get; set; } = 0;
    /// <summary>
    /// A long, because a package's summed byte size can exceed the roughly 2 GiB range of int.
    /// </summary>
    public long TotalSizeBytes { get; set; } = 0;
    public string PackagePath { get; set; } = string.Empty;
    public string ManifestSha256 { get; set; } = string.Empty;
    public DateTime? PackagedAtUtc { get; set; }
    public DateTime? ArchivedAtUtc { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
}
