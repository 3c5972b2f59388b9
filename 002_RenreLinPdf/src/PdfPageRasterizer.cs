using PDFtoImage;
using SkiaSharp;

namespace RenreLin.Pdf;

/// <summary>
/// Render trang PDF thành ảnh PNG bằng PDFtoImage (backend PDFium qua SkiaSharp).
/// </summary>
internal sealed class PdfPageRasterizer : IDisposable
{
    private readonly byte[] _pdfBytes;

    private PdfPageRasterizer(byte[] pdfBytes)
        => _pdfBytes = pdfBytes;

    /// <summary>Đọc tệp PDF vào bộ nhớ (PDFium — mở một lần, dùng nhiều trang).</summary>
    public static PdfPageRasterizer? TryOpen(string pdfPath, out string? error)
    {
        error = null;
        try
        {
            var bytes = File.ReadAllBytes(pdfPath);
            // An empty file is rejected here, so an instance always holds at least one byte.
            if (bytes.Length == 0)
            {
                error = "tệp PDF rỗng";
                return null;
            }

            return new PdfPageRasterizer(bytes);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>Render một trang (0-based) ra PNG. <paramref name="dpi"/> đã clamp 36–600.</summary>
    public PdfPageImage? RenderPage(
        int pageIndex,
        int dpi,
        string baseName,
        string outputDir,
        System.Threading.CancellationToken ct,
        out string? error)
    {
        error = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            // Out-of-range values are clamped rather than rejected: 1200 renders at 600, and 10
            // renders at 36.
            var scaled = Math.Clamp(dpi, 36, 600);

            var options = new RenderOptions(
                Dpi: scaled,
                WithAnnotations: true,
                WithFormFill: true,
                AntiAliasing: PdfAntiAliasing.All,
                BackgroundColor: SKColors.White);

            using var bitmap = Conversion.ToImage(_pdfBytes, pageIndex, options: options);

            var safeBase = baseName;
            // The file name uses the 1-based page number padded to four digits, so pageIndex 0
            // gives "name_p0001.png". An existing file with that name is overwritten.
            var path = Path.Combine(outputDir, $"{safeBase}_p{pageIndex + 1:D4}.png");

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var fs = File.Create(path);
            data.SaveTo(fs);

            return new PdfPageImage(path, pageIndex + 1, bitmap.Width, bitmap.Height);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    public void Dispose() { /* byte[] — không cần giữ native resource */ }
}
