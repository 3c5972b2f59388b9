/*
 * Runs the export services on documents built by ServicesTestHost and opens the outputs with
 * PdfSharp and the Open XML SDK to check them. Most tests activate a trial, OCR a two-page
 * document in English, read each page's stored OCR result back and hand the list to ExportService,
 * as the processing screen does. Outputs land under exports, then the project code, then the batch
 * code. The checks cover page counts, a text layer on each PDF page, the Word text, one image per
 * page, the metadata file and the PDF/A title.
 */
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Tests;

/// <summary>
/// Sharing the OcrSearchTests collection makes xUnit run these tests one after another with those
/// tests, never in parallel.
/// </summary>
[Collection(nameof(OcrSearchTests))]
public class ExportTests : IDisposable
{
    private readonly ServicesTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private string ExportDir => Path.Combine(_host.Dir, "exports");

    /// <summary>A batch with one OCRed two-page document, as the processing screen leaves it.</summary>
    private async Task<(Project Project, Batch Batch, Document Document)> OcredDocumentAsync()
    {
        await _host.ActivateTrialAsync();
        var (project, batch, document) = await _host.CreateDocumentAsync();
        var pages = await _host.AddPagesAsync(batch, document,
            ServicesTestHost.DrawPage("Land use certificate"), ServicesTestHost.DrawPage("Cadastral map attached"));
        await _host.InScopeAsync(sp => sp.GetRequiredService<OcrService>()
            .RecognizeBatchAsync(pages, new OcrProfile { Languages = "eng" }, project.Code, document.Code));
        return (project, batch, document);
    }

    // The processing screen's export: each document with its pages' stored OCR results.
    private Task ExportAsync(Project project, Batch batch, Document document, ExportProfile profile) => _host.InScopeAsync(async sp =>
    {
        var ocr = sp.GetRequiredService<OcrService>();
        var results = new List<OcrResult>();
        foreach (var page in await sp.GetRequiredService<IPageRepository>().GetByDocumentIdAsync(document.Id))
            results.Add((await ocr.GetPageOcrResultAsync(page))!);
        await sp.GetRequiredService<ExportService>().ExportDocumentAsync(document.Id, profile, project.Code, batch.Code, ExportDir, results);
    });

    [Fact]
    public async Task Batch_exports_to_a_searchable_pdf_named_by_the_profile_and_to_excel()
    {
        var (project, batch, document) = await OcredDocumentAsync();

        await ExportAsync(project, batch, document, new ExportProfile { DocumentFormat = "SearchablePDF", ImageFormat = "None", MetadataFormat = "None" });
        var xlsx = await _host.InScopeAsync(sp => sp.GetRequiredService<ExportService>()
            .ExportBatchMetadataSummaryAsync(batch.Id, "xlsx", ExportDir, $"{batch.Code}_tong_hop"));

        // With no NamingTemplate the file is named project_batch_document and sits in the
        // project/batch subfolder.
        var pdfPath = Path.Combine(ExportDir, project.Code, batch.Code, $"{project.Code}_{batch.Code}_{document.Code}.pdf");
        using (var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.ReadOnly))
        {
            Assert.Equal(2, pdf.PageCount);
            // A /Font resource on every page is how the test detects that each page carries OCR
            // text, not just its image.
            Assert.All(pdf.Pages.Cast<PdfPage>(), p => Assert.NotNull(p.Elements.GetDictionary("/Resources")!.Elements.GetDictionary("/Font")));
        }
        using var sheet = SpreadsheetDocument.Open(xlsx, false);
        var rows = sheet.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>()
            .Select(r => r.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.InnerText).ToList()).ToList();
        Assert.Equal(new[] { "Mã tài liệu", "Tiêu đề", "Loại tài liệu", "Số trang", "Trạng thái" }, rows[0]);
        // Only columns 0, 1 and 3 of the first data row are checked: the code, the title and the
        // page count written as text.
        Assert.Equal(new[] { document.Code, document.Title, "2" }, new[] { rows[1][0], rows[1][1], rows[1][3] });
    }

    [Fact]
    public async Task Searchable_pdf_keeps_the_pages_that_have_no_ocr_result()
    {
        var (project, batch, document) = await _host.CreateDocumentAsync();
        await _host.AddPagesAsync(batch, document, ServicesTestHost.DrawPage("One"), ServicesTestHost.DrawPage("Two"));

        // A single empty OcrResult stands for two pages, so the export must still write both pages
        // when results are missing or too few.
        await _host.InScopeAsync(sp => sp.GetRequiredService<ExportService>().ExportDocumentAsync(document.Id,
            new ExportProfile { DocumentFormat = "SearchablePDF", ImageFormat = "None", MetadataFormat = "None" }, project.Code, batch.Code, ExportDir, [new OcrResult()]));

        using var pdf = PdfReader.Open(Path.Combine(ExportDir, project.Code, batch.Code, $"{project.Code}_{batch.Code}_{document.Code}.pdf"), PdfDocumentOpenMode.ReadOnly);
        Assert.Equal(2, pdf.PageCount);
    }

    [Fact]
    public async Task Word_export_carries_the_ocr_text_and_image_export_writes_one_file_a_page()
    {
        var (project, batch, document) = await OcredDocumentAsync();

        await ExportAsync(project, batch, document, new ExportProfile
        {
            DocumentFormat = "Word", ImageFormat = "TIFF", MetadataFormat = "JSON", NamingTemplate = "{DocumentCode}", ExportTxtFiles = true,
        });

        var dir = Path.Combine(ExportDir, project.Code, batch.Code);
        using (var docx = WordprocessingDocument.Open(Path.Combine(dir, $"{document.Code}.docx"), false))
            Assert.Contains("Cadastral map", docx.MainDocumentPart!.Document.Body!.InnerText);
        // The image, text and metadata names hard-code HS-01 and so rely on CreateDocumentAsync's
        // default document code; the docx name comes from document.Code through the {DocumentCode}
        // template.
        Assert.Equal(new[] { "HS-01_page001.tiff", "HS-01_page002.tiff" }, Directory.GetFiles(dir, "*.tiff").Select(Path.GetFileName).Order());
        Assert.Contains("Land use", await File.ReadAllTextAsync(Path.Combine(dir, "HS-01_page001.txt")));
        // The JSON metadata is an empty object because no metadata values were stored for this
        // document.
        Assert.Equal("{}", (await File.ReadAllTextAsync(Path.Combine(dir, "HS-01_metadata.json"))).Trim());
    }

    [Fact]
    public async Task Pdfa_export_of_the_pages_is_written()
    {
        var (_, batch, document) = await OcredDocumentAsync();
        var output = Path.Combine(ExportDir, "hoso_pdfa.pdf");

        await _host.InScopeAsync(async sp =>
        {
            var ocr = sp.GetRequiredService<OcrService>();
            var pages = await sp.GetRequiredService<IPageRepository>().GetByDocumentIdAsync(document.Id);
            var withOcr = new List<(Page, OcrResult)>();
            foreach (var page in pages) withOcr.Add((page, (await ocr.GetPageOcrResultAsync(page))!));
            // ExportPdfA1bAsync takes page and OCR pairs directly and writes to the given file,
            // bypassing the profile-driven folder layout.
            await sp.GetRequiredService<PdfExportService>().ExportPdfA1bAsync(withOcr, output, document.Title, "RenreLin");
        });

        using var pdf = PdfReader.Open(output, PdfDocumentOpenMode.ReadOnly);
        Assert.Equal(2, pdf.PageCount);
        Assert.Equal(document.Title, pdf.Info.Title);
    }
}
