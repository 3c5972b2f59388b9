using PdfSharp.Pdf;
using PDFtoImage;
using SkiaSharp;

namespace RenreLin.Pdf;

/// <summary>
/// Represents a successfully rendered PDF page.
/// </summary>
public sealed record PdfPageImage(string FilePath, int PageNumber, int Width, int Height);

/// <summary>
/// Provides status and detailed rasterization results for a PDF document.
/// </summary>
public sealed class PdfPageExtractionResult
{
    public int TotalPages { get; set; }
    public int RasterizedPageCount { get; set; }
    public List<PdfPageImage> Pages { get; } = new();
    public string? FailureReason { get; set; }
    /// <summary>
    /// True whenever at least one page image exists, even if FailureReason is set; an empty list
    /// means failure.
    /// </summary>
    public bool Success => Pages.Count > 0;
}
