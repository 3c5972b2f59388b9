/*
 * Round-trips separator sheets: a request is rendered to a PNG, the QR code is read back and
 * decoded, and the payload is validated against a project code and HMAC key. Key is a random
 * 32-byte key made once per run and shared by every test in the class. Other cases change one
 * input at a time to reach each validation error code. Decode is checked to reject plain barcode
 * text, unrelated JSON and malformed JSON.
 */
using System.Security.Cryptography;
using RenreLin.Barcode;
using RenreLin.Domain.Enums;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;

namespace RenreLin.Barcode.Tests;

public class SeparatorSheetTests : IDisposable
{
    private static readonly string Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly string _dir = Directory.CreateTempSubdirectory("renrelin-barcode-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// One fixed request in which only the copies per page vary, so every other field can be
    /// compared after decoding.
    /// </summary>
    private static SeparatorSheetRequest Request(int copies = 1) => new()
    {
        ProjectCode = "DA01",
        Action = SeparatorAction.StartDocumentWithType,
        DocumentType = "HO_SO",
        Metadata = new() { ["code"] = "HS-001" },
        HmacKey = Key,
        Title = "TỜ PHÂN CÁCH — HO_SO",
        Dpi = 150,
        CopiesPerPage = copies
    };

    [Theory]
    [InlineData(1)]
    [InlineData(4)]
    public async Task RenderedSheet_IsReadBackOnce_AndValidates(int copies)
    {
        var path = await SeparatorSheetRenderer.RenderToFileAsync(Request(copies), Path.Combine(_dir, "sep.png"));

        // Only QR codes are read. Assert.Single then requires that a sheet with four copies still
        // comes back as one result.
        var barcodes = new BarcodeReader().ReadFromFile(path, new[] { BarcodeFormat.QR_CODE });

        var qr = Assert.Single(barcodes);
        Assert.Equal("QR_CODE", qr.Format);
        var payload = SeparatorCodec.Decode(qr.Value);
        Assert.NotNull(payload);
        Assert.Equal(SeparatorAction.StartDocumentWithType, payload.Action);
        Assert.Equal("HO_SO", payload.DocumentType);
        Assert.Equal("HS-001", payload.Metadata!["code"]);
        var validation = SeparatorCodec.Validate(payload, "DA01", Key);
        Assert.True(validation.IsValid, validation.Error);
        Assert.Equal(SeparatorErrorCode.None, validation.ErrorCode);
    }

    [Theory]
    [InlineData("DA01", "b3RoZXIga2V5", null, SeparatorErrorCode.InvalidHmac)]
    [InlineData("DA02", null, null, SeparatorErrorCode.ProjectCodeMismatch)]
    [InlineData("DA01", "not base64 key!", null, SeparatorErrorCode.InvalidHmacKeyFormat)]
    [InlineData("DA01", "", null, SeparatorErrorCode.HmacKeyMissing)]
    [InlineData("DA01", null, 2, SeparatorErrorCode.InvalidVersion)]
    public void Validate_RejectsWrongKeyProjectFormatOrVersion(string projectCode, string? key, int? version, SeparatorErrorCode expected)
    {
        // The payload text is decoded directly, without rendering an image. The record copy
        // replaces Version only when a version is given, so other rows keep the original.
        var payload = SeparatorCodec.Decode(SeparatorSheetRenderer.RenderPayloadText(Request()))!;
        // A null key falls back to the valid Key, so each row changes only one of project code,
        // key or version. The empty string in the missing-key row is passed as is.
        var validation = SeparatorCodec.Validate(payload with { Version = version ?? payload.Version }, projectCode, key ?? Key);

        Assert.False(validation.IsValid);
        Assert.Equal(expected, validation.ErrorCode);
    }

    [Theory]
    [InlineData("HS-2024-0001")]
    [InlineData("{\"id\":5}")]
    [InlineData("{not json")]
    public void Decode_ReturnsNullForCodesThatAreNotSeparators(string text)
    {
        Assert.Null(SeparatorCodec.Decode(text));
    }
}
