/*
 * Checks the files that PdfGenerator, TiffGenerator, WordGenerator, ExcelDocumentGenerator and
 * PdfPageImageExtractor write, by reopening them with PdfSharp, ImageSharp and the Open XML SDK.
 * Input pages come from DrawPage, a white PNG with one black centre pixel, and OCR results come
 * from Ocr, one line of evenly spaced words. All files go into a temp folder made per test
 * instance and deleted on Dispose. Besides page and frame counts and extracted text, the tests
 * check PDF/A validation and XMP identity, Open XML validity, where the layout PDF places its
 * image, and the colours the extractor gives to ICC-based CMYK and indexed grey images.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RenreLin.Pdf.Tests;

public sealed class PdfOutputTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance; Dispose removes it along with everything written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("renrelin-pdf-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string DrawPage(string name, int width, int height)
    {
        var path = Path.Combine(_dir, name);
        using var image = new Image<Rgb24>(width, height, Color.White);
        // The single black pixel keeps the image from being blank.
        image[width / 2, height / 2] = Color.Black;
        image.SaveAsPng(path);
        return path;
    }

    private static OcrResult Ocr(params string[] words)
    {
        // Worked case for two words: the line is 200 wide at x 40, and the words are 90 wide at x
        // 40 and 140, all at y 60 with confidence 95.
        var line = new OcrLine { Text = string.Join(" ", words), X = 40, Y = 60, Width = 100 * words.Length, Height = 30, Confidence = 95 };
        for (int i = 0; i < words.Length; i++)
        {
            line.Words.Add(new OcrWord { Text = words[i], X = 40 + 100 * i, Y = 60, Width = 90, Height = 30, Confidence = 95 });
        }

        return new OcrResult
        {
            Success = true,
            FullText = line.Text,
            Blocks = [new OcrBlock { X = line.X, Y = line.Y, Width = line.Width, Height = line.Height, Lines = [line] }]
        };
    }

    [Fact]
    public void ImagePdf_HasOnePagePerImage()
    {
        var output = Path.Combine(_dir, "image.pdf");
        // The second page is turned 90 degrees; the page count must still equal the image count.
        new PdfGenerator().GenerateImagePdf([(DrawPage("a.png", 600, 800), 0), (DrawPage("b.png", 800, 600), 90)], output);

        using var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal(2, pdf.PageCount);
    }

    [Fact]
    public void SearchablePdf_CarriesOcrText()
    {
        var output = Path.Combine(_dir, "searchable.pdf");
        new PdfGenerator().GenerateSearchablePdf([(DrawPage("a.png", 600, 800), Ocr("Invoice", "Total"), 0)], output);

        var text = PdfTextExtractor.ExtractText(output);
        Assert.Contains("Invoice", text);
        Assert.Contains("Total", text);
    }

    [Fact]
    public void LayoutPdf_FitsImageToItsPage_AndDrawsMarkdownWhenOcrHasNoText()
    {
        var output = Path.Combine(_dir, "layout.pdf");
        // The OCR result is empty, so the markdown text must be what the page carries.
        new PdfGenerator().GenerateLayoutPdf([(DrawPage("a.png", 600, 800), new OcrResult(), "Markdown body", 0)], output, includeImages: true);

        Assert.Contains("Markdown body", PdfTextExtractor.ExtractText(output));
        using var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        // Reads the first content stream; TryUnfilter decompresses it so its operators can be
        // searched as Latin-1 text.
        var content = pdf.Pages[0].Contents.Elements.GetDictionary(0)!.Stream;
        content.TryUnfilter();
        Assert.Contains(" 0 0 cm /I0 Do", Encoding.Latin1.GetString(content.Value)); // image at the page origin, not shifted by A4 height
    }

    [Fact]
    public void LayoutAnalyzer_KeepsTitleAndSubjectAfterCompanyOnlyHeader()
    {
        // A first line holding only the company must not stop the next line from becoming the
        // title, or the line after it from becoming the subject.
        var layout = DocumentLayoutAnalyzer.Analyze("CÔNG TY ABC\nQUYẾT ĐỊNH\nVề việc bổ nhiệm cán bộ\nCăn cứ Luật Doanh nghiệp năm 2020");

        var title = Assert.Single(layout.Blocks, b => b.Kind == DocumentBlockKind.Title);
        Assert.Equal("QUYẾT ĐỊNH", title.Text);
        Assert.Equal("Về việc bổ nhiệm cán bộ", title.Subject);
    }

    [Fact]
    public void PdfA_PassesValidation_AndPlainPdfDoesNot()
    {
        var generator = new PdfGenerator();
        var pdfA = Path.Combine(_dir, "archive.pdf");
        var plain = Path.Combine(_dir, "plain.pdf");
        // The same kind of page is written once as PDF/A-1b and once as a plain image PDF, so that
        // their validation results can be compared.
        generator.GeneratePdfA1b([(DrawPage("a.png", 600, 800), Ocr("Archive"), 0)], pdfA, "Archive");
        generator.GenerateImagePdf([(DrawPage("b.png", 600, 800), 0)], plain);

        var (valid, errors) = PdfGenerator.ValidatePdfA(pdfA);
        Assert.True(valid, string.Join("; ", errors));
        using (var saved = PdfReader.Open(pdfA, PdfDocumentOpenMode.Import))
        {
            // The XMP metadata stream attached to the catalogue must name part 1 and conformance
            // B.
            var xmp = Encoding.UTF8.GetString(saved.Internals.Catalog.Elements.GetDictionary("/Metadata")!.Stream.Value);
            Assert.Contains("<pdfaid:part>1</pdfaid:part>", xmp);
            Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", xmp);
        }
        Assert.Contains("Archive", PdfTextExtractor.ExtractText(pdfA));
        // Item1 is the validity flag; the plain PDF must fail.
        Assert.False(PdfGenerator.ValidatePdfA(plain).Item1);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(90)]
    public void Tiff_HasOneFramePerPage(int secondRotation)
    {
        var output = Path.Combine(_dir, "pages.tiff");
        // A second page at 0 degrees and one at 90 degrees must both give two frames.
        new TiffGenerator().GenerateMultiPageTiff([(DrawPage("a.png", 300, 400), 0), (DrawPage("b.png", 300, 400), secondRotation)], output);

        using var tiff = Image.Load(output);
        Assert.Equal(2, tiff.Frames.Count);
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 2)]
    public async Task Word_HoldsEachPageText_AndImagesWhenAsked(bool includeImages, int expectedImages)
    {
        var output = Path.Combine(_dir, "out", "doc.docx");
        var pages = new List<(string ImagePath, OcrResult? Ocr, string? Text, int Rotation)>
        {
            (DrawPage("a.png", 600, 800), Ocr("Contract", "Alpha"), null, 0),
            (DrawPage("b.png", 600, 800), null, "Second page body", 90),
        };

        // With includeImages, each of the two pages adds one image part, otherwise none. Page
        // one's text comes from its OCR result, and page two's from its plain text.
        var written = await new WordGenerator(null, null).GenerateDocxFromPdfWorkflowAsync(pages, output, "Doc", includeImages);

        using var docx = WordprocessingDocument.Open(written, false);
        var text = docx.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("Contract", text);
        Assert.Contains("Alpha", text);
        Assert.Contains("Second page body", text);
        Assert.Equal(expectedImages, docx.MainDocumentPart.ImageParts.Count());
        Assert.Empty(new OpenXmlValidator().Validate(docx));
    }

    [Fact]
    public void Excel_HasARowPerPage()
    {
        var output = Path.Combine(_dir, "ocr.xlsx");
        // Each tuple is a page number, an OCR result and a fallback text; page two has no OCR, so
        // its text comes from the string.
        new ExcelDocumentGenerator().GenerateOcrExcel([(1, Ocr("Receipt"), null), (2, null, "Raw second")], output, "Ocr");

        using var xlsx = SpreadsheetDocument.Open(output, false);
        var rows = xlsx.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().ToList();
        // One header row plus one row per page; a row's inner text joins its cells, page number
        // first and then the text.
        Assert.Equal(3, rows.Count);
        Assert.Equal("1Receipt", rows[1].InnerText);
        Assert.Equal("2Raw second", rows[2].InnerText);
        Assert.Empty(new OpenXmlValidator().Validate(xlsx));
    }

    [Fact]
    public void PageImageExtractor_TurnsTwoPagePdfIntoTwoImages()
    {
        var pdfPath = Path.Combine(_dir, "two.pdf");
        // Two-page PDF whose first page holds an image and whose second has only a vector
        // rectangle, so the extractor must also write a file for a page with no embedded image.
        using (var pdf = new PdfDocument())
        {
            using (var image = XImage.FromFile(DrawPage("a.png", 300, 400)))
            using (var gfx = XGraphics.FromPdfPage(pdf.AddPage()))
            {
                gfx.DrawImage(image, 0, 0, 300, 400);
            }

            using (var gfx = XGraphics.FromPdfPage(pdf.AddPage()))
            {
                gfx.DrawRectangle(XBrushes.Black, 50, 50, 100, 100);
            }

            pdf.Save(pdfPath);
        }

        var result = PdfPageImageExtractor.ExtractPageImages(pdfPath, Path.Combine(_dir, "pages"), rasterizeDpi: 72);

        Assert.True(result.Success, result.FailureReason);
        Assert.Equal(2, result.Pages.Count);
        Assert.All(result.Pages, p => Assert.True(File.Exists(p.FilePath)));
    }

    [Fact]
    public void PageImageExtractor_GivesIccCmykAndIndexedGrayImagesTheirColours()
    {
        // ICC-based space with four components and an empty profile: the pixel 255,0,0,0 is full
        // cyan, expected back as RGB 0,255,255.
        Assert.Equal(new Rgb24(0, 255, 255), ExtractCentre(pdf => new PdfArray(pdf, new PdfName("/ICCBased"), Indirect(pdf, [], 4)), [255, 0, 0, 0]));
        // Indexed over DeviceGray with highest index 1 and lookup 255,0: pixel index 0 maps to
        // grey 255, so white.
        Assert.Equal(new Rgb24(255, 255, 255), ExtractCentre(pdf => new PdfArray(pdf, new PdfName("/Indexed"), new PdfName("/DeviceGray"), new PdfInteger(1), Indirect(pdf, [255, 0])), [0]));
    }

    /// <summary>
    /// Builds a stream object, sets /N only when components is given, registers the object in the
    /// document and returns its indirect reference.
    /// </summary>
    private static PdfReference Indirect(PdfDocument pdf, byte[] data, int? components = null)
    {
        var stream = new PdfDictionary(pdf);
        if (components != null) stream.Elements["/N"] = new PdfInteger(components.Value);
        stream.CreateStream(data);
        pdf.Internals.AddObject(stream);
        return stream.Reference!;
    }

    // One 60x60 8-bit image filling a 72x72 pt page; returns the colour at the centre of the page image extracted from it
    private Rgb24 ExtractCentre(Func<PdfDocument, PdfItem> colorSpace, byte[] pixel)
    {
        var pdfPath = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".pdf");
        using (var pdf = new PdfDocument())
        {
            var page = pdf.AddPage();
            page.Width = XUnitPt.FromPoint(72);
            page.Height = XUnitPt.FromPoint(72);
            // 3600 copies of the pixel bytes fill the 60 by 60 image.
            var image = Indirect(pdf, Enumerable.Repeat(pixel, 60 * 60).SelectMany(p => p).ToArray());
            var dictionary = (PdfDictionary)image.Value;
            dictionary.Elements["/Subtype"] = new PdfName("/Image");
            dictionary.Elements["/Width"] = new PdfInteger(60);
            dictionary.Elements["/Height"] = new PdfInteger(60);
            dictionary.Elements["/BitsPerComponent"] = new PdfInteger(8);
            dictionary.Elements["/ColorSpace"] = colorSpace(pdf);
            var xObjects = new PdfDictionary(pdf);
            xObjects.Elements["/Im0"] = image;
            page.Resources.Elements["/XObject"] = xObjects;
            // The matrix 72 0 0 72 0 0 scales the unit image square to the whole 72 pt page, so
            // the page centre is the image centre.
            page.Contents.CreateSingleContent().Stream.Value = Encoding.ASCII.GetBytes("q 72 0 0 72 0 0 cm /Im0 Do Q");
            pdf.Save(pdfPath);
        }

        var result = PdfPageImageExtractor.ExtractPageImages(pdfPath, Path.Combine(_dir, "pages"), rasterizeDpi: 72);
        Assert.True(result.Success, result.FailureReason);
        // Loads the first extracted page image, whose centre pixel is returned.
        using var extracted = Image.Load<Rgb24>(result.Pages[0].FilePath);
        return extracted[extracted.Width / 2, extracted.Height / 2];
    }

    [Fact]
    public async Task PdfToWord_WithoutPdf2Docx_FailsWithMessage()
    {
        var converter = new Pdf2DocxConverter();
        // The test requires that no pdf2docx engine is found, so conversion must throw an
        // InvalidOperationException naming pdf2docx.
        Assert.False(converter.IsExternalEngineAvailable());

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new WordGenerator(converter).ConvertPdfFileToDocxAsync(Path.Combine(_dir, "in.pdf"), Path.Combine(_dir, "out.docx")));
        Assert.Contains("pdf2docx", ex.Message);
    }
}
