/*
 * Logs one fixity check of a file with the expected and actual SHA-256 values, a pass flag and an
 * optional failure reason.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class FixityCheckLog : BaseEntity
{
    public string TargetIdentifier { get; set; } = string.Empty; // DocumentCode or VersionNumber or PackageCode
    public string FilePath { get; set; } = string.Empty;
    public string ExpectedSha256 { get; set; } = string.Empty;
    public string ActualSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Stored rather than computed from the two hashes, so it can disagree with them unless the
    /// writer sets it consistently.
    /// </summary>
    public bool IsPassed { get; set; }
    public string? FailureReason { get; set; }
    public DateTime CheckedAtUtc { get; set; } = DateTime.UtcNow;
    public string CheckedBy { get; set; } = "AutomatedFixityWorker";
}
