using RenreLin.Domain.Enums;

namespace RenreLin.Barcode;

/// <summary>
/// What to print on a separator sheet and the key that signs its QR payload.
/// </summary>
public sealed class SeparatorSheetRequest
{
    public string ProjectCode { get; set; } = string.Empty;
    public SeparatorAction Action { get; set; } = SeparatorAction.StartDocument;
    public string? DocumentType { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public string? ControlCommand { get; set; }
    /// <summary>
    /// Expected as Base64, the form SeparatorCodec.Encode decodes; other text makes
    /// Convert.FromBase64String throw there.
    /// </summary>
    public string HmacKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Instructions { get; set; }
    public int Dpi { get; set; } = 300;
    public int CopiesPerPage { get; set; } = 1;
}
