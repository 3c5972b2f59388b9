/*
 * Builds the connection settings for a named signing provider from app settings keyed under
 * "DigitalSigning:CA:<NAME>". A missing base URL is filled from a built-in table of known provider
 * names. The stored client secret is decrypted with Windows DPAPI in the current-user scope, and
 * null is returned when any required value is missing or decryption fails. EncryptSecret produces
 * the Base64 form that this reader expects.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using IAppSettingsService = RenreLin.Domain.Interfaces.IAppSettingsService;
using RenreLin.Signing.Abstractions;

namespace RenreLin.Infrastructure;

public class LocalSigningConfigProvider : ILocalSigningConfigProvider
{
    private readonly IAppSettingsService _settings;

    public LocalSigningConfigProvider(IAppSettingsService settings)
    {
        _settings = settings;
    }

    public async Task<LocalSigningConfig?> GetConfigAsync(string providerName, CancellationToken ct = default)
    {
        // The name is upper-cased, so "abc" and "ABC" read the same keys, for example
        // "DigitalSigning:CA:ABC:BaseUrl".
        var prefix = $"DigitalSigning:CA:{providerName.ToUpperInvariant()}";
        var baseUrl = await _settings.GetValueAsync(prefix + ":BaseUrl", default);
        var clientId = await _settings.GetValueAsync(prefix + ":ClientId", default);
        var encrypted = await _settings.GetValueAsync(prefix + ":ClientSecretEncrypted", default);
        var timeoutStr = await _settings.GetValueAsync(prefix + ":TimeoutMinutes", default);

        // Fallback defaults if the base URL setting is missing
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            // Only the base URL has a built-in default per known provider alias; an unknown name
            // gives null, which makes the check below return null.
            baseUrl = providerName.ToUpperInvariant() switch
            {
                "VNPT" or "VNPT_SMARTCA" => "https://api.vnpt-smartca.vn/",
                "VIETTEL" or "VIETTEL_CA" => "https://ca.viettel.vn/api/",
                "FPT" or "FPT_CA" => "https://api.fca.fpt.vn/",
                "BKAV" or "BKAV_ECA" => "https://eca.bkav.com.vn/api/",
                _ => null
            };
        }

        // Client id and encrypted secret have no fallback, so a blank value for either means no
        // config at all.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(encrypted))
        {
            return null; // Missing configuration
        }

        var secret = DecryptSecret(encrypted);
        if (secret == null)
        {
            return null;
        }

        // A missing or non-numeric timeout becomes 15 minutes; any parsable integer, including 0
        // or negatives, is used as is.
        var timeout = int.TryParse(timeoutStr, out var t) ? t : 15;

        return new LocalSigningConfig
        {
            ProviderName = providerName.ToUpperInvariant(),
            BaseUrl = baseUrl.TrimEnd('/') + "/",
            ClientId = clientId,
            ClientSecret = secret,
            TimeoutMinutes = timeout
        };
    }

    /// <summary>
    /// Encodes the secret as UTF-8, protects it for the current Windows user, and Base64-encodes
    /// it, so only that user account can read it back.
    /// </summary>
    public static string EncryptSecret(string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Any failure, such as bad Base64 or data protected under another user, yields null rather
    /// than an exception.
    /// </summary>
    private static string? DecryptSecret(string encryptedBase64)
    {
        try
        {
            var bytes = Convert.FromBase64String(encryptedBase64);
            var unprotected = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }
        catch
        {
            return null;
        }
    }
}
