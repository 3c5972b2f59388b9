/*
 * Tests PDF signing in which the signature is produced outside the document. The signer hashes the
 * PDF, a CMS container is built over that hash with a throwaway self-signed RSA certificate, and
 * the signer embeds and later verifies it. One test flips a byte to break verification, and
 * another places a visible signature on a chosen page and checks its rectangle. The last checks
 * that the signing service lists its providers and refuses an unconfigured one without saving a
 * record.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenreLin.Domain.Entities;
using RenreLin.Infrastructure;
using RenreLin.Persistence;
using RenreLin.Signing.Abstractions.Exceptions;
using RenreLin.Signing.Abstractions.Models;
using RenreLin.Signing.Providers;
using RenreLin.Signing.Service;
using RenreLin.Signing.Signers;

namespace RenreLin.Infrastructure.Tests;

public class SigningTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("renrelin-sign").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each page gets a filled rectangle shifted 20 points right per page index. The file is always
    /// named doc.pdf, so a second call in the same test overwrites the first.
    /// </summary>
    private string MakePdf(int pages)
    {
        var path = Path.Combine(_dir, "doc.pdf");
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            using var gfx = XGraphics.FromPdfPage(document.AddPage());
            gfx.DrawRectangle(XBrushes.SteelBlue, 50 + i * 20, 50, 200, 100);
        }
        document.Save(path);
        return path;
    }

    // What a remote CA returns for a hash: an RSA signature over it, made with the signer's certificate
    private static byte[] SignLikeCa(byte[] hash)
    {
        // Every call makes a new 2048-bit key and a one-year self-signed certificate backdated by
        // a day. The hash is signed with SHA-256 and PKCS#1 v1.5 padding, and the result is
        // wrapped together with the certificate.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Nguyen Van A, O=Test CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return RemoteCaSignatureProvider.BuildCms(hash, rsa.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), certificate);
    }

    [Fact]
    public async Task Signature_made_over_the_hash_verifies_and_fails_after_a_byte_changes()
    {
        var signer = new PdfDocumentSigner();
        var pdf = MakePdf(1);

        var hash = await signer.ComputeHashAsync(pdf);
        var signedPath = await signer.EmbedSignatureAsync(pdf, SignLikeCa(hash), new SigningOptions { VisibilityMode = SignatureVisibilityMode.Invisible });

        Assert.True(await signer.VerifySignatureAsync(signedPath));
        var bytes = await File.ReadAllBytesAsync(signedPath);
        bytes[200] ^= 0x01; // inside the signed byte range
        await File.WriteAllBytesAsync(signedPath, bytes);
        Assert.False(await signer.VerifySignatureAsync(signedPath));
    }

    [Fact]
    public async Task Visible_signature_lands_on_the_page_the_options_name_and_still_verifies()
    {
        var signer = new PdfDocumentSigner();
        var pdf = MakePdf(3);

        var hash = await signer.ComputeHashAsync(pdf);
        // SignaturePage 2 is checked as Pages[1] below, so page numbers in the options count from
        // one. The expected lower edge is the page height minus 700+65 = 765 points, so Y and
        // Height are measured from the top.
        var signedPath = await signer.EmbedSignatureAsync(pdf, SignLikeCa(hash),
            new SigningOptions { VisibilityMode = SignatureVisibilityMode.VisibleCustom, SignaturePage = 2, X = 380, Y = 700, Width = 190, Height = 65 });

        Assert.True(await signer.VerifySignatureAsync(signedPath));
        using var document = PdfReader.Open(signedPath, PdfDocumentOpenMode.Import);
        // Counts annotations per page, treating a page with no /Annots array as zero, so only the
        // second page may carry the widget.
        var annotationCounts = document.Pages.Cast<PdfPage>().Select(p => p.Elements.GetArray("/Annots")?.Elements.Count ?? 0).ToArray();
        Assert.Equal(new[] { 0, 1, 0 }, annotationCounts);
        var rect = document.Pages[1].Elements.GetArray("/Annots")!.Elements.GetDictionary(0)!.Elements.GetRectangle("/Rect");
        Assert.Equal(380, rect.X1, 1);
        Assert.Equal(document.Pages[1].Height.Point - 765, rect.Y1, 1);
    }

    [Fact]
    public async Task SigningService_lists_both_providers_and_refuses_an_unconfigured_one_without_storing_a_record()
    {
        var services = new ServiceCollection().AddLogging();
        // Registers the full service set with a SQLite file in the temp folder; the provider
        // picked below is reported as not configured.
        services.AddRenreLinServices(Path.Combine(_dir, "app.db"), _dir);
        await using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        await context.Database.EnsureCreatedAsync();
        var signing = scope.ServiceProvider.GetRequiredService<SigningService>();

        Assert.Equal(new[] { "VNPT", "VIETTEL" }, signing.GetAvailableProviders().Select(p => p.ProviderName));
        var pdf = new DocumentVersionFile { FileName = "doc.pdf", FilePath = "doc.pdf", FileType = "PDF" };
        // The refusal must come as SignatureProviderException. The zero record count afterwards
        // shows that a refused request stores nothing.
        var error = await Assert.ThrowsAsync<SignatureProviderException>(() => signing.SignDocumentAsync(
            pdf, "VNPT", "0912345678", new SigningOptions(), signerName: "tester", absolutePdfPath: MakePdf(1)));
        Assert.Contains("not configured", error.Message);
        Assert.Equal(0, await context.SignatureRecords.CountAsync());
    }
}
