/*
 * Records one executed disposal decision: who approved and who executed it, the item count, the
 * destruction method, a JSON manifest that defaults to an empty array, and a certificate hash.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class DisposalRecord : BaseEntity
{
    public string DecisionNumber { get; set; } = string.Empty;
    public DateTime ApprovedAtUtc { get; set; }
    public string ApprovedBy { get; set; } = string.Empty;
    public int ItemsCount { get; set; }
    public string DestructionMethod { get; set; } = "Crypto-Shredding / Zeroize";
    /// <summary>
    /// Defaults to construction time, while ApprovedAtUtc has no default and stays
    /// DateTime.MinValue until set.
    /// </summary>
    public DateTime ExecutedAtUtc { get; set; } = DateTime.UtcNow;
    public string ExecutedBy { get; set; } = string.Empty;
    public string DestructionManifestJson { get; set; } = "[]";
    public string CertificateSha256 { get; set; } = string.Empty;
}
