/*
 * Signs in two calls that share state through _prepared. ComputeHashAsync has PDFsharp save the
 * document with a signature field whose HashingSigner only records the hash, then keeps the saved
 * bytes under the file's full path. EmbedSignatureAsync takes those bytes back out, writes the
 * CA's signature over the start of the reserved /Contents hex and writes a _signed copy.
 * VerifySignatureAsync reads that copy and checks the CMS against the bytes its last /ByteRange
 * covers. The hashed bytes are never rewritten after hashing, because the visible stamp goes into
 * an appended update.
 */
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using RenreLin.Pdf;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Abstractions.Exceptions;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.Signing.Signers;

/// <summary>
/// PDF envelope (PAdES, adbe.pkcs7.detached) on PDFsharp.
/// ComputeHashAsync writes the signed revision with an empty /Contents and returns the SHA-256 of its byte ranges;
/// EmbedSignatureAsync puts the CA's CMS into /Contents and draws the visible signature in an incremental update after it.
/// </summary>
public class PdfDocumentSigner : IDocumentSigner
{
    /// <summary>
    /// Bytes reserved for the signature, written as twice as many hex digits in /Contents. A CMS
    /// longer than this cannot be embedded.
    /// </summary>
    private const int SignatureSize = 16384;
    /// <summary>
    /// Captures the four integers of a /ByteRange array: the start and length of the bytes before
    /// /Contents, then the start and length of the bytes after it.
    /// </summary>
    private static readonly Regex ByteRangePattern = new(@"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
    /// <summary>
    /// Hashing the same file again replaces its entry, so only the latest returned hash belongs to
    /// the bytes that will be embedded into.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _prepared = new();

    public IReadOnlyList<string> SupportedExtensions { get; } = [".pdf"];

    public async Task<byte[]> ComputeHashAsync(string filePath, CancellationToken ct = default)
    {
        var placeholder = new HashingSigner();
        using var document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify);
        // The field starts on the first page, and a visible stamp later moves its widget to the
        // chosen page.
        DigitalSignatureHandler.ForDocument(document, placeholder, new DigitalSignatureOptions { PageIndex = 0, AppName = "RenreLin" });
        using var output = new MemoryStream();
        // Saving makes PDFsharp call HashingSigner.GetSignatureAsync, so Hash is set once this
        // returns.
        await document.SaveAsync(output);
        _prepared[Path.GetFullPath(filePath)] = output.ToArray();
        return placeholder.Hash!;
    }

    public async Task<string> EmbedSignatureAsync(string filePath, byte[] signatureBytes, SigningOptions options, CancellationToken ct = default)
    {
        // TryRemove makes each prepared document usable once, so a second embed without a fresh
        // hash throws.
        if (!_prepared.TryRemove(Path.GetFullPath(filePath), out var pdf))
            throw new DocumentSigningException(filePath, "The document hash must be computed before the signature is embedded.");

        var (start, length) = FindContents(pdf);
        var hex = Convert.ToHexString(signatureBytes);
        // A 6,000-byte CMS, for example, becomes 12,000 hex digits, which fits the reserved span.
        // The digits after it keep their placeholder value.
        if (hex.Length > length)
            throw new DocumentSigningException(filePath, $"The signature ({signatureBytes.Length} bytes) does not fit the {length / 2} bytes reserved for it.");
        // The digits are overwritten in place, so no /ByteRange offset moves and the hashed bytes
        // stay as they were.
        Encoding.ASCII.GetBytes(hex).CopyTo(pdf, start);

        if (options.VisibilityMode != SignatureVisibilityMode.Invisible)
            pdf = AppendVisibleSignature(pdf, signatureBytes, options);

        // The copy is written beside the source, so report.pdf gives report_signed.pdf in the same
        // folder, and an existing file of that name is overwritten.
        var signedPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath))!, Path.GetFileNameWithoutExtension(filePath) + "_signed.pdf");
        await File.WriteAllBytesAsync(signedPath, pdf, ct);
        return signedPath;
    }

    public async Task<bool> VerifySignatureAsync(string signedFilePath, CancellationToken ct = default)
    {
        var pdf = await File.ReadAllBytesAsync(signedFilePath, ct);
        try
        {
            var (start, length) = FindContents(pdf);
            var ranges = ReadByteRange(pdf);
            // Joining the two ranges gives the signed content, which leaves out the /Contents
            // string itself.
            var content = pdf[ranges[0]..(ranges[0] + ranges[1])].Concat(pdf[ranges[2]..(ranges[2] + ranges[3])]).ToArray();
            var cms = new SignedCms(new ContentInfo(content), detached: true);
            cms.Decode(ReadCms(Convert.FromHexString(Encoding.ASCII.GetString(pdf, start, length))));
            // This checks the signature value against the content only, not the certificate chain.
            cms.CheckSignature(verifySignatureOnly: true);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or AsnContentException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types give false, and any other exception propagates.
            return false;
        }
    }

    private static int[] ReadByteRange(byte[] pdf)
    {
        // Latin1 maps each byte to one character, so the regex sees the raw file. When there are
        // several signatures the last array wins, and a file with none throws.
        var match = ByteRangePattern.Matches(Encoding.Latin1.GetString(pdf)).LastOrDefault()
            ?? throw new InvalidOperationException("The document has no signature.");
        return Enumerable.Range(1, 4).Select(i => int.Parse(match.Groups[i].Value)).ToArray();
    }

    // The hex digits between '<' and '>' of the signed revision's /Contents
    private static (int Start, int Length) FindContents(byte[] pdf)
    {
        var ranges = ReadByteRange(pdf);
        // The search starts where the first range ends, which is where the /Contents string opens.
        // With /ByteRange [0 1000 33770 500], the search starts at offset 1000 and the digits at
        // 1001, and a '>' at 33769 gives a length of 32768.
        var start = Array.IndexOf(pdf, (byte)'<', ranges[0] + ranges[1]) + 1;
        return (start, Array.IndexOf(pdf, (byte)'>', start) - start);
    }

    /// <summary>
    /// Reads one BER value and drops whatever follows, so the padding after a CMS shorter than the
    /// reserved space is ignored.
    /// </summary>
    private static byte[] ReadCms(byte[] contents) =>
        new AsnReader(contents, AsnEncodingRules.BER).ReadEncodedValue().ToArray();

    private static byte[] AppendVisibleSignature(byte[] signedPdf, byte[] signatureBytes, SigningOptions options)
    {
        // PDFsharp needs a font resolver to draw text. One is installed only if none is set, and
        // the setting applies to the whole process.
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new SystemFontResolver();

        var cms = new SignedCms();
        cms.Decode(ReadCms(signatureBytes));
        // The name is the simple name of the first signer's certificate, or empty if the CMS
        // carries no certificate.
        var signer = cms.SignerInfos[0].Certificate?.GetNameInfo(X509NameType.SimpleName, false) ?? string.Empty;

        using var document = PdfReader.Open(new MemoryStream(signedPdf), PdfDocumentOpenMode.Modify);
        // SignaturePage is 1-based and clamped, so 0 gives the first page and 9 on a 5-page
        // document gives the last. With no page set, the last page is used.
        var page = document.Pages[options.SignaturePage is int number ? Math.Clamp(number, 1, document.PageCount) - 1 : document.PageCount - 1];
        // XGraphics measures from the top left, so by default the box sits 36 points in from the
        // right and bottom edges. On a 600×800 page, a 200×60 box gets X 364 and Y 704.
        var rect = new XRect(options.X ?? page.Width.Point - options.Width - 36, options.Y ?? page.Height.Point - options.Height - 36, options.Width, options.Height);

        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            gfx.DrawRectangle(new XPen(XColors.DarkRed, 1), rect);
            var textLeft = rect.X + 4;
            if (!string.IsNullOrEmpty(options.SignatureImagePath) && File.Exists(options.SignatureImagePath))
            {
                using var image = XImage.FromFile(options.SignatureImagePath);
                // The image keeps its aspect ratio and is at most half the box wide and 4 points
                // shorter than the box. A 300×100-pixel image in a 200×60 box gets width min(100,
                // 168) = 100 and a height of about 33.
                var imageWidth = Math.Min(rect.Width / 2, (rect.Height - 4) * image.PixelWidth / image.PixelHeight);
                gfx.DrawImage(image, rect.X + 2, rect.Y + 2, imageWidth, imageWidth * image.PixelHeight / image.PixelWidth);
                textLeft += imageWidth;
            }

            var lines = new List<string> { "Digitally signed" };
            if (options.ShowSignerName) lines.Add(signer);
            if (options.ShowSignedDate) lines.Add(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            if (!string.IsNullOrEmpty(options.Reason)) lines.Add(options.Reason);
            if (!string.IsNullOrEmpty(options.Location)) lines.Add(options.Location);
            // The font size is capped at 9 and shrinks so that all lines fit the box height. A
            // 30-point box with 5 lines gets 5.2.
            var font = new XFont("Arial", Math.Min(9, (rect.Height - 4) / lines.Count), XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            for (var i = 0; i < lines.Count; i++)
                gfx.DrawString(lines[i], font, XBrushes.DarkRed, new XRect(textLeft, rect.Y + 2 + i * font.Height, rect.Right - textLeft - 2, font.Height), XStringFormats.TopLeft);
        }

        // The signature field's widget moves onto the stamp, so clicking it opens the signature
        var fields = document.AcroForm!.Fields;
        // The last signature field is the one ComputeHashAsync added, and that call is also what
        // gives the document an AcroForm.
        var field = Enumerable.Range(0, fields.Count).Select(i => fields[i]).OfType<PdfSignatureField>().Last();
        foreach (var other in document.Pages)
            other.Elements.GetArray("/Annots")?.Elements.Remove(field.Reference!);
        if (page.Elements.GetArray("/Annots") is { } annots)
            annots.Elements.Add(field.Reference!);
        else
            page.Elements["/Annots"] = new PdfArray(document, field.Reference!);
        field.Elements["/P"] = page.Reference;
        // /Rect uses PDF coordinates measured from the bottom, so the box is flipped. On an
        // 800-point page, a box with Y 704 and height 60 spans y from 36 to 96.
        field.Elements["/Rect"] = new PdfRectangle(new XPoint(rect.Left, page.Height.Point - rect.Bottom), new XPoint(rect.Right, page.Height.Point - rect.Top));

        using var update = new MemoryStream();
        document.Save(update);
        return AppendUpdate(signedPdf, update.ToArray());
    }

    // Adds PDFsharp's rewrite of the document after the signed bytes as an incremental update:
    // its objects replace the older ones, its cross-reference offsets move past the signed bytes.
    private static byte[] AppendUpdate(byte[] signedPdf, byte[] rewrite)
    {
        var text = Encoding.Latin1.GetString(rewrite);
        var offset = signedPdf.Length;
        // The rewrite is decoded as Latin1 so that string indices equal byte offsets. Only the
        // last xref section is adjusted.
        var xref = text.LastIndexOf("\nxref", StringComparison.Ordinal) + 1;
        var trailer = text.IndexOf("trailer", xref, StringComparison.Ordinal);
        // Each in-use entry's offset grows by the signed file's length. With 50000 signed bytes,
        // 0000000120 00000 n becomes 0000050120 00000 n, while free entries are left unchanged.
        var table = Regex.Replace(text[xref..trailer], @"(?m)^(\d{10}) (\d{5}) n", m => $"{long.Parse(m.Groups[1].Value) + offset:D10} {m.Groups[2].Value} n");
        var previous = Regex.Matches(Encoding.Latin1.GetString(signedPdf), @"startxref\s+(\d+)").Last().Groups[1].Value;
        var tail = text[trailer..];
        // /Prev points at the signed file's last startxref, which chains the new section to the
        // older one.
        tail = tail.Insert(tail.IndexOf("<<", StringComparison.Ordinal) + 2, $"/Prev {previous}");
        tail = Regex.Replace(tail, @"startxref\s+\d+", $"startxref\n{xref + offset}");
        return signedPdf.Concat(Encoding.Latin1.GetBytes(text[..xref] + table + tail)).ToArray();
    }

    private sealed class HashingSigner : IDigitalSigner
    {
        public byte[]? Hash { get; private set; }

        public string CertificateName => "RenreLin";

        /// <summary>
        /// PDFsharp reserves this many bytes in /Contents.
        /// </summary>
        public Task<int> GetSignatureSizeAsync() => Task.FromResult(SignatureSize);

        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            stream.Position = 0;
            Hash = SHA256.HashData(stream);
            // Returning an empty signature leaves the reserved /Contents for EmbedSignatureAsync
            // to fill.
            return Task.FromResult(Array.Empty<byte>());
        }
    }
}
