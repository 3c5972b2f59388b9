using System.Collections.Concurrent;
using System.Security;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Fonts;
using SixLabors.ImageSharp;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Pdf;

/// <summary>
/// Generates PDF documents from OCR results and merges multiple PDFs.
/// Supports two modes:
/// 1. Image-based: Creates a PDF with each page as an image (preserves original format).
/// 2. Searchable PDF: Embeds OCR text as an invisible text layer.
/// </summary>
public class PdfGenerator
{
    /// <summary>
    /// Static constructor: Configures the default system font resolver for PDFSharp.
    /// </summary>
    static PdfGenerator()
    {
        try
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new SystemFontResolver();
            }
        }
        catch
        {
            // Already configured or platform restriction loaded elsewhere
        }
    }

    /// <summary>
    /// Generates a PDF from a list of image file paths (one per page).
    /// Preserves the original page dimensions.
    /// </summary>
    /// <param name="pages">Ordered list of (imagePath, rotation) tuples.</param>
    /// <param name="outputPath">Output PDF file path.</param>
    /// <returns>The output PDF path.</returns>
    public string GenerateImagePdf(IReadOnlyList<(string ImagePath, int Rotation)> pages, string outputPath)
    {
        // Create directory for output if needed
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using var document = new PdfDocument();
        document.Info.Title = Path.GetFileNameWithoutExtension(outputPath);
        document.Info.Creator = "RenreLin Document Digitization";

        // Keep track of temporary files to clean up after PDF save
        var tempFilesToDelete = new List<string>();

        try
        {
            for (int i = 0; i < pages.Count; i++)
            {
                var (imagePath, rotation) = pages[i];

                // Load image using SixLabors (handling unsupported BMP/TIFF/WEBP) and get dimensions
                try
                {
                    using var xImage = LoadCompatibleXImage(imagePath, tempFilesToDelete);

                    // Create a page with same dimensions as the image (in points)
                    var pdfPage = document.AddPage();

                    pdfPage.Width = XUnitPt.FromPoint(xImage.PointWidth);
                    pdfPage.Height = XUnitPt.FromPoint(xImage.PointHeight);
                    using var gfx = XGraphics.FromPdfPage(pdfPage);

                    if (rotation != 0)
                    {
                        pdfPage.Rotate = rotation;
                    }

                    // Draw image to fill the entire page
                    gfx.DrawImage(xImage, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Lỗi xuất trang {i + 1} ({Path.GetFileName(imagePath)}): {ex.Message}", ex);
                }
            }

            document.Save(outputPath);
        }
        finally
        {
            CleanupTempFiles(tempFilesToDelete);
        }

        return outputPath;
    }

    /// <summary>
    /// Generates a searchable PDF: each page has the original image as background
    /// with an invisible text layer of OCR'd text, making it searchable and copy-able.
    /// </summary>
    /// <param name="pages">Ordered list of (imagePath, ocrResult, rotation) tuples.</param>
    /// <param name="outputPath">Output PDF file path.</param>
    /// <returns>The output PDF path.</returns>
    public string GenerateSearchablePdf(IReadOnlyList<(string ImagePath, OcrResult OcrResult, int Rotation)> pages, string outputPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using var document = new PdfDocument();
        document.Info.Title = Path.GetFileNameWithoutExtension(outputPath);
        document.Info.Creator = "RenreLin Document Digitization";

        // Keep track of temporary files
        var tempFilesToDelete = new List<string>();

        try
        {
            for (int i = 0; i < pages.Count; i++)
            {
                var (imagePath, ocrResult, rotation) = pages[i];

                // Load image safely and get dimension
                try
                {
                    using var xImage = LoadCompatibleXImage(imagePath, tempFilesToDelete);

                    var pdfPage = document.AddPage();

                    pdfPage.Width = XUnitPt.FromPoint(xImage.PointWidth);
                    pdfPage.Height = XUnitPt.FromPoint(xImage.PointHeight);
                    using var gfx = XGraphics.FromPdfPage(pdfPage);

                    if (rotation != 0)
                    {
                        pdfPage.Rotate = rotation;
                    }

                    // Draw the original image as background
                    gfx.DrawImage(xImage, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);

                    // If OCR succeeded, add an invisible text layer with searchable content
                    if (ocrResult != null && ocrResult.Success && ocrResult.Blocks?.Count > 0)
                    {
                        AddInvisibleTextLayer(gfx, ocrResult, xImage.PixelWidth, xImage.PixelHeight,
                            pdfPage.Width.Point, pdfPage.Height.Point);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Lỗi xuất trang {i + 1} ({Path.GetFileName(imagePath)}): {ex.Message}", ex);
                }
            }

            document.Save(outputPath);
        }
        finally
        {
            CleanupTempFiles(tempFilesToDelete);
        }

        return outputPath;
    }

    /// <summary>
    /// Generates a layout-retained PDF from OCR data, where each word or line is placed at its exact coordinates.
    /// If includeImages is true, each page includes the original image as a background layer underneath the words.
    /// </summary>
    public string GenerateLayoutPdf(IReadOnlyList<(string ImagePath, OcrResult? OcrResult, string? MarkdownText, int Rotation)> pages, string outputPath, bool includeImages = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using var document = new PdfDocument();
        document.Info.Title = Path.GetFileNameWithoutExtension(outputPath);
        document.Info.Creator = "RenreLin Document Digitization (PDF to Word Engine)";

        var tempFilesToDelete = new List<string>();

        try
        {
            for (int i = 0; i < pages.Count; i++)
            {
                var (imagePath, ocrResult, markdownText, rotation) = pages[i];

                var pdfPage = document.AddPage();

                double pageWidthPoints = 595.0;  // Default A4 width in points
                double pageHeightPoints = 842.0; // Default A4 height in points
                int pixelWidth = 0;
                int pixelHeight = 0;
                XImage? xImage = null;

                if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
                {
                    try
                    {
                        xImage = LoadCompatibleXImage(imagePath, tempFilesToDelete);
                        pageWidthPoints = xImage.PointWidth;
                        pageHeightPoints = xImage.PointHeight;
                        pixelWidth = xImage.PixelWidth;
                        pixelHeight = xImage.PixelHeight;
                    }
                    catch (Exception)
                    {
                        // Fallback to default page dimensions if image is corrupted or unsupported
                    }
                }

                pdfPage.Width = XUnitPt.FromPoint(pageWidthPoints);
                pdfPage.Height = XUnitPt.FromPoint(pageHeightPoints);
                using var gfx = XGraphics.FromPdfPage(pdfPage);

                using (xImage)
                {
                    if (includeImages && xImage != null)
                    {
                        try
                        {
                            gfx.DrawImage(xImage, 0, 0, pageWidthPoints, pageHeightPoints);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                if (rotation != 0)
                {
                    pdfPage.Rotate = rotation;
                }

                var textBrush = includeImages ? new XSolidBrush(XColor.FromArgb(0, 0, 0, 0)) : (XBrush)XBrushes.Black;
                AddLayoutTextLayer(gfx, ocrResult, markdownText, pixelWidth, pixelHeight, pageWidthPoints, pageHeightPoints, textBrush);
            }

            document.Save(outputPath);
        }
        finally
        {
            CleanupTempFiles(tempFilesToDelete);
        }

        return outputPath;
    }

    /// <summary>
    /// Loads an image file into an XImage. Handles ImageSharp transcoding for unsupported file formats (BMP, TIFF, WEBP, GIF).
    /// </summary>
    private static XImage LoadCompatibleXImage(string imagePath, List<string> tempFiles)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            throw new FileNotFoundException($"Không tìm thấy tệp ảnh: '{imagePath}'", imagePath);
        }

        string ext = Path.GetExtension(imagePath).ToLowerInvariant();
        bool isUnsupported = ext == ".bmp" || ext == ".tiff" || ext == ".tif" || ext == ".webp" || ext == ".gif";

        if (isUnsupported)
        {
            return ConvertWithImageSharp(imagePath, tempFiles);
        }

        try
        {
            return XImage.FromFile(imagePath);
        }
        catch (Exception)
        {
            // Auto-fallback for any formats PDFSharp might fail to decode
            return ConvertWithImageSharp(imagePath, tempFiles);
        }
    }

    /// <summary>
    /// Decodes the source image using SixLabors.ImageSharp, re-encodes it to JPEG (or PNG if JPEG fails/has alpha),
    /// saves it to a temp file, adds to tempFiles for cleanup, and returns the loaded XImage.
    /// </summary>
    private static XImage ConvertWithImageSharp(string imagePath, List<string> tempFiles)
    {
        string filename = Path.GetFileName(imagePath);
        Exception? error;

        // Try converting to JPEG first
        try
        {
            string tempJpegPath = Path.Combine(Path.GetTempPath(), $"renrelin_pdf_{Guid.NewGuid():N}.jpg");
            using (var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var img = SixLabors.ImageSharp.Image.Load(fs))
            {
                var encoder = new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 95 };
                img.SaveAsJpeg(tempJpegPath, encoder);
            }

            tempFiles.Add(tempJpegPath);
            return XImage.FromFile(tempJpegPath);
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // JPEG failed, try converting to PNG
        try
        {
            string tempPngPath = Path.Combine(Path.GetTempPath(), $"renrelin_pdf_{Guid.NewGuid():N}.png");
            using (var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var img = SixLabors.ImageSharp.Image.Load(fs))
            {
                img.SaveAsPng(tempPngPath);
            }

            tempFiles.Add(tempPngPath);
            return XImage.FromFile(tempPngPath);
        }
        catch (Exception ex)
        {
            error ??= ex;
        }

        // Both failed, throw detailed exception
        throw new InvalidOperationException($"Tệp '{filename}' không phải định dạng hình ảnh hợp lệ hoặc đã bị lỗi ({error?.Message ?? "Không xác định"}).", error);
    }

    /// <summary>
    /// Cleans up any temporary files created during image conversion.
    /// </summary>
    private static void CleanupTempFiles(List<string> tempFiles)
    {
        foreach (var tempFile in tempFiles)
        {
            try
            {
                File.Delete(tempFile);
            }
            catch
            {
                // Ignore cleanup failures (file will be cleaned by OS eventually)
            }
        }
    }

    /// <summary>
    /// Adds an invisible text layer over each page based on OCR word bounding boxes.
    /// The text is drawn with a fully transparent brush, making it selectable/copyable
    /// but visually invisible, overlaid on the original page image.
    /// </summary>
    private void AddInvisibleTextLayer(XGraphics gfx, OcrResult ocrResult, int imageWidth, int imageHeight,
        double pageWidth, double pageHeight)
    {
        // Scale factors to map OCR pixel coordinates to PDF points
        double scaleX = pageWidth / imageWidth;
        double scaleY = pageHeight / imageHeight;

        var invisibleBrush = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0)); // Transparent

        foreach (var block in ocrResult.Blocks)
        {
            foreach (var line in block.Lines)
            {
                foreach (var word in line.Words)
                {
                    if (string.IsNullOrWhiteSpace(word.Text))
                        continue;

                    // Map coordinates from image pixels to page points (both top-left origin)
                    double x = word.X * scaleX;
                    double y = word.Y * scaleY;

                    // Calculate font size based on word height to make it selectable in correct boundaries
                    double mappedHeight = word.Height * scaleY;
                    double fontSize = Math.Max(4, mappedHeight * 0.85);

                    try
                    {
                        var font = new XFont("Arial", fontSize);
                        gfx.DrawString(word.Text, font, invisibleBrush, x, y + mappedHeight);
                    }
                    catch
                    {
                        // If the specific font is unavailable, gracefully ignore to prevent crash
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a layout-preserving text layer to a PDF page. Aligns OCR text perfectly with source image coordinates.
    /// </summary>
    private static void AddLayoutTextLayer(
        XGraphics gfx,
        OcrResult? ocrResult,
        string? fallbackText,
        int imageWidth,
        int imageHeight,
        double pageWidth,
        double pageHeight,
        XBrush textBrush)
    {
        if (ocrResult != null && ocrResult.Success && ocrResult.Blocks != null && ocrResult.Blocks.Count > 0 && imageWidth > 0 && imageHeight > 0)
        {
            double scaleX = pageWidth / imageWidth;
            double scaleY = pageHeight / imageHeight;

            foreach (var block in ocrResult.Blocks)
            {
                foreach (var line in block.Lines)
                {
                    // Render word-by-word to perfectly preserve coordinates and table cell placement
                    if (line.Words.Count > 0)
                    {
                        foreach (var word in line.Words)
                        {
                            if (string.IsNullOrWhiteSpace(word.Text)) continue;

                            double wordX = word.X * scaleX;
                            double wordY = word.Y * scaleY;
                            double wordH = word.Height * scaleY;

                            // Highly readable font size proportional to line box height
                            double fontSize = Math.Max(7.0, Math.Min(36.0, wordH * 0.85));

                            try
                            {
                                var font = new XFont("Times New Roman", fontSize);
                                gfx.DrawString(word.Text, font, textBrush, wordX, wordY + wordH);
                            }
                            catch
                            {
                                try
                                {
                                    var defaultFont = new XFont("Arial", fontSize);
                                    gfx.DrawString(word.Text, defaultFont, textBrush, wordX, wordY + wordH);
                                }
                                catch { }
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(line.Text))
                    {
                        double lineX = line.X * scaleX;
                        double lineY = line.Y * scaleY;
                        double lineH = line.Height * scaleY;
                        double fontSize = Math.Max(7.0, Math.Min(36.0, lineH * 0.85));

                        try
                        {
                            var font = new XFont("Times New Roman", fontSize);
                            gfx.DrawString(line.Text, font, textBrush, lineX, lineY + lineH);
                        }
                        catch { }
                    }
                }
            }
            return;
        }

        // Fallback to drawing simple vertical line-by-line text if bounding boxes are missing or OCR failed
        string? textToDraw = string.IsNullOrWhiteSpace(ocrResult?.FullText) ? fallbackText : ocrResult!.FullText;
        if (string.IsNullOrWhiteSpace(textToDraw))
            return;

        var lines = textToDraw.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        double marginX = 54.0; // 0.75 inch margin
        double marginY = 54.0;
        double lineHeight = 16.0;

        var defaultFontStyle = new XFont("Times New Roman", 13.0);
        double currentY = marginY;

        foreach (var lineStr in lines)
        {
            string trimmed = lineStr.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                currentY += (lineHeight * 0.6);
                continue;
            }

            if (currentY + lineHeight > pageHeight - marginY)
            {
                break;
            }

            try
            {
                gfx.DrawString(trimmed, defaultFontStyle, textBrush, marginX, currentY);
            }
            catch { }

            currentY += lineHeight;
        }
    }

    /// <summary>
    /// Merges multiple PDF files into a single PDF document.
    /// </summary>
    /// <param name="inputPaths">Ordered list of PDF paths to merge.</param>
    /// <param name="outputPath">Output merged PDF path.</param>
    /// <returns>The output merged PDF path.</returns>
    public string MergePdfs(IReadOnlyList<string> inputPaths, string outputPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using var outputDoc = new PdfDocument();

        foreach (var inputPath in inputPaths)
        {
            using var inputDoc = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
            for (int i = 0; i < inputDoc.PageCount; i++)
            {
                outputDoc.AddPage(inputDoc.Pages[i]);
            }
        }

        outputDoc.Save(outputPath);
        return outputPath;
    }

    /// <summary>
    /// Generates a searchable archival PDF (PDF/A-1b style): page images with an invisible OCR text layer,
    /// an sRGB output intent and XMP identification metadata.
    /// </summary>
    /// <param name="pages">Ordered list of (imagePath, ocrResult, rotation) tuples.</param>
    /// <param name="outputPath">Output PDF file path.</param>
    /// <param name="title">Document title; defaults to the output file name.</param>
    /// <param name="creator">Document creator; a default is used when omitted.</param>
    /// <returns>The output PDF path.</returns>
    public string GeneratePdfA1b(IReadOnlyList<(string ImagePath, OcrResult OcrResult, int Rotation)> pages, string outputPath, string? title = null, string? creator = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using var document = new PdfDocument();
        string documentTitle = title ?? Path.GetFileNameWithoutExtension(outputPath);
        document.Info.Title = documentTitle;
        document.Info.Creator = creator ?? "RenreLin Document Archival (ISO 19005-1:2005)";

        var tempFilesToDelete = new List<string>();

        try
        {
            for (int i = 0; i < pages.Count; i++)
            {
                var (imagePath, ocrResult, rotation) = pages[i];

                try
                {
                    using var xImage = LoadCompatibleXImage(imagePath, tempFilesToDelete);

                    var pdfPage = document.AddPage();

                    pdfPage.Width = XUnitPt.FromPoint(xImage.PointWidth);
                    pdfPage.Height = XUnitPt.FromPoint(xImage.PointHeight);
                    using var gfx = XGraphics.FromPdfPage(pdfPage);

                    if (rotation != 0)
                    {
                        pdfPage.Rotate = rotation;
                    }

                    gfx.DrawImage(xImage, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);

                    if (ocrResult != null && ocrResult.Success && ocrResult.Blocks?.Count > 0)
                    {
                        AddInvisibleTextLayer(gfx, ocrResult, xImage.PixelWidth, xImage.PixelHeight,
                            pdfPage.Width.Point, pdfPage.Height.Point);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Lỗi xuất trang {i + 1} ({Path.GetFileName(imagePath)}): {ex.Message}", ex);
                }
            }

            ApplyPdfA1bStructure(document, documentTitle, creator);
            var ownXmp = document.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream?.Value;
            document.Save(outputPath);
            RestoreOwnXmp(outputPath, ownXmp);
        }
        finally
        {
            CleanupTempFiles(tempFilesToDelete);
        }

        return outputPath;
    }

    /// <summary>
    /// Adds the sRGB output intent and the XMP metadata stream that identify the document as PDF/A-1b.
    /// </summary>
    private static void ApplyPdfA1bStructure(PdfDocument document, string title, string? creator)
    {
        try
        {
            var outputIntent = new PdfDictionary(document);
            outputIntent.Elements["/Type"] = new PdfName("/OutputIntent");
            outputIntent.Elements["/S"] = new PdfName("/GTS_PDFA1");
            outputIntent.Elements["/OutputConditionIdentifier"] = new PdfString("sRGB IEC61966-2.1");
            outputIntent.Elements["/RegistryName"] = new PdfString("http://www.color.org");
            outputIntent.Elements["/Info"] = new PdfString("sRGB IEC61966-2.1");
            document.Internals.AddObject(outputIntent);

            var outputIntents = new PdfArray(document);
            outputIntents.Elements.Add(outputIntent);
            document.Internals.Catalog.Elements["/OutputIntents"] = outputIntents;

            string escapedTitle = SecurityElement.Escape(title) ?? string.Empty;
            string escapedCreator = SecurityElement.Escape(creator ?? "RenreLin Document Digitization") ?? string.Empty;
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

            string xmp =
                $"<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" +
                "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n" +
                "  <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
                "    <rdf:Description rdf:about=\"\"\n" +
                "        xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"\n" +
                "        xmlns:dc=\"http://purl.org/dc/elements/1.1/\"\n" +
                "        xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"\n" +
                "        xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n" +
                "      <pdfaid:part>1</pdfaid:part>\n" +
                "      <pdfaid:conformance>B</pdfaid:conformance>\n" +
                "      <dc:title>\n" +
                "        <rdf:Alt>\n" +
                $"          <rdf:li xml:lang=\"x-default\">{escapedTitle}</rdf:li>\n" +
                "        </rdf:Alt>\n" +
                "      </dc:title>\n" +
                "      <dc:creator>\n" +
                "        <rdf:Seq>\n" +
                $"          <rdf:li>{escapedCreator}</rdf:li>\n" +
                "        </rdf:Seq>\n" +
                "      </dc:creator>\n" +
                "      <pdf:Producer>RenreLin PDF/A Engine (ISO 19005-1:2005)</pdf:Producer>\n" +
                $"      <xmp:CreateDate>{timestamp}</xmp:CreateDate>\n" +
                $"      <xmp:ModifyDate>{timestamp}</xmp:ModifyDate>\n" +
                "    </rdf:Description>\n" +
                "  </rdf:RDF>\n" +
                "</x:xmpmeta>\n" +
                "<?xpacket end=\"w\"?>";

            var metadata = new PdfDictionary(document);
            metadata.Elements["/Type"] = new PdfName("/Metadata");
            metadata.Elements["/Subtype"] = new PdfName("/XML");
            metadata.CreateStream(Encoding.UTF8.GetBytes(xmp));
            document.Internals.AddObject(metadata);
            document.Internals.Catalog.Elements["/Metadata"] = metadata;
        }
        catch (Exception)
        {
            // The document is still saved without the archival structure
        }
    }

    /// <summary>
    /// PDFsharp writes its own XMP packet (the last in the file) for the catalog when it saves; this puts the
    /// program's packet back in its place, padded to the same length (XMP packets are made to be
    /// edited in place), so that no offset in the file moves.
    /// </summary>
    private static void RestoreOwnXmp(string pdfPath, byte[]? ownXmp)
    {
        const string end = "<?xpacket end=\"w\"?>";
        var bytes = File.ReadAllBytes(pdfPath);
        string content = Encoding.Latin1.GetString(bytes);
        int start = content.LastIndexOf("<?xpacket begin=", StringComparison.Ordinal);
        int stop = start < 0 ? -1 : content.IndexOf(end, start, StringComparison.Ordinal) + end.Length;
        if (ownXmp == null || stop < end.Length || ownXmp.Length > stop - start)
        {
            return;
        }

        var packet = ownXmp[..^end.Length].Concat(Enumerable.Repeat((byte)' ', stop - start - ownXmp.Length)).Concat(Encoding.ASCII.GetBytes(end)).ToArray();
        packet.CopyTo(bytes, start);
        File.WriteAllBytes(pdfPath, bytes);
    }

    /// <summary>
    /// Performs a basic structural check of a PDF file against PDF/A requirements.
    /// </summary>
    /// <param name="pdfPath">Path of the PDF file to check.</param>
    /// <returns>Whether the file passed, and the list of problems found.</returns>
    public static (bool, IReadOnlyList<string>) ValidatePdfA(string pdfPath)
    {
        var errors = new List<string>();

        if (!File.Exists(pdfPath))
        {
            errors.Add("Tệp PDF không tồn tại.");
            return (false, errors);
        }

        byte[] bytes = File.ReadAllBytes(pdfPath);
        string content = Encoding.Latin1.GetString(bytes);

        if (!content.StartsWith("%PDF-1."))
        {
            errors.Add("Tệp không có tiêu đề chuẩn %PDF-1.x.");
        }

        if (!content.Contains("/OutputIntents") || (!content.Contains("GTS_PDFA1") && !content.Contains("sRGB")))
        {
            errors.Add("Thiếu từ điển OutputIntents sRGB chuẩn theo ISO 19005-1:2005.");
        }

        if (!content.Contains("pdfaid:part") || !content.Contains("pdfaid:conformance"))
        {
            errors.Add("Thiếu siêu dữ liệu XMP định danh chuẩn PDF/A (pdfaid:part và pdfaid:conformance).");
        }

        if (!content.Contains("%%EOF"))
        {
            errors.Add("Tệp PDF thiếu dấu kết thúc tệp %%EOF.");
        }

        if (content.Contains("/Encrypt"))
        {
            errors.Add("Tệp PDF/A không được phép chứa cấu trúc mã hóa bảo vệ mật khẩu (/Encrypt).");
        }

        if (content.Contains("/JavaScript") || content.Contains("/JS"))
        {
            errors.Add("Tệp PDF/A không được phép chứa mã lệnh thực thi (/JavaScript hoặc /JS).");
        }

        if (content.Contains("/Launch"))
        {
            errors.Add("Tệp PDF/A không được phép chứa hành vi khởi chạy tệp/tiến trình bên ngoài (/Launch).");
        }

        return (errors.Count == 0, errors);
    }
}
