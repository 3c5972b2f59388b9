/*
 * Turns raw text of an administrative document into an ordered list of typed blocks. Analyze
 * normalizes the text and splits it into trimmed, non-empty lines. It takes a two-column header
 * from at most the first eight lines and a two-column footer from the last twelve, then hands the
 * lines between them to AnalyzeBodyLines. AnalyzeBodyLines walks those lines once, testing each
 * against a fixed order of patterns (title, preamble, heading, list item, table, standalone line,
 * paragraph). It carries list numbering and the last Roman section numeral from line to line. The
 * helper predicates are keyword and regex tests on the upper-cased or trimmed line.
 */
namespace RenreLin.Pdf;

using System.Text.RegularExpressions;

/// <summary>
/// A logical block of a document (paragraph, table, heading, 2-column header/footer).
/// </summary>
public sealed class DocumentBlock
{
    /// <summary>
    /// Which fields are filled depends on Kind: Text for paragraphs, preambles, headings, list
    /// items and titles; Left and Right for the two-column header and footer; Rows and Borderless
    /// for tables.
    /// </summary>
    public DocumentBlockKind Kind { get; init; }
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<string> Left { get; init; } = [];
    public IReadOnlyList<string> Right { get; init; } = [];
    /// <summary>
    /// Each inner list is one row; empty cells are dropped when rows are built, so rows can differ
    /// in length.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = [];
    /// <summary>
    /// Set only on Title blocks, and only when the line right after the title passed
    /// IsDocumentSubject.
    /// </summary>
    public string? Subject { get; init; }
    /// <summary>
    /// True exactly when the table produced a single row.
    /// </summary>
    public bool Borderless { get; init; }
}

/// <summary>
/// Blocks come in reading order: the header block if any, then body blocks, then the footer block
/// if any.
/// </summary>
public sealed class DocumentLayout
{
    public IReadOnlyList<DocumentBlock> Blocks { get; init; } = [];
    public bool IsEmpty => Blocks.Count == 0;
}

public static class DocumentLayoutAnalyzer
{
    public static DocumentLayout Analyze(string rawText)
    {
        var blocks = new List<DocumentBlock>();
        // Null, empty or whitespace-only input gives an empty layout, as does text with no
        // non-blank line after normalization.
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return new DocumentLayout { Blocks = blocks };
        }

        // Normalize/fix Vietnamese OCR text formatting (dates, numbering, headings)
        rawText = DocumentLayoutBuilder.NormalizeVietnameseOcrText(rawText);

        // Blank lines are dropped here, so every index used below counts only non-blank lines.
        var rawLines = rawText.Split(["\r\n", "\r", "\n"], StringSplitOptions.None)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrEmpty(l))
            .ToList();

        if (rawLines.Count == 0)
        {
            return new DocumentLayout { Blocks = blocks };
        }

        int currentIndex = 0;

        // 1. Detect 2-Column Header Block (e.g. Left: Ministry/Company and document number -> Right: National motto and Date)
        var (leftHeader, rightHeader, nextIndexAfterHeader) = DetectHeader2Columns(rawLines, currentIndex);
        // A header with only motto/date lines still yields a block, with an empty Left list.
        if (leftHeader.Count > 0 || rightHeader.Count > 0)
        {
            blocks.Add(new DocumentBlock
            {
                Kind = DocumentBlockKind.Header2Columns,
                Left = leftHeader,
                Right = rightHeader
            });
            currentIndex = nextIndexAfterHeader;
        }

        // 2. Detect 2-Column Footer Block (e.g. Left: Sent to / Recipient List -> Right: Signature / Authority / Senior position)
        var (leftFooter, rightFooter, footerStartIndex) = DetectFooter2Columns(rawLines, currentIndex);

        // Remaining lines to analyze before the footer
        // Ensure that the slice is valid by clamping footerStartIndex
        int safeEndIndex = (footerStartIndex > currentIndex && footerStartIndex <= rawLines.Count) ? footerStartIndex : rawLines.Count;
        var bodyLines = rawLines
            .Skip(currentIndex)
            .Take(safeEndIndex - currentIndex)
            .ToList();

        blocks.AddRange(AnalyzeBodyLines(bodyLines));

        // Add detected footer if any
        if (leftFooter.Count > 0 || rightFooter.Count > 0)
        {
            blocks.Add(new DocumentBlock
            {
                Kind = DocumentBlockKind.Footer2Columns,
                Left = leftFooter,
                Right = rightFooter
            });
        }

        return new DocumentLayout { Blocks = blocks };
    }

    /// <summary>
    /// Scans at most eight lines from startIndex. A motto or date line goes Right even if it also
    /// names an organization; otherwise an organization or "Số:" line goes Left. Any other line is
    /// skipped, and if a classified line comes after it, NextIndex moves past it, so that line
    /// lands in no block. The scan stops at an unclassified line once both columns have content or
    /// when the line is a document title. With no match it returns empty lists and startIndex.
    /// </summary>
    private static (List<string> Left, List<string> Right, int NextIndex) DetectHeader2Columns(List<string> lines, int startIndex)
    {
        var left = new List<string>();
        var right = new List<string>();

        int endIndex = Math.Min(lines.Count, startIndex + 8);
        bool headerDetected = false;
        int lastHeaderIndex = startIndex;

        for (int i = startIndex; i < endIndex; i++)
        {
            var line = lines[i];
            var upper = line.ToUpperInvariant();

            // The regex matches the words ngày, tháng or năm anywhere in the line, or a
            // day/month/year date such as 03/09/2024, ignoring case.
            bool isDateLine = upper.Contains("CỘNG HÒA XÃ HỘI") || upper.Contains("CONG HOA XA HOI") ||
                             upper.Contains("ĐỘC LẬP - TỰ DO") || upper.Contains("DOC LAP - TU DO") ||
                             upper.Contains("ĐỘC LẬP - TỰ DO - HẠNH PHÚC") ||
                             Regex.IsMatch(line, @"(ngày|tháng|năm|\d{1,2}\s*[\/\-]\s*\d{1,2}\s*[\/\-]\s*\d{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            bool isNationalLine = upper.Contains("ỦY BAN") || upper.Contains("UY BAN") || upper.Contains("UBND") ||
                                 upper.Contains("BỘ ") || upper.Contains("SỞ ") || upper.Contains("CÔNG TY") ||
                                 upper.Contains("TẬP ĐOÀN") || upper.Contains("TRƯỜNG") || upper.Contains("VIỆN") ||
                                 upper.Contains("PHÒNG ") || upper.Contains("BAN ") || line.StartsWith("Số:", StringComparison.OrdinalIgnoreCase) ||
                                 line.StartsWith("Số :", StringComparison.OrdinalIgnoreCase) || line.StartsWith("So:", StringComparison.OrdinalIgnoreCase);

            if (isDateLine)
            {
                // Date or motto always belongs to the right column in vertical official documents
                right.Add(line);
                headerDetected = true;
                // One past the last classified line, so the body starts right after the header's
                // final line.
                lastHeaderIndex = i + 1;
            }
            else if (isNationalLine && !isDateLine)
            {
                // Ministry/company/number lines go to the Left column
                left.Add(line);
                headerDetected = true;
                lastHeaderIndex = i + 1;
            }
            else if (headerDetected && ((right.Count > 0 && left.Count > 0) || IsDocumentTitle(upper)))
            {
                // After both columns are established, if we hit a line that is neither date nor national code, the header block ends
                break;
            }
        }

        if (headerDetected && (left.Count > 0 || right.Count > 0))
        {
            return (left, right, lastHeaderIndex);
        }

        return (new List<string>(), new List<string>(), startIndex);
    }

    /// <summary>
    /// Searches only the last twelve lines, never before startIndex, and takes the first recipient
    /// line or signer-keyword line as the footer start. From there lines go Left until the first
    /// line containing CHỦ TỊCH, GIÁM ĐỐC, THỦ TRƯỞNG, TM., KT. or TL. That line and all later
    /// lines go Right. Example: "NƠI NHẬN:", "- Như trên;", "TM. ỦY BAN", "CHỦ TỊCH" gives Left =
    /// the first two and Right = the last two.
    /// </summary>
    private static (List<string> Left, List<string> Right, int StartIndex) DetectFooter2Columns(List<string> lines, int startIndex)
    {
        var left = new List<string>();
        var right = new List<string>();

        // Example: 40 lines with startIndex 5 search from 28; 10 lines with startIndex 3 search
        // from 3, so header lines are never reread.
        int searchStart = Math.Max(startIndex, lines.Count - 12);
        int footerStart = -1;

        for (int i = searchStart; i < lines.Count; i++)
        {
            var upper = lines[i].ToUpperInvariant();
            bool isRecipientLine = upper.StartsWith("NƠI NHẬN") || upper.StartsWith("NOI NHAN") || upper.StartsWith("NƠI GỬI");
            bool isSignerLine = upper.Contains("CHỦ TỊCH") || upper.Contains("GIÁM ĐỐC") || upper.Contains("THỦ TRƯỞNG") ||
                               upper.Contains("HIỆU TRƯỞNG") || upper.Contains("TRƯỞNG PHÒNG") || upper.Contains("TỔNG GIÁM ĐỐC") ||
                               upper.Contains("TM.") || upper.Contains("KT.") || upper.Contains("TL.") || upper.Contains("TUQ.") ||
                               upper.Contains("NGƯỜI KÝ") || upper.Contains("BÊN A") || upper.Contains("BÊN B");

            if (isRecipientLine || isSignerLine)
            {
                footerStart = i;
                break;
            }
        }

        if (footerStart >= 0)
        {
            bool isLeft = true;
            for (int i = footerStart; i < lines.Count; i++)
            {
                var line = lines[i];
                var upper = line.ToUpperInvariant();

                // If we hit the signer title line (e.g. "CHỦ TỊCH", "TM. GIÁM ĐỐC"),
                // everything after becomes part of the right column (signature area)
                if (upper.Contains("CHỦ TỊCH") || upper.Contains("GIÁM ĐỐC") || upper.Contains("THỦ TRƯỞNG") || upper.Contains("TM.") || upper.Contains("KT.") || upper.Contains("TL."))
                {
                    // isLeft is never set back. A footer that starts on a keyword only the
                    // detection list has, such as HIỆU TRƯỞNG or BÊN A, and has no switching
                    // keyword stays wholly in Left.
                    isLeft = false;
                }

                if (isLeft)
                {
                    left.Add(line);
                }
                else
                {
                    right.Add(line);
                }
            }

            return (left, right, footerStart);
        }

        // With no footer, lines.Count is returned, which makes Analyze run the body to the end.
        return (new List<string>(), new List<string>(), lines.Count);
    }

    // Exposed as internal or public for unit testing semantic block detection
    public static List<DocumentBlock> AnalyzeBodyLines(List<string> lines)
    {
        // Each branch below consumes one line (or more, for a title with subject or a table) and
        // continues, so branch order decides precedence: "1. THÔNG TIN CHUNG" becomes a Heading
        // before the list test sees it. lastNumberedItemIndex holds the last list number seen,
        // with 0 meaning no open numbered list; titles and headings reset it.
        var blocks = new List<DocumentBlock>();
        int i = 0;
        int lastNumberedItemIndex = 0;
        // Previous Roman heading numeral, used to renumber a repeated "II".
        string? lastSectionNumeral = null;
        var pendingParagraphLines = new List<string>();

        // Joins the pending lines with single spaces into one Paragraph. Every other branch calls
        // it first, so paragraph text stays ahead of the block that ended it.
        void FlushParagraph()
        {
            if (pendingParagraphLines.Count == 0)
            {
                return;
            }

            var paragraphText = string.Join(" ", pendingParagraphLines);
            blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.Paragraph, Text = paragraphText });
            pendingParagraphLines.Clear();
        }

        while (i < lines.Count)
        {
            var line = lines[i];
            // A blank line ends the current paragraph; lines coming from Analyze are never blank.
            if (string.IsNullOrWhiteSpace(line))
            {
                FlushParagraph();
                i++;
                continue;
            }

            var trimmed = line.Trim();

            // 1. Document Title (bold centered heading, may contain bold Subject line directly below)
            if (IsDocumentTitle(trimmed.ToUpperInvariant()))
            {
                FlushParagraph();
                lastNumberedItemIndex = 0;

                string? subject = null;
                // Only the line immediately after the title can be its subject; when it is taken,
                // i advances past both lines.
                if (i + 1 < lines.Count)
                {
                    var nextTrim = lines[i + 1].Trim();
                    if (!string.IsNullOrWhiteSpace(nextTrim) && IsDocumentSubject(nextTrim))
                    {
                        subject = nextTrim;
                        i++; // consume subject line
                    }
                }

                blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.Title, Text = trimmed, Subject = subject });
                i++;
                continue;
            }

            // 2. Preamble (e.g. "Căn cứ ...", "Xét đề nghị ...")
            if (trimmed.StartsWith("Căn cứ", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Can cu", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Xét đề nghị", StringComparison.OrdinalIgnoreCase))
            {
                FlushParagraph();
                blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.Preamble, Text = trimmed });
                i++;
                continue;
            }

            // 3. Section Heading (Roman numerals like "I.", "II.", or "Điều 1", "Điều 2")
            if (IsSectionHeading(trimmed))
            {
                FlushParagraph();
                lastNumberedItemIndex = 0;
                // The numeral group accepts only I, V, X, L, C, D and M. A heading like "A. ..."
                // keeps the previous lastSectionNumeral, while "C. ..." replaces it.
                var romanMatch = Regex.Match(trimmed, @"^([IVXLCDM]{1,7})\.\s+(\S.*)$", RegexOptions.CultureInvariant);
                if (romanMatch.Success)
                {
                    var numeral = romanMatch.Groups[1].Value;
                    // When the previous Roman heading was also "II", this one is rewritten as
                    // "III": "II. A", "II. B" gives "II. A", "III. B". Other repeats stay as
                    // written.
                    if (numeral == "II" && lastSectionNumeral == "II")
                    {
                        numeral = "III";
                        trimmed = "III. " + romanMatch.Groups[2].Value;
                    }
                    lastSectionNumeral = numeral;
                }
                else if (Regex.IsMatch(trimmed, @"^(Chương|Chuong|Phần|Phan)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    lastSectionNumeral = null; // Reset tracking on explicit part/chapter
                }

                blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.Heading, Text = trimmed });
                i++;
                continue;
            }

            // 4. Numbered list item
            // 4a. Repaired broken leading dot or period: ". 3/9/2024: ..." -> "1. 3/9/2024: ..." or "- 3/9/2024: ..."
            var repairedListMatch = Regex.Match(trimmed, @"^\.\s*(\d{1,2}[\/\-]\d{1,2}[\/\-]\d{2,4}\s*:\s*\S.*)$");
            // Example: after list item 2, ". 3/9/2024: Họp" becomes "3. 3/9/2024: Họp"; with no
            // open numbered list it becomes "- 3/9/2024: Họp".
            if (repairedListMatch.Success)
            {
                FlushParagraph();
                var repairedText = lastNumberedItemIndex > 0
                    ? $"{++lastNumberedItemIndex}. {repairedListMatch.Groups[1].Value}"
                    : $"- {repairedListMatch.Groups[1].Value}";

                blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.ListItem, Text = repairedText });
                i++;
                continue;
            }

            // 4b. Inside a numbered list: repair items whose number was lost (". Text" or missing prefix)
            if (lastNumberedItemIndex > 0)
            {
                // Runs only while a numbered list is open: after item 4, ". Nội dung" becomes "5.
                // Nội dung".
                var dottedItemMatch = Regex.Match(trimmed, @"^\.\s+([A-ZÀ-ỸĐ0-9]\S.*)$");
                if (dottedItemMatch.Success)
                {
                    FlushParagraph();
                    var dottedText = $"{++lastNumberedItemIndex}. {dottedItemMatch.Groups[1].Value}";
                    blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.ListItem, Text = dottedText });
                    i++;
                    continue;
                }

                // Numbers an unnumbered line when the next numbered line's value leaves exactly
                // one missing number for each line in between.
                if (IsInterpolatedMissingNumberedLine(lines, i, lastNumberedItemIndex))
                {
                    FlushParagraph();
                    var interpolatedText = $"{++lastNumberedItemIndex}. {trimmed}";
                    blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.ListItem, Text = interpolatedText });
                    i++;
                    continue;
                }
            }

            // 4c. Numbered, bulleted (-, +, *, •) or lettered list items
            var listItemMatch = Regex.Match(trimmed, @"^(?:(\d{1,3})[\.\)]|([\-\+\*•]|[a-zA-Z][\.\)]))\s+");
            // Matches 1–3 digits or one letter followed by "." or ")", or a bullet (-, +, *, •),
            // then whitespace. Only a digit marker updates lastNumberedItemIndex, and the block
            // text keeps its marker.
            if (listItemMatch.Success)
            {
                FlushParagraph();
                if (listItemMatch.Groups[1].Success)
                {
                    if (int.TryParse(listItemMatch.Groups[1].Value, out var listNum))
                    {
                        lastNumberedItemIndex = listNum;
                    }
                }
                blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.ListItem, Text = trimmed });
                i++;
                continue;
            }

            // 5. Explicit Table lines (contains '|' or tab)
            if (trimmed.Contains('|') || trimmed.Contains('\t'))
            {
                FlushParagraph();
                // Following lines join the table while they contain "|" or a tab, with blank lines
                // skipped. The first line without either ends the table and is handled on the next
                // pass.
                var tableBlockLines = new List<string> { trimmed };
                int j = i + 1;
                while (j < lines.Count)
                {
                    if (string.IsNullOrWhiteSpace(lines[j])) { j++; continue; }
                    if (!lines[j].Contains('|') && !lines[j].Contains('\t')) break;
                    tableBlockLines.Add(lines[j].Trim());
                    j++;
                }

                var rows = BuildTableRows(tableBlockLines);
                if (rows.Count > 0)
                {
                    // If no cells result, no block is added, but the lines are still consumed
                    // through i = j.
                    blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.Table, Rows = rows, Borderless = rows.Count == 1 });
                }
                i = j;
                continue;
            }

            // 6. Independent blocks (e.g. addresses in parenthesis, dotted signature lines)
            if ((trimmed.StartsWith('(') && trimmed.EndsWith(')')) || trimmed.Contains(".....", StringComparison.Ordinal) || trimmed.Contains("……", StringComparison.Ordinal))
            {
                // Fully parenthesized lines and lines with dotted fill become their own Paragraph
                // instead of merging with neighbouring text.
                FlushParagraph();
                blocks.Add(new DocumentBlock { Kind = DocumentBlockKind.Paragraph, Text = trimmed });
                i++;
                continue;
            }

            // 7. Default Paragraph text (accumulate continuation lines)
            pendingParagraphLines.Add(trimmed);
            // A line is joined with the next only when it is at least 55 characters and does not
            // end in . ; : ! ? or ). Example: a 70-character line ending in "và" followed by "các
            // đơn vị." forms one paragraph.
            if (trimmed.EndsWith('.') || trimmed.EndsWith(';') || trimmed.EndsWith(':') || trimmed.EndsWith('!') || trimmed.EndsWith('?') || trimmed.EndsWith(')') || trimmed.Length < 55)
            {
                FlushParagraph();
            }
            i++;
        }

        FlushParagraph();
        return blocks;
    }

    /// <summary>
    /// True for a line with "|" or a tab, or one that splits into at least two non-empty parts on
    /// runs of two or more whitespace characters.
    /// </summary>
    private static bool IsExplicitTableLine(string line)
    {
        if (line.Contains('|') || line.Contains('\t'))
        {
            return true;
        }

        var parts = Regex.Split(line.Trim(), @"\s{2,}")
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();

        return parts.Count >= 2;
    }

    /// <summary>
    /// Accepts a trimmed line of 3–140 characters whose first colon is at index 2 to 45. Example:
    /// "Mã số: 123" has its colon at 5, so it passes. Keys "V/v" and "Số" are rejected.
    /// </summary>
    private static bool IsKeyValuePairLine(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length < 3 || trimmed.Length > 140) return false;

        var colonIndex = trimmed.IndexOf(':');
        if (colonIndex < 2 || colonIndex > 45) return false;

        var key = trimmed[..colonIndex].Trim();
        if (string.IsNullOrWhiteSpace(key)) return false;

        // Exclude "V/v:" and "Số:" as they are document subjects or references
        if (key.Equals("V/v", StringComparison.OrdinalIgnoreCase) || key.Equals("Số", StringComparison.OrdinalIgnoreCase)) return false;

        return true;
    }

    /// <summary>
    /// Starting at the current line, counts the non-blank, unnumbered lines (lookAhead) up to the
    /// first numbered line. It returns true only if that number equals lastNumberedItemIndex +
    /// lookAhead + 1. Example: after item 2, "Foo", "Bar", "5. Baz" gives lookAhead 2 and 5 = 2 + 2
    /// + 1, so "Foo" becomes 3. On the next pass "Bar" gives 5 = 3 + 1 + 1 and becomes 4.
    /// </summary>
    private static bool IsInterpolatedMissingNumberedLine(List<string> lines, int currentIndex, int lastNumberedItemIndex)
    {
        // Look ahead for the next numbered item to see if the lines in between are list items missing their number prefix
        for (int lookAhead = 0, offset = currentIndex; offset < lines.Count && lookAhead <= 8; offset++)
        {
            var nextTrimmed = lines[offset].Trim();
            if (string.IsNullOrWhiteSpace(nextTrimmed))
            {
                continue;
            }

            var nextMatch = Regex.Match(nextTrimmed, @"^(\d{1,3})[\.\)]\s+\S");
            if (nextMatch.Success && int.TryParse(nextMatch.Groups[1].Value, out var nextNum))
            {
                // lookAhead 0 means the current line is itself numbered, which is left to the
                // ordinary list-item branch.
                return lookAhead > 0 && nextNum == lastNumberedItemIndex + lookAhead + 1;
            }

            // If the next line is another section heading or explicit paragraph, stop looking ahead
            if (IsSectionHeading(nextTrimmed) || IsDocumentTitle(nextTrimmed.ToUpperInvariant()) ||
                nextTrimmed.Contains('|') || nextTrimmed.Contains('\t') ||
                (nextTrimmed.StartsWith('(') && nextTrimmed.EndsWith(')')))
            {
                return false;
            }

            lookAhead++;
        }

        return false;
    }

    /// <summary>
    /// The keyword pattern ignores case, so "chương 2" also counts; the Roman/letter pattern is
    /// case-sensitive.
    /// </summary>
    private static bool IsSectionHeading(string line)
    {
        // Explicit heading keywords
        if (Regex.IsMatch(line, @"^(Điều|Dien|Chương|Chuong|Phần|Phan|Mục)\s+(?:[\dIVXLCDM]+|[A-ZĐ])\b[\.:]?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return true;
        }
        // Roman/alphabetical numeral heading: "I. Nội dung", "A. THÔNG TIN", "B. PHẠM VI"
        if (Regex.IsMatch(line, @"^(?:[IVXLCDM]{1,7}\.|[A-ZĐ]\.)\s+[A-ZÀ-ỸĐ]", RegexOptions.CultureInvariant))
        {
            return true;
        }
        // Matches "Đối tác / Đơn vị / Cơ quan : CÔNG TY..."
        if (Regex.IsMatch(line, @"^(?:Đối tác|Doi tac|Đơn vị|Cơ quan)\s*:\s*\S", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return true;
        }
        // Matches numbered all-caps headings like "1. THÔNG TIN CHUNG"
        var preambleMatch = Regex.Match(line, @"^\d{1,2}[\.\)]\s+([^\(]{6,})");
        // The captured text stops before the first "(" and must be at least six characters. It is
        // a heading only with at least five uppercase and no lowercase letters. Example: "1. HỢP
        // ĐỒNG (kèm theo)" captures "HỢP ĐỒNG ", with 7 uppercase and 0 lowercase, so it is a
        // heading; "2. Nội dung chính" has lowercase letters, so it is not.
        if (preambleMatch.Success)
        {
            var contentAfterNum = preambleMatch.Groups[1].Value.Trim();
            int upperCount = 0, lowerCount = 0;
            foreach (var c in contentAfterNum)
            {
                if (char.IsUpper(c)) upperCount++;
                else if (char.IsLower(c)) lowerCount++;
            }

            if (upperCount >= 5 && lowerCount == 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits each line on "|" if present, else on tabs, else on runs of two or more whitespace. A
    /// line giving fewer than two parts becomes a key/value pair if IsKeyValuePairLine accepts it,
    /// otherwise a single cell. Empty cells are dropped, so "| a | | b |" gives ["a", "b"] and a
    /// line of only bars adds no row.
    /// </summary>
    public static List<IReadOnlyList<string>> BuildTableRows(IEnumerable<string> tableLines)
    {
        var rows = new List<IReadOnlyList<string>>();
        foreach (var line in tableLines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            List<string> cols;
            if (trimmed.Contains('|'))
            {
                cols = trimmed.Split('|').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();
            }
            else if (trimmed.Contains('\t'))
            {
                cols = trimmed.Split('\t').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();
            }
            else
            {
                var parts = Regex.Split(trimmed, @"\s{2,}")
                    .Select(c => c.Trim())
                    .Where(c => !string.IsNullOrEmpty(c))
                    .ToList();

                if (parts.Count >= 2)
                {
                    cols = parts;
                }
                else if (IsKeyValuePairLine(trimmed))
                {
                    var colonIndex = trimmed.IndexOf(':');
                    // The key is the text before the first colon, and an empty value is shown as
                    // "—": "Ghi chú:" gives ["Ghi chú", "—"].
                    var valPart = (colonIndex + 1 < trimmed.Length) ? trimmed[(colonIndex + 1)..].Trim() : "";
                    cols = [trimmed[..colonIndex].Trim(), string.IsNullOrEmpty(valPart) ? "—" : valPart];
                }
                else
                {
                    cols = [trimmed];
                }
            }

            if (cols.Count > 0)
            {
                rows.Add(cols);
            }
        }

        return rows;
    }

    /// <summary>
    /// Expects an upper-cased line, as every caller here passes. Lines over 85 characters are never
    /// titles; shorter ones must equal a listed title or start with a listed prefix such as "PHỤ
    /// LỤC ".
    /// </summary>
    private static bool IsDocumentTitle(string upper)
    {
        if (upper.Length > 85)
        {
            return false;
        }

        return upper == "MỤC LỤC" || upper == "MUC LUC" ||
               upper == "QUYẾT ĐỊNH" || upper == "QUYET DINH" ||
               upper == "THÔNG BÁO" || upper == "THONG BAO" ||
               upper == "NGHỊ QUYẾT" || upper == "NGHI QUYET" ||
               upper == "KẾ HOẠCH" || upper == "KE HOACH" ||
               upper == "BÁO CÁO" || upper == "BAO CAO" ||
               upper == "TỜ TRÌNH" || upper == "TO TRINH" ||
               upper == "BIÊN BẢN" || upper == "BIEN BAN" ||
               upper.StartsWith("BIÊN BẢN ") || upper.StartsWith("BIEN BAN ") ||
               upper.StartsWith("PHỤ LỤC ") || upper.StartsWith("PHU LUC ") ||
               upper.StartsWith("BẢNG TỔNG HỢP ") || upper.StartsWith("BANG TONG HOP ") ||
               upper.StartsWith("BẢNG BÁO GIÁ ") || upper.StartsWith("BANG BAO GIA ") ||
               upper.StartsWith("XÁC NHẬN BÀN GIAO") || upper.StartsWith("XAC NHAN BAN GIAO") ||
               upper.StartsWith("LỊCH SỬ THAY ĐỔI NĂM") ||
               upper == "VULNERABILITY SCANNING REPORT" ||
               upper == "HỢP ĐỒNG" || upper == "HOP DONG" ||
               upper.StartsWith("HỢP ĐỒNG KINH TẾ") || upper.StartsWith("HỢP ĐỒNG LAO ĐỘNG") ||
               upper == "CÔNG VĂN" || upper == "CONG VAN" ||
               upper == "GIẤY MỜI" || upper == "GIAY MOI" ||
               upper == "QUY CHẾ" || upper == "QUY ĐỊNH" ||
               upper == "KẾT LUẬN" || upper == "CHỈ THỊ";
    }

    /// <summary>
    /// Upper-cases the line itself and checks only its start, so "V/v tổ chức" and "Số: 12/QĐ" both
    /// qualify.
    /// </summary>
    private static bool IsDocumentSubject(string line)
    {
        var upper = line.ToUpperInvariant();
        return upper.StartsWith("V/V") || upper.StartsWith("V/V:") ||
               upper.StartsWith("VỀ VIỆC") || upper.StartsWith("VE VIEC") ||
               upper.StartsWith("SỐ:") || upper.StartsWith("SO:");
    }
}
