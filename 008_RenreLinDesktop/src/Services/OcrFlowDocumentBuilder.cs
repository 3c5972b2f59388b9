/*
 * Turns OCR output or raw text into a WPF FlowDocument laid out on a fixed page frame. Each public
 * Build overload first reduces its input to a DocumentLayout, through DocumentLayoutBuilder for an
 * OcrResult or DocumentLayoutAnalyzer for plain text. BuildInternal then sets page size and
 * padding from the options and maps every layout block to a WPF block by its kind. The options
 * record is kept in the document's Tag. AdaptToViewportWidth can later be called on a built
 * document to change its page width, padding and absolute table column widths in place so it fits
 * a viewer's width.
 */
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenreLin.Services;

/// <summary>
/// Dựng đối tượng <see cref="FlowDocument"/> (xem trong khung WPF) từ kết quả OCR.
/// Bố cục mô phỏng văn bản hành chính Việt Nam:
///  - Khối đầu và khối cuối văn bản → hiển thị ngang hàng như một bảng hai cột
///    không viền, dòng đầu in đậm.
///  - Tiêu đề văn bản (VD "QUYẾT ĐỊNH", "MẪU NĂM") in đậm, căn giữa; tiêu đề phụ in đậm nghiêng.
///  - Câu mở đầu của mẫu/phụ lục (VD "Căn cứ khoản 4, Điều 21 ...") in nghiêng, thụt lề.
///  - Tiêu đề mục "1.", "2." in đậm cả dòng.
///  - Mục danh sách "1.1", "1.1.1", "1.2" thụt lề treo rõ ràng.
/// Ô bảng có nhiều dòng giữ nguyên chỗ xuống dòng; hàng đầu của bảng có viền in đậm.
/// </summary>
public static class OcrFlowDocumentBuilder
{
    /// <summary>
    /// Set once on the FlowDocument, so every paragraph, table and cell inherits it unless a block
    /// overrides it.
    /// </summary>
    private const string BodyFontFamily = "Times New Roman";

    /// <summary>
    /// Uses the A4 frame, which has a 3 cm left margin and a 1.5 cm right margin.
    /// </summary>
    public static FlowDocument Build(OcrResult result, string textFallback)
        => Build(result, textFallback, OcrPageLayoutOptions.A4);

    public static FlowDocument Build(
        OcrResult result,
        string textFallback,
        OcrPageLayoutOptions options)
        => BuildInternal(DocumentLayoutBuilder.Build(result, textFallback), options);

    public static FlowDocument Build(string rawText)
        => Build(rawText, OcrPageLayoutOptions.A4);

    /// <summary>
    /// Raw text skips OCR structure and goes straight to layout analysis; both paths meet in
    /// BuildInternal.
    /// </summary>
    public static FlowDocument Build(string rawText, OcrPageLayoutOptions options)
        => BuildInternal(DocumentLayoutAnalyzer.Analyze(rawText), options);

    private static FlowDocument BuildInternal(DocumentLayout layout, OcrPageLayoutOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Equal Min/Max/PageWidth values pin the page width so a viewer cannot reflow to another
        // width, and an infinite ColumnWidth keeps the text in a single column across the page.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily(BodyFontFamily),
            FontSize = 13,
            PageWidth = options.PageWidthDip,
            PageHeight = options.PageHeightDip,
            MinPageWidth = options.PageWidthDip,
            MaxPageWidth = options.PageWidthDip,
            PagePadding = new Thickness(
                options.MarginLeftDip,
                options.MarginTopDip,
                options.MarginRightDip,
                options.MarginBottomDip),
            ColumnWidth = double.PositiveInfinity,
            TextAlignment = TextAlignment.Justify,
            Foreground = Brushes.Black,
            Background = Brushes.White,
            Tag = options
        };

        // An empty layout yields a single grey italic placeholder paragraph instead of a blank
        // page.
        if (layout.IsEmpty)
        {
            var ph = new Paragraph(new Run("(Chưa có nội dung văn bản nhận dạng)"))
            {
                TextAlignment = TextAlignment.Center,
                FontStyle = FontStyles.Italic,
                Foreground = Brushes.Gray
            };
            doc.Blocks.Add(ph);
            return doc;
        }

        // Tables get the text-area width so their pixel columns match the page. For A4 this is 21
        // − 3 − 1.5 = 16.5 cm, about 623.6 DIP.
        var contentWidth = options.ContentWidthDip;
        foreach (var block in layout.Blocks)
        {
            doc.Blocks.Add(BuildBlock(block, contentWidth));
        }

        return doc;
    }

    /// <summary>
    /// Returns without changes for a null document, a non-finite width, or a viewport narrower than
    /// 160 DIP.
    /// </summary>
    public static void AdaptToViewportWidth(FlowDocument document, double viewportWidthDip)
    {
        if (document is null || !double.IsFinite(viewportWidthDip) || viewportWidthDip < 160)
        {
            return;
        }

        // A document that arrives without a Tag gets its current page frame recorded as an options
        // record before the settings below overwrite it.
        if (document.Tag is null)
        {
            document.Tag = new OcrPageLayoutOptions
            {
                PageWidthDip = document.PageWidth,
                PageHeightDip = document.PageHeight,
                MarginLeftDip = document.PagePadding.Left,
                MarginTopDip = document.PagePadding.Top,
                MarginRightDip = document.PagePadding.Right,
                MarginBottomDip = document.PagePadding.Bottom
            };
        }

        // The side margin is 4% of the viewport, kept between 14 and 28 DIP. For example, 500
        // gives 20, 300 gives 12 and is raised to 14, and 1000 gives 40 and is cut to 28.
        var minimumHorizontalMargin = Math.Clamp(
            Math.Round(viewportWidthDip * 0.04),
            14d,
            28d);
        const double minimumVerticalMargin = 18d;
        // The usable width is the viewport minus both side margins, never less than 140 DIP. A 500
        // DIP viewport leaves 460.
        var contentWidth = Math.Max(
            140d,
            viewportWidthDip - (minimumHorizontalMargin * 2d));

        document.PagePadding = new Thickness(
            minimumHorizontalMargin,
            minimumVerticalMargin,
            minimumHorizontalMargin,
            minimumVerticalMargin);
        // All three width properties are set to the viewport so the page neither stretches nor
        // shrinks beyond it.
        document.MinPageWidth = viewportWidthDip;
        document.MaxPageWidth = viewportWidthDip;
        document.PageWidth = viewportWidthDip;

        // Only tables are touched, because paragraphs already reflow with the page width. Tables
        // without columns are skipped.
        foreach (var block in document.Blocks)
        {
            if (block is not Table table || table.Columns.Count <= 0)
            {
                continue;
            }

            // Sums only positive, finite, absolute widths; star or auto columns are left out of
            // both the sum and the rescale.
            var currentWidth = 0d;
            foreach (var column in table.Columns)
            {
                if (column.Width.IsAbsolute
                    && double.IsFinite(column.Width.Value)
                    && column.Width.Value > 0)
                {
                    currentWidth += column.Width.Value;
                }
            }

            if (currentWidth <= 0)
            {
                continue;
            }

            // The scale comes from the current widths, so repeated calls move the total toward the
            // new content width instead of compounding. For example, a 623.6 DIP table in a 500
            // DIP viewport scales by 460/623.6 ≈ 0.738, so a 280.6 column becomes 207.1.
            var scale = contentWidth / currentWidth;
            foreach (var column in table.Columns)
            {
                if (column.Width.IsAbsolute
                    && double.IsFinite(column.Width.Value)
                    && column.Width.Value > 0)
                {
                    // Each column is kept at least 24 DIP wide, so tables with many narrow columns
                    // can end up wider than the content width.
                    column.Width = new GridLength(
                        Math.Max(24d, Math.Round(column.Width.Value * scale, 1)),
                        GridUnitType.Pixel);
                }
            }
        }
    }

    /// <summary>
    /// Any kind not listed, including plain body text, falls through to a justified body paragraph.
    /// </summary>
    private static Block BuildBlock(DocumentBlock block, double contentWidth)
        => block.Kind switch
        {
            DocumentBlockKind.Header2Columns => BuildTwoColumnTable(block.Left, block.Right, isHeader: true, contentWidth),
            DocumentBlockKind.Footer2Columns => BuildTwoColumnTable(block.Left, block.Right, isHeader: false, contentWidth),
            DocumentBlockKind.Title       => BuildTitle(block.Text, block.Subject),
            DocumentBlockKind.Preamble    => BuildPreamble(block.Text),
            DocumentBlockKind.Heading     => BuildHeading(block.Text),
            DocumentBlockKind.ListItem    => BuildListItem(block.Text),
            DocumentBlockKind.Table       => BuildTable(block.Rows, block.Borderless, contentWidth),
            _                             => BuildParagraph(block.Text)
        };
    
    /// <summary>
    /// Header and footer blocks share the same borderless 45/55 table with one row of two centred
    /// cells.
    /// </summary>
    private static Block BuildTwoColumnTable(IReadOnlyList<string> leftLines, IReadOnlyList<string> rightLines, bool isHeader, double contentWidth)
    {
        var table = CreateBorderlessTable(contentWidth);
        var row = new TableRow();
        
        // boldFirst is true only for the header's left column. In the footer it is ignored,
        // because BuildTwoColumnCell bolds each column's first line itself.
        row.Cells.Add(BuildTwoColumnCell(leftLines, isHeader, alignment: TextAlignment.Center, boldFirst: isHeader));
        row.Cells.Add(BuildTwoColumnCell(rightLines, isHeader, alignment: TextAlignment.Center, boldFirst: false));

        table.RowGroups[0].Rows.Add(row);
        return table;
    }

    private static TableCell BuildTwoColumnCell(IReadOnlyList<string> lines, bool isHeader, TextAlignment alignment, bool boldFirst)
    {
        // An empty line list still gets an empty paragraph, so the row keeps both cells.
        var cell = new TableCell { Padding = new Thickness(2), BorderThickness = new Thickness(0) };
        
        if (lines.Count == 0)
        {
            cell.Blocks.Add(new Paragraph());
            return cell;
        }

        for (int i = 0; i < lines.Count; i++)
        {
            var lineText = lines[i];
            // A line is bold here only in a header, only on the first line, and only for the left
            // column.
            var isBoldLine = (isHeader && i == 0) && boldFirst;
            
            // Header lines use 12 pt and footer lines use 11.5 pt, both a little smaller than the
            // 13 pt body.
            var p = new Paragraph(new Run(lineText))
            {
                TextAlignment = alignment,
                Margin = new Thickness(0, 0, 0, 2),
                FontSize = isHeader ? 12 : 11.5
            };

            if (isBoldLine) p.FontWeight = FontWeights.Bold;
            
            // Tail: dòng đầu của mỗi cột in đậm.
            if (!isHeader && i == 0) p.FontWeight = FontWeights.Bold;

            // Tail: dòng đầu và các dòng sau (chữ ký)
            // cách nhau một khoảng trắng lớn.
            if (!isHeader && i == 0 && lines.Count > 1) p.Margin = new Thickness(0, 0, 0, 24);

            cell.Blocks.Add(p);
        }

        return cell;
    }
    /// <summary>
    /// A Section wraps the title and its optional subject so BuildBlock still returns one Block. A
    /// null or whitespace subject is left out.
    /// </summary>
    private static Block BuildTitle(string title, string? subject)
    {
        var section = new Section();

        var titlePara = new Paragraph(new Run(title))
        {
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Margin = new Thickness(0, 12, 0, 2)
        };
        section.Blocks.Add(titlePara);

        if (!string.IsNullOrWhiteSpace(subject))
        {
            var subjectPara = new Paragraph(new Run(subject))
            {
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 10)
            };
            section.Blocks.Add(subjectPara);
        }

        return section;
    }

    /// <summary>
    /// The whole paragraph is shifted 24 DIP from the left edge with no first-line indent, unlike
    /// body paragraphs.
    /// </summary>
    private static Block BuildPreamble(string text)
    {
        var para = new Paragraph(new Run(text))
        {
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(24, 0, 0, 4),
            TextIndent = 0
        };
        return para;
    }

    private static Block BuildHeading(string text)
    {
        return new Paragraph(new Run(text))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 13.5,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 10, 0, 4)
        };
    }

    /// <summary>
    /// This is a hanging indent: the first line starts at 48 − 18 = 30 DIP and wrapped lines at 48,
    /// so a number such as "1.1" sticks out to the left of its text.
    /// </summary>
    private static Block BuildListItem(string text)
    {
        return new Paragraph(new Run(text))
        {
            Margin = new Thickness(48, 0, 0, 4),
            TextIndent = -18
        };
    }

    /// <summary>
    /// Body text gets a 24 DIP first-line indent and 6 DIP of space after each paragraph.
    /// </summary>
    private static Block BuildParagraph(string text)
    {
        return new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 0, 0, 6),
            TextIndent = 24,
            TextAlignment = TextAlignment.Justify
        };
    }

    /// <summary>
    /// The column count is the widest row, and shorter rows are padded with empty cells. When the
    /// table has borders, its first row is styled as a header.
    /// </summary>
    private static Block BuildTable(IReadOnlyList<IReadOnlyList<string>> rows, bool borderless, double contentWidth)
    {
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 6, 0, 10),
            BorderBrush = borderless ? Brushes.Transparent : Brushes.Black,
            BorderThickness = borderless ? new Thickness(0) : new Thickness(0.6)
        };
        // With no rows, an empty paragraph is returned and the table built above is dropped.
        if (rows.Count == 0) return new Paragraph();

        int colCount = 0;
        foreach (var row in rows) colCount = Math.Max(colCount, row.Count);
        // If every row is empty, a table with no columns or rows is returned.
        if (colCount == 0) return table;

        var colWidths = CalculateProportionalColumnWidths(rows, colCount, contentWidth);
        for (var c = 0; c < colCount; c++)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(colWidths[c], GridUnitType.Pixel) });
        }

        var rowGroup = new TableRowGroup();
        table.RowGroups.Add(rowGroup);

        for (int r = 0; r < rows.Count; r++)
        {
            var rowCells = rows[r];
            // Borderless tables never get header styling, even on their first row.
            var isHeaderRow = r == 0 && !borderless;
            var trow = new TableRow();
            
            for (int c = 0; c < colCount; c++)
            {
                var rawText = c < rowCells.Count ? rowCells[c] : string.Empty;
                var para = CreateCellParagraph(rawText, isHeaderRow);

                var cell = new TableCell(para)
                {
                    BorderBrush = borderless ? Brushes.Transparent : Brushes.Gray,
                    BorderThickness = borderless ? new Thickness(0) : new Thickness(0.4),
                    Padding = new Thickness(4, 3, 4, 3)
                };

                if (isHeaderRow)
                {
                    // Background and weight are set on the cell, so the centred header paragraph
                    // inherits the bold.
                    cell.Background = Brushes.WhiteSmoke;
                    cell.FontWeight = FontWeights.Bold;
                }

                trow.Cells.Add(cell);
            }
            rowGroup.Rows.Add(trow);
        }
        return table;
    }

    /// <summary>
    /// Tách nội dung ô theo ký tự xuống dòng và nối các dòng bằng
    /// <see cref="LineBreak"/> trong một <see cref="Paragraph"/> duy nhất.
    /// </summary>
    private static Paragraph CreateCellParagraph(string text, bool isHeaderRow)
    {
        // Header cells are centred and all other cells are left-aligned, all at 11.5 pt with no
        // margin.
        var p = new Paragraph { Margin = new Thickness(0), FontSize = 11.5, TextAlignment = isHeaderRow ? TextAlignment.Center : TextAlignment.Left };

        if (string.IsNullOrEmpty(text)) return p;

        // Splitting on '\n' and trimming '\r' handles both LF and CRLF text. For example, "A\r\nB"
        // becomes "A", a LineBreak, then "B".
        var segments = text.Split('\n');
        for (int i = 0; i < segments.Length; i++)
        {
            if (i > 0) p.Inlines.Add(new LineBreak());
            p.Inlines.Add(new Run(segments[i].TrimEnd('\r')));
        }

        return p;
    }

    /// <summary>
    /// Each column is first given a unit weight from its text lengths, and the total width is then
    /// shared out in proportion. For example, with column 0 holding "1" and "2" and column 1
    /// holding cells of 20 and 40 characters at 623.6 DIP: column 0 gets 3.2 units and column 1
    /// gets max(30, 26) = 30 units, giving 60.1 and 563.5 DIP.
    /// </summary>
    private static double[] CalculateProportionalColumnWidths(
        IReadOnlyList<IReadOnlyList<string>> rows,
        int columnCount,
        double totalWidth)
    {
        var widths = new double[columnCount];
        double totalUnit = 0;

        for (int c = 0; c < columnCount; c++)
        {
            int maxLen = 0;
            int sumLen = 0;
            int count = 0;

            foreach (var row in rows)
            {
                if (c < row.Count && !string.IsNullOrWhiteSpace(row[c]))
                {
                    var len = GetMaxLineLength(row[c]);
                    if (len > maxLen) maxLen = len;
                    sumLen += len;
                    count++;
                }
            }

            // A column with no non-blank cells counts as average length 4 and max 0, which becomes
            // 5 units, or 3.2 units if it is column 0.
            var avgLen = count > 0 ? (double)sumLen / count : 4;
            // Blending the average with 65% of the longest cell keeps one long outlier from
            // dominating while still widening columns that have long entries.
            var heuristicUnit = Math.Max(avgLen, maxLen * 0.65);

            // Cột 0 có nội dung ngắn (tối đa 4 ký tự, thường là STT)
            // được cấp một rãnh rất hẹp.
            if (c == 0 && maxLen <= 4)
            {
                widths[c] = 3.2;
            }
            else
            {
                // The 5 to 36 unit range limits how unequal two columns can be, to at most about 7
                // to 1 outside the narrow first column.
                widths[c] = Math.Clamp(heuristicUnit, 5, 36);
            }

            totalUnit += widths[c];
        }

        var result = new double[columnCount];
        if (totalUnit <= 0)
        {
            var fallback = Math.Max(36, totalWidth / columnCount);
            Array.Fill(result, fallback);
            return result;
        }

        for (int c = 0; c < columnCount; c++)
        {
            // Widths are rounded to 0.1 DIP with a 30 DIP floor, so many narrow columns can add up
            // to more than totalWidth.
            result[c] = Math.Max(30, Math.Round(totalWidth * (widths[c] / totalUnit), 1));
        }

        return result;
    }

    /// <summary>
    /// A multi-line cell is measured by its longest trimmed line, not its full length, since line
    /// breaks are kept inside the cell.
    /// </summary>
    private static int GetMaxLineLength(string cellText)
    {
        var lines = cellText.Split('\n');
        var max = 0;
        foreach (var line in lines)
        {
            var len = line.Trim().Length;
            if (len > max) max = len;
        }
        return max;
    }

    /// <summary>
    /// Widths are fixed at 45% and 55% of the text area. The single empty row group is filled in by
    /// the caller.
    /// </summary>
    private static Table CreateBorderlessTable(double contentWidth)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(0) };
        table.Columns.Add(new TableColumn { Width = new GridLength(contentWidth * 0.45, GridUnitType.Pixel) });
        table.Columns.Add(new TableColumn { Width = new GridLength(contentWidth * 0.55, GridUnitType.Pixel) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }
}
