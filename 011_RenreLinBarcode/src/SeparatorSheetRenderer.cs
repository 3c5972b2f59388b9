/*
 * Produces printable separator sheets. The pipeline builds a payload from the request, has
 * SeparatorCodec.Encode sign it, turns the signed text into a black-and-white QR bitmap, and lays
 * one to four cells on an A4 page. Each cell holds the QR, four corner marks and rows of bars
 * drawn from summary text lines. RenderPng, RenderToFileAsync and RenderBatchAsync wrap this
 * pipeline to return bytes, write one file, or write one file per document type. All drawing
 * writes pixels directly through FillRect and BlitImage, with no fonts.
 */
using System.Text.Json;
using RenreLin.Domain.Enums;
using RenreLin.Domain.ValueObjects;
using ZXing;
using ZXing.QrCode;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace RenreLin.Barcode;

/// <summary>
/// Renders printable A4 separator sheets that carry a QR code with the
/// separator payload, corner marks and a bar rendering of the summary text.
/// </summary>
public static class SeparatorSheetRenderer
{
    /// <summary>
    /// Build the separator payload from the request.
    /// </summary>
    public static SeparatorPayload BuildPayload(SeparatorSheetRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // These literals equal SeparatorCodec.Namespace and CurrentVersion. Validate rejects a
        // sheet if either differs.
        return new SeparatorPayload
        {
            Namespace = "RENRELIN",
            Version = 1,
            ProjectCode = request.ProjectCode,
            Action = request.Action,
            DocumentType = request.DocumentType,
            Metadata = request.Metadata,
            ControlCommand = request.ControlCommand
        };
    }

    /// <summary>
    /// Render a printable separator sheet — white background, QR code in each cell,
    /// text bars below — as a PNG byte array.
    /// </summary>
    public static byte[] RenderPng(SeparatorSheetRequest request)
    {
        var payload = BuildPayload(request);
        var signedPayloadString = SeparatorCodec.Encode(payload, request.HmacKey);

        // The QR is rendered at 10 pixels per module and later resized to the cell, so this only
        // sets the source resolution.
        using var qrImage = RenderQr(signedPayloadString, pixelsPerModule: 10);
        using var sheet = ComposeSheet(request, qrImage);

        using var stream = new MemoryStream();
        sheet.Save(stream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        return stream.ToArray();
    }

    /// <summary>
    /// Render the same sheet and persist it as PNG. Returns the file path.
    /// </summary>
    public static async Task<string> RenderToFileAsync(
        SeparatorSheetRequest request,
        string outputPath,
        CancellationToken ct = default)
    {
        var bytes = RenderPng(request);

        // A bare file name has an empty directory part, so a directory is created only when the
        // path names one.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllBytesAsync(outputPath, bytes, ct);
        return outputPath;
    }

    /// <summary>
    /// Render the signed payload text that would be encoded in the QR code.
    /// </summary>
    public static string RenderPayloadText(SeparatorSheetRequest request)
    {
        var payload = BuildPayload(request);
        // HMAC signing is deterministic, so this returns the same text the QR from RenderPng
        // carries for the same request.
        return SeparatorCodec.Encode(payload, request.HmacKey);
    }

    /// <summary>
    /// Render a batch of separator sheets — one per document type — into the output directory.
    /// Returns the list of file paths in the same order as <paramref name="documentTypes"/>.
    /// </summary>
    public static async Task<List<string>> RenderBatchAsync(
        string projectCode,
        IReadOnlyList<string> documentTypes,
        string hmacKey,
        string outputDirectory,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(outputDirectory);

        var files = new List<string>();
        foreach (var documentType in documentTypes)
        {
            // Keeps Unicode letters, digits, '-' and '_', so "Invoice A/B" becomes "InvoiceAB". A
            // type with none of these falls back to "DOC". Types that reduce to the same slug get
            // the same path, and the later sheet replaces the earlier file.
            var slug = new string(documentType
                .Where(c => char.IsLetterOrDigit(c) || c is '-' or '_')
                .ToArray());
            if (string.IsNullOrWhiteSpace(slug))
            {
                slug = "DOC";
            }

            var request = new SeparatorSheetRequest
            {
                ProjectCode = projectCode,
                Action = SeparatorAction.StartDocumentWithType,
                DocumentType = documentType,
                HmacKey = hmacKey,
                Title = $"TỜ PHÂN CÁCH — {documentType}",
                Instructions = "Đặt tờ này NGAY TRƯỚC trang đầu của mỗi hồ sơ. Tờ phân cách sẽ bị loại khỏi tài liệu xuất ra."
            };

            var outputPath = Path.Combine(outputDirectory, $"separator_{projectCode}_{slug}.png");
            // Sheets are rendered one after another, so the list follows the order of
            // documentTypes. projectCode goes into the name unchanged.
            files.Add(await RenderToFileAsync(request, outputPath, ct));
        }

        return files;
    }

    // ---------- QR ----------

    private static Image<Rgba32> RenderQr(string content, int pixelsPerModule)
    {
        // Encode once to discover the natural QR dimensions, then render scaled bits
        // through ImageSharp (avoids relying on ZXing's own bitmap helpers).
        var probe = new BarcodeWriterGeneric
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Width = 0,
                Height = 0,
                Margin = 2,
                ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
                CharacterSet = "UTF-8",
                PureBarcode = false
            }
        };
        // Width and Height of 0 give the matrix at its natural size, so its Width is the module
        // count including the 2-module margin on each side.
        var probeMatrix = probe.Encode(content);
        var modules = probeMatrix.Width;

        // Target size is at least 200 pixels. For example, 29 modules at 10 pixels each gives 290.
        var cellSize = Math.Max(200, modules * pixelsPerModule);

        var writer = new BarcodeWriterGeneric
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Width = cellSize,
                Height = cellSize,
                Margin = 2,
                ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.M,
                CharacterSet = "UTF-8",
                PureBarcode = false
            }
        };

        var matrix = writer.Encode(content);
        var image = new Image<Rgba32>(matrix.Width, matrix.Height, new Rgba32(255, 255, 255));
        // Set bits of the matrix become black pixels and all others white.
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < matrix.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < matrix.Width && x < row.Length; x++)
                {
                    row[x] = matrix[x, y]
                        ? new Rgba32(0, 0, 0)
                        : new Rgba32(255, 255, 255);
                }
            }
        });

        return image;
    }

    // ---------- Sheet ----------

    private const double PageWidthInches = 8.267716535433072;
    /// <summary>
    /// A4 size in inches. At the default 300 dpi this rounds to 2480 by 3508 pixels.
    /// </summary>
    private const double PageHeightInches = 11.692913385826772;

    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

    private static Image<Rgba32> ComposeSheet(SeparatorSheetRequest request, Image<Rgba32> qr)
    {
        // A zero or negative Dpi falls back to 300.
        var dpi = request.Dpi <= 0 ? 300 : request.Dpi;

        var width = (int)Math.Round(PageWidthInches * dpi);
        var height = (int)Math.Round(PageHeightInches * dpi);

        var sheet = new Image<Rgba32>(width, height, new Rgba32(255, 255, 255));

        // Copies are clamped to 1–4 and laid out as 1×1, 2×1 or 2×2. With 3 copies, the fourth
        // cell of the 2×2 grid stays blank.
        var copies = Math.Clamp(request.CopiesPerPage, 1, 4);
        var cols = copies == 1 ? 1 : 2;
        var rows = copies <= 2 ? 1 : 2;
        var cellW = width / cols;
        var cellH = height / rows;

        // The QR side is 55% of the shorter cell side. At 300 dpi that gives 1364 pixels for one
        // copy and 682 for four.
        var maxQr = (int)(Math.Min(cellW, cellH) * 0.55);

        using var qrResized = qr.Clone(ctx => ctx.Resize(maxQr, maxQr));

        for (var i = 0; i < copies; i++)
        {
            var col = i % cols;
            // Cells fill row by row, so index 2 in a two-column grid lands in column 0, row 1.
            var row = i / cols;
            var originX = col * cellW;
            var originY = row * cellH;

            ComposeCell(sheet, qrResized, request, originX, originY, cellW, cellH);
        }

        return sheet;
    }

    private static void FillRect(
        Image<Rgba32> image,
        int x,
        int y,
        int w,
        int h,
        Rgba32 color)
    {
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // Rectangles are clipped to the image, and one lying fully outside draws nothing.
        var x0 = Math.Clamp(x, 0, image.Width);
        var y0 = Math.Clamp(y, 0, image.Height);
        var x1 = Math.Clamp(x + w, 0, image.Width);
        var y1 = Math.Clamp(y + h, 0, image.Height);
        if (x1 <= x0 || y1 <= y0)
        {
            return;
        }

        image.ProcessPixelRows(accessor =>
        {
            for (var iy = y0; iy < y1; iy++)
            {
                var pixels = accessor.GetRowSpan(iy);
                for (var ix = x0; ix < x1; ix++)
                {
                    pixels[ix] = color;
                }
            }
        });
    }

    private static void BlitImage(Image<Rgba32> destination, Image<Rgba32> source, int x, int y)
    {
        // Source pixels overwrite the destination without blending. Pixels falling outside the
        // destination are skipped.
        destination.ProcessPixelRows(source, (destAccessor, srcAccessor) =>
        {
            for (var sy = 0; sy < srcAccessor.Height; sy++)
            {
                var dy = y + sy;
                if (dy < 0 || dy >= destAccessor.Height)
                {
                    continue;
                }

                var destRow = destAccessor.GetRowSpan(dy);
                var srcRow = srcAccessor.GetRowSpan(sy);

                for (var sx = 0; sx < srcRow.Length; sx++)
                {
                    var dx = x + sx;
                    if (dx < 0 || dx >= destRow.Length)
                    {
                        continue;
                    }

                    destRow[dx] = srcRow[sx];
                }
            }
        });
    }

    private static void ComposeCell(
        Image<Rgba32> sheet,
        Image<Rgba32> qr,
        SeparatorSheetRequest request,
        int originX,
        int originY,
        int cellW,
        int cellH)
    {
        // The QR is centred horizontally, and its top sits 14% down the cell, 491 pixels in a
        // 3508-pixel cell.
        var qrX = originX + ((cellW - qr.Width) / 2);
        var qrY = originY + (int)(cellH * 0.14);

        BlitImage(sheet, qr, qrX, qrY);

        // Mark arm length is 3.5% of cell width, at least 18. A 2480-pixel cell gives 86, with an
        // inset of 51 and a thickness of 8.
        var mark = Math.Max(18, (int)(cellW * 0.035));
        var inset = (int)(mark * 0.6);
        var markColor = new Rgba32(154, 160, 166);
        var thickness = Math.Max(2, mark / 10);

        void DrawCorner(int x, int y, bool right, bool bottom)
        {
            // Each mark is a top bar plus a left bar inside a mark-sized square. For right or
            // bottom corners, the square is moved back one mark so it ends at the inset point.
            var cx = right ? x - mark : x;
            var cy = bottom ? y - mark : y;
            FillRect(sheet, cx, cy, mark, thickness, markColor);
            FillRect(sheet, cx, cy, thickness, mark, markColor);
        }

        DrawCorner(originX + inset, originY + inset, false, false);
        DrawCorner(originX + cellW - inset, originY + inset, true, false);
        DrawCorner(originX + inset, originY + cellH - inset, false, true);
        DrawCorner(originX + cellW - inset, originY + cellH - inset, true, true);

        var textY = qrY + qr.Height + (int)(cellH * 0.03);

        // Bar height is at least 6; a 3508-pixel cell gives 38. Each text line advances three bar
        // heights.
        var baseStripeHeight = Math.Max(6, cellH / 90);

        foreach (var line in BuildTextLines(request))
        {
            // A line that would start within two bar heights of the cell bottom is dropped, along
            // with every later line.
            if (textY > originY + cellH - (baseStripeHeight * 2))
            {
                break;
            }

            DrawTextBars(
                sheet,
                line,
                x: originX + (int)(cellW * 0.1),
                y: textY,
                maxWidth: (int)(cellW * 0.8),
                barHeight: baseStripeHeight);

            textY += baseStripeHeight * 3;
        }
    }

    private static List<string> BuildTextLines(SeparatorSheetRequest request)
    {
        // The title always comes first. A null or empty title becomes a line that DrawTextBars
        // skips.
        var lines = new List<string> { request.Title };

        if (!string.IsNullOrWhiteSpace(request.ProjectCode))
        {
            lines.Add($"Dự án: {request.ProjectCode}");
        }

        lines.Add($"Hành động: {DescribeAction(request.Action)}");

        if (!string.IsNullOrWhiteSpace(request.DocumentType))
        {
            lines.Add($"Loại tài liệu: {request.DocumentType}");
        }

        if (request.Metadata is { Count: > 0 })
        {
            // Only the first four metadata entries, in enumeration order, are listed.
            foreach (var (key, value) in request.Metadata.Take(4))
            {
                lines.Add($"{key}: {value}");
            }
        }

        if (!string.IsNullOrWhiteSpace(request.Instructions))
        {
            lines.AddRange(WrapText(request.Instructions, 58));
        }

        return lines;
    }

    private static string DescribeAction(SeparatorAction action)
    {
        // Actions without a label here show their enum name.
        return action switch
        {
            SeparatorAction.StartDocument => "Bắt đầu tài liệu mới",
            SeparatorAction.StartDocumentWithType => "Bắt đầu tài liệu mới (có loại)",
            SeparatorAction.BeginRecord => "Bìa hồ sơ — truyền metadata",
            SeparatorAction.ControlCommand => "Lệnh điều khiển",
            _ => action.ToString()
        };
    }

    private static List<string> WrapText(string text, int maxChars)
    {
        // Splits on spaces only and drops empty entries, so blank text yields no lines.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        var builder = new System.Text.StringBuilder();

        foreach (var word in words)
        {
            // Greedy wrap where the +1 counts a joining space even for the first word. With
            // maxChars 10, "abcd efgh" fits at 9, but adding "ij" would need 12, so the line is
            // flushed first. A word longer than maxChars stays whole on its own line.
            if (builder.Length + word.Length + 1 > maxChars)
            {
                if (builder.Length > 0)
                {
                    result.Add(builder.ToString());
                }

                builder.Clear();
            }

            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(word);
        }

        if (builder.Length > 0)
        {
            result.Add(builder.ToString());
        }

        return result;
    }

    private static void DrawTextBars(
        Image<Rgba32> sheet,
        string text,
        int x,
        int y,
        int maxWidth,
        int barHeight)
    {
        // Draw one bar per character, its width varying with the character;
        // spaces leave a gap. Avoids depending on a font file being present.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // With a bar height of 38, maxBar is 17 and the gap minBar is 10.
        var maxBar = Math.Max(2, (int)(barHeight * 0.45));
        var minBar = Math.Max(1, (int)(barHeight * 0.28));
        var cursor = x;
        var color = new Rgba32(0, 0, 0);

        foreach (var ch in text)
        {
            // Drawing stops once even a maxBar-wide bar would pass maxWidth, and the remaining
            // characters are not drawn.
            if (cursor + maxBar > x + maxWidth)
            {
                break;
            }

            if (ch == ' ')
            {
                // A space advances by maxBar plus two gaps, 37 pixels in the example above.
                cursor += maxBar + (minBar * 2);
                continue;
            }

            // The character code modulo 3 picks a factor of 1, 1.35 or 1.7. With maxBar 17, that
            // gives widths of 17, 22 or 28.
            var barWidth = (int)(maxBar * (1 + ((ch % 3) * 0.35)));
            FillRect(sheet, cursor, y, barWidth, barHeight, color);
            cursor += barWidth + minBar;
        }
    }
}
