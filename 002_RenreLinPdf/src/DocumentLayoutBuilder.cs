/*
 * Turns an OCR result into a DocumentLayout and renders a layout back into plain text. The
 * coordinate path cleans each word token, drops noise lines, estimates a median word height, and
 * filters border artifacts and overlapping ghost words against that height. It then adds synthetic
 * boxes for dotted fill-in lines and grid columns and collects horizontal rule positions before
 * handing everything to CoordinateLayoutAnalyzer. Build uses the caller's fallback text instead
 * only when that text differs both from the raw OCR text and from what the coordinate path would
 * itself print. Every non-empty output line passes through an ordered table of regex replacements
 * for recurring Vietnamese and English OCR misreadings.
 */
using System.Text.RegularExpressions;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Pdf;

/// <summary>
/// Tạo bố cục <see cref="DocumentLayout"/> từ OCR: sửa dấu tiếng Việt, phục hồi lưới/gạch ..., và fallback text khi không có bounding-box.
/// </summary>
public static class DocumentLayoutBuilder
{
    /// <summary>
    /// Matches single characters in the U+2600–U+27BF symbol range, the U+E000–U+F8FF private-use
    /// range, U+FFFD, and the listed marks ¬ ° ` ~ ^ ¦ ¨ ´ ¸. It also matches surrogate pairs whose
    /// high half lies in D83C–DBFF. SanitizeWordText deletes every match anywhere in a token.
    /// </summary>
    private static readonly Regex EmojiAndArtifactCharsRegex = new Regex(
        "[\\u2600-\\u27BF\\uE000-\\uF8FF\\uFFFD\\u00AC\\u00B0\\`~^¦¨´¸]|[\\uD83C-\\uDBFF][\\uDC00-\\uDFFF]",
        RegexOptions.Compiled);
    /// <summary>
    /// Anchored at both ends, so it matches only a whole token: either a run made solely of 0, 6,
    /// 9, 2, %, o, O, dot or slash, or one of the listed literal tokens. It is used to count
    /// dotted-line words, to drop small low-confidence tokens (rule 1c), and as one of the
    /// conditions that keep small zero-confidence tokens.
    /// </summary>
    private static readonly Regex DottedLineGarbageRegex = new Regex(
        "^(?:[0692%oO\\.\\/]{1,}|s62|B6|HH|eee|e|ĐA|ĐÔ|ĐO|Ô|ÔÔÖ|\\.\\.ô|ri\\.\\.\\.|ố\\.ốnnh)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Whole-token, case-sensitive test. It accepts one to three characters from A–Z, Đ or digits
    /// followed by '.' or ')', such as "A.", "12)" or "ABC.". It also accepts a Roman numeral of up
    /// to seven letters followed by '.', such as "XVII.". A lowercase "a." does not match.
    /// </summary>
    private static readonly Regex SectionOrListMarkerTokenRegex = new Regex(
        "^(?:[A-ZĐ0-9]{1,3}[\\.\\)]|[IVXLCDM]{1,7}\\.)$",
        RegexOptions.Compiled);
    private static readonly Regex LeadingBorderIOnEnglishWordRegex = new Regex(
        "^I(Port|Vulnerability|Needed|Configure|Disable|Enable|Windows|Shared|Password|Operation|Computer|Medium|Filter)\\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Sửa lỗi OCR phổ biến tiếng Việt (nhãn/tiêu đề) mà OCR tự động thường bỏ sót dấu.
    /// </summary>
    public static string NormalizeVietnameseOcrText(string? text)
    {
        // Whitespace-only input returns an empty string rather than being preserved, so callers
        // never get null back.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text;
        // Replacements run in array order, each on the output of the previous one. Longer phrase
        // patterns that sit earlier therefore win over shorter overlapping ones; for example, the
        // "HỆ THỐNG MẠNG" entry comes before the bare "HỆ THỐNG" entry. Moving entries changes the
        // output. The text is not trimmed here.
        foreach (var (regex, replacement) in VietnameseRegexFixes)
        {
            normalized = regex.Replace(normalized, replacement);
        }

        return normalized;
    }

    /// <summary>
    /// Xây dựng bố cục tài liệu từ kết quả OCR và văn bản dự phòng.
    /// </summary>
    public static DocumentLayout Build(OcrResult? result, string? textFallback)
    {
        // The fallback text is weighed only when both an OCR result and non-blank fallback text
        // exist. In every other case control drops straight to the coordinate-first path at the
        // end.
        if (result is not null && !string.IsNullOrWhiteSpace(textFallback))
        {
            // A null FullText counts as empty. Both sides are trimmed so that surrounding
            // whitespace alone never makes them differ.
            var ocrFull = (result.FullText ?? string.Empty).Trim();
            var fb = textFallback.Trim();

            // Ordinal comparison, so any difference in case, inner spacing or diacritics makes the
            // texts count as different.
            var isDifferent = !string.Equals(fb, ocrFull, StringComparison.Ordinal);

            if (isDifferent)
            {
                // Runs the whole coordinate pipeline with the OCR's own FullText as its fallback,
                // then formats it. The fallback text can then be compared with exactly what
                // FormatCleanText would print for this result. The layout built here is not
                // reused: if the final return is reached, extraction runs again with textFallback.
                var coordinateFormatted = FormatCleanTextCore(BuildCoordinateFirst(result, result.FullText), result, result.FullText).Trim();
                var isDifferentFromCoordinate = !string.Equals(fb, coordinateFormatted, StringComparison.Ordinal);

                // Fallback text is analyzed on its own only when it matches neither the raw OCR
                // text nor the coordinate-formatted text. If it equals either one, the coordinate
                // layout below is returned instead.
                if (isDifferentFromCoordinate)
                {
                    // Analyze the authoritative fallback text
                    return DocumentLayoutAnalyzer.Analyze(textFallback);
                }
            }
        }

        // Coordinate-first path
        return BuildCoordinateFirst(result, textFallback);
    }

    /// <summary>
    /// Coordinate analysis runs whenever at least one word box survives extraction and filtering,
    /// and horizontal rules travel with it. With no boxes, plain-text analysis runs on the fallback
    /// text when it is non-blank, or else on the OCR FullText, which may be null when result is
    /// null.
    /// </summary>
    private static DocumentLayout BuildCoordinateFirst(OcrResult? result, string? textFallback)
    {
        var (words, horizontalRules) = ExtractWordBoxesAndRules(result);
        if (words.Count > 0)
        {
            return CoordinateLayoutAnalyzer.Analyze(words, horizontalRules);
        }

        // When called from Build with result.FullText as the fallback, both choices of this
        // conditional end up with the OCR FullText.
        return DocumentLayoutAnalyzer.Analyze(string.IsNullOrWhiteSpace(textFallback) ? result?.FullText : textFallback);
    }

    /// <summary>
    /// Tạo plain-text đã khôi phục bố cục gốc từ <see cref="DocumentLayout"/>.
    /// </summary>
    public static string FormatCleanText(OcrResult? result, string? textFallback)
    {
        // Always formats the coordinate-first layout. Unlike Build, it never switches to analyzing
        // the fallback text as the authoritative source.
        return FormatCleanTextCore(BuildCoordinateFirst(result, textFallback), result, textFallback);
    }

    /// <summary>
    /// Emits one output line per non-blank text and separates header, footer, title and table
    /// blocks with an empty line. Other block kinds get no trailing empty line, so consecutive
    /// paragraphs end up on adjacent lines. Lines are joined with "\n" and the result is trimmed.
    /// </summary>
    private static string FormatCleanTextCore(DocumentLayout layout, OcrResult? result, string? textFallback)
    {
        if (layout.IsEmpty)
        {
            // An empty layout falls back to raw text. FullText is preferred even when it is an
            // empty string, because ?? only skips null.
            var raw = result?.FullText ?? textFallback ?? string.Empty;
            return NormalizeVietnameseOcrText(raw.Trim());
        }

        var lines = new List<string>();
        foreach (var block in layout.Blocks)
        {
            switch (block.Kind)
            {
                // Two-column header and footer blocks are flattened column by column. All
                // left-column lines come first, then all right-column lines, so rows are not
                // interleaved.
                case DocumentBlockKind.Header2Columns:
                case DocumentBlockKind.Footer2Columns:
                    foreach (var left in block.Left)
                    {
                        if (!string.IsNullOrWhiteSpace(left))
                        {
                            lines.Add(NormalizeVietnameseOcrText(left));
                        }
                    }

                    foreach (var right in block.Right)
                    {
                        if (!string.IsNullOrWhiteSpace(right))
                        {
                            lines.Add(NormalizeVietnameseOcrText(right));
                        }
                    }

                    // Blank line separates this block from the next.
                    lines.Add(string.Empty);
                    break;

                // Title text is emitted first, then the subject on its own line; either is skipped
                // when blank.
                case DocumentBlockKind.Title:
                    if (!string.IsNullOrWhiteSpace(block.Text))
                    {
                        lines.Add(NormalizeVietnameseOcrText(block.Text));
                    }

                    if (!string.IsNullOrWhiteSpace(block.Subject))
                    {
                        lines.Add(NormalizeVietnameseOcrText(block.Subject));
                    }

                    lines.Add(string.Empty);
                    break;

                case DocumentBlockKind.Table:
                    if (block.Rows.Count > 0)
                    {
                        // Bordered tables join cells with " | ", borderless ones with four spaces.
                        // Bordered rows keep empty cells, so ["A", "", "B"] prints "A |  | B".
                        // Borderless rows drop empty cells, so the same row prints "A    B" and
                        // column positions are not kept.
                        var separator = block.Borderless ? "    " : " | ";
                        foreach (var row in block.Rows)
                        {
                            // Line breaks inside a cell become spaces before normalization, so
                            // each row stays on exactly one output line.
                            var cells = row
                                .Select(cell => string.IsNullOrWhiteSpace(cell)
                                    ? string.Empty
                                    : NormalizeVietnameseOcrText(cell.Replace("\r\n", " ").Replace('\n', ' ').Trim()))
                                .ToList();

                            if (block.Borderless)
                            {
                                cells = cells.Where(cell => cell.Length > 0).ToList();
                            }

                            // A borderless row whose cells were all empty is omitted. A bordered
                            // row keeps its empty cells, so ["", ""] still prints " | ".
                            if (cells.Count > 0)
                            {
                                lines.Add(string.Join(separator, cells));
                            }
                        }

                        // The separating blank line is added only when the table had at least one
                        // row.
                        lines.Add(string.Empty);
                    }

                    break;

                // Every other block kind contributes only its Text, with no blank line after it.
                default:
                    if (!string.IsNullOrWhiteSpace(block.Text))
                    {
                        lines.Add(NormalizeVietnameseOcrText(block.Text));
                    }

                    break;
            }
        }

        // Trim removes the blank separator added after the final block as well as any leading
        // blank lines.
        return string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// Dọn rác OCR ở cấp token: lọc ký tự/ký hiệu thừa (viền, bóng mờ, nhiễu scan).
    /// </summary>
    public static string SanitizeWordText(string? rawText)
    {
        // An empty return value means "discard this token"; every caller in this class skips empty
        // results.
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return string.Empty;
        }

        // Artifact characters are removed anywhere in the token, not just at its edges, so "A°B"
        // becomes "AB". A token made only of such characters becomes empty.
        var candidate = EmojiAndArtifactCharsRegex.Replace(rawText.Trim(), string.Empty).Trim();

        if (candidate.Length == 0)
        {
            return string.Empty;
        }

        // Strips trailing border strokes such as in "Port _|_", which becomes "Port". Because
        // TrimEnd removes the whole trailing run of underscores, pipes and spaces at once, one
        // pass normally ends the loop.
        while (candidate.EndsWith("_|_", StringComparison.Ordinal) ||
               candidate.EndsWith("|_", StringComparison.Ordinal) ||
               candidate.EndsWith("_|", StringComparison.Ordinal))
        {
            candidate = candidate.TrimEnd('_', '|', ' ').Trim();
        }

        // Then strips pipes, underscores, curly single quotes and spaces from both ends, so
        // "‘Port’" becomes "Port".
        candidate = candidate.Trim('|', '_', '‘', '’', ' ').Trim();

        if (candidate.Length == 0)
        {
            return string.Empty;
        }

        // Exact, case-sensitive whole-token substitutions; only a token identical to one of these
        // strings is rewritten.
        if (candidate == "C..ễ")
        {
            return "C.";
        }

        if (candidate == "tŒ\\" || candidate == "tŒ")
        {
            return "5.";
        }

        if (candidate == "4]")
        {
            return "41";
        }

        // Removes an unmatched opening bracket, so "[Port" becomes "Port", while "[1]" is kept
        // because it contains ']'. A lone "[" is left for the later checks because it is shorter
        // than two characters.
        if (candidate.StartsWith('[') && !candidate.Contains(']') && candidate.Length >= 2)
        {
            candidate = candidate.TrimStart('[').Trim();
        }

        // Runs after the bracket step, so "[IPort" ends up as "Port".
        candidate = LeadingBorderIOnEnglishWordRegex.Replace(candidate, "$1");

        // Nhiễu scan cứng: bóng viền / ký hiệu bản vẽ / không phải chữ mã hóa sai
        if (candidate is "A\\" or "°P" or "\"1" or "|_" or "_|" or "NM" or "G2" or "œ1" or
            "+-" or "——" or "4a." or "_|_" or "Ne}" or "FFrn" or "+-¬¬" or "\\#Â+" or "FF~rn" or
            "—————" or "œĐpeoơe" or "¬" or "œ")
        {
            // Only a whole-token match is discarded; the same string inside a longer token
            // survives.
            return string.Empty;
        }

        // The returned token is always trimmed and never null.
        return candidate;
    }

    /// <summary>
    /// A null line counts as garbage, so one call lets callers skip nulls too.
    /// ExtractWordBoxesAndRules calls the three tests separately instead, because it keeps dotted
    /// lines as geometry rather than discarding them.
    /// </summary>
    public static bool IsGarbageOrNoiseLine(OcrLine? line)
    {
        return line is null || IsDottedFillInGarbageLine(line) || IsVerticalGarbageLine(line) || IsScanArtifactNoiseLine(line);
    }

    /// <summary>
    /// The token is trimmed before matching, so " IV. " counts as a marker; null or blank returns
    /// false.
    /// </summary>
    public static bool IsSectionOrListMarker(string? token)
    {
        return !string.IsNullOrWhiteSpace(token) && SectionOrListMarkerTokenRegex.IsMatch(token.Trim());
    }

    /// <summary>
    /// Returns true as soon as any character is one of the listed vowels, counting y, in plain or
    /// Vietnamese accented form and in either case. Consonant-only tokens such as "NM" or "TT"
    /// return false, which lets filters treat them as noise.
    /// </summary>
    public static bool ContainsVowel(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        const string Vowels = "aeiouyăâêôơưáàảãạắằẳẵặấầẩẫậéèẻẽẹếềểễệíìỉĩịóòỏõọốồổỗộớờởỡợúùủũụứừửữựýỳỷỹỵAEIOUYĂÂÊÔƠƯÁÀẢÃẠẮẰẲẴẶẤẦẨẪẬÉÈẺẼẸẾỀỂỄỆÍÌỈĨỊÓÒỎÕỌỐỒỔỖỘỚỜỞỠỢÚÙỦŨỤỨỪỬỮỰÝỲỶỸỴ";
        foreach (var ch in text)
        {
            if (Vowels.IndexOf(ch) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies the same line screening, token cleaning, median estimate and noise/ghost filter as
    /// ExtractWordBoxesAndRules. It skips number splitting, line-text fallback and the dotted and
    /// grid hints. Survivors come back as rounded positions with cleaned text, so callers can test
    /// whether a word at a spot survived. Identical position/text triples collapse into one set
    /// entry.
    /// </summary>
    public static HashSet<(int X, int Y, string Text)> ExtractValidWordCandidatesSet(OcrResult? result)
    {
        var validSet = new HashSet<(int X, int Y, string Text)>();
        if (result?.Blocks == null)
        {
            return validSet;
        }

        var all = new List<RawWordCandidate>();
        foreach (var block in result.Blocks)
        {
            if (block?.Lines == null)
            {
                continue;
            }

            foreach (var line in block.Lines)
            {
                // Null lines and dotted, vertical or scan-noise lines are all skipped here; their
                // geometry is not kept.
                if (IsGarbageOrNoiseLine(line))
                {
                    continue;
                }

                if (line.Words == null)
                {
                    continue;
                }

                foreach (var w in line.Words)
                {
                    // Zero-size or blank words are dropped before cleaning, so they never affect
                    // the median height.
                    if (w is null || string.IsNullOrWhiteSpace(w.Text) || w.Width <= 0 || w.Height <= 0)
                    {
                        continue;
                    }

                    var cleaned = SanitizeWordText(w.Text);
                    if (!string.IsNullOrWhiteSpace(cleaned))
                    {
                        all.Add(new RawWordCandidate(cleaned, w.X, w.Y, w.Width, w.Height, w.Confidence));
                    }
                }
            }
        }

        // No surviving tokens means an empty set, and the median calculation is never reached.
        if (all.Count == 0)
        {
            return validSet;
        }

        // The median is taken over all cleaned candidates before filtering, so the noise that the
        // filter removes still influences the reference height.
        var medianHeight = CalculateReferenceMedianHeight(all);
        var filtered = FilterBorderNoiseAndDuplicates(all, medianHeight);

        foreach (var rc in filtered)
        {
            // Math.Round uses round-half-to-even by default, so an X of 12.5 becomes 12 and 13.5
            // becomes 14.
            validSet.Add((
                X: (int)Math.Round(rc.X),
                Y: (int)Math.Round(rc.Y),
                Text: rc.Text
            ));
        }

        return validSet;
    }

    /// <summary>
    /// Same extraction as the layout path, with the collected horizontal rule positions discarded.
    /// </summary>
    public static List<TextLineBox> ExtractWordBoxes(OcrResult? result)
    {
        return ExtractWordBoxesAndRules(result).Words;
    }

    /// <summary>
    /// Core extraction. Each OCR line is sorted into one of four fates: dotted fill-in lines become
    /// segments, vertical or scan-noise lines are dropped, text lines contribute word candidates,
    /// and lines with no text at all become grid segments. After median-based filtering, dotted
    /// hints and then grid hints add synthetic boxes, and the horizontal rule list is filled in
    /// place.
    /// </summary>
    private static (List<TextLineBox> Words, List<double> HorizontalRules) ExtractWordBoxesAndRules(OcrResult? result)
    {
        var boxes = new List<TextLineBox>();
        var horizontalRules = new List<double>();
        if (result?.Blocks == null)
        {
            return (boxes, horizontalRules);
        }

        var all = new List<RawWordCandidate>();
        var gridSegments = new List<GridLineSegment>();
        // Dotted fill-in lines are kept only as rectangles; their words never become candidates.
        var dottedFillInSegments = new List<GridLineSegment>();

        foreach (var block in result.Blocks)
        {
            if (block?.Lines == null)
            {
                continue;
            }

            foreach (var line in block.Lines)
            {
                if (line is null)
                {
                    continue;
                }

                // The dotted test runs before the other noise tests, so a line matching both goes
                // to the dotted segments. A zero-size dotted line is dropped entirely.
                if (IsDottedFillInGarbageLine(line))
                {
                    if (line.Width > 0 && line.Height > 0)
                    {
                        dottedFillInSegments.Add(new GridLineSegment(line.X, line.Y, line.Width, line.Height));
                    }

                    continue;
                }

                if (IsVerticalGarbageLine(line) || IsScanArtifactNoiseLine(line))
                {
                    continue;
                }

                // Computed from the raw word text before cleaning. A line whose words all clean
                // away to nothing still does not count as a text-free grid line.
                var lineHasWordText = line.Words is not null && line.Words.Any(w => w is not null && !string.IsNullOrWhiteSpace(w.Text));

                // Tracks whether any word of this line produced a candidate; when none did, the
                // line-level text is tried instead.
                bool added = false;
                // 1. Thử tách chỉ số hoặc trích xuất từ word-level
                if (line.Words != null)
                {
                    foreach (var w in line.Words)
                    {
                        if (w is null || string.IsNullOrWhiteSpace(w.Text) || w.Width <= 0 || w.Height <= 0)
                        {
                            continue;
                        }

                        var cleaned = SanitizeWordText(w.Text);
                        if (string.IsNullOrWhiteSpace(cleaned))
                        {
                            continue;
                        }

                        // Xử lý vết viền bắt đầu hàng dính liền số/chữ, ví dụ "12_Port"
                        var leadMatch = Regex.Match(cleaned, @"^(\d{1,2})[_\|\[\]]+([A-Za-zÀ-ỹ]+)$");
                        // Splits only boxes at least 140 wide. The number gets a box min(48, 20%
                        // of width) wide at the word's X. The text starts min(120, 38% of width)
                        // to the right and is max(40, width minus that offset) wide. For a width
                        // of 200 the number spans 40 and the text starts 76 in, 124 wide; for 400
                        // they become 48, 120 and 280.
                        if (leadMatch.Success && w.Width >= 140)
                        {
                            var numWidth = Math.Min(48.0, w.Width * 0.2);
                            var textWidth = Math.Min(120.0, w.Width * 0.38);

                            // Raising the digits' confidence to at least 65 puts them at or above
                            // every confidence cut-off in FilterBorderNoiseAndDuplicates, so they
                            // are not dropped on confidence alone. Height rules still apply.
                            all.Add(new RawWordCandidate(leadMatch.Groups[1].Value, w.X, w.Y, numWidth, w.Height, Math.Max(w.Confidence, 65)));
                            all.Add(new RawWordCandidate(leadMatch.Groups[2].Value, w.X + textWidth, w.Y, Math.Max(40, w.Width - textWidth), w.Height, w.Confidence));
                            added = true;
                        }
                        else
                        {
                            // Tokens without the leading number pattern are kept whole with the
                            // word's own box and confidence.
                            all.Add(new RawWordCandidate(cleaned, w.X, w.Y, w.Width, w.Height, w.Confidence));
                            added = true;
                        }
                    }
                }

                // 2. Rơi về text fallback cấp Dòng nếu words bị thưa thớt hoặc lỗi
                if (!added && !string.IsNullOrWhiteSpace(line.Text) && line.Width > 0 && line.Height > 0)
                {
                    // The whole cleaned line becomes a single candidate spanning the line's box
                    // and carrying the line's confidence.
                    var cleanedLine = SanitizeWordText(line.Text);
                    if (!string.IsNullOrWhiteSpace(cleanedLine))
                    {
                        all.Add(new RawWordCandidate(cleanedLine, line.X, line.Y, line.Width, line.Height, line.Confidence));
                        added = true;
                    }
                }

                // 3. Trích xuất đường kẻ bảng cấu trúc từ dòng không có chữ
                if (!lineHasWordText && string.IsNullOrWhiteSpace(line.Text) && line.Width > 0 && line.Height > 0)
                {
                    // Only boxes with no word text and no line text become grid segments.
                    // ApplyStructuralGridHints later tests them as candidate horizontal or
                    // vertical rules.
                    gridSegments.Add(new GridLineSegment(line.X, line.Y, line.Width, line.Height));
                }
            }
        }

        // With no text candidates, grid and dotted segments are ignored as well, and both returned
        // lists are empty.
        if (all.Count == 0)
        {
            return (boxes, horizontalRules);
        }

        // The same median drives the noise filter and both hint steps, so all their thresholds
        // scale with the typical word height.
        var medianHeight = CalculateReferenceMedianHeight(all);
        var filteredWords = FilterBorderNoiseAndDuplicates(all, medianHeight);

        foreach (var rc in filteredWords)
        {
            boxes.Add(new TextLineBox(rc.Text, rc.X, rc.Y, rc.Width, rc.Height));
        }

        // Dotted hints run first. Their synthetic boxes then count toward the page extents and the
        // row boxes that the grid step examines.
        if (boxes.Count > 0 && dottedFillInSegments.Count > 0)
        {
            ApplyDottedFillInLineHints(boxes, dottedFillInSegments, medianHeight);
        }

        if (boxes.Count > 0 && gridSegments.Count > 0)
        {
            // Grid hints append rule centers to horizontalRules in place, which is how they reach
            // the returned tuple.
            ApplyStructuralGridHints(boxes, gridSegments, medianHeight, horizontalRules);
        }

        return (boxes, horizontalRules);
    }

    /// <summary>
    /// A line counts as a dotted fill-in line by either of two routes. The first is text that
    /// starts with one of the listed prefixes and contains four dots in a row. The second is a line
    /// under 58 confidence where at least 60% of its non-blank words look like dot or digit
    /// garbage.
    /// </summary>
    private static bool IsDottedFillInGarbageLine(OcrLine line)
    {
        if (!string.IsNullOrWhiteSpace(line.Text))
        {
            var text = line.Text.Trim();
            // Prefixes are compared case-insensitively, but the four-dot check is ordinal and
            // needs consecutive dots.
            if (text.StartsWith("Conc", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Con ", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("R€palr", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("Repair", StringComparison.OrdinalIgnoreCase))
            {
                if (text.Contains("....", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        if (line.Words == null || line.Words.Count == 0)
        {
            return false;
        }

        // Lines at 58 confidence or above are never classified by their words; only the prefix
        // route above can mark them.
        if (line.Confidence >= 58d)
        {
            return false;
        }

        // Only non-blank words count toward the total, so blank word entries neither help nor hurt
        // the ratio.
        var total = 0;
        var matched = 0;
        foreach (var w in line.Words)
        {
            if (w is null || string.IsNullOrWhiteSpace(w.Text))
            {
                continue;
            }

            var text = w.Text.Trim();
            total++;

            if (DottedLineGarbageRegex.IsMatch(text))
            {
                matched++;
                continue;
            }

            // OCR rác đường kẻ bảng trong PDF scan thường ra chuỗi số/dot có confidence rất thấp
            // vì bản chất chỉ là đường gạch ngang, không phải chữ.
            if (w.Confidence < 50d
                && text.All(ch => ch is '.' or '/' or '%' or '0' or '2' or '6' or '9'))
            {
                matched++;
                continue;
            }

            // Any low-confidence token containing three zeros in a row also counts.
            if (w.Confidence < 50d && text.Contains("000", StringComparison.Ordinal))
            {
                matched++;
                continue;
            }

            // Chuỗi "..." tách word ở confidence cực thấp cũng là đường fill-in mờ
            if (w.Confidence < 25d && text.Contains("...", StringComparison.Ordinal))
            {
                // Below 25 confidence, any token containing three dots counts, whatever else it
                // contains.
                matched++;
            }
        }

        // Checks matched/total ≥ 0.6 with integers and no division. For example, 3 of 5 words
        // gives 30 ≥ 30, true, while 2 of 4 gives 20 ≥ 24, false.
        return total > 0 && matched * 10 >= total * 6;
    }

    /// <summary>
    /// Flags a line only when its height exceeds 2.2 times its width, it has at least two words,
    /// and their top edges spread more than 1.2 times the line width. For width 20 and height 100,
    /// words at Y 10 and 50 spread 40 &gt; 24, so the line is dropped. A tall single-word line is
    /// kept.
    /// </summary>
    private static bool IsVerticalGarbageLine(OcrLine line)
    {
        // Dòng OCR rác: width rất nhỏ nhưng height lớn => văn bản hoặc nhiễu OCR theo chiều dọc
        if (line.Width <= 0 || line.Height <= line.Width * 2.2)
        {
            return false;
        }

        // Chỉ coi là rác nếu là text theo chiều dọc thực sự
        if (line.Words == null || line.Words.Count < 2)
        {
            return false;
        }

        // Null words are skipped. If every word is null the bounds stay at their sentinels and the
        // final check returns false.
        var minY = int.MaxValue;
        var maxY = int.MinValue;
        foreach (var w in line.Words)
        {
            if (w is null)
            {
                continue;
            }

            if (w.Y < minY)
            {
                minY = w.Y;
            }

            if (w.Y > maxY)
            {
                maxY = w.Y;
            }
        }

        // maxY > minY rejects lines whose words all share one top edge.
        return maxY > minY && (maxY - minY) > line.Width * 1.2;
    }

    /// <summary>
    /// Matches a few fixed prefixes (case-insensitive) or exact whole-line strings; lines with
    /// blank text are never noise here.
    /// </summary>
    private static bool IsScanArtifactNoiseLine(OcrLine line)
    {
        if (string.IsNullOrWhiteSpace(line.Text))
        {
            return false;
        }

        var text = line.Text.Trim();
        if (text.StartsWith("soo.", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("- ˆ ae", StringComparison.OrdinalIgnoreCase) ||
            text is "ono Tf" or "FY SN" or "¬ ˆ :." or "` ˆ :.")
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Merges dotted segments that sit at nearly the same height, then adds synthetic dotted text
    /// boxes. When the page has one of the recognized header words and at least two merged rows,
    /// labeled "Conclude:" and "Repair result:" lines are produced. Otherwise each merged row gets
    /// one plain dotted box at its own position.
    /// </summary>
    private static void ApplyDottedFillInLineHints(List<TextLineBox> boxes, List<GridLineSegment> dottedSegments, double medianHeight)
    {
        // OCR có thể ghép nhiều đường chấm thành 1 segment lớn, gây mất hẳn dòng Repair result.
        var splitSegments = dottedSegments
            .OrderBy(s => s.Y)
            .ThenBy(s => s.X)
            .ToList();

        var merged = new List<GridLineSegment>();
        // The merge distance is max(36, 0.95 × median height): 36 for a median of 30, and 47.5 for
        // a median of 50.
        var lineMerge = Math.Max(36.0, medianHeight * 0.95);

        foreach (var seg in splitSegments)
        {
            // Compares against the merged box's top, which never moves down as segments join. With
            // a distance of 36, tops at 0, 30 and 60 give one box for 0 and 30 (difference 30),
            // but 60 starts a new row, since 60 − 0 exceeds 36.
            if (merged.Count > 0 && Math.Abs(seg.Y - merged[^1].Y) <= lineMerge)
            {
                var last = merged[^1];
                var left = Math.Min(last.X, seg.X);
                var top = Math.Min(last.Y, seg.Y);
                var right = Math.Max(last.Right, seg.Right);
                var bottom = Math.Max(last.Bottom, seg.Bottom);
                merged[^1] = new GridLineSegment(left, top, right - left, bottom - top);
                continue;
            }

            merged.Add(seg);
        }

        // Guard for an empty input list; nothing is added in that case.
        if (merged.Count == 0)
        {
            return;
        }

        // Three header words must match a whole box exactly, ignoring case; "INCIDENT" only needs
        // to be a prefix.
        var hasKnownHeader = boxes.Any(b =>
            b.Text.Equals("VULNERABILITY", StringComparison.OrdinalIgnoreCase) ||
            b.Text.Equals("Scanned", StringComparison.OrdinalIgnoreCase) ||
            b.Text.StartsWith("INCIDENT", StringComparison.OrdinalIgnoreCase) ||
            b.Text.Equals("Performed", StringComparison.OrdinalIgnoreCase));

        // Synthetic box height is max(28, 0.85 × median), or 32 when the median is 0. A median of
        // 40 gives 34.
        var template = Math.Max(28.0, medianHeight > 0 ? medianHeight * 0.85 : 32.0);
        if (hasKnownHeader && merged.Count >= 2)
        {
            // Despite its name, maxLeft holds the smallest X. maxWidth spans from it to the
            // furthest right edge, and every labeled line below shares this span.
            var maxLeft = merged.Min(b => b.X);
            var maxWidth = merged.Max(b => b.Right) - maxLeft;

            var firstLineY = merged[0].Y;
            var secondLineY = merged[1].Y;
            // This is the last merged row, which is the third only when exactly three rows exist.
            var thirdLineY = merged[^1].Y;

            // OCR rất hay gộp cả hai dòng Conclude/Repair result thành một segment duy nhất,
            // gây rớt dòng giải pháp sau khi format. Nếu khoảng cách lớn thì tách thành
            // 4 dòng rõ ràng để giữ đúng cấu trúc bố cục.
            if (merged.Count == 2 && (secondLineY - firstLineY) >= (medianHeight * 2.5))
            {
                var offset = (secondLineY - firstLineY) * 0.48d;
                var sub1 = firstLineY + offset;
                var sub2 = secondLineY + offset;

                boxes.Add(new TextLineBox("Conclude: ..............................................................", maxLeft, firstLineY, maxWidth, template));
                boxes.Add(new TextLineBox("........................................................................", maxLeft, sub1, maxWidth, template));
                boxes.Add(new TextLineBox("Repair result: .........................................................", maxLeft, secondLineY, maxWidth, template));
                boxes.Add(new TextLineBox("........................................................................", maxLeft, sub2, maxWidth, template));
            }
            else
            {
                // Otherwise the first row becomes "Conclude:" and the second row a plain dotted
                // continuation.
                boxes.Add(new TextLineBox("Conclude: ..............................................................", maxLeft, firstLineY, maxWidth, template));
                boxes.Add(new TextLineBox("........................................................................", maxLeft, secondLineY, maxWidth, template));

                // When the last row is at least three medians below the second, a "Repair result:"
                // line goes 52% of the way into that gap and a dotted line goes on the last row.
                // Second at 200, last at 320, median 30: 120 ≥ 90, so the label lands at 262.4.
                if (merged.Count >= 3 && (thirdLineY - secondLineY) >= (medianHeight * 3.0))
                {
                    var fillLineY = secondLineY + ((thirdLineY - secondLineY) * 0.52d);
                    boxes.Add(new TextLineBox("Repair result: .........................................................", maxLeft, fillLineY, maxWidth, template));
                    boxes.Add(new TextLineBox("........................................................................", maxLeft, thirdLineY, maxWidth, template));
                }
                else if (merged.Count >= 3)
                {
                    // With three or more rows closer together, the label sits on the third merged
                    // row. With two close rows no "Repair result:" line is added.
                    boxes.Add(new TextLineBox("Repair result: .........................................................", maxLeft, merged[2].Y, maxWidth, template));
                }
            }
        }
        else
        {
            // Without a recognized header, or with only one merged row, each merged segment
            // becomes one generic dotted box at its own X and width.
            foreach (var seg in merged)
            {
                boxes.Add(new TextLineBox("........................................................................", seg.X, seg.Y, seg.Width, template));
            }
        }
    }

    /// <summary>
    /// Three stages. Text-free segments that are wide and thin become horizontal rule centers. Tall
    /// narrow segments are grouped into sets of vertical lines that overlap vertically; a wide
    /// enough group removes "+" boxes lying on its lines. A three-line group whose right column is
    /// empty gets invisible placeholder boxes there, one per left-column row.
    /// </summary>
    private static void ApplyStructuralGridHints(
        List<TextLineBox> boxes,
        List<GridLineSegment> emptySegments,
        double medianHeight,
        List<double> horizontalRuleYs)
    {
        // Page extents are estimated from the furthest right and bottom edges of any box or
        // segment. Max throws on an empty list, so both lists must be non-empty, which the caller
        // checks.
        var pageRight = Math.Max(
            boxes.Max(b => b.Right),
            emptySegments.Max(s => s.Right));
        var pageBottom = Math.Max(
            boxes.Max(b => b.Bottom),
            emptySegments.Max(s => s.Bottom));

        if (pageRight <= 0 || pageBottom <= 0)
        {
            return;
        }

        foreach (var seg in emptySegments)
        {
            // A horizontal rule must be at least 45% as wide as the page's right extent, at most
            // 45 tall, and more than 12 units from the top and bottom. With pageRight 1000, a
            // 450-wide, 3-tall segment qualifies.
            if (seg.Width >= pageRight * 0.45 && seg.Height <= 45 && seg.Y > 12 && seg.Bottom < pageBottom - 12)
            {
                var centerY = seg.Y + (seg.Height * 0.5);
                // Rule centers within 12 units of one already recorded are skipped, so the first
                // one found is kept.
                if (!horizontalRuleYs.Any(y => Math.Abs(y - centerY) <= 12))
                {
                    horizontalRuleYs.Add(centerY);
                }
            }
        }

        // Rule positions are returned sorted from top to bottom.
        horizontalRuleYs.Sort();

        // Vertical lines must be at most 30 wide, at least max(120, 3.2 × median) tall, shorter
        // than 85% of the page bottom, and more than 12 units from the left edge. A median of 50
        // requires a height of 160.
        var minVertHeight = Math.Max(120.0, medianHeight * 3.2);
        var candidateSegments = emptySegments
            .Where(s => s.Width <= 30 && s.Height >= minVertHeight && s.Height < pageBottom * 0.85 && s.X > 12)
            .OrderBy(s => s.X)
            .ToList();

        // A grid needs at least three vertical lines; with fewer, only the horizontal rules are
        // reported.
        if (candidateSegments.Count < 3)
        {
            return;
        }

        // Each candidate in turn anchors a group, scanning all other candidates on both sides. A
        // segment joins when it shares at least 75% of the shorter height and lies more than 25
        // units horizontally from every line already grouped.
        for (var i = 0; i < candidateSegments.Count; i++)
        {
            var segA = candidateSegments[i];
            var group = new List<GridLineSegment> { segA };

            for (var j = 0; j < candidateSegments.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }

                var segB = candidateSegments[j];
                // Example: A spans 100–400 (height 300) and B spans 150–420 (height 270). The
                // overlap of 250 is at least 202.5, so B joins.
                var overlapV = Math.Min(segA.Bottom, segB.Bottom) - Math.Max(segA.Y, segB.Y);
                var minH = Math.Min(segA.Height, segB.Height);

                if (minH > 0 &&
                    overlapV >= (minH * 0.75) &&
                    !group.Any(g => Math.Abs(g.X - segB.X) <= 25))
                {
                    group.Add(segB);
                }
            }

            if (group.Count >= 3)
            {
                group.Sort((a, b) => a.X.CompareTo(b.X));

                var gridLeft = group[0].X;
                var gridRight = group[^1].Right;

                // A group narrower than 45% of the page's right extent is skipped and the next
                // anchor is tried.
                if (gridRight - gridLeft < pageRight * 0.45)
                {
                    continue;
                }

                var gridTop = group.Min(g => g.Y);
                var gridBottom = group.Max(g => g.Bottom);

                // Removes boxes whose text is exactly "+" lying within 18 units horizontally of a
                // grid line and inside the grid's vertical span widened by 10.
                boxes.RemoveAll(b =>
                    b.Text == "+" &&
                    b.Y >= gridTop - 10 &&
                    b.Bottom <= gridBottom + 10 &&
                    group.Any(g => Math.Abs(b.X - g.X) <= 18));

                // Four or more lines: only the "+" removal applies, and the search stops.
                if (group.Count >= 4)
                {
                    break;
                }

                if (group.Count == 3)
                {
                    // In a three-line group the middle line divides the left column from the
                    // right.
                    var dividerX = group[1].X;
                    var rowBoxes = boxes.Where(b =>
                        b.Y >= gridTop - 10 &&
                        b.Bottom <= gridBottom + 10).ToList();

                    // Left content must end no more than 15 units past the divider; right content
                    // is any box starting at or after 5 units before it.
                    var hasLeftContent = rowBoxes.Any(b => b.Right <= dividerX + 15);
                    var hasRightInitialContent = rowBoxes.Any(b => b.X >= dividerX - 5);

                    // Placeholders are added only when the left column has text and the right
                    // column has none; in every other case the search ends here.
                    if (!hasLeftContent || hasRightInitialContent)
                    {
                        break;
                    }

                    var leftBoxes = rowBoxes.Where(b => b.Right <= dividerX + 15).OrderBy(b => b.Y).ToList();
                    var lastY = double.MinValue;
                    // One placeholder per visual row. Left boxes are sorted by Y, and a new
                    // placeholder is added once a box center is at least max(20, 0.75 × median)
                    // below the last one. With median 40 the step is 30, so centers 100, 115 and
                    // 140 yield placeholders at 100 and 140.
                    var threshold = Math.Max(20.0, medianHeight * 0.75);

                    foreach (var b in leftBoxes)
                    {
                        var centerY = b.Y + (b.Height * 0.5);
                        if (centerY - lastY >= threshold)
                        {
                            // Each placeholder holds a zero-width space 30 units right of the
                            // divider, 60 wide, aligned to the left box's Y and height. This gives
                            // the right column a box on each left-column row without adding
                            // visible text.
                            boxes.Add(new TextLineBox("\u200b", dividerX + 30, b.Y, 60, b.Height));
                            lastY = centerY;
                        }
                    }
                }
                // The first group of three or more lines that passes the width check ends the
                // whole search, whether or not placeholders were added.
                break;
            }
        }
    }

    /// <summary>
    /// Uses heights of candidates with confidence of 0 or less, or of at least 50. When fewer than
    /// three qualify, it uses all candidates instead. An odd count takes the middle value; an even
    /// count averages the two middle ones, so 10, 20, 30, 40 gives 25. An empty list gives 0.
    /// </summary>
    private static double CalculateReferenceMedianHeight(List<RawWordCandidate> candidates)
    {
        var heights = candidates
            .Where(c => c.Confidence <= 0 || c.Confidence >= 50)
            .Select(c => c.Height)
            .OrderBy(h => h)
            .ToList();

        if (heights.Count < 3)
        {
            heights = candidates.Select(c => c.Height).OrderBy(h => h).ToList();
        }

        if (heights.Count == 0)
        {
            return 0;
        }

        var medianIndex = heights.Count / 2;
        return heights.Count % 2 == 1
            ? heights[medianIndex]
            : (heights[medianIndex - 1] + heights[medianIndex]) * 0.5;
    }

    /// <summary>
    /// Returns the input untouched when there are fewer than four candidates or no positive median.
    /// Otherwise each candidate runs through ordered drop/keep/realign rules, overlapping ghosts
    /// are removed, and the survivors are sorted by top edge, then X.
    /// </summary>
    private static List<RawWordCandidate> FilterBorderNoiseAndDuplicates(List<RawWordCandidate> candidates, double medianHeight)
    {
        if (candidates.Count < 4 || medianHeight <= 0)
        {
            return candidates;
        }

        // Tokens shorter than 38% of the median count as too thin for text; a median of 40 gives a
        // cutoff of 15.2.
        var verticalThreshold = medianHeight * 0.38;
        // Rules 1c and 3 apply only when some candidate has positive confidence. An
        // all-zero-confidence input gets only rules 1, 1b, 2 and the ghost removal.
        var hasTrustedTextLine = candidates.Any(c => c.Confidence > 0);

        var sanitized = new List<RawWordCandidate>(candidates.Count);
        foreach (var c in candidates)
        {
            // 1. Lọc viền kẻ đứng/gạch nối dọc (Unicode [_, "-", "–", "—"])
            if ((c.Text == "_" || c.Text == "-" || c.Text == "–" || c.Text == "—") && c.Height > c.Width * 1.5)
            {
                // A dash or underscore taller than 1.5 times its width is a vertical stroke, not
                // text, and is dropped.
                continue;
            }

            // 1b. Nhiễu dấu gạch từ vạch kẻ bảng ở rìa trái cao hơn header đơn: T / v / k
            if ((c.Text == "T" || c.Text == "v" || c.Text == "k") &&
                c.Width <= 36 &&
                c.Height <= 48 &&
                c.Y > medianHeight * 12)
            {
                // A small T, v or k more than 12 medians down the page is dropped when another
                // candidate's center lies within 0.85 median vertically and its nearer edge lies
                // within 4.5 medians horizontally. With median 30 that means Y > 360, within 25.5
                // vertically and within 135 horizontally.
                var cy = c.Y + (c.Height * 0.5);
                var isBorderPair = candidates.Any(other =>
                    !ReferenceEquals(other.Text, c.Text) &&
                    Math.Abs((other.Y + other.Height * 0.5) - cy) <= medianHeight * 0.85 &&
                    Math.Min(Math.Abs(c.X - (other.X + other.Width)), Math.Abs(other.X - (c.X + c.Width))) <= medianHeight * 4.5);

                if (isBorderPair)
                {
                    continue;
                }
            }

            // 1c. Đường kẻ chấm fill-in bị OCR thành chuỗi mờ ở confidence thấp.
            // Ký tự mặt nạ (., /, %) hoặc chấm ba (...) ở cỡ chữ nhỏ luôn là đường gạch điền
            // thực thể, không phải chữ của OCR bình thường. Tách KHỎI nhánh conf==0 phía dưới.
            if (hasTrustedTextLine &&
                c.Confidence < 65 &&
                c.Height < medianHeight * 0.78 &&
                DottedLineGarbageRegex.IsMatch(c.Text))
            {
                // With median 40, this drops tokens under 31.2 tall with confidence below 65 that
                // fully match the dotted-garbage pattern.
                continue;
            }

            // 2. Word có chiều cao thấp hơn ngưỡng viền -> xử lý viền gạch đứng lẫn gạch ngang inline/vết kẻ bảng
            if (c.Height < verticalThreshold)
            {
                // Thin tokens are dropped unless they are short dashes next to a word. Those are
                // kept, realigned to the neighbor's top and height by TryNormalizeInlineHyphen.
                if (TryNormalizeInlineHyphen(c, candidates, medianHeight, out var normalizedInlineHyphen))
                {
                    sanitized.Add(normalizedInlineHyphen);
                }

                continue;
            }

            // 3. Chống rác viền và ký tự nhỏ đơn lẻ (scan artifacts, narrow single/double chars)
            if (hasTrustedTextLine)
            {
                // Used by both confidence branches to tell symbol-only tokens from words.
                var hasLetterOrDigit = c.Text.Any(char.IsLetterOrDigit);

                // OCR confidence = 0 thường là rác viền/nhiễu đen ở bản quét.
                // - Rác scan artifacts/bóng viền có chiều cao đồng đều, tạo lỗi layout.
                // - Chữ thật hoặc chân lưới thực thể thường có chiều cao >= median uniform.
                if (c.Confidence == 0)
                {
                    // Ký hiệu rác / không phải chữ+số => xóa luôn (, -, _, |, \, %, ...)
                    if (!hasLetterOrDigit)
                    {
                        // Zero-confidence tokens with no letter or digit are always dropped.
                        continue;
                    }

                    // Zero-confidence tokens below 0.88 median survive only if at least 0.72
                    // median tall and one of the listed shapes holds. With median 40 that is
                    // heights 28.8 to 35.2, so a 30-tall "ISO" stays while a lone "x" goes.
                    if (c.Height < medianHeight * 0.88)
                    {
                        // Viền lưới / dấu đơn lẻ hoặc chỉ số trong ngoặc đơn nhỏ (VD "(2)", "(3)") được giữ lại
                        var keepSmallConfZero = c.Height >= medianHeight * 0.72
                                                && (
                                                    (c.Text.Length >= 3 && c.Text.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '/' or ':' or ',')) ||
                                                    DottedLineGarbageRegex.IsMatch(c.Text) ||
                                                    (c.Text.Length == 2 && c.Text.All(char.IsLetter) && ContainsVowel(c.Text)) ||
                                                    IsSectionOrListMarker(c.Text));
                        if (!keepSmallConfZero)
                        {
                            continue;
                        }
                    }

                    // Zero-confidence tokens taller than 1.42 medians are dropped if over three
                    // medians tall, two characters or shorter, or not all letters. Otherwise they
                    // are shrunk to the median height and centered. Median 40, Y 100, height 70,
                    // "Port" becomes Y 115, height 40.
                    if (c.Height > medianHeight * 1.42)
                    {
                        // Nếu có chiều cao rõ ràng lớn hơn các từ trong cùng dòng -> căn lại chiều cao (gộp viền với chữ)
                        if (c.Height > medianHeight * 3 || c.Text.Length <= 2)
                        {
                            continue;
                        }

                        if (!c.Text.All(char.IsLetter))
                        {
                            continue;
                        }

                        var alignedY = c.Y + ((c.Height - medianHeight) * 0.5);
                        sanitized.Add(c with
                        {
                            Y = alignedY,
                            Height = medianHeight
                        });
                        continue;
                    }
                }
                else
                {
                    // Confidence > 0
                    if (c.Confidence < 56 &&
                        c.Height > medianHeight * 1.42 &&
                        ((c.Text.Length >= 4 && c.Text.All(ch => char.IsLetter(ch) || ch is '-' or '.' or ',' or ':' or '(' or ')' or '/' or '*' or '+') && c.Height <= medianHeight * 2.8 && c.Width >= c.Height * 1.05) ||
                         (c.Text.Length is >= 2 and <= 3 && c.Text.All(char.IsUpper) && ContainsVowel(c.Text) && c.Height <= medianHeight * 2.4 && c.Width >= c.Height * 0.75)))
                    {
                        // Chữ thuần túy chiếm khoảng trắng cao (viền lệnh) nhưng confidence từ OCR thấp -> căn chỉnh lại chiều cao
                        var alignedY = c.Y + ((c.Height - medianHeight) * 0.5);
                        // Low-confidence (below 56) tall tokens are kept but re-centered at median
                        // height in two cases. The first is four or more letters or listed
                        // punctuation, no taller than 2.8 medians, and at least 1.05 times as wide
                        // as tall. The second is two or three uppercase letters with a vowel, no
                        // taller than 2.4 medians, and at least 0.75 times as wide as tall.
                        sanitized.Add(c with
                        {
                            Y = alignedY,
                            Height = medianHeight
                        });
                        continue;
                    }

                    // Simply whether the token has a letter or digit; the checks below treat
                    // symbol-only tokens more harshly.
                    var confidenceLooksLikeLine = hasLetterOrDigit;
                    // Symbol-only tokens under 62 confidence and below 0.78 median are dropped,
                    // except short dashes that can be attached to a neighboring word.
                    if (!confidenceLooksLikeLine && c.Confidence < 62 && c.Height < medianHeight * 0.78)
                    {
                        if (TryNormalizeInlineHyphen(c, candidates, medianHeight, out var normalizedInlineHyphen))
                        {
                            sanitized.Add(normalizedInlineHyphen);
                            continue;
                        }

                        continue;
                    }

                    // Any token under 62 confidence and below 0.56 median is dropped, with the
                    // same dash exception.
                    if (c.Confidence < 62 && c.Height < medianHeight * 0.56)
                    {
                        if (TryNormalizeInlineHyphen(c, candidates, medianHeight, out var normalizedInlineHyphen))
                        {
                            sanitized.Add(normalizedInlineHyphen);
                            continue;
                        }

                        continue;
                    }

                    // Below 42 confidence, tokens of at most two characters, or with no letter or
                    // digit, need to be at least 0.68 median tall and be a marker, all digits, or
                    // two letters with a vowel. With median 40, a 30-tall "7" stays while "x" is
                    // dropped.
                    if (c.Confidence < 42 && (c.Text.Length <= 2 || !confidenceLooksLikeLine))
                    {
                        var keepSmallConf = c.Height >= medianHeight * 0.68
                                            && (
                                                   IsSectionOrListMarker(c.Text)
                                                   || c.Text.All(char.IsDigit)
                                                   || (c.Text.Length == 2 && c.Text.All(char.IsLetter) && ContainsVowel(c.Text))
                                               );

                        if (!keepSmallConf)
                        {
                            if (TryNormalizeInlineHyphen(c, candidates, medianHeight, out var normalizedInlineHyphen))
                            {
                                sanitized.Add(normalizedInlineHyphen);
                                continue;
                            }

                            continue;
                        }
                    }

                    // Thin, very wide tokens with low OCR confidence are separator artifacts, not words.
                    if (c.Height < medianHeight * 0.52 && c.Width > c.Height * 5.5 && c.Confidence < 58)
                    {
                        // With median 40, a token 15 tall and 90 wide at confidence 50 is dropped
                        // as a separator stroke.
                        continue;
                    }

                    // Below 35 confidence, an all-letter token of three or more characters without
                    // a vowel, such as "NMT", is dropped unless it is a marker.
                    if (c.Confidence < 35 && c.Text.Length >= 3)
                    {
                        if (c.Text.All(char.IsLetter) && !ContainsVowel(c.Text) && !IsSectionOrListMarker(c.Text))
                        {
                            continue;
                        }
                    }
                }
            }

            // Candidates that passed every rule are kept unchanged.
            sanitized.Add(c);
        }

        // 3. Xóa bóng viền (ghost/duplicate text in bold or overlapping shadows)
        var deduplicated = new List<RawWordCandidate>(sanitized.Count);
        // Longer text is processed first, then larger area, then higher confidence. Each candidate
        // is compared only with those already kept, so of two overlapping copies the longer or
        // bigger one survives.
        foreach (var c in sanitized
                     .OrderByDescending(c => c.Text.Length)
                     .ThenByDescending(c => (c.Width * c.Height))
                     .ThenByDescending(c => c.Confidence))
        {
            var isGhost = false;
            foreach (var other in deduplicated)
            {
                // Overlap is the intersection of the two boxes; a zero or negative extent on
                // either axis means the boxes are merely adjacent.
                var overlapX = Math.Min(other.X + other.Width, c.X + c.Width) - Math.Max(other.X, c.X);
                var overlapY = Math.Min(other.Y + other.Height, c.Y + c.Height) - Math.Max(other.Y, c.Y);

                if (overlapX <= 0 || overlapY <= 0)
                {
                    continue;
                }

                var overlapMinW = Math.Min(other.Width, c.Width);
                var overlapMinH = Math.Min(other.Height, c.Height);

                // 3a. OCR viền chữ in đậm lặp lại làm dồn chữ (ví dụ "Port" bôi đậm 2 lần)
                if (overlapX >= overlapMinW * 0.68 && overlapY >= overlapMinH * 0.5 && c.Width <= other.Width * 1.05)
                {
                    isGhost = true;
                    break;
                }

                // 3b. Chữ có confidence thấp mờ bám dính trùng với chữ gốc chất lượng cao ở đằng sau (ví dụ echo bắt đầu hàng bị dính chữ đen phía sau)
                if (c.Confidence > 0 && c.Confidence < 55 && other.Confidence >= 65 &&
                    overlapX >= overlapMinW * 0.25 && overlapY >= medianHeight * 0.3)
                {
                    // A faint copy with confidence from just above 0 to below 55 is also dropped
                    // when a kept box of at least 65 confidence covers 25% of the narrower width.
                    // The vertical overlap must be at least 0.3 median, an absolute amount rather
                    // than a fraction of either box.
                    isGhost = true;
                    break;
                }
            }

            if (!isGhost)
            {
                deduplicated.Add(c);
            }
        }

        // Output order is by top edge, then left edge, independent of the original OCR block and
        // line order.
        return deduplicated
            .OrderBy(c => c.Y)
            .ThenBy(c => c.X)
            .ToList();
    }

    /// <summary>
    /// Only "-", "–" or "—" no wider than 1.65 medians qualify. The nearest candidate with a letter
    /// or digit that is at least half a median tall is chosen; its vertical span, widened by 0.25
    /// median on each side, must contain the dash's center, and its edge gap must be at most 2.2
    /// medians. The dash then takes that neighbor's Y and the smaller of the neighbor's height and
    /// the median.
    /// </summary>
    private static bool TryNormalizeInlineHyphen(
        RawWordCandidate candidate,
        List<RawWordCandidate> allCandidates,
        double medianHeight,
        out RawWordCandidate normalized)
    {
        // Set first so that every false return leaves the caller holding the unmodified candidate.
        normalized = candidate;

        if (candidate.Text is not ("-" or "–" or "—"))
        {
            return false;
        }

        // Vết kẻ bảng thường rất rộng; chỉ giữ gạch nối thực sự trong đoạn văn
        if (candidate.Width > medianHeight * 1.65)
        {
            // With median 40, dashes wider than 66 are treated as table strokes and never
            // realigned.
            return false;
        }

        var hyphenCenterY = candidate.Y + (candidate.Height * 0.5);
        var maxHorizontalGap = medianHeight * 2.2;

        RawWordCandidate? bestNeighbor = null;
        var bestGap = double.MaxValue;

        // Searches the full unfiltered list, so a neighbor may be a token that filtering later
        // drops. The dash has no letters or digits, so it never matches itself.
        foreach (var other in allCandidates)
        {
            if (other.Height < medianHeight * 0.5)
            {
                continue;
            }

            var hasWordChars = other.Text.Any(char.IsLetterOrDigit);
            if (!hasWordChars)
            {
                continue;
            }

            var inYBand = hyphenCenterY >= other.Y - medianHeight * 0.25 &&
                          hyphenCenterY <= other.Y + other.Height + medianHeight * 0.25;
            if (!inYBand)
            {
                continue;
            }

            // Takes the smaller edge distance on either side. The absolute values mean overlapping
            // boxes also give a small gap: a dash at X 200, width 10, beside a word at X 100,
            // width 95, gives min(5, 110) = 5.
            var leftGap = Math.Abs(candidate.X - (other.X + other.Width));
            var rightGap = Math.Abs(other.X - (candidate.X + candidate.Width));
            var gap = Math.Min(leftGap, rightGap);
            // On equal gaps the first neighbor found is kept.
            if (gap > maxHorizontalGap || gap >= bestGap)
            {
                continue;
            }

            bestGap = gap;
            bestNeighbor = other;
        }

        if (bestNeighbor is null)
        {
            return false;
        }

        // A neighbor at Y 100, 50 tall, with median 40, moves the dash to Y 100 with height 40.
        var normalizedHeight = Math.Min(bestNeighbor.Value.Height, medianHeight);
        normalized = candidate with
        {
            Y = bestNeighbor.Value.Y,
            Height = normalizedHeight
        };
        return true;
    }

    /// <summary>
    /// Rectangle of a text-free or dotted OCR line; Right and Bottom are derived so that the
    /// overlap and extent tests read directly.
    /// </summary>
    private readonly record struct GridLineSegment(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    /// <summary>
    /// Cleaned word with its box and OCR confidence. Being a readonly record struct, each `with`
    /// produces a realigned copy and leaves the original list untouched.
    /// </summary>
    private readonly record struct RawWordCandidate(string Text, double X, double Y, double Width, double Height, double Confidence);

    /// <summary>
    /// Ordered pattern/replacement pairs applied by NormalizeVietnameseOcrText. None uses
    /// IgnoreCase, so capitalized and lowercase variants appear as separate entries. .NET's \b
    /// treats accented letters as word characters, and some replacements reinsert captured groups
    /// through $1.
    /// </summary>
    private static readonly (Regex Regex, string Replacement)[] VietnameseRegexFixes =
    {
        // === Phrases & Compound Words (strict regex matching for high accuracy) ===
        (new Regex(@"\bAN\s+TO[AÀ]N\s+TH[OÔ]NG\s+TIN\b", RegexOptions.Compiled), "AN TOÀN THÔNG TIN"),
        (new Regex(@"\bTI[EÊỂ]U\s+CHU[AẨĂẢ]N\b", RegexOptions.Compiled), "TIÊU CHUẨN"),
        (new Regex(@"\bQ[DĐ]AT(?:TTI|TT|TI|IT)\b", RegexOptions.Compiled), "QĐATTT"),
        (new Regex(@"\b[Ll][aăàầ]n\s*BH\/SX\s*:\s*01\/?00\b", RegexOptions.Compiled), "Lần BH/SX: 01/00"),
        (new Regex(@"\b[Ll][aăàầ]n\s*BH\/SX\s*:", RegexOptions.Compiled), "Lần BH/SX:"),
        (new Regex(@"\bNg[aà]y\s+ban\s+h[aà]nh\s*:", RegexOptions.Compiled), "Ngày ban hành:"),
        (new Regex(@"\bMỤC\s+LUC\b", RegexOptions.Compiled), "MỤC LỤC"),
        (new Regex(@"\b([IVXLCDM]{1,7})\.(?=[A-ZÀ-ỸĐ]{2,})", RegexOptions.Compiled), "$1. "),
        (new Regex(@"\bXXH\.{2,}\s*", RegexOptions.Compiled), "XXII. "),
        (new Regex(@"\bXVHI\.\s*", RegexOptions.Compiled), "XVII. "),
        (new Regex(@"\bPH[AẢÀẦ]N\s+([A-Z])\.", RegexOptions.Compiled), "PHẦN $1."),
        (new Regex(@"\bPH[AẢÀẦ]N\s*([A-Z])\.", RegexOptions.Compiled), "PHẦN $1."),
        (new Regex(@"\bPH[AẢÀẦ]N\s+M[EÈỀ]M\b", RegexOptions.Compiled), "PHẦN MỀM"),
        (new Regex(@"\bTÓM\s+T[AÁẮ]T\b", RegexOptions.Compiled), "TÓM TẮT"),
        (new Regex(@"\bMÃ\s+NGU[OÒỒ]N\b", RegexOptions.Compiled), "MÃ NGUỒN"),
        (new Regex(@"\bMA\s+NGU[OÒỒ]N\b", RegexOptions.Compiled), "MÃ NGUỒN"),
        (new Regex(@"\bQUY\s+[DĐ][IỊ]NH\b", RegexOptions.Compiled), "QUY ĐỊNH"),
        (new Regex(@"\bH[EỆ]\s+TH[OỐ]NG\s+M[AẠ]NG\b", RegexOptions.Compiled), "HỆ THỐNG MẠNG"),
        (new Regex(@"\bH[EỆ]\s+TH[OỐ]NG\b", RegexOptions.Compiled), "HỆ THỐNG"),
        (new Regex(@"\bTRUY[EÈỀ]N\s+TH[OÔ]NG\b", RegexOptions.Compiled), "TRUYỀN THÔNG"),
        (new Regex(@"\bTHI[EẾ]T\s+K[EẾ]\b", RegexOptions.Compiled), "THIẾT KẾ"),
        (new Regex(@"\bQU[AẢ]N\s+L[YÝ]\b", RegexOptions.Compiled), "QUẢN LÝ"),
        (new Regex(@"\bPH[AÁ]T\s+TRI[EỂ]N\b", RegexOptions.Compiled), "PHÁT TRIỂN"),
        (new Regex(@"\b[UỨ]NG\s+D[UỤ]NG\b", RegexOptions.Compiled), "ỨNG DỤNG"),
        (new Regex(@"\bN[AĂ]NG\s+L[UỰ]C\b", RegexOptions.Compiled), "NĂNG LỰC"),
        (new Regex(@"\bNH[AẬ]T\s+K[YÝ]\s+TH[OÔ]NG\s+TIN\b", RegexOptions.Compiled), "NHẬT KÝ THÔNG TIN"),
        (new Regex(@"\bPH[OÒ]NG\s+CH[OỐ]NG\s+PH[AẦ]N\s+M[EỀ]M\s+[DĐ][OỘ]C\s+H[AẠ]I\b", RegexOptions.Compiled), "PHÒNG CHỐNG PHẦN MỀM ĐỘC HẠI"),
        (new Regex(@"\b[DĐ]I[EỂ]M\s+Y[EẾ]U\s+K[YỸ]\s+THU[AẬ]T\b", RegexOptions.Compiled), "ĐIỂM YẾU KỸ THUẬT"),
        (new Regex(@"\bBIEM\s+YEU\s+K[YỸ]\s+THUAT\b", RegexOptions.Compiled), "ĐIỂM YẾU KỸ THUẬT"),
        (new Regex(@"\bS[UỰ]\s+THAY\s+[DĐ][OỔ]I\b", RegexOptions.Compiled), "SỰ THAY ĐỔI"),
        (new Regex(@"\bL[IỊ]CH\s+S[UỬ]\s+THAY\s+[DĐ][OỔ]I\s+N[AĂ]M\.?(?:\s*\.{2,})?", RegexOptions.Compiled), "LỊCH SỬ THAY ĐỔI NĂM."),
        (new Regex(@"\b[DĐ][OỐÓ]I\s+T[UƯ][OỢ]NG\s+[AÁ]P\s+D[UỤ]NG\b", RegexOptions.Compiled), "ĐỐI TƯỢNG ÁP DỤNG"),
        (new Regex(@"\bM[UỤ]C\s+[DĐ][IÍ]CH\b", RegexOptions.Compiled), "MỤC ĐÍCH"),
        (new Regex(@"\bPH[AẠ]M\s+V[IỊ]\s+[AÁ]P\s+D[UỤ]NG\b", RegexOptions.Compiled), "PHẠM VI ÁP DỤNG"),
        (new Regex(@"\b([A-Z]\.\s*)?PH[AẠ]M\s+V[IỊ]\b", RegexOptions.Compiled), "$1PHẠM VI"),
        (new Regex(@"(?m)^([A-Z]\.\s*)PH[AẠ]M\s*$", RegexOptions.Compiled), "$1PHẠM VI"),
        (new Regex(@"\bN[OỘỌ]I\s*DUNG\b", RegexOptions.Compiled), "NỘI DUNG"),
        (new Regex(@"\bM[AẪ]U\s+BI[EỂ]U\b", RegexOptions.Compiled), "MẪU BIỂU"),
        (new Regex(@"\bBI[EÊỂ]U\s+M[AẪ]U\b", RegexOptions.Compiled), "BIỂU MẪU"),
        (new Regex(@"\bB[AẢ]NG\s+T[OỔ]NG\s+H[OỢ]P\b", RegexOptions.Compiled), "BẢNG TỔNG HỢP"),
        (new Regex(@"\bTRUONG\s+[DĐ]HXY\s+M[AẪ]U\b", RegexOptions.Compiled), "TRƯỜNG ĐHXY MẪU"),
        (new Regex(@"\b[DĐ][AẤ]U\s+KI[EÊỂ]M\s+SO[AÁ]T\b", RegexOptions.Compiled), "DẤU KIỂM SOÁT"),
        (new Regex(@"\bC[AÁ]CH\s+KI[EÊỂ]M\s+SO[AÁ]T\b", RegexOptions.Compiled), "CÁCH KIỂM SOÁT"),
        (new Regex(@"\bK[YÝỶ]\s+HI[EỆẾ]U\b", RegexOptions.Compiled), "KÝ HIỆU"),
        (new Regex(@"\bPH[AÂ]N\s+PH[OÓỐ]I\b", RegexOptions.Compiled), "PHÂN PHỐI"),
        (new Regex(@"\bX[UƯỬ]\s+L[YÝ]\s+KHI\s*H[UỦ]Y\b", RegexOptions.Compiled), "XỬ LÝ KHI HỦY"),
        (new Regex(@"TUYẾỆT\s+MẬT", RegexOptions.Compiled), "TUYỆT MẬT"),
        (new Regex(@"\bCHÍ\s+SƯ\s+DỤNG\b", RegexOptions.Compiled), "CHỈ SỬ DỤNG"),
        (new Regex(@"\bGIAO\s+DI(?:E|É|È|Ẻ|Ẽ|Ẹ|Ê|Ế|Ề|Ể|Ễ|Ệ)N\b", RegexOptions.Compiled), "GIAO DIỆN"),
        (new Regex(@"\bGiao\s+di(?:e|é|è|ẻ|ẽ|ẹ|ê|ế|ề|ể|ễ|ệ)n\b", RegexOptions.Compiled), "Giao diện"),
        (new Regex(@"\bgiao\s+di(?:e|é|è|ẻ|ẽ|ẹ|ê|ế|ề|ể|ễ|ệ)n\b", RegexOptions.Compiled), "giao diện"),
        (new Regex(@"\bCAI\s+DAT\b", RegexOptions.Compiled), "CÀI ĐẶT"),
        (new Regex(@"\bCai\s+dat\b", RegexOptions.Compiled), "Cài đặt"),
        (new Regex(@"\bcai\s+dat\b", RegexOptions.Compiled), "cài đặt"),
        (new Regex(@"\bH(?:E|É|È|Ẻ|Ẽ|Ẹ|Ê|Ế|Ề|Ể|Ễ|Ệ)\s+TH(?:E|É|È|Ẻ|Ẽ|Ẹ|Ê|Ế|Ề|Ể|Ễ|Ệ|O|Ó|Ò|Ỏ|Õ|Ọ|Ô|Ố|Ồ|Ổ|Ỗ|Ộ)NG\b", RegexOptions.Compiled), "HỆ THỐNG"),
        (new Regex(@"\b(?:He|Hé)\s+th(?:e|é|è|ẻ|ẽ|ẹ|ê|ế|ề|ể|ễ|ệ|o|ó|ò|ỏ|õ|ọ|ô|ố|ồ|ổ|ỗ|ộ)ng\b", RegexOptions.Compiled), "Hệ thống"),
        (new Regex(@"\b(?:he|hé)\s+th(?:e|é|è|ẻ|ẽ|ẹ|ê|ế|ề|ể|ễ|ệ|o|ó|ò|ỏ|õ|ọ|ô|ố|ồ|ổ|ỗ|ộ)ng\b", RegexOptions.Compiled), "hệ thống"),
        (new Regex(@"\bBAN\s+QUY(?:E|É|È|Ẻ|Ẽ|Ẹ|Ê|Ế|Ề|Ể|Ễ|Ệ)N\b", RegexOptions.Compiled), "BẢN QUYỀN"),
        (new Regex(@"\bBan\s+quy(?:e|é|è|ẻ|ẽ|ẹ|ê|ế|ề|ể|ễ|ệ)n\b", RegexOptions.Compiled), "Bản quyền"),
        (new Regex(@"\bban\s+quy(?:e|é|è|ẻ|ẽ|ẹ|ê|ế|ề|ể|ễ|ệ)n\b", RegexOptions.Compiled), "bản quyền"),
        (new Regex(@"\bHỆ\s+THỐNG\s+VA\s+BẢN\s+QUYỀN\b", RegexOptions.Compiled), "HỆ THỐNG VÀ BẢN QUYỀN"),
        (new Regex(@"\bdé\b", RegexOptions.Compiled), "để"),
        (new Regex(@"\bDé\b", RegexOptions.Compiled), "Để"),
        (new Regex(@"\b(?:tat|tắt)\s+cả\b", RegexOptions.Compiled), "tất cả"),
        (new Regex(@"\b(?:Tat|Tắt)\s+cả\b", RegexOptions.Compiled), "Tất cả"),
        (new Regex(@"\bPhan\s+loại\b", RegexOptions.Compiled), "Phân loại"),
        (new Regex(@"\bphan\s+loại\b", RegexOptions.Compiled), "phân loại"),
        (new Regex(@"\bthành\s+phan\b", RegexOptions.Compiled), "thành phần"),
        (new Regex(@"\b(?:phan\s+mềm|phan\s+mêm|phân\s+mém|phần\s+mêm)\b", RegexOptions.Compiled), "phần mềm"),
        (new Regex(@"\b(?:lỗ|16)\s+(?:hồng|héng|hỗng|hông|hổng)\b", RegexOptions.Compiled), "lỗ hổng"),
        (new Regex(@"\bđiểm\s+yêu\s+kỹ\s+thuật\b", RegexOptions.Compiled), "điểm yếu kỹ thuật"),
        (new Regex(@"\bdò\s+tim\b", RegexOptions.Compiled), "dò tìm"),
        (new Regex(@"\bkhông\s+th[éê]\s+thiếu\b", RegexOptions.Compiled), "không thể thiếu"),
        (new Regex(@"\bbị\s+đe\s+đọa\b", RegexOptions.Compiled), "bị đe dọa"),
        (new Regex(@"\bmối\s+de\s+dọa\b", RegexOptions.Compiled), "mối đe dọa"),
        (new Regex(@"\bđánh\s+gia\b", RegexOptions.Compiled), "đánh giá"),
        (new Regex(@"\bbản\s+tông\s+hợp\b", RegexOptions.Compiled), "bản tổng hợp"),
        (new Regex(@"\(nêu\s+có\b", RegexOptions.Compiled), "(nếu có"),
        (new Regex(@"\bnêu\s+có\s+thể\b", RegexOptions.Compiled), "nếu có thể"),
        (new Regex(@"\bNhiing\s+thay\s+(?:đôi|đổi)\b", RegexOptions.Compiled), "Những thay đổi"),
        (new Regex(@"\bthay\s+déi\b", RegexOptions.Compiled), "thay đổi"),
        (new Regex(@"\bAN\s+TOA®\s+THÔNG\s+TIN\b", RegexOptions.Compiled), "AN TOÀN THÔNG TIN"),
        (new Regex(@"\bKha\s+năng\b", RegexOptions.Compiled), "Khả năng"),
        (new Regex(@"\bkha\s+năng\b", RegexOptions.Compiled), "khả năng"),
        (new Regex(@"\bPhong\s+thủ\b", RegexOptions.Compiled), "Phòng thủ"),
        (new Regex(@"\bphong\s+thủ\b", RegexOptions.Compiled), "phòng thủ"),
        (new Regex(@"\bVi\s+dụ\b", RegexOptions.Compiled), "Ví dụ"),
        (new Regex(@"\bvi\s+dụ\b", RegexOptions.Compiled), "ví dụ"),
        (new Regex(@"\bcần\s+được\s+(?:bể|bé)\s+sung\b", RegexOptions.Compiled), "cần được bổ sung"),
        (new Regex(@"\bđể\s+bao\s+vệ\b", RegexOptions.Compiled), "để bảo vệ"),
        (new Regex(@"\bQuy\s+(?:định\s+nay|dinh\s+này|dinh\s+nay)\b", RegexOptions.Compiled), "Quy định này"),
        (new Regex(@"\bquy\s+(?:định\s+nay|dinh\s+này|dinh\s+nay)\b", RegexOptions.Compiled), "quy định này"),
        (new Regex(@"\bhướng\s+dan\b", RegexOptions.Compiled), "hướng dẫn"),
        (new Regex(@"\báp\s+dung\b", RegexOptions.Compiled), "áp dụng"),
        (new Regex(@"\bqua\s+mang\b", RegexOptions.Compiled), "qua mạng"),
        (new Regex(@"\btới\s+mang\b", RegexOptions.Compiled), "tới mạng"),
        (new Regex(@"\bbắt\s+(?:dau|đâu)\b", RegexOptions.Compiled), "bắt đầu"),
        (new Regex(@"\blàm\s+nguy\s+hai\b", RegexOptions.Compiled), "làm nguy hại"),
        (new Regex(@"\bcung\s+cắp\b", RegexOptions.Compiled), "cung cấp"),
        (new Regex(@"\b(?:thiết\s+kê|thiệt\s+kê|thiệt\s+kế)\b", RegexOptions.Compiled), "thiết kế"),
        (new Regex(@"\ban\s+nỉnh\b", RegexOptions.Compiled), "an ninh"),
        (new Regex(@"\bthông\s+tỉn\b", RegexOptions.Compiled), "thông tin"),
        (new Regex(@"\ban\s+ninh\s+mang\b", RegexOptions.Compiled), "an ninh mạng"),
        (new Regex(@"\bthông\s+tin\s+mang\b", RegexOptions.Compiled), "thông tin mạng"),
        (new Regex(@"\bhệ\s+th[oôố]ng\s+mang\b", RegexOptions.Compiled), "hệ thống mạng"),
        (new Regex(@"\bhệ\s+thông\b", RegexOptions.Compiled), "hệ thống"),
        (new Regex(@"\bHệ\s+thông\b", RegexOptions.Compiled), "Hệ thống"),
        (new Regex(@"\bmột\s+mang\b", RegexOptions.Compiled), "một mạng"),
        (new Regex(@"\bMang\s+riêng\s+ảo\b", RegexOptions.Compiled), "Mạng riêng ảo"),
        (new Regex(@"\b(?:câu|cầu)\s+hình\b", RegexOptions.Compiled), "cấu hình"),
        (new Regex(@"\b(?:Câu|Cầu)\s+hình\b", RegexOptions.Compiled), "Cấu hình"),
        (new Regex(@"\bđôi\s+với\b", RegexOptions.Compiled), "đối với"),
        (new Regex(@"\bĐôi\s+với\b", RegexOptions.Compiled), "Đối với"),
        (new Regex(@"\bthay\s+(?:đôi|đối)\s+mang\b", RegexOptions.Compiled), "thay đổi mạng"),
        (new Regex(@"\bthay\s+(?:đôi|đối)\b", RegexOptions.Compiled), "thay đổi"),
        (new Regex(@"\bQuản\s+ly\b", RegexOptions.Compiled), "Quản lý"),
        (new Regex(@"\bquản\s+ly\b", RegexOptions.Compiled), "quản lý"),
        (new Regex(@"\bMoi\s+thay\s+đổi\b", RegexOptions.Compiled), "Mọi thay đổi"),
        (new Regex(@"\bcơ\s+sở\s+hạ\s+(?:ting|tâng|tang)\b", RegexOptions.Compiled), "cơ sở hạ tầng"),
        (new Regex(@"\bcó\s+quyển\s+truy\s+cập\b", RegexOptions.Compiled), "có quyền truy cập"),
        (new Regex(@"\bcó\s+(?:thé|thê)\b", RegexOptions.Compiled), "có thể"),
        (new Regex(@"\bToàn\s+thé\b", RegexOptions.Compiled), "Toàn thể"),
        (new Regex(@"\bcan\s+thận\b", RegexOptions.Compiled), "cẩn thận"),
        (new Regex(@"\bkhan\s+cấp\b", RegexOptions.Compiled), "khẩn cấp"),
        (new Regex(@"\bCan\s+hành\s+động\b", RegexOptions.Compiled), "Cần hành động"),
        (new Regex(@"\bcân\s+phải\b", RegexOptions.Compiled), "cần phải"),
        (new Regex(@"\bsự\s+cân\s+thiệt\b", RegexOptions.Compiled), "sự cần thiết"),
        (new Regex(@"\b(?:Thiết\s+Bi|Thiết\s+BỊ|Thiét\s+Bi)\b", RegexOptions.Compiled), "Thiết Bị"),
        (new Regex(@"\bThiet\s+bị\b", RegexOptions.Compiled), "Thiết bị"),
        (new Regex(@"\b(?:thiệt\s+bi|thiết\s+bi)\b", RegexOptions.Compiled), "thiết bị"),
        (new Regex(@"\b(?:Định\s+ky|Dinh\s+kỳ)\b", RegexOptions.Compiled), "Định kỳ"),
        (new Regex(@"\bDinh\s+tuyến\b", RegexOptions.Compiled), "Định tuyến"),
        (new Regex(@"\bDai\s+IP\b", RegexOptions.Compiled), "Dải IP"),
        (new Regex(@"\bDia\s+chỉ\s+IP\b", RegexOptions.Compiled), "Địa chỉ IP"),
        (new Regex(@"\bcó\s+hiệu\s+qua\b", RegexOptions.Compiled), "có hiệu quả"),
        (new Regex(@"\bhang\s+tháng\b", RegexOptions.Compiled), "hàng tháng"),
        (new Regex(@"\bmã\s+nguôn\b", RegexOptions.Compiled), "mã nguồn"),
        (new Regex(@"\bThoda\s+thuận\b", RegexOptions.Compiled), "Thỏa thuận"),
        (new Regex(@"\bnâng\s+cAp\/phat\s+triển\b", RegexOptions.Compiled), "nâng cấp/phát triển"),
        (new Regex(@"\bsau\s+đây\s+sé\b", RegexOptions.Compiled), "sau đây sẽ"),
        (new Regex(@"\btiêu\s+chuan\/\s*quy\s+định\b", RegexOptions.Compiled), "tiêu chuẩn/ quy định"),
        (new Regex(@"\bdem\s+vat\s+liệu\b", RegexOptions.Compiled), "đem vật liệu"),
        (new Regex(@"\bngay\s+từ\s+lúc\s+đâu\b", RegexOptions.Compiled), "ngay từ lúc đầu"),
        (new Regex(@"\bthời\s+vu\b", RegexOptions.Compiled), "thời vụ"),
        (new Regex(@"\bphải\s+là\s+ban\s+mới\s+nhất\b", RegexOptions.Compiled), "phải là bản mới nhất"),
        (new Regex(@"\bquan\s+trong\s*\(\b", RegexOptions.Compiled), "quan trọng ("),
        (new Regex(@"\bvỉ\s+chúng\s+cần\b", RegexOptions.Compiled), "vì chúng cần"),
        (new Regex(@"\bKinh\s+gui:\s*Quy\s+khach\s+hang!\b", RegexOptions.Compiled), "Kính gửi: Quý khách hàng!"),
        (new Regex(@"\bbang\s+báo\s+giá\s+dich\s+vụ\b", RegexOptions.Compiled), "bảng báo giá dịch vụ"),
        (new Regex(@"\bDon\s+vị\s+tính\b", RegexOptions.Compiled), "Đơn vị tính"),
        (new Regex(@"\bHang\s+Muc\b", RegexOptions.Compiled), "Hạng Mục"),
        (new Regex(@"\bDơn\s+giá\b", RegexOptions.Compiled), "Đơn giá"),
        (new Regex(@"\bGói\s+sô\s*\|\b", RegexOptions.Compiled), "Gói số 1"),
        (new Regex(@"\bGói\s+sô\s+(\d+)\b", RegexOptions.Compiled), "Gói số $1"),
        (new Regex(@"\bTu\s+động\s+tách\b", RegexOptions.Compiled), "Tự động tách"),
        (new Regex(@"\bChuyén\s+đổi\b", RegexOptions.Compiled), "Chuyển đổi"),
        (new Regex(@"\bđã\s+bao\s+gom\s+thuế\b", RegexOptions.Compiled), "đã bao gồm thuế"),
        (new Regex(@"\bHồ\s+trợ\s+miễn\s+phí\b", RegexOptions.Compiled), "Hỗ trợ miễn phí"),
        (new Regex(@"\btrừ\s+ngày\s+lê\)", RegexOptions.Compiled), "trừ ngày lễ)"),
        (new Regex(@"\bTran\s+trọng!", RegexOptions.Compiled), "Trân trọng!"),
        (new Regex(@"\b300\s+DP!\)", RegexOptions.Compiled), "300 DPI)"),
        (new Regex(@"\bmanifestjson\b", RegexOptions.Compiled), "manifest.json"),
        (new Regex(@"(?<=\p{L})\s+va\s+(?=\p{L})", RegexOptions.Compiled), " và "),
        (new Regex(@"\bChỉ\s+tiết\s+các\s+chức\s+năng\b", RegexOptions.Compiled), "Chi tiết các chức năng"),
        (new Regex(@"\btạo\s+lập\s+PDF\s+vả\s+sao\s+lưu\b", RegexOptions.Compiled), "tạo lập PDF và sao lưu"),
        (new Regex(@"\bA\s+TTT\b", RegexOptions.Compiled), "ATTT"),
        (new Regex(@"\bcần\s+thận\s+đề\s+tránh\b", RegexOptions.Compiled), "cẩn thận để tránh"),
        (new Regex(@"\btại\s+chỗ\s+nêu\s+có\b", RegexOptions.Compiled), "tại chỗ nếu có"),
        (new Regex(@"\bBắt\s+cứ\s+vi\s+phạm\b", RegexOptions.Compiled), "Bất cứ vi phạm"),
        (new Regex(@"\bsự\s+cô\s+vi\s+phạm\b", RegexOptions.Compiled), "sự cố vi phạm"),
        (new Regex(@"\bthống\s+báo\s+sự\s+cố\b", RegexOptions.Compiled), "thông báo sự cố"),
        (new Regex(@"\bcó\s+thầm\s+quyền\b", RegexOptions.Compiled), "có thẩm quyền"),
        (new Regex(@"\bcác\s+hỗ\s+sơ\b", RegexOptions.Compiled), "các hồ sơ"),
        (new Regex(@"\bMô\s+ta\s+chung\b", RegexOptions.Compiled), "Mô tả chung"),
        (new Regex(@"\bchuyên\s+đổi\b", RegexOptions.Compiled), "chuyển đổi"),
        (new Regex(@"\btự\s+động\s+bang\s+mã\s+vạch\b", RegexOptions.Compiled), "tự động bằng mã vạch"),
        (new Regex(@"\bnhận\s+dạng\s+ky\s+tự\b", RegexOptions.Compiled), "nhận dạng ký tự"),
        (new Regex(@"\bđịnh\s+dang\s+PDF", RegexOptions.Compiled), "định dạng PDF"),
        (new Regex(@"\btim\s+kiếm\b", RegexOptions.Compiled), "tìm kiếm"),
        (new Regex(@"\bcơ\s+quan\.\s+tô\s+chức\b", RegexOptions.Compiled), "cơ quan, tổ chức"),
        (new Regex(@"\bcơ\s+quan,?\s+tô\s+chức\b", RegexOptions.Compiled), "cơ quan, tổ chức"),
        (new Regex(@"\bthủ\s+công\s+băng\s+quy\s+trình\b", RegexOptions.Compiled), "thủ công bằng quy trình"),
        (new Regex(@"\blưu\s+trữ\s+đài\s+hạn\b", RegexOptions.Compiled), "lưu trữ dài hạn"),
        (new Regex(@"(?m)^Giới\s+thiệu\s+tổng\s+quan\s*$", RegexOptions.Compiled), "I. Giới thiệu tổng quan"),
        (new Regex(@"(?m)^Mục\s+đích\s+phát\s+triển\s*$", RegexOptions.Compiled), "II. Mục đích phát triển"),
        (new Regex(@"(?m)^Câu\s+trúc\s+và\s+cơ\s+chê\s+vận\s+hành\s*$", RegexOptions.Compiled), "III. Cấu trúc và cơ chế vận hành"),
        (new Regex(@"(?m)^(\s*-\s+)_\s+", RegexOptions.Compiled), "$1"),
        (new Regex(@"(?m)^(\s*\d{1,2}),\s+(?=[A-ZÀ-ỸĐ])", RegexOptions.Compiled), "$1. "),
        (new Regex(@"\bM(?:éat|eat|at)\s+kh[aâẩ]u\s+mạnh\b", RegexOptions.Compiled), "Mật khẩu mạnh"),
        (new Regex(@"\bđược\s+bắt\s+buộc\s+đối\b", RegexOptions.Compiled), "được bắt buộc đổi"),
        (new Regex(@"\bKhong\b", RegexOptions.Compiled), "Không"),
        (new Regex(@"\bkhong\b", RegexOptions.Compiled), "không"),
        (new Regex(@"(\b\d{1,2}\.\s*)Bao\s+vệ\b", RegexOptions.Compiled), "$1Bảo vệ"),
        (new Regex(@"\b(?:Tham\s+chi[eéế]u|Thai\s+chi[eéế]u)\b", RegexOptions.Compiled), "Tham chiếu"),
        (new Regex(@"\bQuy\s+dinh\b", RegexOptions.Compiled), "Quy định"),
        (new Regex(@"\bquy\s+dinh\b", RegexOptions.Compiled), "quy định"),
        (new Regex(@"(\b\d{1,2}\.\s*)Dao\s+t[aạ]o\s+nang\s+cao\s+nh[aậ]n\s+th(?:ức|irc|uc)\b", RegexOptions.Compiled), "$1Đào tạo nâng cao nhận thức"),
        (new Regex(@"\btoàn\s+th[éê]\s+nhân\s+viên\b", RegexOptions.Compiled), "toàn thể nhân viên"),
        (new Regex(@"\bdán\s+tường\.\s+bản\s+cứng\b", RegexOptions.Compiled), "dán tường, bản cứng"),
        (new Regex(@"\bAnfivirus\b", RegexOptions.Compiled), "Antivirus"),
        (new Regex(@"\bkhông\s+th[éê]\s+(?:tat|tắt)\b", RegexOptions.Compiled), "không thể tắt"),
        (new Regex(@"\bCai\s+đặt\b", RegexOptions.Compiled), "Cài đặt"),
        (new Regex(@"\bcai\s+đặt\b", RegexOptions.Compiled), "cài đặt"),
        (new Regex(@"\bNhững\s+thay\s+(?:di|đôi|đối)\b", RegexOptions.Compiled), "Những thay đổi"),
        (new Regex(@"\bthông\s+tin\s+cụ\s+th[éê]\b", RegexOptions.Compiled), "thông tin cụ thể"),
        (new Regex(@"\bđổi\s+thi\s+mới\b", RegexOptions.Compiled), "đổi thì mới"),
        (new Regex(@"\b(?:phan\s+mềm|phan\s+mêm|phan\s+mém|phân\s+mém|phần\s+mêm)\b", RegexOptions.Compiled), "phần mềm"),
        (new Regex(@"\bcan\s+phải\b", RegexOptions.Compiled), "cần phải"),
        (new Regex(@"\bChay\s+thử\b", RegexOptions.Compiled), "Chạy thử"),
        (new Regex(@"\bCác\s+thay\s+(?:đôi|đối)\b", RegexOptions.Compiled), "Các thay đổi"),
        (new Regex(@"\bLich\s+sử\s+thay\s+đổi\b", RegexOptions.Compiled), "Lịch sử thay đổi"),
        (new Regex(@"\blich\s+sử\s+thay\s+đổi\b", RegexOptions.Compiled), "lịch sử thay đổi"),
        (new Regex(@"\bvi\s+trí\s+thích\s+hợp\b", RegexOptions.Compiled), "vị trí thích hợp"),
        (new Regex(@"\bN[ôộ]i\s*dung\s+thay\s+(?:đổi|déi|đôi)\b", RegexOptions.Compiled), "Nội dung thay đổi"),
        (new Regex(@"\bN[ôộ]i\s*dung\b", RegexOptions.Compiled), "Nội dung"),
        (new Regex(@"\bNg[àa]y\s*thực\s+hi[êệ]n\b", RegexOptions.Compiled), "Ngày thực hiện"),
        (new Regex(@"\bNg[àa]y\s*thực\b", RegexOptions.Compiled), "Ngày thực"),
        (new Regex(@"\bL[ýy]\s*do\s*thay\s+(?:đổi|déi|đôi)\b", RegexOptions.Compiled), "Lý do thay đổi"),
        (new Regex(@"\bL[ýy]\s*do\s*thay\b", RegexOptions.Compiled), "Lý do thay"),
        (new Regex(@"\bR[ủu]i\s*ro\s*\/\s*Cơ\s*hội\b", RegexOptions.Compiled), "Rủi ro/ Cơ hội"),
        (new Regex(@"\bR[ủu]i\s*ro\s*\/", RegexOptions.Compiled), "Rủi ro/"),
        (new Regex(@"\b(?:Vị|Vi)\s+trí\s+lưu\s+h[ồé]\s+(?:SƠ|sơ)\b", RegexOptions.Compiled), "Vị trí lưu hồ sơ"),
        (new Regex(@"\bPhan\s+cứng\b", RegexOptions.Compiled), "Phần cứng"),
        (new Regex(@"\bphan\s+cứng\b", RegexOptions.Compiled), "phần cứng"),
        (new Regex(@"\bKI[EÊỂ]M\s+TRA\s+CH[EẾ]\s+BI[EẾ]N,\s*CH[AẤ]T\s+L[UƯ][OƠỢ]NG,\s*M[OÔ]I\s+TR[UƯ][OƠỜ]NG\b", RegexOptions.Compiled), "KIỂM TRA CHẾ BIẾN, CHẤT LƯỢNG, MÔI TRƯỜNG"),
        (new Regex(@"\bV[AÀ]\s+AN\s+TO[AÀ]N\s+V[EỆ]\s+SINH\s+LAO\s+[ĐD][OỘ]NG\b", RegexOptions.Compiled), "VÀ AN TOÀN VỆ SINH LAO ĐỘNG"),
        (new Regex(@"\b1\.\s*M[UỤ]C\s+[ĐD][IÍ]CH\b", RegexOptions.Compiled), "1. MỤC ĐÍCH"),
        (new Regex(@"\b2\.\s*[ĐD][IỊ]NH\s+NGH[IĨ]A\b", RegexOptions.Compiled), "2. ĐỊNH NGHĨA"),
        (new Regex(@"\b3\.\s*BI[EỂ]U\s+M[AẪ]U\b", RegexOptions.Compiled), "3. BIỂU MẪU"),
        (new Regex(@"\b4\.\s*THAM\s+KH[AẢ]O\b", RegexOptions.Compiled), "4. THAM KHẢO"),
        (new Regex(@"\b(?:Biêu|Biệu|Biểu)\s*(?:mau|mâu|mẫu)\s*\/", RegexOptions.Compiled), "Biểu mẫu/"),
        (new Regex(@"\b(?:Phân\s+mêm|Phân\s+mém|Phần\s+mêm|Phần\s+mém)\b", RegexOptions.Compiled), "Phần mềm"),
        (new Regex(@"\bLần\s+thay\s+đồi\b", RegexOptions.Compiled), "Lần thay đổi"),
        (new Regex(@"\bquy\s+phạm\s+kỹ\s+thuật\s+Tiêu\s+chuẩn\b", RegexOptions.Compiled), "quy phạm kỹ thuật, Tiêu chuẩn"),
        (new Regex(@"\b(?:tuần\s+thủ|tuân\s+thu)\b", RegexOptions.Compiled), "tuân thủ"),
        (new Regex(@"\bSw\s+dụng\b", RegexOptions.Compiled), "Sử dụng"),
        (new Regex(@"-(?:ATVSLD|ATVSLĐ|4TVSLĐ)\s*:", RegexOptions.Compiled), "- ATVSLĐ:"),
        (new Regex(@"\b(?:ATVSLD|ATVSLP)\b", RegexOptions.Compiled), "ATVSLĐ"),
        (new Regex(@"-\s*NC:\s*không\s+phù\s+hợp\b", RegexOptions.Compiled), "- NC: Không phù hợp"),
        (new Regex(@"\bphà\s+hợp\b", RegexOptions.Compiled), "phù hợp"),
        (new Regex(@"\bkhắc\s+phục(?:\.\s+phòng|\s+phỏng)\s+ngừa\b", RegexOptions.Compiled), "khắc phục, phòng ngừa"),
        (new Regex(@"\b(?:cần|can)\s+(?:kiểm|kiêm|kiếm)\s+tra\s+(?:dé|đê|để)\b", RegexOptions.Compiled), "cần kiểm tra để"),
        (new Regex(@"\bthú\s+tục\b", RegexOptions.Compiled), "thủ tục"),
        (new Regex(@"\b(?:hồ|hô|hd|ho)\s+sơ\b", RegexOptions.Compiled), "hồ sơ"),
        (new Regex(@"\b(?:kiếm|kiêm|kiém)\s+tra\b", RegexOptions.Compiled), "kiểm tra"),
        (new Regex(@"\bphê\s+duyệt\s+chỉ\s+tiết\b", RegexOptions.Compiled), "phê duyệt chi tiết"),
        (new Regex(@"\bThông\s+báo\s+kiểm\s+tra\.\s*\.", RegexOptions.Compiled), "Thông báo kiểm tra."),
        (new Regex(@"\bGửi\s+thông\s+bao\b", RegexOptions.Compiled), "Gửi thông báo"),
        (new Regex(@"\bđên\s+đơn\s+(?:vị|vi|VỊ)\b", RegexOptions.Compiled), "đến đơn vị"),
        (new Regex(@"\bđơn\s+(?:vi|VỊ)\b", RegexOptions.Compiled), "đơn vị"),
        (new Regex(@"\byêu\s+(?:cau|câu)\b", RegexOptions.Compiled), "yêu cầu"),
        (new Regex(@"\bchuân\s+(?:bi|bị)\b", RegexOptions.Compiled), "chuẩn bị"),
        (new Regex(@"\bthực\s+tê\b", RegexOptions.Compiled), "thực tế"),
        (new Regex(@"\bdoan\/Céng\s+ty\b", RegexOptions.Compiled), "đoàn/Công ty"),
        (new Regex(@"\bBiên\s+ban\b", RegexOptions.Compiled), "Biên bản"),
        (new Regex(@"\bbiên\s+ban\b", RegexOptions.Compiled), "biên bản"),
        (new Regex(@"\b(?:kết\s+qua|kêt\s+quả|kêt\s+qua)\b", RegexOptions.Compiled), "kết quả"),
        (new Regex(@"\b(?:tông|tong)\s+hợp\b", RegexOptions.Compiled), "tổng hợp"),
        (new Regex(@"\b(?:kêt|ket)\s+thúc\b", RegexOptions.Compiled), "kết thúc"),
        (new Regex(@"\bTheo\s+déi\b", RegexOptions.Compiled), "Theo dõi"),
        (new Regex(@"\b(?:ắc|ăc|ac|khăc|khác|thác)\s+phục\b", RegexOptions.Compiled), "khắc phục"),
        (new Regex(@"\b(?:tối\s+thiéu|tôi\s+thiêu|tối\s+thiêu)\b", RegexOptions.Compiled), "tối thiểu"),
        (new Regex(@"\b1\s+(?:lằn|lân)\/tháng\b", RegexOptions.Compiled), "1 lần/tháng"),
        (new Regex(@"\b(?:Câp|Cap)\s+(?:nhât|nhật)\b", RegexOptions.Compiled), "Cập nhật"),
        (new Regex(@"\b(?:chát|chat)\s+lượng\b", RegexOptions.Compiled), "chất lượng"),
        (new Regex(@"\bLuật\s+Bao\s+vệ\b", RegexOptions.Compiled), "Luật Bảo vệ"),
        (new Regex(@"\bvụ\s+Bạn\s+Công\s+nghiệp\b", RegexOptions.Compiled), "vụ Ban Công nghiệp"),
        (new Regex(@"\b(?<!1)4001:2015\b", RegexOptions.Compiled), "14001:2015"),
        (new Regex(@"\bDiéu\s+khoản\b", RegexOptions.Compiled), "Điều khoản"),
        (new Regex(@"\bKẻ\s+hoạch\b", RegexOptions.Compiled), "Kế hoạch"),
        (new Regex(@"\bM[áa]\s+hồ\s+sơ\b", RegexOptions.Compiled), "Mã hồ sơ"),
        (new Regex(@"\b(?:cần|can)\s+bộ\s+phụ\s+trách\b", RegexOptions.Compiled), "cán bộ phụ trách"),
        (new Regex(@"\b[Hh]ợp\s+(?:dong|đong|dồng)\b", RegexOptions.Compiled), "hợp đồng"),
        (new Regex(@"\bCăn\s+c[ừư]\b", RegexOptions.Compiled), "Căn cứ"),
        (new Regex(@"\bcăn\s+c[ừư]\b", RegexOptions.Compiled), "căn cứ"),
        (new Regex(@"\bChính\s+lý\s*&\s*Số\s+hóa\b", RegexOptions.Compiled), "Chỉnh lý & Số hóa"),
        (new Regex(@"\bSysfem\b", RegexOptions.Compiled), "system"),
        (new Regex(@"\bAnfi-virus\b", RegexOptions.Compiled), "Anti-virus"),
        (new Regex(@"\bfo\s+prevenf\b", RegexOptions.Compiled), "to prevent"),
        (new Regex(@"\bprevenf\b", RegexOptions.Compiled), "prevent"),
        (new Regex(@"\bIn\s+system\s+sfart\s+up\b", RegexOptions.Compiled), "in system start up"),
        (new Regex(@"\bsfart\b", RegexOptions.Compiled), "start"),
        (new Regex(@"\bhaving\s+to\s+log$", RegexOptions.Compiled), "having to log on"),
        (new Regex(@"\bConfgure\b", RegexOptions.Compiled), "Configure"),
        (new Regex(@"\bifthe\b", RegexOptions.Compiled), "if the"),
        (new Regex(@"\bhost\s+1s\s+left\b", RegexOptions.Compiled), "host is left"),
        (new Regex(@"\bunaftended\b", RegexOptions.Compiled), "unattended"),
        (new Regex(@"\bINCIDENI\s+FOUAND\b", RegexOptions.Compiled), "INCIDENT FOUND"),
        (new Regex(@"\bJDateFixed\b", RegexOptions.Compiled), "Date Fixed"),
        (new Regex(@"\bDateFixed\b", RegexOptions.Compiled), "Date Fixed"),
        (new Regex(@"\bFixedBy\b", RegexOptions.Compiled), "Fixed By"),
        (new Regex(@"\bfirraware\b", RegexOptions.Compiled), "firmware"),
        (new Regex(@"\bBIJOS\/firmware\b", RegexOptions.Compiled), "BIOS/firmware"),
        (new Regex(@"\bRename\s+sdminisratoraseount\b", RegexOptions.Compiled), "Rename administrator account"),
        (new Regex(@"\binallprofies\b", RegexOptions.Compiled), "in all profiles"),
        (new Regex(@"\bPoliey\b", RegexOptions.Compiled), "Policy"),
        (new Regex(@"\bRequyre\b", RegexOptions.Compiled), "Require"),
        (new Regex(@"\brequyred\b", RegexOptions.Compiled), "required"),
        (new Regex(@"\bDiable\b", RegexOptions.Compiled), "Disable"),
        (new Regex(@"\bsroup\b", RegexOptions.Compiled), "group"),
        (new Regex(@"\bSetings\b", RegexOptions.Compiled), "Settings"),
        (new Regex(@"\b(?:Conñgue|Configue)\b", RegexOptions.Compiled), "Configure"),
        (new Regex(@"\bDonotstore\b", RegexOptions.Compiled), "Do not store"),
        (new Regex(@"\bManagerhash\b", RegexOptions.Compiled), "Manager hash"),
        (new Regex(@"\bLogon\/Logoffauditpolicy\b", RegexOptions.Compiled), "Logon/Logoff audit policy"),
        (new Regex(@"\bauditpolicy\b", RegexOptions.Compiled), "audit policy"),
        (new Regex(@"\bFiewallnallpoties\b", RegexOptions.Compiled), "Firewall in all profiles"),
    };
}
