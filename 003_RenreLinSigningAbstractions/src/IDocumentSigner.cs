using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.Signing.Abstractions;

/// <summary>
/// Format-specific envelope. Wstrzykuje podpis CAdES do formatu dokumentu.
/// Implementacja zależy od formatu: PDF, DOCX, XLSX itd.
/// </summary>
public interface IDocumentSigner
{
    /// <summary>Lista obsługiwanych rozszerzeń (np. [".pdf"], [".docx", ".xlsx"])</summary>
    IReadOnlyList<string> SupportedExtensions { get; }

    /// <summary>
    /// Wylicza SHA-256 hash dokumentu do podpisania.
    /// </summary>
    Task<byte[]> ComputeHashAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Osadza podpis CAdES w dokumencie, tworząc nowy plik podpisany.
    /// </summary>
    Task<string> EmbedSignatureAsync(string filePath, byte[] signatureBytes, RenreLin.Signing.Abstractions.Models.SigningOptions options, CancellationToken ct = default);

    /// <summary>
    /// Weryfikuje podpis osadzony w dokumencie.
    /// </summary>
    Task<bool> VerifySignatureAsync(string signedFilePath, CancellationToken ct = default);
}
