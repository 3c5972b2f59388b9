using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.Signing.Abstractions;

/// <summary>
/// Strategia podpisu — niezależna od formatu dokumentu.
/// Zwraca surowe bajty podpisu CAdES + metadane certyfikatu.
/// </summary>
public interface ISignatureProvider
{
    /// <summary>Unikalna nazwa dostawcy, np. "Certum", "Csc", "CenCert", "ePodpisModul", "LibreSignature"</summary>
    string ProviderName { get; }

    /// <summary>Display name dostawcy dla UI, np. "Certum SimplySign (Cloud)"</summary>
    string DisplayName { get; }

    /// <summary>Sprawdza czy dostawca jest dostępny (np. ping serwisu lokalnego lub API chmurowego)</summary>
    Task<bool> PingAsync(CancellationToken ct = default);

    /// <summary>
    /// Wywołuje podpis CAdES na podstawie hasha dokumentu.
    /// </summary>
    Task<SignatureResult> RequestSignatureAsync(SignatureRequest request, CancellationToken ct = default);
}
