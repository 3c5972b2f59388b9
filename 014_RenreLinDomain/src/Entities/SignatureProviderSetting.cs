/*
 * Stores the connection settings for one signing provider: client id, encrypted secret, base URL,
 * timeout in minutes and environment, which defaults to "Sandbox", plus enable and default flags
 * and the last verification time.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class SignatureProviderSetting : BaseEntity
{
    public string ProviderName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool IsDefault { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecretEncrypted { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public int TimeoutMinutes { get; set; } = 15;
    public string Environment { get; set; } = "Sandbox";
    public string? Notes { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
}
