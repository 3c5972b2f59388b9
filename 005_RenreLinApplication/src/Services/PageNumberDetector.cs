using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Services;

/// <summary>
/// Multi-signal page-number detection for scanned pages.
///
/// Detects the page number (arabic / roman / "x/y" / keyword forms)
/// from OCR text, OCR line geometry and page context.
///
/// Design:
/// + regex match: page-keyword / slash / bare arabic / roman numeral
///   patterns ("trang", "page", "pg", "p", "tr")
/// + spread-number detection for two-page spreads ("2    3")
/// + geometry-aware confidence: header/footer bands and edge lines,
///   bare and roman numbers only trusted near the page edges
/// + safe on rare cases: falls back to None and never invents a number;
///   bare 4-digit years are filtered out
/// </summary>
public static class PageNumberDetector
{
    /// <summary>
    /// Collapses any run of whitespace to one space, so the digit patterns below only ever see
    /// single spaces.
    /// </summary>
    private static readonly Regex WhitespaceRegex = new("\\s+", RegexOptions.Compiled);

    /// <summary>
    /// Characters stripped from both ends of an OCR line before testing it
    /// as a page-number marker so that page decorations (quote marks, stars,
    /// dots, separators...) do not stop otherwise plain page numbers from
    /// being recognised.
    /// </summary>
    private static readonly char[] TrimChars =
    {
        ' ', '\t', '-', '–', '—', '‐', '.', ':', '|', '(', ')',
        '[', ']', '{', '}', '•', '*', '_', '~', ',', '\'', '"', '«', '»',
    };

    // "Trang 48", "Page 48"; roman forms are handled by RomanRegex.
    // "Trang 48 trên/of/on 123" captured for the /total part.
    //
    // Note on "p" / "tr" / "pg": OCR routinely glues them to a nearby digit
    // when the font is condensed ("Trang48", "p.12", "pg.12").  The
    // separator after the keyword must therefore only be optional, not
    // required - otherwise the whole keyword form is silently missed.
    // Abbreviations are still only accepted directly *before* the numeral.
    private static readonly Regex KeywordPatternRegex = new(
        @"^(?:trang|page|pg|p|tr)\s*[:.]?\s*(?<num>\d(?:\s?\d){0,4})" +
        @"(?:\s*(?:/|of|on|tren|trên|cua|của)\s*(?<total>\d(?:\s?\d){0,4}))?" +
        @"(?:\s*[-–—|:]\s*.*)?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "48/123", "48 of 123", "48 on 123"
    private static readonly Regex SlashTotalRegex = new(
        @"^(?<num>\d(?:\s?\d){0,4})\s*(?:/|of|on)\s*(?<total>\d(?:\s?\d){0,4})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // bare arabic (1-5 digits), no keyword
    private static readonly Regex BareNumberRegex = new(
        @"^(?<num>\d{1,5})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // roman numeral (1-3999 range) - standalone
    private static readonly Regex RomanRegex = new(
        @"^(?:(?:trang|page|pg|p|tr)\s*[:.]?\s*)?(?<roman>[ivxlcdm]{1,9})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // 4-digit year guard
    private static readonly Regex YearLikeRegex = new(
        @"^(19|20)\d{2}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // "2    3" (two numbers separated by two or more spaces)
    private static readonly Regex SpreadLineRegex = new(
        @"^(?<a>\d{1,5})\s{2,}\s*(?<b>\d{1,5})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Words made only of roman-numeral letters. The round-trip check rejects most of them anyway;
    /// the list still matters for canonical ones, e.g. "MIX" reads as 1009.
    /// </summary>
    private static readonly HashSet<string> RomanFalsePositiveWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "CIVIL", "CIVIC", "MIX", "MILD", "MILL", "DIM", "MID", "LID", "MIL", "ILL", "VIM", "MIMIC",
    };

    /// <summary>
    /// Static low-level recognizer: return true if a line is a pure page number / page marker.
    /// Accepted patterns: keyword / slash-total / bare / roman. Rejects empty or
    /// overlong lines and bare 4-digit years.
    /// </summary>
    public static bool TryParsePageLabel(
        string line,
        out int number,
        out int? totalPages,
        out PageNumberEvidenceKind kind,
        PageNumberDetectionOptions? options = null)
    {
        // Outputs are reset first, so every false return leaves number 0, no total and kind None.
        number = 0;
        totalPages = null;
        kind = PageNumberEvidenceKind.None;

        if (string.IsNullOrWhiteSpace(line)) return false;

        var opt = options ?? new PageNumberDetectionOptions();
        // Floor of 1 keeps page 1 acceptable even when MaxPageNumber is zero or negative.
        var maxPageNumber = Math.Max(1, opt.MaxPageNumber);

        // OCR and crop pipelines often surround an otherwise plain page number
        // with separators or page decoration ("- 12 -", "12 |", "Trang 12 |").
        // Strip those characters and normalize unusual whitespace before
        // the shape rules inspect the whole line.
        var normalized = VietnameseTextNormalizer.Normalize(line, false).Trim(TrimChars);
        normalized = WhitespaceRegex.Replace(normalized, " ").Trim();

        // The cap also bounds the free-text tail the keyword pattern allows after a separator,
        // e.g. "Trang 12 - Chương 3".
        if (normalized.Length == 0 || normalized.Length > 40) return false;

        // keyword form: "Trang 48 / 120", "Page 48 of 120"
        // Checked before the 4-digit YearLikeRegex guard so an explicit
        // keyword label is never discarded as a year.
        var m = KeywordPatternRegex.Match(normalized);
        // A keyword label whose number is out of range falls through to the later patterns instead
        // of returning here.
        if (m.Success && TryAccept(m.Groups["num"].Value, maxPageNumber, out number))
        {
            // An out-of-range total is dropped but the page number is kept: "Trang 48/12" yields
            // 48 with no total.
            if (m.Groups["total"].Success &&
                int.TryParse(m.Groups["total"].Value.Replace(" ", string.Empty), out var total) &&
                total >= number && total <= maxPageNumber)
            {
                totalPages = total;
            }
            kind = PageNumberEvidenceKind.KeywordPattern;
            return true;
        }

        // slash form: "48/120", "48 of 120"
        m = SlashTotalRegex.Match(normalized);
        // Same total rule as the keyword form: the total must be at least the number and at most
        // the maximum.
        if (m.Success && TryAccept(m.Groups["num"].Value, maxPageNumber, out number))
        {
            if (int.TryParse(m.Groups["total"].Value.Replace(" ", string.Empty), out var total) &&
                total >= number && total <= maxPageNumber)
            {
                totalPages = total;
            }
            kind = PageNumberEvidenceKind.SlashTotal;
            return true;
        }

        // bare arabic - reject 4-digit years ("1945", "2024") so a year
        // is never promoted to a page number.
        m = BareNumberRegex.Match(normalized);
        if (m.Success)
        {
            var digits = m.Groups["num"].Value;
            // The year guard applies only to the bare form: "1945" is rejected, "Trang 1945" is
            // accepted above, and "1850" passes if within range.
            if (YearLikeRegex.IsMatch(digits)) return false;
            if (TryAccept(digits, maxPageNumber, out number))
            {
                kind = PageNumberEvidenceKind.BareNumber;
                return true;
            }
            // A bare number out of range ends here; the roman pattern cannot match digits.
            return false;
        }

        // roman numeral - I..MMMCMXCIX. Reject short words whose letters
        // are also valid roman numeral characters ("CIVIL", "MIX"...),
        // which would otherwise promote descriptive page text.
        m = RomanRegex.Match(normalized);
        if (m.Success)
        {
            var roman = m.Groups["roman"].Value;
            // The set ignores case, so "mix" and "MIX" are both rejected.
            if (RomanFalsePositiveWords.Contains(roman))
                return false;
            var value = ParseRoman(roman.ToUpperInvariant());
            // "IIII" parses to 4 and "IC" to 99, but their canonical forms are "IV" and "XCIX", so
            // the round-trip below rejects both.
            if (value > 0 && value <= 3999)
            {
                // Strict round-trip: only accept a roman numeral as a page
                // number when the letter sequence is already the canonical
                // form produced from `value` (so random letter combos that
                // happen to decompose to a valid-range integer are rejected.)
                var canon = ToRoman(value);
                if (!string.Equals(roman, canon, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (value > maxPageNumber)
                    return false;
                number = value;
                kind = PageNumberEvidenceKind.Roman;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Top-level detection facade from OCR text.
    /// Input: OCR text + options -> output: <see cref="PageNumberCandidate"/>
    /// with highest confidence evidence. Returns <see cref="PageNumberCandidate.None"/>
    /// when no usable evidence is reachable.
    /// </summary>
    public static PageNumberCandidate DetectFromText(string? fullText, PageNumberDetectionOptions? options = null)
    {
        var opt = options ?? new PageNumberDetectionOptions();

        if (string.IsNullOrWhiteSpace(fullText)) return PageNumberCandidate.None;

        // CR and LF are split separately; RemoveEmptyEntries drops the empty piece a CRLF pair
        // leaves.
        var lines = fullText
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => WhitespaceRegex.Replace(l, " ").Trim())
            .Where(l => l.Length > 0)
            .ToList();

        if (lines.Count == 0) return PageNumberCandidate.None;

        // Clamped to 1..line count. With 3 lines and EdgeLineCount 5, edgeCount is 3 and every
        // line is both header and footer.
        var edgeCount = Math.Clamp(opt.EdgeLineCount, 1, Math.Max(1, lines.Count));
        var headerLines = lines.Take(edgeCount).ToList();
        var footerLines = lines.Skip(Math.Max(0, lines.Count - edgeCount)).ToList();

        var best = PageNumberCandidate.None;
        foreach (var line in lines)
        {
            if (TryParsePageLabel(line, out var number, out var total, out var kind, opt))
            {
                // Bare/roman numbers mid-page are common (figure captions,
                // list items, page references in prose); they are left to
                // the edge-only pass below.
                if (kind is PageNumberEvidenceKind.BareNumber or PageNumberEvidenceKind.Roman) continue;

                // Slash forms count only on the header/footer edge lines;
                // keyword forms are trusted anywhere.
                if (kind == PageNumberEvidenceKind.SlashTotal &&
                    !headerLines.Contains(line) && !footerLines.Contains(line))
                    continue;

                // Plain text has no geometry, so neither band flag is set: a keyword scores 0.92
                // (0.98 with a total), a slash form 0.88.
                var candidate = BuildCandidate(number, total, kind, line, isHeader: false, isFooter: false);
                // Strict comparison keeps the earlier line on a tie.
                if (candidate.Confidence > best.Confidence) best = candidate;
            }
        }

        // Any keyword or slash hit ends detection; if it is below MinConfidence the result is
        // None, with no fallback to bare numbers.
        if (best.HasNumber) return best.Confidence >= opt.MinConfidence ? best : PageNumberCandidate.None;

        // Bare numbers + roman numerals are the weakest signals; respect
        // the AllowBareNumbersInTextOnly slot for text-only heuristics.
        if (!opt.AllowBareNumbers || !opt.AllowBareNumbersInTextOnly)
            return PageNumberCandidate.None;

        // Header lines are tried before footer lines. A line in both lists is tried twice, first
        // as header. With no edge score, a bare number scores 0.62 + 0.10 = 0.72 and a roman
        // numeral 0.6.
        foreach (var line in headerLines.Select(l => (l, atHeader: true))
                     .Concat(footerLines.Select(l => (l, atHeader: false))))
        {
            var (text, atHeader) = line;
            if (TryParsePageLabel(text, out var number, out var total, out var kind, opt))
            {
                if (kind == PageNumberEvidenceKind.Roman && !opt.AllowRomanNumerals) continue;
                var candidate = BuildCandidate(number, total, kind, text, atHeader, !atHeader);
                if (candidate.Confidence > best.Confidence) best = candidate;
            }
        }

        return best.Confidence >= opt.MinConfidence ? best : PageNumberCandidate.None;
    }

    /// <summary>
    /// OCR-result overload. Uses bounding boxes per OCR line to
    /// distinguish header/footer/middle bands and to check isolation
    /// of bare numbers. Reading-order sort happens inside.
    /// </summary>
    public static PageNumberCandidate DetectFromOcrResult(
        OcrResult? result,
        PageNumberDetectionOptions? options = null,
        int pageWidth = 0,
        int pageHeight = 0)
    {
        var opt = options ?? new PageNumberDetectionOptions();

        if (result is null || !result.Success) return PageNumberCandidate.None;

        var lines = new List<OcrLine>();
        foreach (var block in result.Blocks)
        {
            foreach (var line in block.Lines)
            {
                if (string.IsNullOrWhiteSpace(line.Text)) continue;
                lines.Add(line);
            }
        }

        // No non-blank OCR line means no boxes to reason about, so only the text path remains.
        if (lines.Count == 0)
        {
            // Fallback: text-only heuristics when OCR didn't return boxes.
            return DetectFromText(result.FullText, opt);
        }

        // Top-to-bottom, left-to-right reading order by line bounding box.
        var ordered = lines.OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
        // The list is sorted by Y, so the first line has the smallest top.
        var top = ordered[0].Y;
        // Height is floored at 1, so a zero-height box still extends the text bottom.
        var bottom = ordered.Max(l => l.Y + Math.Max(1, l.Height));
        // At least 1, so bandHalf and the band ratios never work on a zero extent.
        var pageHeightEstimate = Math.Max(1, bottom - top);

        var pageMid = (top + bottom) / 2.0;
        var bandHalf = Math.Max(1.0, pageHeightEstimate / 2.0);
        // Page mode needs a known page height and text ending within 115% of it. With pageHeight
        // 1000, bottom 1100 qualifies and 1200 does not; the bands then fall back to the text
        // extent.
        var hasBottomPageMargin = pageHeight > 0
            && bottom > 0
            && bottom <= pageHeight * 1.15;
        // In page mode the clamp keeps the bands apart: at the 0.45 maximum, the header ends at
        // 0.45H and the footer starts at 0.55H.
        var headerBandRatio = Math.Clamp(
            opt.HeaderBandRatio > 0 ? opt.HeaderBandRatio : opt.PageBandRatio,
            0.02,
            0.45);
        var footerBandRatio = Math.Clamp(
            opt.FooterBandRatio > 0 ? opt.FooterBandRatio : opt.PageBandRatio,
            0.02,
            0.45);

        // Page mode with height 2000 and ratio 0.08 gives a header of 0..160 and a footer of
        // 1840..2000. Text mode with top 100, bottom 1900 and BandRatio 0.1 gives a header to 280
        // and a footer from 1720.
        var headerBandTop = hasBottomPageMargin ? 0 : top;
        var headerBandBottom = hasBottomPageMargin
            ? pageHeight * headerBandRatio
            : top + opt.BandRatio * pageHeightEstimate;
        var footerBandTop = hasBottomPageMargin
            ? pageHeight * (1.0 - footerBandRatio)
            : bottom - opt.BandRatio * pageHeightEstimate;
        var footerBandBottom = hasBottomPageMargin ? pageHeight : bottom;

        var headerEdgeCount = Math.Clamp(opt.HeaderEdgeLineCount, 1, ordered.Count);
        var footerEdgeCount = Math.Clamp(opt.FooterEdgeLineCount, 1, ordered.Count);

        var topLines = new HashSet<OcrLine>(ordered.Take(headerEdgeCount));
        var bottomLines = new HashSet<OcrLine>(ordered.Skip(Math.Max(0, ordered.Count - footerEdgeCount)));

        // Spread detection runs first, and a spread wins even over a keyword label elsewhere on
        // the page.
        var spread = DetectSpread(ordered, opt, pageWidth, pageHeight, headerBandBottom, footerBandTop);
        if (spread is not null) return spread;

        var best = PageNumberCandidate.None;

        // Pass 1 - keyword forms win regardless of position; slash forms
        // only from the header/footer bands. Bare/roman forms are left
        // to pass 2.
        foreach (var line in ordered)
        {
            if (!TryParsePageLabel(line.Text, out var number, out var total, out var kind, opt)) continue;
            if (kind is PageNumberEvidenceKind.BareNumber or PageNumberEvidenceKind.Roman) continue;

            // The band test uses the box centre, so a tall line straddling the band edge counts
            // only if its middle lies inside.
            var midPos = line.Y + line.Height / 2.0;
            var atHeader = midPos <= headerBandBottom;
            var atFooter = midPos >= footerBandTop;

            if (kind == PageNumberEvidenceKind.SlashTotal && !atHeader && !atFooter)
            {
                continue;
            }

            var candidate = BuildCandidate(number, total, kind, line.Text, atHeader, atFooter);
            if (candidate.Confidence > best.Confidence) best = candidate;
        }

        if (best.HasNumber) return best.Confidence >= opt.MinConfidence ? best : PageNumberCandidate.None;

        // Nothing grade-A found - bare / roman pass needs the opt-in
        // plus edge position (and optionally isolation evidence).
        if (!opt.AllowBareNumbers) return PageNumberCandidate.None;

        // Only AllowBareNumbers gates this pass on the OCR path. Slash lines skipped in pass 1 can
        // still be taken here through the edge-line rule in text mode.
        foreach (var line in ordered)
        {
            if (!TryParsePageLabel(line.Text, out var number, out var total, out var kind, opt)) continue;
            if (kind == PageNumberEvidenceKind.Roman && !opt.AllowRomanNumerals) continue;

            var midPos = line.Y + line.Height / 2.0;
            var atHeader = midPos <= headerBandBottom;
            var atFooter = midPos >= footerBandTop;
            // In page mode only the bands count. Otherwise the first and last N lines also
            // qualify, since the bands come from the text extent alone.
            if (hasBottomPageMargin)
            {
                // With real page dimensions known, only the header and
                // footer bands of the page count.
                if (!atHeader && !atFooter) continue;
            }
            else
            {
                var inEdge = atHeader || atFooter;
                var inEdgeLines = topLines.Contains(line) || bottomLines.Contains(line);
                if (!inEdge && !inEdgeLines) continue;
            }

            if (opt.RequireIsolatedBareNumber && !IsIsolatedLine(ordered, line, headerBandTop, headerBandBottom, footerBandTop, footerBandBottom))
                continue;

            // Distance of the line centre from the text middle, scaled to 0..1. With top 100 and
            // bottom 1900, a centre at 1850 gives 850/900 ≈ 0.94, worth about +0.11.
            var edgeScore = Math.Clamp(Math.Abs(midPos - pageMid) / bandHalf, 0, 1);
            var candidate = BuildCandidate(number, total, kind, line.Text, atHeader, atFooter, edgeScore);
            if (candidate.Confidence > best.Confidence) best = candidate;
        }

        return best.Confidence >= opt.MinConfidence ? best : PageNumberCandidate.None;
    }

    private static PageNumberCandidate? DetectSpread(
        IReadOnlyList<OcrLine> ordered,
        PageNumberDetectionOptions opt,
        int pageWidth,
        int pageHeight,
        double headerBottom,
        double footerTop)
    {
        // Needs the real page size for the width and height thresholds; without it, spread
        // detection is skipped.
        if (pageWidth <= 0 || pageHeight <= 0) return null;

        // Spread marks are allowed in top/bottom edge bands only. Capture
        // (line, pageNumber) pairs whose midY is in an edge band.
        var pairs = new List<(OcrLine Line, int Value)>();
        foreach (var line in ordered)
        {
            var midPos = line.Y + Math.Max(1, line.Height) / 2.0;
            var atHeader = midPos <= headerBottom;
            var atFooter = midPos >= footerTop;
            if (!atHeader && !atFooter) continue;

            // Matched on the raw text: the label parser collapses whitespace and would lose the
            // wide gap that marks a spread. "5    5" is not a spread because both values must
            // differ.
            var match = SpreadLineRegex.Match(line.Text.Trim());
            if (match.Success &&
                TryAccept(match.Groups["a"].Value, opt.MaxPageNumber, out var left) &&
                TryAccept(match.Groups["b"].Value, opt.MaxPageNumber, out var right) &&
                left != right)
            {
                return BuildSpreadCandidate(new[] { left, right }, line.Text, atHeader, atFooter);
            }

            // Any label kind counts here, bare numbers included, as long as the line sits in an
            // edge band.
            if (TryParsePageLabel(line.Text, out var n, out _, out var kind, opt))
            {
                pairs.Add((line, n));
            }
        }

        // Pair detection: lines on the same horizontal band, spread
        // horizontally by at least 25% of page width, each producing a
        // page-label hit with distinct values -> spread.
        if (pairs.Count < 2) return null;

        // At least 12 px or 2% of page height. A 3000 px page gives 60, so centres at 2950 and
        // 2960 both round to bucket 49.
        var bandTolerance = Math.Max(12.0, pageHeight * 0.02);
        foreach (var cluster in pairs.GroupBy(x => Math.Round((x.Line.Y + Math.Max(1, x.Line.Height) / 2.0) / bandTolerance)))
        {
            var members = cluster.ToList();
            var values = members.Select(x => x.Value).Distinct().OrderBy(n => n).ToList();
            // One value repeated across the row is not a spread.
            if (values.Count < 2) continue;

            var xs = members.Select(x => x.Line.X).ToList();
            if (xs.Max() - xs.Min() < pageWidth * 0.25) continue; // mostly vertical alignment, not a spread

            // The footer flag is the negation, so a cluster touching the header band is reported
            // as header only.
            var evidenceHeader = members.Any(x => x.Line.Y + Math.Max(1, x.Line.Height) / 2.0 <= headerBottom);
            var evidenceNumbers = string.Join(" | ", members.Select(x => x.Line.Text.Trim()));
            // GroupBy keeps first-occurrence order and the lines are sorted by Y, so the topmost
            // qualifying row wins.
            return BuildSpreadCandidate(values, evidenceNumbers, evidenceHeader, !evidenceHeader);
        }

        return null;
    }

    private static PageNumberCandidate BuildSpreadCandidate(
        IEnumerable<int> numbers,
        string evidence,
        bool fromHeader,
        bool fromFooter)
    {
        // Number stays null and Kind is None; the page's numbers are carried only in
        // SpreadNumbers, at fixed confidence 1.0.
        return new PageNumberCandidate(
            Number: null,
            TotalPages: null,
            Confidence: 1.0,
            Kind: PageNumberEvidenceKind.None,
            Evidence: Truncate(evidence, 60),
            FromHeader: fromHeader,
            FromFooter: fromFooter)
        {
            SpreadNumbers = numbers.Distinct().OrderBy(n => n).ToList(),
        };
    }

    /// <summary>
    /// Isolation gate for bare / roman numbers. Looks for other OCR lines in
    /// the same header / footer band whose vertical center lies within a
    /// line-height tolerance of this line. If there are such neighbours the
    /// line is not isolated; lines outside both bands count as isolated.
    /// </summary>
    private static bool IsIsolatedLine(IReadOnlyList<OcrLine> ordered, OcrLine line, double headerTop, double headerBottom, double footerTop, double footerBottom)
    {
        var midPos = line.Y + line.Height / 2.0;
        var atHeader = midPos >= headerTop && midPos <= headerBottom;
        var atFooter = midPos >= footerTop && midPos <= footerBottom;
        // A line outside both bands has no band to compare against, so it counts as isolated.
        if (!atHeader && !atFooter) return true;

        var bandTop = atHeader ? headerTop : footerTop;
        var bandBottom = atHeader ? headerBottom : footerBottom;
        var lineMidY = line.Y + Math.Max(1, line.Height) / 2.0;
        var lineH = Math.Max(1, line.Height);
        // At least 8 px or 1.2 line heights: a 20 px line tolerates neighbours whose centres lie
        // within 24 px.
        var bandTolerance = Math.Max(8.0, lineH * 1.2);

        foreach (var other in ordered)
        {
            // The line itself is in the list and is skipped by reference.
            if (ReferenceEquals(other, line)) continue;
            var oMidY = other.Y + Math.Max(1, other.Height) / 2.0;
            // Neighbours outside this line's band are ignored even if they are close vertically.
            if (oMidY < bandTop || oMidY > bandBottom) continue;
            // Vertically aligned neighbour within the window -> not isolated.
            if (Math.Abs(lineMidY - oMidY) <= bandTolerance) return false;
        }

        return true;
    }

    private static PageNumberCandidate BuildCandidate(int number, int? totalPages, PageNumberEvidenceKind kind, string evidence, bool isHeader, bool isFooter, double edgeScore = 0.0)
    {
        // Keyword and slash scores ignore position and edge score. A bare footer number at edge
        // score 1 gets 0.62 + 0.10 + 0.12 = 0.84. A mid-band bare 1234 gets 0.62 - 0.25 = 0.37. A
        // roman numeral gets no band bonus, so at most 0.72.
        var confidence = kind switch
        {
            // Keyword-written page marker ("trang 57") is by construction the
            // strongest evidence there is.
            PageNumberEvidenceKind.KeywordPattern => totalPages.HasValue ? 0.98 : 0.92,
            PageNumberEvidenceKind.SlashTotal => 0.88,
            PageNumberEvidenceKind.Roman => 0.6,
            PageNumberEvidenceKind.BareNumber => 0.62,
            _ => 0.0,
        };

        if (kind == PageNumberEvidenceKind.BareNumber &&
            (isHeader || isFooter))
        {
            confidence += 0.10;
        }

        // Four-digit bare numbers have no page-label prefix and are more
        // likely noise; keep them well below the keyword forms.
        if (kind == PageNumberEvidenceKind.BareNumber && number > 999)
        {
            confidence -= 0.25;
        }

        if (kind is PageNumberEvidenceKind.BareNumber or PageNumberEvidenceKind.Roman)
        {
            confidence += 0.12 * edgeScore;
        }

        return new PageNumberCandidate(
            Number: number,
            TotalPages: totalPages,
            Confidence: Math.Clamp(confidence, 0.0, 1.0),
            Kind: kind,
            Evidence: Truncate(evidence, 60),
            FromHeader: isHeader,
            FromFooter: isFooter);
    }

    private static bool TryAccept(string raw, int maxPageNumber, out int number)
    {
        number = 0;
        // Removes the single spaces the patterns allow between digits: "1 2 3" parses as 123.
        if (!int.TryParse(raw.Replace(" ", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return false;
        // Zero and negative values are never page numbers.
        if (n < 1 || n > maxPageNumber) return false;
        number = n;
        return true;
    }

    private static int ParseRoman(string roman)
    {
        // I=1, V=5, X=10, L=50, C=100, D=500, M=1000. Read right to left:
        // subtract a digit smaller than the largest seen so far, else add it.
        var map = new Dictionary<char, int>
        {
            ['I'] = 1,
            ['V'] = 5,
            ['X'] = 10,
            ['L'] = 50,
            ['C'] = 100,
            ['D'] = 500,
            ['M'] = 1000,
        };

        var result = 0;
        var lastPositive = 0;
        for (int i = roman.Length - 1; i >= 0; i--)
        {
            // An unmapped letter returns 0, which the caller treats as rejection.
            if (!map.TryGetValue(roman[i], out var current)) return 0;
            if (current < lastPositive) result -= current; else result += current;
            lastPositive = Math.Max(lastPositive, current);
        }
        return result;
    }

    /// <summary>
    /// Reverse of <see cref="ParseRoman"/>. Emits the canonical roman numeral
    /// for a value in 1..3999, or <see cref="string.Empty"/> outside.
    /// </summary>
    private static string ToRoman(int value)
    {
        if (value < 1 || value > 3999) return string.Empty;
        // Greedy over value pairs including the subtractive forms: 1994 gives M, CM, XC, IV =
        // "MCMXCIV".
        int[] numerals = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] letters = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        var sb = new StringBuilder();
        for (int i = 0; i < numerals.Length; i++)
        {
            while (value >= numerals[i])
            {
                sb.Append(letters[i]);
                value -= numerals[i];
            }
        }
        return sb.ToString();
    }

    private static string Truncate(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var collapsed = WhitespaceRegex.Replace(value, " ").Trim();
        // Keeps at most 60 characters plus an ellipsis; null or empty gives an empty string.
        return collapsed.Length > max ? collapsed[..max] + "…" : collapsed;
    }
}
