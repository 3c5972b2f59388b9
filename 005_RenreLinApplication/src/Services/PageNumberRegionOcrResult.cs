using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;

namespace RenreLin.Application.Services;

/// <summary>
/// A band OCR run: the recognition result plus the page geometry the band was
/// rendered and OCR'd against. The composer needs this to map the band's local
/// y-coordinates back onto the full page.
/// </summary>
public sealed record PageNumberRegionOcrResult(OcrResult Result, int PageWidth, int PageHeight, int BandHeight)
{
    /// <summary>Band height as a fraction of page height (0 when the page height is not positive).</summary>
    public double BandRatio => PageHeight > 0 ? (double)BandHeight / PageHeight : 0;
}
