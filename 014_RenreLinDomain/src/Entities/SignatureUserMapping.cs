/*
 * Links an application user name to that user's identifier at a signing provider, with active and
 * verified flags and the last verification time.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class SignatureUserMapping : BaseEntity
{
    public string UserName { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string CaIdentifier { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool IsVerified { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
}
