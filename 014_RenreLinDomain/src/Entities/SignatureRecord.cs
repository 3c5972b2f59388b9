using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class SignatureRecord : BaseEntity
{
    /// <summary>
    /// Foreign key behind DocumentVersionFile below.
    /// </summary>
    public Guid DocumentVersionFileId { get; set; }
    
    /// <summary>The logged-in VHScan user who triggered the signing operation (denormalized for audit)</summary>
    public string SignedByUser { get; set; } = string.Empty;
    
    /// <summary>Which provider was used (NACCA, VGCA, etc.)</summary>
    public string ProviderName { get; set; } = string.Empty;
    
    /// <summary>Certificate thumbprint used for signing</summary>
    public string CertificateThumbprint { get; set; } = string.Empty;
    
    /// <summary>When the signing was performed</summary>
    public DateTime SignedAt { get; set; }
    
    /// <summary>Signer name from the certificate</summary>
    public string? SignerName { get; set; }
    
    /// <summary>Transaction ID from the remote CA server</summary>
    public string? TransactionId { get; set; }
    
    /// <summary>Path to the signed PDF file</summary>
    public string SignedFilePath { get; set; } = string.Empty;
    
    /// <summary>Whether the signature has been verified</summary>
    public bool IsVerified { get; set; } = true;
    
    /// <summary>
    /// Navigation to the signed file. Unlike the navigations in the other entities, it has no
    /// JsonIgnore, so it is serialized with the record.
    /// </summary>
    public DocumentVersionFile? DocumentVersionFile { get; set; }
}
