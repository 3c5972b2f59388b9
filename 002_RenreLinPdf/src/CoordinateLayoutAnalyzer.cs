/*
 * Turns the positioned word boxes of one page into an ordered list of document blocks: tables,
 * plus the blocks that DocumentLayoutAnalyzer.AnalyzeBodyLines builds from buffered single-column
 * lines. Analyze drops blank or zero-size boxes, groups the rest into visual rows by vertical
 * overlap, then splits each row into cells at horizontal gaps. A row with one cell is handled as
 * prose and a row with two or more as table material. Rows are walked top to bottom: prose lines
 * are buffered and flushed whenever a table starts and at the end, while FindTableEndIndex marks
 * each table run and BuildTable turns it into a string grid. Optional horizontal rule Y positions
 * act as hard separators in every step that takes them.
 */
using System.Text.RegularExpressions;

namespace RenreLin.Pdf;

/// <summary>
/// Stateless. All working state lives in locals and is passed explicitly between the static
/// helpers.
/// </summary>
public static class CoordinateLayoutAnalyzer
{
    /// <summary>
    /// Fraction of the estimated page width used as the minimum word gap that starts a new cell,
    /// e.g. 12 units on a 1000-wide page, unless 0.75 of the row's median height is larger.
    /// </summary>
    private const double CellGapRatio = 0.012;
    /// <summary>
    /// Fraction of page width within which left edges count as the same column, e.g. 22 units at
    /// width 1000. BuildTable floors it at 10.
    /// </summary>
    private const double ColumnToleranceRatio = 0.022;
    /// <summary>
    /// A box joins the current row when its vertical overlap is at least this share of the smaller
    /// height, e.g. 5 of 10 units.
    /// </summary>
    private const double RowOverlapRatio = 0.5;
    /// <summary>
    /// After sorting by left edge, spans beyond this count are dropped, and their cells fall back
    /// to the nearest kept column.
    /// </summary>
    private const int MaxTableColumns = 16;
    /// <summary>
    /// Physical rows past this count are not copied into the table.
    /// </summary>
    private const int MaxTableRows = 300;
    /// <summary>
    /// The row loop stops once this many blocks exist, and the final list is trimmed to it because
    /// one flush can add several blocks.
    /// </summary>
    private const int MaxBlocks = 400;

    /// <summary>
    /// Without rule positions, every rule-based test in this class returns false or is skipped.
    /// </summary>
    public static DocumentLayout Analyze(IReadOnlyList<TextLineBox> wordBoxes)
        => Analyze(wordBoxes, horizontalRuleYs: null);

    public static DocumentLayout Analyze(IReadOnlyList<TextLineBox> wordBoxes, IReadOnlyList<double>? horizontalRuleYs)
    {
        // Zero-width or zero-height boxes are removed because the ratios below divide by, or
        // compare against, heights and widths.
        var items = wordBoxes.Where(b => !string.IsNullOrWhiteSpace(b.Text) && b.Width > 0 && b.Height > 0).ToList();
        if (items.Count == 0)
            return new DocumentLayout();

        // The page width is estimated from the rightmost box edge, not from the real page, so
        // every width ratio scales with the content's extent. The guard keeps the ratios
        // meaningful if coordinates are non-positive.
        var pageWidth = items.Max(b => b.Right);
        if (pageWidth <= 0)
            pageWidth = 1;
        // The lowest box bottom stands in for the page height when header and footer rules are
        // placed by fraction.
        var pageBottom = items.Max(b => b.Bottom);
        if (pageBottom <= 0)
            pageBottom = 1;

        // The median box height is the unit for nearly every vertical gap and indent threshold
        // below.
        var medianHeight = GetMedianHeight(items);
        var rowsRaw = GroupRows(items);
        // Contents detection runs on the raw rows because it changes how SplitIntoCells merges
        // each row.
        var isTableOfContentsPage = IsTableOfContentsPage(rowsRaw);
        var rowCells = rowsRaw.Select(r => SplitIntoCells(r, pageWidth, isTableOfContentsPage)).ToList();
        var bodyLeftMargin = DetectBodyLeftMargin(rowCells, pageWidth, pageBottom, horizontalRuleYs);
        // True when any single-cell row starting with "- " sits within 1.5 median heights of the
        // body margin. It enables the bullet promotion of indented capitalised lines further down.
        var bodyBulletsDetected = rowCells.Any(r => r.Count == 1
            && r[0].Text.StartsWith("- ", StringComparison.Ordinal)
            && Math.Abs(r[0].X - bodyLeftMargin) <= medianHeight * 1.5);
        var blocks = new List<DocumentBlock>();
        var singleColumnLines = new List<string>();
        // Holds the last prose line. It is reset to null whenever a table is emitted, so gap and
        // indent checks never reach across a table.
        TextLineBox? previousSingleBox = null;

        var rowIndex = 0;
        while (rowIndex < rowCells.Count && blocks.Count < MaxBlocks)
        {
            var isRunningHeaderFooter = IsRunningHeaderOrFooterRow(rowCells[rowIndex], rowIndex, rowCells.Count, pageBottom, horizontalRuleYs);
            // A header or footer row with two or more cells becomes its own one-row borderless
            // table, so it never merges into a neighbouring table.
            if (isRunningHeaderFooter && rowCells[rowIndex].Count >= 2)
            {
                FlushSingleColumnLines(blocks, singleColumnLines);
                previousSingleBox = null;
                blocks.Add(BuildTable(rowCells.GetRange(rowIndex, 1), pageWidth, medianHeight, borderless: true, horizontalRuleYs));
                rowIndex++;
                continue;
            }

            // A lone cell directly above a multi-cell row, with no rule between them and a table
            // continuing after, is taken as the first line of a wrapped table header, so the table
            // starts one row earlier.
            if (!isRunningHeaderFooter
                && rowCells[rowIndex].Count == 1
                && rowIndex + 1 < rowCells.Count
                && rowCells[rowIndex + 1].Count >= 2
                && !IsRunningHeaderOrFooterRow(rowCells[rowIndex + 1], rowIndex + 1, rowCells.Count, pageBottom, horizontalRuleYs)
                && !HasHorizontalRuleBetween(GetRowBottom(rowCells[rowIndex]), GetRowTop(rowCells[rowIndex + 1]), horizontalRuleYs)
                && IsMultiRowTableAhead(rowCells, rowIndex + 1, medianHeight)
                && IsLeadingTableHeaderContinuation(rowCells[rowIndex][0], rowCells[rowIndex + 1], pageWidth, medianHeight))
            {
                FlushSingleColumnLines(blocks, singleColumnLines);
                previousSingleBox = null;
                // FindTableEndIndex returns an exclusive end, always at least one row past the
                // start.
                var tableEnd = FindTableEndIndex(rowCells, rowIndex, pageWidth, pageBottom, medianHeight, horizontalRuleYs);
                blocks.Add(BuildTable(rowCells.GetRange(rowIndex, tableEnd - rowIndex), pageWidth, medianHeight, borderless: false, horizontalRuleYs));
                rowIndex = tableEnd;
                continue;
            }

            // Every other multi-cell row starts a table run.
            if (rowCells[rowIndex].Count >= 2)
            {
                FlushSingleColumnLines(blocks, singleColumnLines);
                previousSingleBox = null;
                var tableEnd = FindTableEndIndex(rowCells, rowIndex, pageWidth, pageBottom, medianHeight, horizontalRuleYs);
                var tableSegment = tableEnd - rowIndex;
                // A lone row of three or more cells with a rule within 2.5 median heights below it
                // is kept as a bordered table. With median 10 the rule must fall within 25 units
                // of the row bottom, widened by the 14-unit margin in HasHorizontalRuleBetween.
                var detachedKeyValueRow = tableSegment == 1
                    && rowCells[rowIndex].Count >= 3
                    && HasHorizontalRuleBetween(GetRowBottom(rowCells[rowIndex]), GetRowBottom(rowCells[rowIndex]) + medianHeight * 2.5, horizontalRuleYs);
                // A lone row of two or three cells is borderless. A lone row of four or more stays
                // bordered, and PostProcessTableRows then appends an empty row to it.
                var borderlessTable = tableSegment == 1
                    && rowCells[rowIndex].Count < 4
                    && !detachedKeyValueRow;
                blocks.Add(BuildTable(rowCells.GetRange(rowIndex, tableSegment), pageWidth, medianHeight, borderless: borderlessTable, horizontalRuleYs));
                rowIndex = tableEnd;
                continue;
            }

            var only = rowCells[rowIndex][0];
            if (previousSingleBox.HasValue)
            {
                // This is the vertical distance from the previous prose line's bottom to this
                // line's top. It is negative when they overlap.
                var gapY = only.Y - previousSingleBox.Value.Bottom;
                var prevText = previousSingleBox.Value.Text.TrimEnd();
                // The previous line ends in '.', ':' or ';' and stops short of 94% of the width,
                // so it is read as closing a sentence or paragraph.
                var sentenceBreak = (prevText.EndsWith('.') || prevText.EndsWith(':') || prevText.EndsWith(';'))
                    && previousSingleBox.Value.Right < pageWidth * 0.94;
                // A previous line ending before 78% of the width, or at a sentence break, is read
                // as the end of its paragraph.
                var middleLineRightTruncated = previousSingleBox.Value.Right < pageWidth * 0.78 || sentenceBreak;
                var xOffset = Math.Abs(only.X - previousSingleBox.Value.X);
                var ruleBetweenLines = HasHorizontalRuleBetween(previousSingleBox.Value.Bottom, only.Y, horizontalRuleYs);
                // This joins a wrapped bullet: the last buffered line is a bullet or numbered
                // item, the previous line ran near the right edge, the gap is at most 0.85 median
                // heights, and this line is indented at least 1.1 median heights past the body
                // margin without being a marker itself. With margin 50 and median 10 it needs x ≥
                // 61 and a gap ≤ 8.5.
                if (singleColumnLines.Count > 0
                    && !isTableOfContentsPage
                    && BulletOrSubItemPrefixRegex.IsMatch(singleColumnLines[^1])
                    && !middleLineRightTruncated
                    && !ruleBetweenLines
                    && !isRunningHeaderFooter
                    && medianHeight > 0
                    && gapY <= medianHeight * 0.85
                    && !BulletOrSubItemPrefixRegex.IsMatch(only.Text)
                    && !TocEntryPrefixRegex.IsMatch(only.Text)
                    && !DocumentLayoutBuilder.IsSectionOrListMarker(only.Text)
                    && only.X >= bodyLeftMargin + medianHeight * 1.1)
                {
                    // Whitespace at the join is trimmed, so exactly one space separates the
                    // pieces.
                    singleColumnLines[^1] = singleColumnLines[^1].TrimEnd() + " " + only.Text.TrimStart();
                    previousSingleBox = only;
                    rowIndex++;
                    continue;
                }

                // The empty string is a paragraph separator for AnalyzeBodyLines. With median 10,
                // a gap above 7.2, an x shift above 11, a short previous line, a rule, or a
                // header/footer row each inserts one.
                if ((medianHeight > 0 && gapY > medianHeight * 0.72)
                    || middleLineRightTruncated
                    || xOffset > medianHeight * 1.1
                    || ruleBetweenLines
                    || isRunningHeaderFooter)
                {
                    singleColumnLines.Add(string.Empty);
                }
            }

            // At a paragraph start, on a page that already uses "- " bullets, a capitalised line
            // indented 1.8 to 3.5 median heights past the margin gets a "- " prefix. With margin
            // 50 and median 10 that is x from 68 to 85.
            if ((singleColumnLines.Count == 0 || string.IsNullOrEmpty(singleColumnLines[^1]))
                && bodyBulletsDetected
                && !isTableOfContentsPage
                && !isRunningHeaderFooter
                && only.X >= bodyLeftMargin + medianHeight * 1.8
                && only.X <= bodyLeftMargin + medianHeight * 3.5
                && only.Text.Length > 2
                && char.IsUpper(only.Text[0])
                && !BulletOrSubItemPrefixRegex.IsMatch(only.Text)
                && !DocumentLayoutBuilder.IsSectionOrListMarker(only.Text))
            {
                // TextLineBox is a value type here (it is used as Nullable with HasValue), so only
                // this copy gets the new text and rowCells is unchanged.
                var promotedSingle = only;
                promotedSingle.Text = "- " + only.Text;
                only = promotedSingle;
            }

            singleColumnLines.Add(only.Text);
            previousSingleBox = only;
            rowIndex++;
        }

        FlushSingleColumnLines(blocks, singleColumnLines);
        // The final flush can add several blocks after the loop stopped at the cap, so the surplus
        // is cut here.
        if (blocks.Count > MaxBlocks)
            blocks.RemoveRange(MaxBlocks, blocks.Count - MaxBlocks);

        return new DocumentLayout { Blocks = blocks };
    }

    /// <summary>
    /// Returns the smallest x of single-cell, non-header/footer rows that start in the left quarter
    /// and hold at least six characters, or 0 when none qualify. At width 800 only boxes with x
    /// &lt; 200 count, which ignores short stray labels.
    /// </summary>
    private static double DetectBodyLeftMargin(List<List<TextLineBox>> rowCells, double pageWidth, double pageBottom, IReadOnlyList<double>? horizontalRuleYs)
    {
        double minLeft = double.MaxValue;
        for (var i = 0; i < rowCells.Count; i++)
        {
            if (rowCells[i].Count == 1 && !IsRunningHeaderOrFooterRow(rowCells[i], i, rowCells.Count, pageBottom, horizontalRuleYs))
            {
                var box = rowCells[i][0];
                if (box.X < pageWidth * 0.25 && box.Text.Length >= 6 && box.X < minLeft)
                    minLeft = box.X;
            }
        }
        return minLeft == double.MaxValue ? 0 : minLeft;
    }

    /// <summary>
    /// Hands the buffered prose lines to AnalyzeBodyLines and empties the buffer so the caller can
    /// keep reusing the same list.
    /// </summary>
    private static void FlushSingleColumnLines(List<DocumentBlock> blocks, List<string> singleColumnLines)
    {
        if (singleColumnLines.Count == 0)
            return;

        for (var i = 0; i < singleColumnLines.Count; i++)
        {
            // Blank entries are paragraph separators and are passed through without normalisation.
            if (!string.IsNullOrWhiteSpace(singleColumnLines[i]))
                singleColumnLines[i] = DocumentLayoutBuilder.NormalizeVietnameseOcrText(singleColumnLines[i]);
        }

        blocks.AddRange(DocumentLayoutAnalyzer.AnalyzeBodyLines(singleColumnLines));
        singleColumnLines.Clear();
    }

    /// <summary>
    /// Matches a code of 2–10 letters, 2–4 digits and an alphanumeric tail joined by hyphens with
    /// optional spaces. NormalizeCellFragment collapses "AB - 12 - X1" to "AB-12-X1", and the
    /// justified-space test refuses to merge words matching it.
    /// </summary>
    private static readonly Regex HyphenatedCodeRegex = new(
        @"\b([A-Za-zĐđ]{2,10})\s*-\s*(\d{2,4})\s*-\s*([A-Za-z0-9]+)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a letter code, with an optional digit part, that ends in a dangling hyphen, such as
    /// "AB - 12 -". MergeCellText uses it to glue a code that wrapped onto the next line.
    /// </summary>
    private static readonly Regex TrailingHyphenCodePrefixRegex = new(
        @"([A-Za-zĐđ]{2,10}(?:\s*-\s*\d{2,4})?)\s*-\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Strips a few specific leading tokens followed by whitespace, and a leading "A. " when one of
    /// the listed words follows it, with or without diacritics.
    /// </summary>
    private static readonly Regex LeadingIconArtifactRegex = new(
        @"^(?:A\\|4a\.|°P|e\s+°P|¬)\s+|^A\.\s+(?=Chưa\b|Chua\b|Đã\b|Da\b|Đang\b|Dang\b|Sắp\b|Sap\b|Hết\b|Het\b|Tạm\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a bullet symbol plus space, or a 1–2 digit number with '.' or ')' followed by space
    /// and a letter. "3) Item" matches, "3.5 m" does not.
    /// </summary>
    private static readonly Regex BulletOrSubItemPrefixRegex = new(
        @"^(?:[\-\+•\*]\s+|\d{1,2}[\.\)]\s+[A-ZÀ-ỸĐa-zà-ỹđ])",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a string made only of a marker: a bullet symbol, up to three digits with '.' or ')',
    /// one letter with '.' or ')', or a Roman numeral with a dot, such as "12.", "b)" or "IV.".
    /// </summary>
    private static readonly Regex StandaloneMarkerPrefixRegex = new(
        @"^(?:[\-\+•\*]|\d{1,3}[\.\)]|[a-zA-ZĐđ][\.\)]|[IVXLCDM]{1,7}\.)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a marker, 2–45 non-colon characters, a colon, then a non-space character, e.g. "1.
    /// Name: value".
    /// </summary>
    private static readonly Regex NumberedOrBulletedKeyValueRegex = new(
        @"^(?:\d{1,2}[\.\)]|[\-\+•\*])\s+[^:]{2,45}:\s*\S",
        RegexOptions.Compiled);

    /// <summary>
    /// Any match, such as a page counter like "Trang 3/10" or one of the listed labels, marks the
    /// whole row as a running header or footer.
    /// </summary>
    private static readonly Regex RunningFooterPatternRegex = new(
        @"(?:\bTrang\s*:?\s*\d{1,3}\s*\/\s*\d{1,3}\b|\bNgày\s+ban\s+hành\s*:|\bLần\s+BH\/SX\s*:|\bLan\s+BH\/SX\s*:|\bQ[ĐD]ATT[TI]\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RunningHeaderPatternRegex = new(
        @"\bTHEO\s+TI[ÊE]U\s+CHU[ẨA]N\s+ISO\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches d/m/yyyy or d-m-yyyy shapes without checking ranges.
    /// </summary>
    private static readonly Regex DateValueRegex = new(
        @"\b\d{1,2}[\/\-]\d{1,2}[\/\-]\d{4}\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches contents-style entry prefixes: a part, chapter or section word with an identifier, a
    /// Roman numeral with a dot, dotted numbering such as "2.1.", or a lone dot, each followed by
    /// whitespace and text.
    /// </summary>
    private static readonly Regex TocEntryPrefixRegex = new(
        @"^(?:PH[ẦẢÀA]N\s+[A-ZĐ0-9]+|CHƯƠNG\s+[IVXLCDM0-9]+|MỤC\s+[IVXLCDM0-9]+|[IVXLCDM]{1,6}\.|[0-9]{1,2}(?:\.[0-9]{1,2})*\.|\.)\s+\S",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a page-number cell with an optional leader of two or more dots and an optional
    /// "Trang" label, e.g. "..... 12" or "Trang: 5".
    /// </summary>
    private static readonly Regex TocPageNumberCellRegex = new(
        @"^(?:\.{2,}\s*)?(?:Trang\s*:?\s*)?\d{1,4}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A row is a header or footer when its text matches a pattern, or by position. With rules
    /// given, the first entry is taken as the top rule and the last as the bottom rule, so the list
    /// is expected in ascending Y order. Example: pageBottom 1000 and a top rule at 120 (≤ 160):
    /// row 0 ending at 130 (≤ 135) is a header.
    /// </summary>
    private static bool IsRunningHeaderOrFooterRow(
        List<TextLineBox> row,
        int rowIndex,
        int totalRows,
        double pageBottom,
        IReadOnlyList<double>? horizontalRuleYs)
    {
        var rowText = string.Join(" ", row.Select(c => c.Text));
        if (RunningFooterPatternRegex.IsMatch(rowText) || RunningHeaderPatternRegex.IsMatch(rowText))
            return true;

        if (horizontalRuleYs is { Count: > 0 })
        {
            var top = GetRowTop(row);
            var bottom = GetRowBottom(row);
            var ruleTop = horizontalRuleYs[0];
            if (rowIndex == 0 && ruleTop <= pageBottom * 0.16 && bottom <= ruleTop + 15)
                return true;

            var ruleBottom = horizontalRuleYs[^1];
            // Only the last two rows are checked against a bottom rule lying in the lowest 20% of
            // the page, with 15 units of slack above it.
            if (rowIndex >= totalRows - 2 && ruleBottom >= pageBottom * 0.8 && top >= ruleBottom - 15)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Argument order does not matter. The searched band is widened by 14 units on both sides, so
    /// upper 100 and lower 110 accept rules from 86 to 124.
    /// </summary>
    private static bool HasHorizontalRuleBetween(double upperY, double lowerY, IReadOnlyList<double>? horizontalRuleYs)
    {
        if (horizontalRuleYs is null || horizontalRuleYs.Count == 0)
            return false;

        var minY = Math.Min(upperY, lowerY) - 14;
        var maxY = Math.Max(upperY, lowerY) + 14;
        return horizontalRuleYs.Any(y => y >= minY && y <= maxY);
    }

    /// <summary>
    /// True when the row after the multi-cell row also has several cells, or when one single-cell
    /// row sits between it and another multi-cell row with gaps of at most 1.2 and 3 median
    /// heights.
    /// </summary>
    private static bool IsMultiRowTableAhead(List<List<TextLineBox>> rowCells, int multiCellIndex, double medianHeight)
    {
        if (multiCellIndex + 1 >= rowCells.Count)
            return false;

        if (rowCells[multiCellIndex + 1].Count >= 2)
            return true;

        if (rowCells[multiCellIndex + 1].Count == 1
            && multiCellIndex + 2 < rowCells.Count
            && rowCells[multiCellIndex + 2].Count >= 2)
        {
            var gapToSingle = GetRowTop(rowCells[multiCellIndex + 1]) - GetRowBottom(rowCells[multiCellIndex]);
            var gapToTable = GetRowTop(rowCells[multiCellIndex + 2]) - GetRowBottom(rowCells[multiCellIndex + 1]);
            return gapToSingle <= medianHeight * 1.2 && gapToTable <= medianHeight * 3;
        }

        return false;
    }

    /// <summary>
    /// The lone cell must sit between one median height above and 0.85 below the next row's top,
    /// start more than 0.8 median heights right of that row's leftmost cell, and be at most 35% of
    /// the page wide. With median 10 and table left 50, x must exceed 58.
    /// </summary>
    private static bool IsLeadingTableHeaderContinuation(TextLineBox singleCell, List<TextLineBox> nextMultiRow, double pageWidth, double medianHeight)
    {
        var gap = GetRowTop(nextMultiRow) - singleCell.Bottom;
        if (gap > medianHeight * 0.85 || gap < -medianHeight)
            return false;

        var tableLeft = nextMultiRow.Min(c => c.X);
        if (singleCell.X <= tableLeft + medianHeight * 0.8 || singleCell.Width > pageWidth * 0.35)
            return false;

        return true;
    }

    /// <summary>
    /// Returns the exclusive index where the table run that starts at startIndex ends. The table's
    /// horizontal bounds are seeded from the multi-cell rows among the first five rows and widen as
    /// rows are accepted. Single-cell rows are kept only when they look like wrapped table content.
    /// </summary>
    private static int FindTableEndIndex(List<List<TextLineBox>> rowCells, int startIndex, double pageWidth, double pageBottom, double medianHeight, IReadOnlyList<double>? horizontalRuleYs)
    {
        var tableLeft = double.MaxValue;
        var tableRight = 0d;
        for (var i = startIndex; i < Math.Min(rowCells.Count, startIndex + 5); i++)
        {
            if (rowCells[i].Count < 2)
                continue;

            tableLeft = Math.Min(tableLeft, rowCells[i].Min(c => c.X));
            tableRight = Math.Max(tableRight, rowCells[i].Max(c => c.Right));
        }

        var endIndex = startIndex + 1;
        while (endIndex < rowCells.Count)
        {
            // A running header or footer always ends the table, so it is emitted separately.
            if (IsRunningHeaderOrFooterRow(rowCells[endIndex], endIndex, rowCells.Count, pageBottom, horizontalRuleYs))
                break;

            var previousBottom = GetRowBottom(rowCells[endIndex - 1]);
            var currentTop = GetRowTop(rowCells[endIndex]);
            var gap = currentTop - previousBottom;
            if (rowCells[endIndex].Count >= 2)
            {
                // A multi-cell row continues the table unless it sits more than 5 median heights
                // below, e.g. a gap over 50 with median 10.
                if (medianHeight > 0 && gap > medianHeight * 5)
                    break;
                tableLeft = Math.Min(tableLeft, rowCells[endIndex].Min(c => c.X));
                tableRight = Math.Max(tableRight, rowCells[endIndex].Max(c => c.Right));
                endIndex++;
                continue;
            }

            var continuation = rowCells[endIndex][0];
            var tightGap = medianHeight > 0 && gap <= medianHeight * 1.35;
            // An indented continuation starts more than 1.1 median heights inside the table's left
            // edge and either ends 2 median heights before its right edge or starts 2.2 in, and is
            // at most 65% of the page wide.
            var indentedContinuation = continuation.X > tableLeft + medianHeight * 1.1
                && (continuation.Right < tableRight - medianHeight * 2
                    || continuation.X > tableLeft + medianHeight * 2.2)
                && continuation.Width <= pageWidth * 0.65;
            // Indented lines may look up to 14 rows ahead for the table to resume, other lines
            // only 2, clamped to the last row.
            var lookaheadRows = indentedContinuation ? Math.Min(rowCells.Count - 1, endIndex + 14) : Math.Min(rowCells.Count - 1, endIndex + 2);
            var multiRowFollows = false;
            for (var lookahead = endIndex + 1; lookahead <= lookaheadRows; lookahead++)
            {
                if (IsRunningHeaderOrFooterRow(rowCells[lookahead], lookahead, rowCells.Count, pageBottom, horizontalRuleYs))
                    break;

                if (rowCells[lookahead].Count >= 2)
                {
                    var gapToMulti = GetRowTop(rowCells[lookahead]) - GetRowBottom(rowCells[endIndex]);
                    // The table is taken to resume when a tight gap precedes a multi-cell row
                    // within 3.2 median heights, when a moderate gap (≤ 3.2) precedes one within
                    // 1.25, or, for indented lines, when the gap is tight or both gaps are within
                    // 2.4.
                    if ((tightGap && gapToMulti <= medianHeight * 3.2)
                        || (medianHeight > 0 && gap <= medianHeight * 3.2 && gapToMulti <= medianHeight * 1.25)
                        || ((indentedContinuation && tightGap) || (indentedContinuation && medianHeight > 0 && gap <= medianHeight * 2.4 && gapToMulti <= medianHeight * 2.4)))
                    {
                        multiRowFollows = true;
                        break;
                    }
                }
            }

            // Even then the line must stay inside the table bounds, with one median height of
            // slack on the left and two on the right.
            if (multiRowFollows
                && continuation.X >= tableLeft - medianHeight
                && continuation.Right <= tableRight + medianHeight * 2
                && continuation.Width <= pageWidth * 0.65)
            {
                endIndex++;
                continue;
            }

            // Without a later multi-cell row, a narrow indented line (≤ 42% of the width) is still
            // kept when at least two rows are already in the table, the gap is at most 0.65 median
            // heights, and no rule lies between.
            var wrappedInsideTable = tightGap
                && endIndex - startIndex >= 2
                && continuation.X > tableLeft + medianHeight * 1.2
                && continuation.Right <= tableRight + medianHeight
                && continuation.Width <= pageWidth * 0.42
                && gap <= medianHeight * 0.65
                && !HasHorizontalRuleBetween(previousBottom, currentTop, horizontalRuleYs);
            if (wrappedInsideTable)
            {
                endIndex++;
                continue;
            }

            break;
        }

        return endIndex;
    }

    /// <summary>
    /// Rows are never empty, because GroupRows seeds each row with a box and SplitIntoCells always
    /// returns at least one cell, so Min and Max have input.
    /// </summary>
    private static double GetRowTop(List<TextLineBox> row) => row.Min(c => c.Y);

    private static double GetRowBottom(List<TextLineBox> row) => row.Max(c => c.Bottom);

    /// <summary>
    /// Returns 20 when there are no boxes. For an even count it averages the two middle heights: 8,
    /// 10, 12 and 30 give 11.
    /// </summary>
    private static double GetMedianHeight(IReadOnlyList<TextLineBox> boxes)
    {
        if (boxes.Count == 0)
            return 20;

        var heights = boxes.Select(b => b.Height).OrderBy(h => h).ToList();
        var mid = heights.Count / 2;
        return heights.Count % 2 == 1 ? heights[mid] : (heights[mid - 1] + heights[mid]) / 2.0;
    }

    /// <summary>
    /// Boxes are visited by top then left, and each is compared only with the last row. A box
    /// matching an earlier row but not the last one starts a new row. Each row is then ordered left
    /// to right.
    /// </summary>
    private static List<List<TextLineBox>> GroupRows(List<TextLineBox> items)
    {
        var sorted = items.OrderBy(b => b.Y).ThenBy(b => b.X).ToList();
        var rows = new List<List<TextLineBox>>();

        foreach (var box in sorted)
        {
            if (rows.Count > 0 && VerticallyOverlaps(rows[^1], box))
                rows[^1].Add(box);
            else
                rows.Add(new List<TextLineBox> { box });
        }

        foreach (var row in rows)
            row.Sort((a, b) => a.X.CompareTo(b.X));

        return rows;
    }

    /// <summary>
    /// The row's top and bottom are the means over its cells. Example: mean top 100 and bottom 110
    /// with a box at 104–114 give overlap 6 against a minimum height of 10, and 6 ≥ 5 joins the
    /// row.
    /// </summary>
    private static bool VerticallyOverlaps(List<TextLineBox> row, TextLineBox box)
    {
        var rowY = 0d;
        var rowBottom = 0d;
        var horizontalOverlap = false;
        var nearestCell = row[0];
        double nearestHorizontalGap = double.MaxValue;

        foreach (var cell in row)
        {
            rowY += cell.Y;
            rowBottom += cell.Bottom;
            var sharedRight = Math.Min(cell.Right, box.Right);
            var sharedLeft = Math.Max(cell.X, box.X);
            // More than 4 units of shared width with any cell means the box stacks over an
            // existing cell rather than standing beside it.
            if (sharedRight - sharedLeft > 4)
                horizontalOverlap = true;

            double horizontalGap = box.Right < cell.X ? cell.X - box.Right :
                                   box.X > cell.Right ? box.X - cell.Right : 0;
            if (horizontalGap < nearestHorizontalGap)
            {
                nearestHorizontalGap = horizontalGap;
                nearestCell = cell;
            }
        }

        rowY /= row.Count;
        rowBottom /= row.Count;
        var overlapTop = Math.Min(rowBottom, box.Bottom) - Math.Max(rowY, box.Y);
        var minHeight = Math.Min(rowBottom - rowY, box.Height);
        if (minHeight > 0 && overlapTop >= minHeight * RowOverlapRatio)
            return true;

        // The looser tests apply only to boxes beside the row, so a box sitting under one of the
        // row's cells needs the full 50% overlap to join.
        if (!horizontalOverlap)
        {
            if (minHeight > 0 && overlapTop >= minHeight * 0.35)
                return true;

            // This compares the box with the horizontally nearest cell alone and needs only 25% of
            // the smaller height.
            var gapOverlap = Math.Min(nearestCell.Bottom, box.Bottom) - Math.Max(nearestCell.Y, box.Y);
            var gapMinHeight = Math.Min(nearestCell.Height, box.Height);
            if (gapMinHeight > 0 && gapOverlap >= gapMinHeight * 0.25)
                return true;

            // Short digit strings of up to three characters, such as small numbers raised or
            // lowered against the line, are matched against the row's actual top, needing 35% of
            // their own height.
            if (box.Text.Length <= 3 && box.Text.All(char.IsDigit))
            {
                var rowHeadTop = row.Min(item => item.Y);
                var rowHeadBottom = Math.Min(row.Max(item => item.Bottom), box.Bottom);
                var headOverlap = rowHeadBottom - Math.Max(rowHeadTop, box.Y);
                if (box.Height > 0 && headOverlap >= box.Height * 0.35)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the first six rows are checked. The whole row text, after normalisation, must equal one
    /// of the three titles, ignoring case.
    /// </summary>
    private static bool IsTableOfContentsPage(List<List<TextLineBox>> rows)
    {
        var rowsToCheck = Math.Min(rows.Count, 6);
        for (var i = 0; i < rowsToCheck; i++)
        {
            var normalized = DocumentLayoutBuilder.NormalizeVietnameseOcrText(string.Join(" ", rows[i].Select(w => w.Text)).Trim());
            if (normalized.Equals("MỤC LỤC", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("MUC LUC", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("TABLE OF CONTENTS", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Adjacent words merge into one cell while their gap stays within the threshold. Example:
    /// width 1000 and row median 12 give max(12, 9) = 12, so a gap of 10 merges and 20 splits. On
    /// pages 1400 or wider, justified prose may also merge up to max(2% width, 1.25 median), e.g.
    /// 30 at width 1500.
    /// </summary>
    private static List<TextLineBox> SplitIntoCells(List<TextLineBox> row, double pageWidth, bool isTableOfContentsPage = false)
    {
        if (row.Count <= 1)
            return row;

        var rowMedianHeight = GetMedianHeight(row);
        var baseGapThreshold = Math.Max(pageWidth * CellGapRatio, rowMedianHeight * 0.75);
        var maxJustifiedWordGap = pageWidth >= 1400
            ? Math.Max(pageWidth * 0.02, rowMedianHeight * 1.25)
            : baseGapThreshold;

        var groups = new List<TextLineBox> { row[0] };
        for (var i = 1; i < row.Count; i++)
        {
            var last = groups[^1];
            var current = row[i];
            var gap = current.X - last.Right;
            // After a word ending in ':' the threshold rises to at least 1.1 median heights,
            // keeping a label and its value together.
            var ruleAfterSentence = last.Text.EndsWith(':')
                ? Math.Max(baseGapThreshold, rowMedianHeight * 1.1)
                : baseGapThreshold;
            // The justified-space test uses the original previous word, not the merged group built
            // so far.
            var justifiedProseGap = gap <= maxJustifiedWordGap && IsLikelyJustifiedWordSpace(row[i - 1], current);
            // A zero-width space box never merges with a neighbour. Code elsewhere treats it as a
            // cell placeholder.
            if ((last.Text != "\u200B" && current.Text != "\u200B") && (gap <= ruleAfterSentence || justifiedProseGap))
                groups[^1] = Merge(last, current);
            else
                groups.Add(current);
        }

        // A two-cell row whose halves are close (≤ 8% of the width) is rejoined when the left part
        // is only a marker. A left part like "3," before a capitalised word is rewritten, so "3,"
        // + "Scope" becomes "3. Scope".
        if (groups.Count == 2
            && groups[1].Text != "\u200B"
            && groups[1].X - groups[0].Right <= pageWidth * 0.08)
        {
            var labelWithMarker = groups[0].Text.Trim();
            if (StandaloneMarkerPrefixRegex.IsMatch(labelWithMarker))
                return [Merge(groups[0], groups[1])];
            if (Regex.IsMatch(labelWithMarker, @"^\d{1,2},$")
                && groups[1].Text.Length > 0
                && char.IsUpper(groups[1].Text.TrimStart()[0]))
            {
                var sentenceStyleMarker = groups[0];
                // groups[0] is a value copy, so changing its text does not touch the list until
                // the merged box is returned.
                sentenceStyleMarker.Text = labelWithMarker[..^1] + ".";
                return [Merge(sentenceStyleMarker, groups[1])];
            }
        }

        if (groups.Count >= 2 && groups.All(c => c.Text != "\u200B"))
        {
            // A row such as "1. Name: A" followed by cells that all contain ':' collapses into one
            // " | "-joined box, so it is handled as prose rather than as a table.
            if (NumberedOrBulletedKeyValueRegex.IsMatch(groups[0].Text)
                && groups.Skip(1).All(c => c.Text.Contains(':')))
            {
                var keyValueText = string.Join(" | ", groups.Select(c => c.Text.Trim()));
                var left = groups.Min(c => c.X);
                var top = groups.Min(c => c.Y);
                var right = groups.Max(c => c.Right);
                var bottom = groups.Max(c => c.Bottom);
                return [new TextLineBox(keyValueText, left, top, right - left, bottom - top)];
            }
        }

        if (groups.Count >= 2 && groups.All(c => c.Text != "\u200B"))
        {
            // Contents-like rows are recognised by an entry prefix in the first cell, a page
            // number in the last cell at or beyond 70% of the width, and only leader characters in
            // between. They collapse into one box that drops the leader cells and joins the rest
            // with four spaces. On a contents page every multi-cell row collapses this way.
            var indexLike = !isTableOfContentsPage
                && TocEntryPrefixRegex.IsMatch(groups[0].Text.Trim())
                && groups[^1].X >= pageWidth * 0.7
                && TocPageNumberCellRegex.IsMatch(groups[^1].Text.Trim())
                && groups.Skip(1).Take(groups.Count - 2).All(c => c.Text.All(ch => ch is ' ' or '-' or '.' or '…'));
            if (isTableOfContentsPage || indexLike)
            {
                var combinedText = string.Join("    ", groups
                    .Where(c => c.Text.Any(char.IsLetterOrDigit))
                    .Select(c => c.Text.Trim())
                    .Where(t => t.Length > 0));
                // If no cell holds a letter or digit, the original groups are kept.
                if (combinedText.Length > 0)
                {
                    var left = groups.Min(c => c.X);
                    var top = groups.Min(c => c.Y);
                    var right = groups.Max(c => c.Right);
                    var bottom = groups.Max(c => c.Bottom);
                    return [new TextLineBox(combinedText, left, top, right - left, bottom - top)];
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Decides whether a wide gap is just stretched spacing inside justified text. Numbers,
    /// markers, dates and hyphenated codes are never joined this way. A right word starting
    /// lowercase is joined. After a lowercase word, a right word with no lowercase letters or with
    /// a '/' is joined only if its box is wider than 0.9 of its height.
    /// </summary>
    private static bool IsLikelyJustifiedWordSpace(TextLineBox leftWord, TextLineBox rightWord)
    {
        var left = leftWord.Text.Trim();
        var right = rightWord.Text.Trim();
        if (left.Length == 0 || right.Length == 0)
            return false;

        if (left.All(char.IsDigit) || right.All(char.IsDigit))
            return false;

        if (StandaloneMarkerPrefixRegex.IsMatch(left))
            return false;

        if (DateValueRegex.IsMatch(left) || DateValueRegex.IsMatch(right))
            return false;

        if (HyphenatedCodeRegex.IsMatch(left) || HyphenatedCodeRegex.IsMatch(right))
            return false;

        if (char.IsLower(right[0]))
            return true;

        if (char.IsLower(left[0]))
        {
            if (!right.Any(char.IsLower) || right.Contains('/'))
                return rightWord.Width > rightWord.Height * 0.9;
        }

        return false;
    }

    /// <summary>
    /// Produces the bounding union of both boxes, with their texts joined by a space and trimmed.
    /// </summary>
    private static TextLineBox Merge(TextLineBox a, TextLineBox b)
    {
        var left = Math.Min(a.X, b.X);
        var top = Math.Min(a.Y, b.Y);
        var right = Math.Max(a.Right, b.Right);
        var bottom = Math.Max(a.Bottom, b.Bottom);
        return new TextLineBox((a.Text + " " + b.Text).Trim(), left, top, right - left, bottom - top);
    }

    /// <summary>
    /// The column tolerance is max(2.2% width, 10). An empty column set, which happens only for an
    /// empty row list, yields an empty paragraph. Each physical row becomes an array with one
    /// string per column, and cells landing in the same column are joined with MergeCellText.
    /// Borderless tables skip row consolidation.
    /// </summary>
    private static DocumentBlock BuildTable(List<List<TextLineBox>> rowCells, double pageWidth, double medianHeight, bool borderless, IReadOnlyList<double>? horizontalRuleYs)
    {
        var tolerance = Math.Max(pageWidth * ColumnToleranceRatio, 10);
        var columns = BuildColumnSpans(rowCells, tolerance);
        if (columns.Count == 0)
            return new DocumentBlock { Kind = DocumentBlockKind.Paragraph, Text = string.Empty };

        var physicalRows = new List<PhysicalTableRow>(rowCells.Count);
        for (var r = 0; r < rowCells.Count && physicalRows.Count < MaxTableRows; r++)
        {
            var cells = rowCells[r];
            var rowCellsText = new string[columns.Count];
            Array.Fill(rowCellsText, string.Empty);
            foreach (var cell in cells)
            {
                var colIndex = AssignCellToColumn(columns, cell, tolerance);
                if (colIndex < 0)
                    colIndex = 0;

                // A placeholder is kept only while its column is still empty, and real text
                // replaces it.
                if (cell.Text == "\u200B")
                {
                    if (string.IsNullOrEmpty(rowCellsText[colIndex]))
                        rowCellsText[colIndex] = "\u200B";
                    continue;
                }

                rowCellsText[colIndex] = string.IsNullOrEmpty(rowCellsText[colIndex]) || rowCellsText[colIndex] == "\u200B"
                    ? NormalizeCellFragment(cell.Text)
                    : MergeCellText(rowCellsText[colIndex], NormalizeCellFragment(cell.Text));
            }

            physicalRows.Add(new PhysicalTableRow
            {
                YTop = GetRowTop(cells),
                YBottom = GetRowBottom(cells),
                Cells = rowCellsText
            });
        }

        var rows = borderless
            ? physicalRows.Select(pr => (IReadOnlyList<string>)pr.Cells).ToList()
            : ConsolidateLogicalRows(physicalRows, medianHeight, horizontalRuleYs);

        rows = PruneEmptyColumns(rows);
        rows = PostProcessTableRows(rows, borderless);

        return new DocumentBlock { Kind = DocumentBlockKind.Table, Rows = rows, Borderless = borderless };
    }

    /// <summary>
    /// Rows with the most cells are processed first (ties by order) so the fullest rows seed the
    /// columns, and within a row the narrowest cells go first. Each cell joins the best span that
    /// holds no cell of its own row, or opens a new span. The spans are then sorted by left edge,
    /// and neighbours are merged by the test below.
    /// </summary>
    private static List<ColumnSpan> BuildColumnSpans(List<List<TextLineBox>> rowCells, double tolerance)
    {
        var spans = new List<ColumnSpan>();
        var rowOrder = Enumerable.Range(0, rowCells.Count).OrderByDescending(r => rowCells[r].Count).ThenBy(r => r).ToList();
        foreach (var rowIndex in rowOrder)
        {
            var sortedRow = rowCells[rowIndex].OrderBy(c => c.Width).ThenBy(c => c.X);
            foreach (var cell in sortedRow)
            {
                var matchIndex = FindMatchingColumnForClustering(spans, cell, rowIndex, tolerance);
                if (matchIndex >= 0)
                {
                    var column = spans[matchIndex];
                    column.Left = Math.Min(column.Left, cell.X);
                    column.Right = Math.Max(column.Right, cell.Right);
                    column.RowIndices.Add(rowIndex);
                }
                else
                {
                    spans.Add(new ColumnSpan
                    {
                        Left = cell.X,
                        Right = cell.Right,
                        AnchorX = cell.X,
                        RowIndices = { rowIndex }
                    });
                }
            }
        }

        spans.Sort((a, b) => a.Left.CompareTo(b.Left));

        for (var i = 0; i < spans.Count - 1; i++)
        {
            var current = spans[i];
            var next = spans[i + 1];

            var overlap = Math.Min(current.Right, next.Right) - Math.Max(current.Left, next.Left);
            var minWidth = Math.Min(current.Right - current.Left, next.Right - next.Left);
            var significantOverlap = minWidth > 0 && overlap >= minWidth * 0.8;

            // mutuallyExclusive is true when the two spans share a row index, that is, one row has
            // cells in both. Such spans merge only through significantOverlap.
            var mutuallyExclusive = current.RowIndices.Overlaps(next.RowIndices);

            // By precedence, spans with no shared row merge when they overlap, when their left
            // edges are within tolerance, or when their gap is at most 0.4 of the tolerance. Any
            // pair whose overlap covers 80% of the narrower span merges regardless. The i-- then
            // rechecks the widened span against its new neighbour.
            if (!mutuallyExclusive && (overlap > 0 || Math.Abs(next.Left - current.Left) <= tolerance
                || (minWidth > 0 && overlap >= -tolerance * 0.4)) || significantOverlap)
            {
                current.Left = Math.Min(current.Left, next.Left);
                current.Right = Math.Max(current.Right, next.Right);
                current.RowIndices.UnionWith(next.RowIndices);
                spans.RemoveAt(i + 1);
                i--;
            }
        }

        if (spans.Count > MaxTableColumns)
            spans = spans.GetRange(0, MaxTableColumns);

        return spans;
    }

    /// <summary>
    /// Columns already holding a cell of this row are skipped, so clustering never puts two cells
    /// of one row into the same span. An overlapping column scores overlap share × 100 minus 0.1 ×
    /// left-edge offset, e.g. 0.5 share and offset 20 give 48. A non-overlapping column within
    /// tolerance scores tolerance minus offset, at most the tolerance. Returns -1 when nothing
    /// qualifies.
    /// </summary>
    private static int FindMatchingColumnForClustering(List<ColumnSpan> columns, TextLineBox cell, int rowIndex, double tolerance)
    {
        var bestIndex = -1;
        var bestScore = double.MinValue;

        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];

            if (column.RowIndices.Contains(rowIndex))
                continue;

            var overlap = Math.Min(column.Right, cell.Right) - Math.Max(column.Left, cell.X);
            var minWidth = Math.Max(1.0, Math.Min(column.Right - column.Left, cell.Width));
            var offset = Math.Abs(column.Left - cell.X);

            if (overlap > 0)
            {
                var score = (overlap / minWidth) * 100 - offset * 0.1;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }
            else if (offset <= tolerance)
            {
                var score = tolerance - offset;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }
        }
        return bestIndex;
    }

    /// <summary>
    /// Picks the column with the largest positive overlap. Failing that, it picks the nearest
    /// column by the smaller of edge gap and left-edge distance, and returns 0 when no column
    /// exists. Several cells of one row may land in the same column.
    /// </summary>
    private static int AssignCellToColumn(List<ColumnSpan> columns, TextLineBox cell, double tolerance)
    {
        var bestIndex = -1;
        var bestOverlap = 0.0;
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var overlap = Math.Min(column.Right, cell.Right) - Math.Max(column.Left, cell.X);
            if (overlap > bestOverlap)
            {
                bestOverlap = overlap;
                bestIndex = i;
            }
        }

        if (bestIndex >= 0)
            return bestIndex;

        var bestDistance = double.MaxValue;
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var horizontalDistance = cell.Right < column.Left
                ? column.Left - cell.Right
                : cell.X > column.Right
                    ? cell.X - column.Right
                    : 0;
            var boundaryDelta = Math.Abs(column.Left - cell.X);
            var distance = Math.Min(horizontalDistance, boundaryDelta);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i;
            }
        }

        return bestIndex < 0 ? 0 : bestIndex;
    }

    /// <summary>
    /// Left and Right only ever widen as cells join. RowIndices records which table rows
    /// contributed cells.
    /// </summary>
    private sealed class ColumnSpan
    {
        public double Left { get; set; }

        public double Right { get; set; }

        public double AnchorX { get; set; }

        public HashSet<int> RowIndices
        {
            get;
        } = new HashSet<int>();
    }

    /// <summary>
    /// One visual row's text per column together with its vertical extent. A zero-width space is
    /// not whitespace for string.IsNullOrWhiteSpace, so PopulatedCount counts placeholders, and the
    /// code tests for them explicitly elsewhere.
    /// </summary>
    private sealed class PhysicalTableRow
    {
        public required double YTop { get; init; }

        public required double YBottom { get; init; }

        public required string[] Cells { get; init; }

        public int PopulatedCount => Cells.Count(c => !string.IsNullOrWhiteSpace(c));
    }

    /// <summary>
    /// Folds wrapped physical lines into logical rows. The allowed gap is 0.95 median heights, or
    /// 0.95 of the mean row height when the median is not positive. Each new logical row is cloned,
    /// so merging edits the clone's array and never the input rows. The merged row's extent widens,
    /// so the next gap is measured from its new bottom.
    /// </summary>
    private static List<IReadOnlyList<string>> ConsolidateLogicalRows(
        List<PhysicalTableRow> physicalRows,
        double medianHeight,
        IReadOnlyList<double>? horizontalRuleYs)
    {
        if (physicalRows.Count <= 1)
            return physicalRows.Select(r => (IReadOnlyList<string>)r.Cells).ToList();

        var intraRowMaxGap = (medianHeight > 0 ? medianHeight : physicalRows.Average(r => Math.Max(1, r.YBottom - r.YTop))) * 0.95;
        var merged = new List<PhysicalTableRow> { CloneRow(physicalRows[0]) };

        for (var i = 1; i < physicalRows.Count; i++)
        {
            var current = merged[^1];
            var next = physicalRows[i];
            var gapY = next.YTop - current.YBottom;

            if (ShouldMergePhysicalRows(current, next, gapY, intraRowMaxGap, horizontalRuleYs))
            {
                // Every row from BuildTable has the same column count, so indexing next by
                // current's length is in range.
                for (var column = 0; column < current.Cells.Length; column++)
                {
                    if (string.IsNullOrWhiteSpace(next.Cells[column]) || next.Cells[column] == "\u200B")
                        continue;

                    current.Cells[column] = string.IsNullOrWhiteSpace(current.Cells[column]) || current.Cells[column] == "\u200B"
                        ? next.Cells[column]
                        : MergeCellText(current.Cells[column], next.Cells[column]);
                }

                current = new PhysicalTableRow
                {
                    YTop = Math.Min(current.YTop, next.YTop),
                    YBottom = Math.Max(current.YBottom, next.YBottom),
                    Cells = current.Cells
                };
                merged[^1] = current;
            }
            else
            {
                merged.Add(CloneRow(next));
            }
        }

        return merged.Select(r => (IReadOnlyList<string>)r.Cells).ToList();
    }

    /// <summary>
    /// nextHasFirst is computed from current's first cell and nowHasFirst from next's. A rule
    /// between the rows or a gap over the limit always prevents merging. If both rows have a
    /// first-column entry, they merge only when next's entry starts lowercase, as a wrapped word
    /// would.
    /// </summary>
    private static bool ShouldMergePhysicalRows(
        PhysicalTableRow current,
        PhysicalTableRow next,
        double gapY,
        double intraRowMaxGap,
        IReadOnlyList<double>? horizontalRuleYs)
    {
        if (HasHorizontalRuleBetween(current.YBottom, next.YTop, horizontalRuleYs))
            return false;

        if (gapY > intraRowMaxGap)
            return false;

        var nextHasFirst = !string.IsNullOrWhiteSpace(current.Cells[0]) && current.Cells[0] != "\u200B";
        var nowHasFirst = !string.IsNullOrWhiteSpace(next.Cells[0]) && next.Cells[0] != "\u200B";

        if (nextHasFirst && nowHasFirst)
        {
            var nextFirst = next.Cells[0].TrimStart();
            if (nextFirst.Length > 0 && char.IsLower(nextFirst[0]))
                return true;
            return false;
        }

        // Two rows that both lack a first-column entry but share at least three filled columns are
        // treated as separate data rows.
        if (!nextHasFirst && !nowHasFirst && current.PopulatedCount >= 3 && next.PopulatedCount >= 3)
        {
            var sharedCells = 0;
            for (var c = 1; c < current.Cells.Length; c++)
            {
                if (!string.IsNullOrWhiteSpace(current.Cells[c]) && !string.IsNullOrWhiteSpace(next.Cells[c]))
                    sharedCells++;
            }

            if (sharedCells >= 3)
                return false;
        }

        // In a two-column table, a next row that lacks a first entry and starts its second cell
        // uppercase right after text ending in '.' or ')' begins a new row.
        if (nextHasFirst && !nowHasFirst && current.Cells.Length == 2
            && !string.IsNullOrWhiteSpace(current.Cells[1])
            && !string.IsNullOrWhiteSpace(next.Cells[1]))
        {
            var currentSecond = current.Cells[1].TrimEnd();
            var nextSecond = next.Cells[1].TrimStart();
            if (nextSecond.Length > 0 && char.IsUpper(nextSecond[0]))
            {
                if (currentSecond.EndsWith('.') || currentSecond.EndsWith(')'))
                    return false;
            }
        }

        if (!nowHasFirst || !nextHasFirst)
            return true;

        return false;
    }

    /// <summary>
    /// The cell array is copied, so later in-place merges leave the source row untouched.
    /// </summary>
    private static PhysicalTableRow CloneRow(PhysicalTableRow source)
    {
        var cells = new string[source.Cells.Length];
        Array.Copy(source.Cells, cells, source.Cells.Length);
        return new PhysicalTableRow
        {
            YTop = source.YTop,
            YBottom = source.YBottom,
            Cells = cells
        };
    }

    /// <summary>
    /// A column is kept if any row has text or a placeholder in it. Placeholders then become empty
    /// strings, so a column held only by placeholders survives as an empty column. Tables one
    /// column wide, or with nothing to keep, are returned unchanged.
    /// </summary>
    private static List<IReadOnlyList<string>> PruneEmptyColumns(List<IReadOnlyList<string>> rows)
    {
        if (rows.Count == 0)
            return rows;

        var width = rows.Max(r => r.Count);
        if (width <= 1)
            return rows;

        var keep = new List<int>(width);
        for (var c = 0; c < width; c++)
        {
            if (rows.Any(r => c < r.Count && (!string.IsNullOrWhiteSpace(r[c]) || r[c] == "\u200B")))
                keep.Add(c);
        }

        if (keep.Count == 0)
            return rows;

        var pruned = new List<IReadOnlyList<string>>(rows.Count);
        foreach (var row in rows)
        {
            var newRow = new string[keep.Count];
            for (var k = 0; k < keep.Count; k++)
            {
                var idx = keep[k];
                var val = idx < row.Count ? row[idx] : string.Empty;
                newRow[k] = val == "\u200B" ? string.Empty : val;
            }
            pruned.Add(newRow);
        }

        return pruned;
    }

    private static List<IReadOnlyList<string>> PostProcessTableRows(List<IReadOnlyList<string>> rows, bool borderless)
    {
        if (rows.Count == 0)
            return rows;

        // A header whose first cell is exactly "THỊ" and whose second contains "Nhóm" has its
        // first cell replaced by "TT" and the listed spacing and word corrections applied to every
        // header cell.
        if (rows[0].Count >= 2
            && rows[0][0] == "THỊ"
            && rows[0][1].Contains("Nhóm", StringComparison.OrdinalIgnoreCase))
        {
            var fixedHeader = rows[0].ToArray();
            fixedHeader[0] = "TT";
            for (var c = 0; c < fixedHeader.Length; c++)
            {
                fixedHeader[c] = fixedHeader[c]
                    .Replace("Nội dung may đội", "Nội dung thay đổi", StringComparison.OrdinalIgnoreCase)
                    .Replace("Rủiro/", "Rủi ro/", StringComparison.OrdinalIgnoreCase)
                    .Replace("Cơhội", "Cơ hội", StringComparison.OrdinalIgnoreCase);
            }
            rows[0] = fixedHeader;
        }

        // Bordered tables with at least three rows, two of which have all-digit first cells, are
        // treated as numbered lists, and their first cells are cleaned: "1]", "1l" and "1I" become
        // "11", and a trailing '.' or '-' after one or two digits is dropped, so "4." becomes "4".
        if (!borderless && rows.Count >= 3)
        {
            var numberedRows = rows
                .Where(r => r.Count > 0 && !string.IsNullOrWhiteSpace(r[0]) && r[0].Trim().All(char.IsDigit))
                .Count();

            if (numberedRows >= 2)
            {
                for (var r = 0; r < rows.Count; r++)
                {
                    if (rows[r].Count == 0 || string.IsNullOrWhiteSpace(rows[r][0]))
                        continue;

                    var first = rows[r][0].Trim();
                    string fixedFirst = first switch
                    {
                        "1]" or "1l" or "1I" => "11",
                        _ when Regex.IsMatch(first, @"^\d{1,2}[\.\-]$") => first[..^1],
                        _ => first
                    };

                    if (fixedFirst != first)
                    {
                        var mutable = rows[r].ToArray();
                        mutable[0] = fixedFirst;
                        rows[r] = mutable;
                    }
                }
            }
        }

        // A lone bordered row of four or more columns gets an empty second row appended. The list
        // is modified in place and also returned.
        if (!borderless && rows.Count == 1 && rows[0].Count >= 4)
        {
            var empty = new string[rows[0].Count];
            Array.Fill(empty, string.Empty);
            rows.Add(empty);
        }

        return rows;
    }

    /// <summary>
    /// Blank text and placeholders become empty. Otherwise known leading artifacts are stripped and
    /// spaced codes like "AB - 12 - X1" are collapsed before normalisation.
    /// </summary>
    private static string NormalizeCellFragment(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text == "\u200B")
            return string.Empty;

        var trimmed = LeadingIconArtifactRegex.Replace(text.Trim(), string.Empty);
        return DocumentLayoutBuilder.NormalizeVietnameseOcrText(HyphenatedCodeRegex.Replace(trimmed, "$1-$2-$3").Trim());
    }

    /// <summary>
    /// Joins text that wrapped inside one cell. Either side being blank returns the other side
    /// normalised, and a right side that normalises to nothing leaves the left unchanged.
    /// </summary>
    private static string MergeCellText(string existing, string incoming)
    {
        if (string.IsNullOrWhiteSpace(existing))
            return NormalizeCellFragment(incoming);

        if (string.IsNullOrWhiteSpace(incoming))
            return NormalizeCellFragment(existing);

        var leftTrimmed = existing.TrimEnd();
        var rightTrimmed = NormalizeCellFragment(incoming.TrimStart());
        if (string.IsNullOrWhiteSpace(rightTrimmed))
            return leftTrimmed;

        // A dangling code prefix is glued to the following text: "AB - 12 -" plus "X1" becomes
        // "AB-12-X1".
        if (TrailingHyphenCodePrefixRegex.IsMatch(leftTrimmed) && rightTrimmed.Length > 0 && char.IsLetterOrDigit(rightTrimmed[0]))
            return NormalizeCellFragment(TrailingHyphenCodePrefixRegex.Replace(
                leftTrimmed,
                m => $"{Regex.Replace(m.Groups[1].Value, @"\s*-\s*", "-")}-") + rightTrimmed);

        // A newline is used instead of a space when the right part opens a parenthesis while the
        // left has none unclosed, starts a bullet or numbered item, or is a short date value of at
        // most 14 characters following text with no date.
        var leftNeedsClosingParen = CountChar(leftTrimmed, '(') > CountChar(leftTrimmed, ')');
        var rightStartsExplanation = rightTrimmed.StartsWith('(') && !leftNeedsClosingParen;
        var rightLooksLikeNewItem = BulletOrSubItemPrefixRegex.IsMatch(rightTrimmed);
        var rightLooksLikeStandaloneValue = DateValueRegex.IsMatch(rightTrimmed)
            && rightTrimmed.Length <= 14
            && !DateValueRegex.IsMatch(leftTrimmed);

        if (rightStartsExplanation || rightLooksLikeNewItem || rightLooksLikeStandaloneValue)
            return NormalizeCellFragment(leftTrimmed) + "\n" + rightTrimmed;

        // All other pieces join with one space, and the whole result is normalised again.
        return NormalizeCellFragment(leftTrimmed + " " + rightTrimmed);
    }

    private static int CountChar(string text, char target)
    {
        var count = 0;
        foreach (var ch in text)
            if (ch == target)
                count++;
        return count;
    }
}
