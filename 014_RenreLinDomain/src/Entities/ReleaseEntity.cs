/*
 * Describes desktop app releases and the files that make them up. An AppRelease belongs to a
 * DesktopApp through DesktopAppId and owns a collection of ReleaseFile rows, and each ReleaseFile
 * points back through AppReleaseId. The back-references are marked JsonIgnore, so serializing a
 * release includes its files without looping back to the release or app.
 */
using RenreLin.Domain.Common;
using RenreLin.Domain.Enums;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

public class AppRelease : BaseEntity
{
    public Guid DesktopAppId { get; set; }
    [JsonIgnore]
    public DesktopApp DesktopApp { get; set; } = default!;
    public string ReleaseVersion { get; set; } = string.Empty;
    public ReleaseChannel Channel { get; set; } = ReleaseChannel.Test;
    /// <summary>
    /// Defaults to 100; nothing in this class limits the value to the 0 to 100 range.
    /// </summary>
    public int RolloutPercent { get; set; } = 100;
    public string? ReleaseNotes { get; set; }
    public bool IsPublished { get; set; } = true;
    public bool IsMandatory { get; set; } = false;
    public string? MinSupportedVersion { get; set; }
    /// <summary>
    /// Defaults to construction time and is not tied to IsPublished.
    /// </summary>
    public DateTime? PublishedAt { get; set; } = DateTime.UtcNow;

    public ICollection<ReleaseFile> Files { get; set; } = new List<ReleaseFile>();
}

public class ReleaseFile : BaseEntity
{
    public Guid AppReleaseId { get; set; }
    [JsonIgnore]
    public AppRelease AppRelease { get; set; } = default!;
    public string FileName { get; set; } = string.Empty;
    public ReleasePackageType PackageType { get; set; } = ReleasePackageType.VelopackPackage;
    public string TargetOs { get; set; } = "Windows";
    public string Architecture { get; set; } = "x64";
    public long FileSize { get; set; }
    /// <summary>
    /// Nullable, so a file record can exist without a hash.
    /// </summary>
    public string? Sha256 { get; set; }
    public string RelativePath { get; set; } = string.Empty;
}
