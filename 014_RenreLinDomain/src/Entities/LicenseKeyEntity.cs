/*
 * Stores one key of a license as a prefix, hash, masked form and optional plain text, with an
 * active flag. License is left out of JSON, so only LicenseId is serialized.
 */
using RenreLin.Domain.Common;
using System.Text.Json.Serialization;

namespace RenreLin.Domain.Entities;

public class LicenseKeyEntity : BaseEntity
{
    public Guid LicenseId { get; set; }
    [JsonIgnore]
    public LicenseEntity License { get; set; } = default!;
    public string KeyPrefix { get; set; } = string.Empty;
    public string KeyHash { get; set; } = string.Empty;
    public string KeyMasked { get; set; } = string.Empty;
    public string? PlainTextKey { get; set; }
    public bool IsActive { get; set; } = true;
}
