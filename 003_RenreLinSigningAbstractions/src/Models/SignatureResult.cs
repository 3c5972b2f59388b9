namespace RenreLin.Signing.Abstractions.Models;

/// <summary>
/// Wynik operacji podpisu CAdES zwrócony z dostawcy podpisu.
/// </summary>
public class SignatureResult
{
    /// <summary>Surowe bajty podpisu CAdES (RFC 5652, detached lub attached)</summary>
    public required byte[] SignatureBytes { get; init; }

    /// <summary>Thumbprint certyfikatu signer-a</summary>
    public required string CertificateThumbprint { get; init; }

    /// <summary>Informacja o wystawcy certyfikatu (CA)</summary>
    public string? IssuerName { get; init; }

    /// <summary>Informacja o podmiocie podpisującym</summary>
    public string? SignerName { get; init; }

    /// <summary>Czas podpisu (UTC)</summary>
    public DateTime SignedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Identyfikator transakcji w chmurze/serwisie zewnętrznym (jeśli dotyczy)</summary>
    public string? TransactionId { get; init; }
}
