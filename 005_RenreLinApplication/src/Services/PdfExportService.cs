using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;
namespace RenreLin.Application.Services;
/// <summary>
/// Application service for PDF document generation and compliant compilation.
/// Orchestrates the document composer and storage services.
/// </summary>
public class PdfExportService
{
    private readonly IPageRepository _pageRepository;
    private readonly IStorageService _storageService;
    private readonly RenreLin.Pdf.PdfGenerator _pdfGenerator;

    public PdfExportService(
        IPageRepository pageRepository,
        IStorageService storageService,
        RenreLin.Pdf.PdfGenerator pdfGenerator)
    {
        _pageRepository = pageRepository;
        _storageService = storageService;
        _pdfGenerator = pdfGenerator;
    }

    /// <summary>
    /// Generates an image-only PDF from the specified scanned pages.
    /// </summary>
    public async Task<string> ExportImagePdfAsync(
        IReadOnlyList<Page> pages,
        string outputPath,
        System.Threading.CancellationToken ct = default)
    {
        // Pages are sorted by PageNumber, so the order of the caller's list never decides page
        // order. OrderBy is stable, so pages with equal numbers keep their input order. The
        // processed image is used when set, otherwise the original.
        var imagePaths = pages
            .OrderBy(p => p.PageNumber)
            .Select(p => (p.ProcessedFilePath ?? p.OriginalFilePath, p.Rotation))
            .ToList();

        // The generator call is synchronous, so it runs on the thread pool. The token only keeps
        // it from starting; once it is running, generation is not interrupted.
        return await Task.Run(() => _pdfGenerator.GenerateImagePdf(imagePaths, outputPath), ct);
    }

    /// <summary>
    /// Generates a searchable PDF combining scanned image backgrounds with invisible OCR text overlays.
    /// </summary>
    public async Task<string> ExportSearchablePdfAsync(
        IReadOnlyList<(Page Page, OcrResult OcrResult)> pagesWithOcr,
        string outputPath,
        System.Threading.CancellationToken ct = default)
    {
        // This uses the same ordering and path fallback as the image export. Each OCR result stays
        // paired with its page, so text overlays land on the right image.
        var data = pagesWithOcr
            .OrderBy(p => p.Page.PageNumber)
            .Select(p => (p.Page.ProcessedFilePath ?? p.Page.OriginalFilePath, p.OcrResult, p.Page.Rotation))
            .ToList();

        return await Task.Run(() => _pdfGenerator.GenerateSearchablePdf(data, outputPath), ct);
    }

    /// <summary>
    /// Generates a fully compliant PDF/A-1b document with embedded ICC color profiles,
    /// metadata XMP streams, embedded fonts, and invisible OCR text layers.
    /// </summary>
    public async Task<string> ExportPdfA1bAsync(
        IReadOnlyList<(Page Page, OcrResult OcrResult)> pagesWithOcr,
        string outputPath,
        string? title = null,
        string? creator = null,
        System.Threading.CancellationToken ct = default)
    {
        var data = pagesWithOcr
            .OrderBy(p => p.Page.PageNumber)
            .Select(p => (p.Page.ProcessedFilePath ?? p.Page.OriginalFilePath, p.OcrResult, p.Page.Rotation))
            .ToList();

        return await Task.Run(() => _pdfGenerator.GeneratePdfA1b(data, outputPath, title, creator), ct);
    }
}
