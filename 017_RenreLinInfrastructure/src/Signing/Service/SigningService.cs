/*
 * Signs one PDF from start to finish. It picks the provider by name, has the document signer hash
 * the file, has the provider sign that hash, and embeds and checks the returned signature. It then
 * stores a SignatureRecord and returns where the signed copy lies. The hash and embed calls go to
 * the same document signer with the same path, in that order, because the signer keeps the
 * prepared document between them.
 */
using RenreLin.Domain.Entities;
using RenreLin.Persistence;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Abstractions.Exceptions;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.Signing.Service;

/// <summary>
/// Signs a published PDF: the signer hashes it, the chosen CA signs the hash once the signer approves,
/// the signer embeds the signature, and a SignatureRecord keeps the result.
/// </summary>
public class SigningService
{
    private readonly IReadOnlyList<ISignatureProvider> _providers;
    private readonly IDocumentSigner _documentSigner;
    private readonly AppDbContext _context;

    public SigningService(IEnumerable<ISignatureProvider> providers, IDocumentSigner documentSigner, AppDbContext context)
    {
        // Copied once, so the set of providers stays fixed for the life of this service.
        _providers = providers.ToList();
        _documentSigner = documentSigner;
        _context = context;
    }

    public IReadOnlyList<ISignatureProvider> GetAvailableProviders() => _providers;

    public async Task<SignedDocumentInfo> SignDocumentAsync(DocumentVersionFile pdf, string providerName, string signerCaIdentifier,
        SigningOptions options, string signerName, string absolutePdfPath, CancellationToken ct = default)
    {
        // Names match ignoring case and the first match wins. An unknown name throws before the
        // file is read.
        var provider = _providers.FirstOrDefault(p => string.Equals(p.ProviderName, providerName, StringComparison.OrdinalIgnoreCase))
            ?? throw new SignatureProviderException(providerName, $"No signature provider named '{providerName}'.");

        var hash = await _documentSigner.ComputeHashAsync(absolutePdfPath, ct);
        var signature = await provider.RequestSignatureAsync(new SignatureRequest
        {
            DocumentHash = hash,
            DocumentName = pdf.FileName,
            Reason = options.Reason,
            Location = options.Location,
            SignerCaIdentifier = signerCaIdentifier
        }, ct);
        // Exceptions from the provider or from embedding propagate, and no record is written.
        var signedPath = await _documentSigner.EmbedSignatureAsync(absolutePdfPath, signature.SignatureBytes, options, ct);

        // A failed verification is stored as IsVerified = false rather than thrown, so the record
        // is saved either way. SignerName falls back to the caller's name when the CA gives none.
        var record = new SignatureRecord
        {
            DocumentVersionFileId = pdf.Id,
            SignedByUser = signerName,
            ProviderName = provider.ProviderName,
            CertificateThumbprint = signature.CertificateThumbprint,
            SignedAt = signature.SignedAt,
            SignerName = signature.SignerName ?? signerName,
            TransactionId = signature.TransactionId,
            SignedFilePath = signedPath,
            IsVerified = await _documentSigner.VerifySignatureAsync(signedPath, ct)
        };
        _context.SignatureRecords.Add(record);
        // The signed file is already on disk here, so a failed save leaves it without a record.
        await _context.SaveChangesAsync(ct);

        return new SignedDocumentInfo
        {
            SignedFilePath = signedPath,
            CertificateThumbprint = record.CertificateThumbprint,
            SignedAt = record.SignedAt,
            SignerName = record.SignerName,
            ProviderName = record.ProviderName,
            TransactionId = record.TransactionId,
            FileSizeBytes = new FileInfo(signedPath).Length
        };
    }
}
