using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging;
using RenreLin.Ocr.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace RenreLin.Pdf;

/// <summary>
/// Writes Word (.docx) documents from OCR'd pages (layout rebuilt by <see cref="DocumentLayoutBuilder"/>),
/// and converts PDF files to Word through an <see cref="IPdfToWordConverter"/>.
/// </summary>
public class WordGenerator
{
    /// <summary>
    /// 914400 EMU per inch, so the 6-inch cap is 5,486,400 EMU.
    /// </summary>
    private const long EmuPerInch = 914400;
    private const long MaxImageWidthEmu = 6 * EmuPerInch;

    private readonly IPdfToWordConverter? _converter;
    private readonly ILogger<WordGenerator>? _logger;

    public WordGenerator(IPdfToWordConverter? converter = null, ILogger<WordGenerator>? logger = null)
    {
        _converter = converter;
        _logger = logger;
    }

    public Task<string> GenerateDocxFromPdfWorkflowAsync(
        IReadOnlyList<(string ImagePath, OcrResult? Ocr, string? Text, int Rotation)> pages,
        string outputPath,
        string title,
        bool includeOriginalImages = false,
        CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // GetFullPath makes a bare file name resolve to the current directory, so
            // GetDirectoryName never returns an empty string here.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

            using var document = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
            document.PackageProperties.Title = title;
            var mainPart = document.AddMainDocumentPart();
            var body = new Body();
            mainPart.Document = new Document(body);

            for (int i = 0; i < pages.Count; i++)
            {
                // Cancellation is checked once per page. A page already being written finishes
                // before the exception is thrown.
                ct.ThrowIfCancellationRequested();
                var (imagePath, ocr, text, rotation) = pages[i];

                // A break goes before every page except the first, so the document never ends with
                // an empty page.
                if (i > 0)
                {
                    body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
                }

                if (includeOriginalImages && File.Exists(imagePath))
                {
                    // i + 1 serves as the drawing id. It stays unique because each page adds at
                    // most one image.
                    body.Append(BuildImageParagraph(mainPart, imagePath, rotation, (uint)(i + 1)));
                }

                var layout = DocumentLayoutBuilder.Build(ocr, text);
                // An empty layout only logs a warning. The page keeps its break and optional
                // image, so page positions still line up with the source.
                if (layout.IsEmpty)
                {
                    _logger?.LogWarning("Page {Page} of '{Title}' has no OCR text", i + 1, title);
                }

                foreach (var block in layout.Blocks)
                {
                    AppendBlock(body, block);
                }
            }

            _logger?.LogInformation("Word document written: {Path} ({Count} pages)", outputPath, pages.Count);
            return outputPath;
        }, ct);
    }

    public Task<string> ConvertPdfFileToDocxAsync(string pdfPath, string docxPath, bool includeOriginalImages = false)
    {
        if (_converter == null)
        {
            throw new InvalidOperationException("Chưa cấu hình bộ chuyển đổi PDF sang Word.");
        }

        _logger?.LogInformation("Converting {Pdf} to Word with {Engine}", pdfPath, _converter.EngineName);
        // The converter's flag is the inverse of includeOriginalImages.
        return _converter.ConvertPdfToDocxAsync(pdfPath, docxPath, removeImages: !includeOriginalImages);
    }

    private static void AppendBlock(Body body, DocumentBlock block)
    {
        switch (block.Kind)
        {
            case DocumentBlockKind.Header2Columns:
            case DocumentBlockKind.Footer2Columns:
                // The shorter column is padded with empty strings so every row has two cells. For
                // example, 3 left lines and 2 right lines give 3 rows, and the last right cell is
                // empty.
                var rowCount = Math.Max(block.Left.Count, block.Right.Count);
                var rows = Enumerable.Range(0, rowCount)
                    .Select(r => (IReadOnlyList<string>)[r < block.Left.Count ? block.Left[r] : string.Empty, r < block.Right.Count ? block.Right[r] : string.Empty]);
                body.Append(BuildTable(rows, borderless: true));
                // An empty paragraph keeps this table from joining an adjacent table in Word and
                // separates it from the following text.
                body.Append(new Paragraph());
                break;

            case DocumentBlockKind.Title:
                body.Append(BuildParagraph(block.Text, bold: true, center: true));
                if (!string.IsNullOrWhiteSpace(block.Subject))
                {
                    body.Append(BuildParagraph(block.Subject, bold: true, center: true));
                }
                break;

            case DocumentBlockKind.Heading:
                body.Append(BuildParagraph(block.Text, bold: true));
                break;

            case DocumentBlockKind.Table:
                if (block.Rows.Count > 0)
                {
                    body.Append(BuildTable(block.Rows, block.Borderless));
                    body.Append(new Paragraph());
                }
                break;

            default:
                if (!string.IsNullOrWhiteSpace(block.Text))
                {
                    body.Append(BuildParagraph(block.Text));
                }
                break;
        }
    }

    private static Paragraph BuildParagraph(string text, bool bold = false, bool center = false)
    {
        var run = new Run();
        if (bold)
        {
            run.Append(new RunProperties(new Bold()));
        }

        // "\r\n" is listed before "\r" and "\n" so that a CRLF produces one line break, not two.
        var lines = DocumentLayoutBuilder.NormalizeVietnameseOcrText(text).Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                run.Append(new Break());
            }

            // Preserve keeps leading, trailing and repeated spaces, which Word would otherwise
            // collapse.
            run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }

        var paragraph = new Paragraph(run);
        if (center)
        {
            // ParagraphProperties must be the paragraph's first child, so it is prepended after
            // the run already exists.
            paragraph.PrependChild(new ParagraphProperties(new Justification { Val = JustificationValues.Center }));
        }

        return paragraph;
    }

    private static Table BuildTable(IEnumerable<IReadOnlyList<string>> rows, bool borderless)
    {
        var table = new Table();
        if (!borderless)
        {
            // Border size is in eighths of a point, so 4 draws half-point lines.
            table.Append(new TableProperties(new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
        }

        foreach (var row in rows)
        {
            // Rows can have different cell counts. Null cells become empty paragraphs.
            table.Append(new TableRow(row.Select(cell => new TableCell(BuildParagraph(cell ?? string.Empty)))));
        }

        return table;
    }

    private static Paragraph BuildImageParagraph(MainDocumentPart mainPart, string imagePath, int rotation, uint id)
    {
        using var image = Image.Load(imagePath);
        if (rotation != 0)
        {
            // Unlike TiffGenerator, this path passes the raw angle through, so any number of
            // degrees is applied.
            image.Mutate(ctx => ctx.Rotate(rotation));
        }

        // The image is always re-encoded as PNG, whatever its source format.
        var imagePart = mainPart.AddImagePart(ImagePartType.Png);
        using (var stream = imagePart.GetStream())
        {
            image.SaveAsPng(stream);
        }

        // A resolution of 1 or less is treated as missing, and 96 dpi is used instead.
        double dpi = image.Metadata.HorizontalResolution > 1 ? image.Metadata.HorizontalResolution : 96;
        // Example: 2480 px at 300 dpi is 8.27 in, which is capped at 5,486,400 EMU. A height of
        // 3508 px then gives cy = 5,486,400 × 3508 / 2480 = 7,760,601 EMU. Multiplying before
        // dividing keeps the aspect ratio exact in integer math.
        long cx = Math.Min(MaxImageWidthEmu, (long)(image.Width / dpi * EmuPerInch));
        long cy = cx * image.Height / image.Width;
        var name = Path.GetFileName(imagePath);

        var drawing = new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = id, Name = name },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = 0U, Name = name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = mainPart.GetIdOfPart(imagePart) },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });

        return new Paragraph(new Run(drawing));
    }
}
