using RenreLin.Domain.Enums;

namespace RenreLin.Domain.ValueObjects;

/// <summary>
/// Content of a separator sheet QR code: what the sheet tells the pipeline to do,
/// plus the HMAC signature it travels with.
/// </summary>
public sealed record SeparatorPayload
{
    public string Namespace { get; set; } = string.Empty;
    public int Version { get; set; }
    public string? ProjectCode { get; set; }
    public SeparatorAction Action { get; set; }
    public string? DocumentType { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public string? ControlCommand { get; set; }
    public string? Signature { get; set; }
}
