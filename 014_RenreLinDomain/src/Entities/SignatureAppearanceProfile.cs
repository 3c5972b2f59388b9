/*
 * Describes how a signature is shown: the visibility mode, an optional page and X/Y position, a
 * box of 200 by 60 by default, an optional image, and which signer details, reason and location to
 * include.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class SignatureAppearanceProfile : BaseEntity
{
    public string ProfileName { get; set; } = string.Empty;
    public string VisibilityMode { get; set; } = "Invisible"; // Invisible | SignatureOnly | SignatureAndDetails | QrCode
    public int? SignaturePage { get; set; }
    public float? X { get; set; }
    public float? Y { get; set; }
    public float Width { get; set; } = 200;
    public float Height { get; set; } = 60;
    public bool ShowSignerName { get; set; } = true;
    public string? SignatureImagePath { get; set; }
    public bool ShowSignedDate { get; set; } = true;
    public string? DefaultReason { get; set; }
    public string? DefaultLocation { get; set; }
    public bool IsDefault { get; set; }
}
