namespace RenreLin.Signing.Abstractions.Models;

/// <summary>
/// Informacja o przeprowadzonym podpisaniu.
/// </summary>
public class SignedDocumentInfo
{
    /// <summary>Ścieżka do podpisanego pliku</summary>
    public required string SignedFilePath { get; init; }

    /// <summary>Thumbprint certyfikatu, którym podpisano</summary>
    public required string CertificateThumbprint { get; init; }

    /// <summary>Czas podpisania (UTC)</summary>
    public DateTime SignedAt { get; init; }

    /// <summary>Nazwa podmiotu podpisującego</summary>
    public string? SignerName { get; init; }

    /// <summary>Nazwa dostawcy podpisu (np. "Certum", "LibreSignature")</summary>
    public required string ProviderName { get; init; }

    /// <summary>Identyfikator transakcji podpisu (jeśli provider zwraca)</summary>
    public string? TransactionId { get; init; }

    /// <summary>Rozmiar pliku podpisanego (bajty)</summary>
    public long FileSizeBytes { get; init; }
}
