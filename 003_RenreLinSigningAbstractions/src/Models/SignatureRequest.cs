namespace RenreLin.Signing.Abstractions.Models;

/// <summary>
/// Request do podpisu konkretnego dokumentu.
/// </summary>
public class SignatureRequest
{
    /// <summary>Hash dokumentu do podpisania (SHA-256, surowe bajty)</summary>
    public required byte[] DocumentHash { get; init; }

    /// <summary>Oryginalna nazwa pliku (dla logów)</summary>
    public required string DocumentName { get; init; }

    /// <summary>Powód podpisu (PDF specific)</summary>
    public string? Reason { get; init; }

    /// <summary>Lokalizacja/miejsce (PDF specific)</summary>
    public string? Location { get; init; }

    /// <summary>CCA cert identifier dostawcy (dla local providers: np. "urn:policy-oid:1.2.3.4.5" lub thumbprint)</summary>
    public required string SignerCaIdentifier { get; init; }

    /// <summary>Timeout w minutach oczekiwania na odpowiedź od użytkownika (np. potwierdzenie w chmurze)</summary>
    public int TimeoutMinutes { get; init; } = 10;
}
