using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RenreLin.Pdf;

/// <summary>
/// Trích ảnh từng trang của PDF scan ra tệp tạm để đưa vào lớp OCR.
/// </summary>
/// <remarks>
/// <list type="number">
///   <item><description>Trang có <i>đúng một</i> ảnh nhúng phủ cả trang: ghi thẳng luồng ảnh (JPEG xuất ra nguyên bản, Flate/LZW →
///   ảnh PNG).</description></item>
///   <item><description>Trang không có ảnh, có nhiều ảnh hoặc ảnh không giống ảnh cả trang: rasterize bằng <b>PDFium</b>
///   ở <see cref="DefaultRasterizeDpi"/> điểm/inch. Bộ rasterize chỉ mở một lần cho cả tài liệu.</description></item>
/// </list>
/// <para>Ảnh mask 1-bit (<c>/ImageMask</c>) không được tính là ảnh trang.</para>
/// </remarks>
public static class PdfPageImageExtractor
{
    /// <summary>Số điểm trên inch khi rasterize trang PDF véc-tơ. 300 dpi là cân bằng tốt giữa OCR tiếng Việt và RAM/CPU.</summary>
    public const int DefaultRasterizeDpi = 300;

    /// <summary>Mức đào đệ quy tối đa khi tìm ảnh trong các XObject dạng Form.</summary>
    private const int MaxXObjectDepth = 4;

    /// <summary>
    /// Trích ảnh từng trang của <paramref name="pdfPath"/> vào thư mục tạm <paramref name="outputDir"/>; trang thiếu ảnh được rasterize.
    /// </summary>
    /// <param name="allowRasterization">
    /// <see langword="true"/> (mặc định) để render trang thiếu ảnh nhúng bằng PDFium; <see langword="false"/> để CHỈ trích ảnh nhúng.
    /// </param>
    public static PdfPageExtractionResult ExtractPageImages(
        string pdfPath,
        string outputDir,
        CancellationToken ct = default,
        int rasterizeDpi = DefaultRasterizeDpi,
        bool allowRasterization = true)
    {
        PdfPageExtractionResult result = new();
        if (!File.Exists(pdfPath))
        {
            result.FailureReason = "Không tìm thấy tệp PDF.";
            return result;
        }

        Directory.CreateDirectory(outputDir);
        string baseName = SanitizeFileName(Path.GetFileNameWithoutExtension(pdfPath));

        PdfDocument? source;
        try
        {
            source = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        }
        catch (Exception ex)
        {
            result.FailureReason = "Không mở được tệp PDF (" + ex.Message + ").";
            return result;
        }

        // The rasterizer is opened lazily, only when the first page lacks a usable embedded image.
        // A document with an embedded image on every page never starts PDFium.
        PdfPageRasterizer? rasterizer = null;
        bool rasterizerOpened = false;
        string? rasterizerError = null;
        try
        {
            using (source)
            {
                result.TotalPages = source.PageCount;
                if (source.PageCount == 0)
                {
                    result.FailureReason = "Tệp PDF không có trang nào.";
                    return result;
                }

                for (int pageIndex = 0; pageIndex < source.PageCount; pageIndex++)
                {
                    // Cancellation throws out of the loop. The finally block still disposes the
                    // rasterizer, and files already written stay in outputDir.
                    ct.ThrowIfCancellationRequested();
                    PdfPage page = source.Pages[pageIndex];
                    // Page numbers in file names and messages are 1-based, while PDFium receives
                    // the 0-based index.
                    PdfPageImage? embedded = TryExtractEmbeddedImage(page, baseName, pageIndex + 1, outputDir, out string? reason);
                    if (embedded != null)
                    {
                        result.Pages.Add(embedded);
                        continue;
                    }

                    if (allowRasterization)
                    {
                        if (!rasterizerOpened)
                        {
                            // The flag is set before TryOpen, so a failed open is attempted only
                            // once per document. Its error is then reused in every later failure
                            // message.
                            rasterizerOpened = true;
                            rasterizer = PdfPageRasterizer.TryOpen(pdfPath, out rasterizerError);
                        }

                        if (rasterizer != null)
                        {
                            PdfPageImage? image = rasterizer.RenderPage(pageIndex, rasterizeDpi, baseName, outputDir, ct, out string? renderError);
                            if (image != null)
                            {
                                result.Pages.Add(image);
                                result.RasterizedPageCount++;
                                continue;
                            }

                            // Only the first failing page's reason is kept. The loop still
                            // continues, so a result can carry a FailureReason together with
                            // extracted pages.
                            if (result.FailureReason == null)
                            {
                                result.FailureReason = $"Trang {pageIndex + 1}: {reason}. Render bằng PDFium cũng thất bại ({renderError}).";
                            }

                            // This continue skips the generic message below, because the PDFium
                            // error is more specific.
                            continue;
                        }
                    }

                    // This is reached when rasterization is disabled or the rasterizer could not
                    // be opened. When it is disabled, rasterizerError stays null.
                    if (result.FailureReason == null)
                    {
                        result.FailureReason = BuildFailureReason(pageIndex + 1, reason, rasterizerError);
                    }
                }
            }
        }
        finally
        {
            rasterizer?.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Example: page 3 with no reasons gives "Trang 3: không trích được ảnh nhúng."
    /// </summary>
    private static string BuildFailureReason(int pageNumber, string? embeddedReason, string? rasterizerError) =>
        rasterizerError != null
            ? $"Trang {pageNumber}: {embeddedReason}. Không render được trang ({rasterizerError})."
            : $"Trang {pageNumber}: {embeddedReason ?? "không trích được ảnh nhúng"}.";

    /// <summary>
    /// Trả <b>ảnh nhúng</b> của trang (ghi ra tệp tạm theo <paramref name="pageNumber"/>), hoặc <see langword="null"/> nếu trang có nhiều ảnh
    /// nhúng hay không giải mã được; <paramref name="reason"/> ghi lý do bỏ qua đường nhúng.
    /// </summary>
    private static PdfPageImage? TryExtractEmbeddedImage(PdfPage page, string baseName, int pageNumber, string outputDir, out string? reason)
    {
        reason = null;
        List<PdfDictionary> all = FindPageImageDictionaries(page);
        List<PdfDictionary> images = [];
        foreach (PdfDictionary image in all)
        {
            if (!IsImageMask(image))
            {
                images.Add(image);
            }
        }

        // A page whose only images are masks also ends up here and is rasterized.
        if (images.Count == 0)
        {
            reason = "không tìm thấy ảnh nhúng (trang PDF dạng véc-tơ/chữ)";
            return null;
        }

        // Nhiều ảnh nhúng (ví dụ ảnh nền + con dấu/logo scan chồng): trích một ảnh sẽ mất phần còn lại — rasterize để giữ đủ.
        if (images.Count > 1)
        {
            reason = $"trang có {images.Count} ảnh nhúng (ảnh nền + con dấu/logo) — phải render để không mất nội dung";
            return null;
        }

        // Ảnh nhúng phải phủ gần toàn bộ trang; logo, watermark, con dấu hoặc chữ ký thì để rasterize cả trang.
        if (!LooksLikePageImage(page, images[0]))
        {
            reason = "ảnh nhúng quá nhỏ/lệch tỉ lệ so với trang (logo/chữ ký, không phải ảnh cả trang)";
            return null;
        }

        try
        {
            PdfPageImage? extracted = ExtractImage(images[0], baseName, pageNumber, outputDir);
            if (extracted != null)
            {
                return extracted;
            }

            // When extraction returns null without throwing, the reason is inferred from the
            // filter name, whatever actually stopped it.
            reason = DescribeUnsupported(images[0]);
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        return null;
    }

    /// <summary>Ảnh mask 1-bit (<c>/ImageMask true</c>) là bitmap tô màu nét chữ — không phải ảnh trang.</summary>
    private static bool IsImageMask(PdfDictionary image)
    {
        try
        {
            // Any read error counts as "not a mask", so the image stays a candidate.
            return image.Elements.GetBoolean("/ImageMask");
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Ảnh nhúng quá nhỏ (logo/watermark/con dấu) hoặc lệch tỉ lệ quá so với trang ⇒ không phải ảnh cả trang.</summary>
    private static bool LooksLikePageImage(PdfPage page, PdfDictionary image)
    {
        // /Width and /Height are pixel counts, while the page size below is in points (1/72 inch).
        int imageWidth = image.Elements.GetInteger("/Width");
        int imageHeight = image.Elements.GetInteger("/Height");
        if (imageWidth <= 0 || imageHeight <= 0)
        {
            return false;
        }

        double pageWidthPoints = page.Width.Point;
        double pageHeightPoints = page.Height.Point;
        if (pageWidthPoints <= 0d || pageHeightPoints <= 0d)
        {
            return false;
        }

        // Mỗi cạnh ảnh phải đạt ít nhất 50% cạnh ngắn của trang tính ở 100 dpi.
        double minWidth = pageWidthPoints / 72d * 100d * 0.5;
        // Example: an A4 page of 595×842 points gives minWidth ≈ 413 and minHeight ≈ 585. Both
        // image sides must then reach at least 413 pixels.
        double minHeight = pageHeightPoints / 72d * 100d * 0.5;
        // Using the smaller threshold for both sides lets a landscape scan pass on a portrait
        // page.
        if (imageWidth < Math.Min(minWidth, minHeight) || imageHeight < Math.Min(minWidth, minHeight))
        {
            return false;
        }

        double imageAspect = (double)imageWidth / imageHeight;
        double pageAspect = pageWidthPoints / pageHeightPoints;
        // Comparing against the inverse aspect as well accepts images turned 90°. Example: A4
        // aspect ≈ 0.707 and a 3508×2480 image has aspect ≈ 1.414. The ratio against 0.707 is 2,
        // but against 1.414 it is 1.0, so the image is accepted.
        return AspectMatches(imageAspect, pageAspect) || AspectMatches(imageAspect, pageHeightPoints / pageWidthPoints);

        static bool AspectMatches(double imageAspect, double pageAspect)
        {
            if (pageAspect <= 0d)
            {
                return false;
            }

            // Cho phép scan crop nhẹ theo cạnh, nhưng vẫn chặn hình có tỷ lệ khác hẳn trang.
            double ratio = imageAspect / pageAspect;
            // The bounds are reciprocal (1/1.25 = 0.8). For A4 this accepts image aspects from
            // about 0.566 to 0.884, or their inverses.
            return ratio >= 0.8d && ratio <= 1.25d;
        }
    }

    /// <summary>
    /// Liệt kê toàn bộ từ điển /Image của trang, kể cả trong các Form XObject lồng nhau. Xếp ảnh /ImageMask sau,
    /// rồi theo diện tích giảm dần.
    /// </summary>
    private static List<PdfDictionary> FindPageImageDictionaries(PdfPage page)
    {
        List<PdfDictionary> images = [];
        try
        {
            PdfDictionary? xObjects = TryGetXObjectsDictionary(page);
            if (xObjects != null)
            {
                // Reference equality means an XObject shared by several forms, or a form that
                // reaches itself, is visited once. This bounds recursion and stops one image being
                // counted twice.
                HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
                CollectImages(xObjects, images, visited, depth: 0);
            }
        }
        catch (Exception)
        {
            // Trường hợp dữ liệu bất thường: trả những ảnh đã thu thập (có thể rỗng) để fallback sang rasterize.
        }

        if (images.Count > 1)
        {
            images.Sort(static (a, b) =>
            {
                // Masks compare as 1 and non-masks as 0, so masks sort after all real images.
                // Within each group, larger area comes first.
                int maskCompare = (a.Elements.GetBoolean("/ImageMask") ? 1 : 0)
                    .CompareTo(b.Elements.GetBoolean("/ImageMask") ? 1 : 0);
                if (maskCompare != 0)
                {
                    return maskCompare;
                }

                // The cast to long comes before multiplying, so very large pixel dimensions cannot
                // overflow int.
                long areaA = (long)a.Elements.GetInteger("/Width") * a.Elements.GetInteger("/Height");
                long areaB = (long)b.Elements.GetInteger("/Width") * b.Elements.GetInteger("/Height");
                return areaB.CompareTo(areaA);
            });
        }

        return images;
    }

    private static void CollectImages(PdfDictionary xObjects, List<PdfDictionary> images, HashSet<PdfDictionary> visited, int depth)
    {
        // Depth 0 is the page's own /XObject. Forms nested up to MaxXObjectDepth levels below it
        // are searched, and anything deeper is silently ignored.
        if (depth > MaxXObjectDepth)
        {
            return;
        }

        List<string> keys = [];
        foreach (string key in xObjects.Elements.Keys)
        {
            keys.Add(key);
        }

        foreach (string key in keys)
        {
            // Entries may be indirect references or direct dictionaries. Both forms are accepted.
            PdfDictionary? xObject = ResolveDictionary(xObjects.Elements.GetObject(key)) ?? xObjects.Elements.GetDictionary(key);
            // The visited set covers Form XObjects as well as images.
            if (xObject == null || !visited.Add(xObject))
            {
                continue;
            }

            string subtype = xObject.Elements.GetName("/Subtype");
            if (string.Equals(subtype, "/Image", StringComparison.Ordinal))
            {
                images.Add(xObject);
            }
            else if (string.Equals(subtype, "/Form", StringComparison.Ordinal))
            {
                // A form without its own /Resources contributes no images.
                PdfDictionary? formResources = ResolveDictionary(xObject.Elements.GetObject("/Resources")) ?? xObject.Elements.GetDictionary("/Resources");
                PdfDictionary? nested = formResources == null ? null : TryGetXObjectEntry(formResources);
                if (nested != null)
                {
                    CollectImages(nested, images, visited, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// Tìm khối /XObject của trang từ /Resources; trang không có /Resources riêng thì lần theo /Parent (thử cả /XObject và /XObjects).
    /// </summary>
    private static PdfDictionary? TryGetXObjectsDictionary(PdfPage page)
    {
        try
        {
            PdfDictionary? resources = ResolveDictionary(page.Elements.GetObject("/Resources")) ?? page.Elements.GetDictionary("/Resources");
            PdfDictionary? parent = resources == null ? ResolveDictionary(page.Elements.GetObject("/Parent")) : null;
            // Resources are inherited through /Parent. The walk stops at the first ancestor that
            // has /Resources, and the cap of 32 levels stops a cyclic /Parent chain from looping
            // forever.
            for (int safety = 0; resources == null && parent != null && safety++ < 32; )
            {
                resources = ResolveDictionary(parent.Elements.GetObject("/Resources")) ?? parent.Elements.GetDictionary("/Resources");
                parent = resources == null ? ResolveDictionary(parent.Elements.GetObject("/Parent")) : null;
            }

            return resources == null ? null : TryGetXObjectEntry(resources);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static PdfDictionary? TryGetXObjectEntry(PdfDictionary resources)
    {
        foreach (string key in new[] { "/XObject", "/XObjects" })
        {
            PdfDictionary? dict = ResolveDictionary(resources.Elements.GetObject(key)) ?? resources.Elements.GetDictionary(key);
            if (dict != null)
            {
                return dict;
            }
        }

        return null;
    }

    /// <summary>
    /// This resolves only one level of indirect reference. Any other item yields null.
    /// </summary>
    private static PdfDictionary? ResolveDictionary(PdfItem? item) => item switch
    {
        PdfDictionary dictionary => dictionary,
        PdfReference reference => reference.Value as PdfDictionary,
        _ => null,
    };

    /// <summary>
    /// Mô tả <b>cây /Resources của trang</b> (mỗi mục /XObject: kiểu thô, từ điển, /Subtype, /Filter, kích thước) để
    /// chẩn đoán khi trang không trả được ảnh nhúng.
    /// </summary>
    public static string DescribePageResources(string pdfPath, int pageIndex = 0)
    {
        StringBuilder sb = new();
        try
        {
            using PdfDocument document = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            // With zero pages the clamp range becomes 0..-1, and Math.Clamp throws. That exception
            // is caught below and reported as LỖI.
            PdfPage page = document.Pages[Math.Clamp(pageIndex, 0, document.PageCount - 1)];
            sb.Append("page keys=[").Append(string.Join(",", page.Elements.Keys)).Append("]; ");
            PdfObject? rawResources = page.Elements.GetObject("/Resources");
            sb.Append("raw /Resources=").Append(rawResources?.GetType().Name ?? "null").Append("; ");
            PdfDictionary? resources = ResolveDictionary(rawResources) ?? page.Elements.GetDictionary("/Resources");
            sb.Append("resources=").Append(resources == null ? "null" : "[" + string.Join(",", resources.Elements.Keys) + "]").Append("; ");
            // This diagnostic reads only the page's own /Resources and the /XObject key, with no
            // /Parent walk.
            PdfObject? rawXObject = resources?.Elements.GetObject("/XObject");
            sb.Append("raw /XObject=").Append(rawXObject?.GetType().Name ?? "null").Append("; ");
            PdfDictionary? xObjects = ResolveDictionary(rawXObject) ?? resources?.Elements.GetDictionary("/XObject");
            if (xObjects == null)
            {
                sb.Append("xobjects=null");
                return sb.ToString();
            }

            sb.Append("xobjects=[").Append(string.Join(",", xObjects.Elements.Keys)).Append("]; ");
            foreach (string key in xObjects.Elements.Keys)
            {
                PdfObject? raw = xObjects.Elements.GetObject(key);
                PdfDictionary? dictionary = ResolveDictionary(raw) ?? xObjects.Elements.GetDictionary(key);
                sb.Append(key).Append(": raw=").Append(raw?.GetType().Name ?? "null");
                sb.Append(" dict=").Append(dictionary == null ? "null" : "ok");
                if (dictionary != null)
                {
                    sb.Append(" subtype='").Append(dictionary.Elements.GetName("/Subtype")).Append('\'');
                    sb.Append(" filter='").Append(ReadFirstFilterName(dictionary)).Append('\'');
                    sb.Append(" w=").Append(dictionary.Elements.GetInteger("/Width"));
                    sb.Append(" h=").Append(dictionary.Elements.GetInteger("/Height"));
                    sb.Append(" bpc=").Append(dictionary.Elements.GetInteger("/BitsPerComponent"));
                }

                sb.Append("; ");
            }
        }
        catch (Exception ex)
        {
            sb.Append("LỖI: ").Append(ex.Message);
        }

        return sb.ToString();
    }

    private static PdfPageImage? ExtractImage(PdfDictionary image, string baseName, int pageNumber, string outputDir)
    {
        PdfDictionary.PdfStream? stream = image.Stream;
        if (stream == null)
        {
            return null;
        }

        int width = image.Elements.GetInteger("/Width");
        int height = image.Elements.GetInteger("/Height");
        int bitsPerComponent = image.Elements.GetInteger("/BitsPerComponent");
        string? filter = ReadFirstFilterName(image);
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // JPEG is handled before TryUnfilter, so the bytes written are still the encoded JPEG.
        if (string.Equals(filter, "/DCTDecode", StringComparison.Ordinal))
        {
            byte[] jpeg = stream.Value;
            if (jpeg == null || jpeg.Length <= 0)
            {
                return null;
            }

            // JPEG giữ nguyên, ghi thẳng ra tệp mà không giải nén/xuất lại.
            string jpegPath = Path.Combine(outputDir, $"{baseName}_p{pageNumber:D4}.jpg");
            File.WriteAllBytes(jpegPath, jpeg);
            return new PdfPageImage(jpegPath, pageNumber, width, height);
        }

        // Only the first filter of a chain is inspected. Null means an unfiltered image.
        if (filter != null
            && !string.Equals(filter, "/FlateDecode", StringComparison.Ordinal)
            && !string.Equals(filter, "/LZWDecode", StringComparison.Ordinal))
        {
            // Bộ lọc đặc thù (CCITTFax, JPX, JBIG2): chưa giải mã được ⇒ để fallback rasterize.
            return null;
        }

        // Flate/LZW hoặc ảnh thô chưa nén: giải nén rồi hoàn tác bộ dự đoán.
        stream.TryUnfilter();
        byte[] raw = stream.Value;
        if (raw == null || raw.Length <= 0)
        {
            return null;
        }

        // The predictor applies to the decompressed bytes, so it must run after TryUnfilter.
        raw = UndoPredictor(raw, image, width, height, bitsPerComponent, out bool predictorFailed);
        if (predictorFailed)
        {
            return null;
        }

        Image? pixels = BuildImage(raw, image, width, height, bitsPerComponent);
        if (pixels == null)
        {
            return null;
        }

        string pngPath = Path.Combine(outputDir, $"{baseName}_p{pageNumber:D4}.png");
        pixels.SaveAsPng(pngPath);
        pixels.Dispose();
        return new PdfPageImage(pngPath, pageNumber, width, height);
    }

    /// <summary>Dựng ảnh từ dữ liệu điểm ảnh thô (đã giải nén và hoàn tác bộ dự đoán). Null khi dữ liệu thiếu hoặc kiểu ảnh chưa hỗ trợ.</summary>
    private static Image? BuildImage(byte[] raw, PdfDictionary image, int width, int height, int bitsPerComponent)
    {
        PdfColorSpaceInfo colorSpace = ReadColorSpace(image);

        if (bitsPerComponent == 1)
        {
            // Each 1-bit row is padded to a whole byte. Example: width 10 needs 2 bytes per row.
            long packedRowBytes = (width + 7L) / 8;
            long pixelCount = (long)width * height;
            // The pixel cap keeps pixelCount × 3 within a single array. Short data returns null so
            // the page is rasterized instead.
            if (raw.Length < packedRowBytes * height || pixelCount > Array.MaxLength / 3)
            {
                return null;
            }

            int rowBytes = (int)packedRowBytes;
            IReadOnlyList<Rgb24>? palette = colorSpace.Palette; // Indexed: chỉ số 0/1 → màu của bảng (SixLabors Rgb24 = Red/Green/Blue bytes)
            byte[] bgr = new byte[pixelCount * 3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Bits are packed most significant first. Pixel x sits in byte x>>3 of its row
                    // at bit 7-(x&7). Example: x=10 is byte 1, bit 5.
                    int index = (raw[(y * rowBytes) + (x >> 3)] >> (7 - (x & 7))) & 1;
                    int o = ((y * width) + x) * 3;
                    if (palette != null && palette.Count > 0)
                    {
                        // The index is clamped to the last entry, so a one-colour palette still
                        // maps both 0 and 1.
                        Rgb24 color = palette[Math.Min(index, palette.Count - 1)];
                        bgr[o] = color.R;
                        bgr[o + 1] = color.G;
                        bgr[o + 2] = color.B;
                    }
                    else
                    {
                        // With no usable palette, bit 1 becomes white and bit 0 becomes black.
                        byte value = index == 1 ? (byte)255 : (byte)0;
                        bgr[o] = value;
                        bgr[o + 1] = value;
                        bgr[o + 2] = value;
                    }
                }
            }

            return Image.LoadPixelData<Rgb24>(bgr, width, height);
        }

        if (bitsPerComponent != 8)
        {
            return null; // 2/4/16-bit hiếm gặp — để fallback rasterize
        }

        // At 8 bits, the Indexed and Unknown kinds fall through and return null, so the page is
        // rasterized.
        switch (colorSpace.Kind)
        {
            case PdfColorSpaceKind.Gray:
            {
                // The size is checked in long arithmetic before the int multiply below. Any
                // trailing bytes beyond width × height are ignored.
                if ((long)width * height > raw.Length)
                {
                    return null;
                }

                int expected = width * height;

                byte[] gray = new byte[expected];
                Buffer.BlockCopy(raw, 0, gray, 0, expected);
                return Image.LoadPixelData<L8>(gray, width, height);
            }
            case PdfColorSpaceKind.Rgb:
            {
                // Dividing the buffer length instead of multiplying the pixel count keeps the
                // comparison free of int overflow.
                if ((long)width * height > raw.Length / 3)
                {
                    return null;
                }

                int expected = width * height * 3;

                byte[] rgb = new byte[expected];
                Buffer.BlockCopy(raw, 0, rgb, 0, expected);
                return Image.LoadPixelData<Rgb24>(rgb, width, height); // PDF RGB là R,G,B — Rgb24 của SixLabors cũng R,G,B
            }
            case PdfColorSpaceKind.Cmyk:
            {
                if ((long)width * height > raw.Length / 4)
                {
                    return null;
                }

                byte[] rgb = new byte[width * height * 3];
                int p = 0;
                int r = 0;
                while (p < width * height)
                {
                    // Chuyển CMYK sang RGB đơn giản: (255−C)·(255−K)/255 cho từng kênh.
                    byte c = raw[r];
                    byte m = raw[r + 1];
                    byte yv = raw[r + 2];
                    byte k = raw[r + 3];
                    // Examples: C=0, K=0 gives 255. C=255 gives 0. C=0, K=128 gives 255·127/255 =
                    // 127.
                    rgb[p * 3] = (byte)((255 - c) * (255 - k) / 255);
                    rgb[(p * 3) + 1] = (byte)((255 - m) * (255 - k) / 255);
                    rgb[(p * 3) + 2] = (byte)((255 - yv) * (255 - k) / 255);
                    p++;
                    r += 4;
                }

                return Image.LoadPixelData<Rgb24>(rgb, width, height);
            }
        }

        return null;
    }

    /// <summary>Hoàn tác bộ dự đoán của Flate/LZW (<c>/DecodeParms /Predictor</c>). Hỏng ⇒ <paramref name="failed"/>; Predictor 1 hoặc không có DecodeParms ⇒ trả nguyên bản.</summary>
    private static byte[] UndoPredictor(byte[] data, PdfDictionary image, int width, int height, int bitsPerComponent, out bool failed)
    {
        failed = false;
        // Without /DecodeParms the predictor counts as 1, and the data is returned unchanged.
        int predictor = image.Elements.GetDictionary("/DecodeParms")?.Elements.GetInteger("/Predictor") ?? 1;
        if (predictor <= 1)
        {
            return data;
        }

        // Row geometry example: 8-bit RGB at width 100 gives 24 bits per pixel, 3 bytes per pixel
        // and 300 bytes per row. 1-bit gray at width 10 gives 1 byte per pixel step and 2 bytes
        // per row.
        int components = Math.Max(1, ReadColorSpace(image).ComponentCount);
        int bitsPerPixel = Math.Max(1, components * bitsPerComponent);
        int bytesPerPixel = Math.Max(1, (bitsPerPixel + 7) / 8);
        long rowLength = ((long)width * bitsPerPixel + 7) / 8;
        if (predictor == 2) // Bộ dự đoán TIFF: cộng dồn theo điểm ảnh trong từng hàng
        {
            long rowStart = 0;
            // The TIFF predictor is undone in place. Rows beyond the end of the data are simply
            // not visited.
            for (int row = 0; row < height && rowStart < data.Length; row++, rowStart += rowLength)
            {
                long rowEnd = Math.Min(rowStart + rowLength, data.Length);
                // Each byte adds the byte one pixel to its left. The byte cast gives wrap-around
                // addition.
                for (long x = rowStart + bytesPerPixel; x < rowEnd; x++)
                {
                    data[x] = (byte)(data[x] + data[x - bytesPerPixel]);
                }
            }

            return data;
        }

        if (predictor >= 10) // Dự đoán PNG: mỗi hàng mở đầu bằng 1 byte kiểu lọc
        {
            // A PNG-predicted row is one filter-type byte followed by rowLength data bytes. If the
            // data cannot hold height such rows, decoding stops with failed set, and the page
            // falls back to rasterizing.
            if (rowLength + 1 > data.Length || (rowLength + 1) * height > data.Length)
            {
                failed = true;
                return data;
            }

            int rowBytes = (int)rowLength;
            // The output drops the per-row filter byte, so it is exactly rowBytes × height.
            byte[] output = new byte[rowBytes * height];
            // This starts as all zeros, so the first row's "up" and "upper-left" neighbours are 0,
            // as PNG filtering requires.
            byte[] previous = new byte[rowBytes];
            for (int row = 0; row < height; row++)
            {
                // Each row chooses its own filter type. An unknown type is decoded as type 0
                // (None) rather than failing.
                int type = data[row * (rowBytes + 1)];
                int src = (row * (rowBytes + 1)) + 1;
                int dst = row * rowBytes;
                for (int x = 0; x < rowBytes; x++)
                {
                    int value = data[src + x];
                    // The first bytesPerPixel bytes of a row have no left neighbour, so left and
                    // upper-left count as 0.
                    int left = x >= bytesPerPixel ? output[dst + x - bytesPerPixel] : 0;
                    int up = previous[x];
                    int upLeft = x >= bytesPerPixel ? previous[x - bytesPerPixel] : 0;
                    int decoded = type switch
                    {
                        0 => value,
                        1 => value + left,
                        2 => value + up,
                        3 => value + ((left + up) / 2),
                        4 => value + Paeth(left, up, upLeft),
                        _ => value,
                    };
                    // The byte cast wraps modulo 256, which PNG filter arithmetic relies on. For
                    // example, 200 + 100 gives 44.
                    output[dst + x] = (byte)decoded;
                }

                // The decoded row, not the filtered input, becomes the "up" row for the next row.
                Buffer.BlockCopy(output, dst, previous, 0, rowBytes);
            }

            return output;
        }

        failed = true; // Predictor không rõ
        return data;
    }

    private static int Paeth(int a, int b, int c)
    {
        // Ties prefer a, then b, then c. Example: a=10, b=20, c=15 gives p=15, pa=5, pb=5, pc=0,
        // so c is returned.
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc)
        {
            return a;
        }

        return pb <= pc ? b : c;
    }

    private static string DescribeUnsupported(PdfDictionary image)
    {
        string? filter = ReadFirstFilterName(image) ?? "(không rõ)";
        string reason = filter switch
        {
            "/CCITTFaxDecode" => "ảnh nén fax CCITT (G3/G4) chưa được bộ giải mã thuần .NET hỗ trợ",
            "/JPXDecode" => "ảnh JPEG 2000 chưa được bộ giải mã thuần .NET hỗ trợ",
            "/JBIG2Decode" => "ảnh JBIG2 chưa được bộ giải mã thuần .NET hỗ trợ",
            _ => "bộ lọc ảnh '" + filter + "' chưa được hỗ trợ hoặc dữ liệu ảnh không hợp lệ",
        };

        return reason;
    }

    /// <summary>Đọc /Filter (tên, hoặc phần tử đầu của mảng tên) hoặc null nếu không có.</summary>
    private static string? ReadFirstFilterName(PdfDictionary image)
    {
        PdfDictionary.DictionaryElements dictionary = image.Elements;
        if (!dictionary.ContainsKey("/Filter"))
        {
            return null;
        }

        string? name = dictionary.GetName("/Filter");
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        PdfArray? array = dictionary.GetArray("/Filter");
        if (array != null && array.Elements.Count > 0)
        {
            // A first array element that is not a name yields null.
            return (array.Elements[0] as PdfName)?.Value;
        }

        return null;
    }

    /// <summary>Đọc phần tử thứ 4 của bảng Indexed (chuỗi hoặc luồng màu) thành mảng byte, hoặc null.</summary>
    private static byte[]? ResolveLookupBytes(PdfItem item)
    {
        switch (item)
        {
            case PdfString str:
                // Latin1 maps each char 0–255 to exactly one byte, so the raw palette bytes
                // survive unchanged.
                return Encoding.Latin1.GetBytes(str.Value); // bảng Indexed là byte thô ⇒ dùng Latin1
            case PdfReference reference when reference.Value is PdfDictionary { Stream: { } stream }:
                stream.TryUnfilter();
                return stream.Value;
            case PdfDictionary { Stream: { } directStream }:
                directStream.TryUnfilter();
                return directStream.Value;
            default:
                return null;
        }
    }

    /// <summary>Đọc /ColorSpace của ảnh: tên thiết bị, Indexed (kèm bảng màu) hoặc ICCBased; không nhận diện được thì giả định Gray.</summary>
    private static PdfColorSpaceInfo ReadColorSpace(PdfDictionary image)
    {
        try
        {
            string? name = (image.Elements.GetValue("/ColorSpace") as PdfName)?.Value;
            if (!string.IsNullOrEmpty(name))
            {
                return name switch
                {
                    "/DeviceGray" or "/G" => new PdfColorSpaceInfo(PdfColorSpaceKind.Gray, 1, null),
                    "/DeviceRGB" or "/RGB" => new PdfColorSpaceInfo(PdfColorSpaceKind.Rgb, 3, null),
                    "/DeviceCMYK" or "/CMYK" => new PdfColorSpaceInfo(PdfColorSpaceKind.Cmyk, 4, null),
                    _ => new PdfColorSpaceInfo(PdfColorSpaceKind.Unknown, 1, null),
                };
            }

            PdfArray? array = image.Elements.GetArray("/ColorSpace");
            // An Indexed colour space is [/Indexed base hival lookup]. The lookup table sits at
            // index 3.
            if (array != null && array.Elements.Count >= 4
                && array.Elements[0] is PdfName cs0
                && (string.Equals(cs0.Value, "/Indexed", StringComparison.Ordinal) || string.Equals(cs0.Value, "/I", StringComparison.Ordinal)))
            {
                IReadOnlyList<Rgb24>? palette = BuildPalette(ResolveLookupBytes(array.Elements[3]));
                string? baseName = (array.Elements[1] as PdfName)?.Value;
                PdfColorSpaceKind baseKind = baseName switch
                {
                    "/DeviceRGB" => PdfColorSpaceKind.Rgb,
                    "/DeviceCMYK" => PdfColorSpaceKind.Cmyk,
                    _ => PdfColorSpaceKind.Indexed,
                };
                // One component, because each pixel is a palette index.
                return new PdfColorSpaceInfo(baseKind, 1, palette);
            }

            // [/ICCBased stream]: số thành phần lấy từ /N (mặc định 3).
            if (array != null
                && array.Elements.Count >= 2
                && string.Equals((array.Elements[0] as PdfName)?.Value, "/ICCBased", StringComparison.Ordinal))
            {
                // Any component count other than 1 or 4 is treated as RGB.
                int componentCount = ResolveDictionary(array.Elements[1])?.Elements.GetInteger("/N") ?? 3;
                return componentCount switch
                {
                    1 => new PdfColorSpaceInfo(PdfColorSpaceKind.Gray, 1, null),
                    4 => new PdfColorSpaceInfo(PdfColorSpaceKind.Cmyk, 4, null),
                    _ => new PdfColorSpaceInfo(PdfColorSpaceKind.Rgb, 3, null),
                };
            }
        }
        catch (Exception)
        {
        }

        // Unrecognised colour spaces, and any read error, fall back to Gray.
        return new PdfColorSpaceInfo(PdfColorSpaceKind.Gray, 1, null);
    }

    /// <summary>Bảng màu Indexed (3 byte/màu R,G,B) thành danh sách Rgb24, hoặc null nếu trống.</summary>
    private static IReadOnlyList<Rgb24>? BuildPalette(byte[]? lookup)
    {
        // With fewer than 3 bytes there is no palette, and 1-bit images then render as black and
        // white.
        if (lookup == null || lookup.Length < 3)
        {
            return null;
        }

        List<Rgb24> palette = new(lookup.Length / 3);
        // One or two trailing bytes that do not form a full colour are ignored. Example: 7 bytes
        // give 2 colours.
        for (int i = 0; i + 2 < lookup.Length; i += 3)
        {
            palette.Add(new Rgb24(lookup[i], lookup[i + 1], lookup[i + 2]));
        }

        return palette;
    }

    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        StringBuilder sb = new(name.Length);
        foreach (char ch in name)
        {
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        }

        // Invalid file-name characters become '_'. An empty result falls back to "pdf".
        return sb.Length > 0 ? sb.ToString() : "pdf";
    }

    /// <summary>
    /// ComponentCount drives the predictor row size, and Palette is used only for 1-bit images.
    /// </summary>
    private readonly record struct PdfColorSpaceInfo(PdfColorSpaceKind Kind, int ComponentCount, IReadOnlyList<Rgb24>? Palette);

    private enum PdfColorSpaceKind
    {
        /// <summary>DeviceGray.</summary>
        Gray,

        /// <summary>DeviceRGB.</summary>
        Rgb,

        /// <summary>DeviceCMYK.</summary>
        Cmyk,

        /// <summary>Indexed (bảng màu).</summary>
        Indexed,

        /// <summary>Tên không gian màu không nhận diện được.</summary>
        Unknown,
    }
}
