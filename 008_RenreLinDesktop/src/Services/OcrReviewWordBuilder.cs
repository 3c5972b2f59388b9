/*
 * Turns an OCR result into the list of words a user should review, each with an optional
 * normalized suggestion, its confidence, a running occurrence count and a severity. Build walks
 * every line of every block and drops noise lines and tokens that sanitize to nothing. When any
 * word carries a box, it also keeps only tokens found in the layout builder's valid-word set and
 * clean text. Suggestions come from normalizing the whole line and mapping tokens back by
 * position. A flagged word is listed if it has a suggestion, or if its confidence is under 50 and
 * HasOrthographicAnomaly finds an oddity.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RenreLin.Ocr.Abstractions;
using OcrPdfBuilder = RenreLin.Pdf.DocumentLayoutBuilder;

namespace RenreLin.Services;

public sealed record OcrReviewWord(
    string Text,
    string SuggestedText,
    double Confidence,
    int Occurrence,
    OcrReviewSeverity ReviewSeverity)
{
    /// <summary>
    /// Formats with one decimal in the current culture, e.g. 73.46 gives "73.5%" where the decimal
    /// separator is a period.
    /// </summary>
    public string ConfidenceText => $"{Confidence.ToString("F1", CultureInfo.CurrentCulture)}%";

    /// <summary>
    /// Shows "Text → SuggestedText" only when a suggestion exists and differs beyond letter case,
    /// e.g. "Viet" and "Việt" give "Viet → Việt", while "viet" and "Viet" show just the text.
    /// </summary>
    public string DisplayText => !string.IsNullOrWhiteSpace(SuggestedText) &&
                                 !string.Equals(Text, SuggestedText, StringComparison.CurrentCultureIgnoreCase)
        ? $"{Text} → {SuggestedText}"
        : Text;
}

public static class OcrReviewWordBuilder
{
    /// <summary>
    /// Boundary on the 0–100 confidence scale. Below it, a flagged word is Critical and can be
    /// listed for an anomaly alone. At or above it, only a suggestion keeps the word.
    /// </summary>
    private const double CriticalConfidence = 50.0;

    public static IReadOnlyList<OcrReviewWord> Build(OcrResult? result)
    {
        if (result?.Blocks is null)
            return [];

        // A single word anywhere with positive width and height switches on the coordinate and
        // clean-text filters below. With none, both stay null and every sanitized token is kept.
        bool hasWordBoxes = result.Blocks
            .SelectMany(b => b?.Lines ?? new List<OcrLine>())
            .SelectMany(l => l?.Words ?? new List<OcrWord>())
            .Any(w => w != null && w.Width > 0 && w.Height > 0);

        HashSet<(int x, int y, string text)>? validWordCandidates = hasWordBoxes ? OcrPdfBuilder.ExtractValidWordCandidatesSet(result) : null;
        string? cleanFullText = hasWordBoxes ? OcrPdfBuilder.FormatCleanText(result, result.FullText) : null;

        // Keyed case-insensitively, so "Việt" and "VIỆT" share one running count. Counting happens
        // before the NeedsReview filter, so unflagged words still advance it.
        var occurrences = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        var reviewWords = new List<OcrReviewWord>();

        foreach (var line in result.Blocks.SelectMany(block => block?.Lines ?? new List<OcrLine>()))
        {
            if (OcrPdfBuilder.IsGarbageOrNoiseLine(line)) // Safe line-level rejection
                continue;

            if (line?.Words is null || line.Words.Count == 0)
                continue;

            var rawTokens = new List<(OcrWord Word, string RawToken, string SanitizedToken)>(line.Words.Count);

            foreach (var word in line.Words)
            {
                if (word is null || string.IsNullOrWhiteSpace(word.Text))
                    continue;

                string rawTokenText = word.Text.Trim();

                string cleanSanitizedCandidate = OcrPdfBuilder.SanitizeWordText(rawTokenText);

                if (string.IsNullOrWhiteSpace(cleanSanitizedCandidate))
                    continue;

                // Do not show a box or PDF suggestion for tesseract boxes that do not live on the exact same coordinate word on clean valid page.
                if (hasWordBoxes && word.Width > 0 && word.Height > 0)
                {
                    // The set is keyed by position plus sanitized text, so a boxed word whose
                    // coordinates or text differ at all is dropped. Words without a box pass
                    // through even when other words have boxes.
                    if (validWordCandidates is not null && !validWordCandidates.Contains((word.X, word.Y, cleanSanitizedCandidate)))
                        continue;
                }

                rawTokens.Add((word, rawTokenText, cleanSanitizedCandidate));
            }

            if (rawTokens.Count == 0)
                continue;

            string[] sanitizedSequenceTokens = rawTokens.Select(x => x.SanitizedToken).ToArray();
            string joinedLine = string.Join(" ", sanitizedSequenceTokens);
            // The tokens are normalized as one line so neighbouring words can affect each other; a
            // null separator splits on any whitespace.
            string[] normalizedTokens = OcrPdfBuilder.NormalizeVietnameseOcrText(joinedLine).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < rawTokens.Count; i++)
            {
                var (word, rawText, sanitizedText) = rawTokens[i];
                string? suggested = ResolveSuggestedToken(sanitizedSequenceTokens, normalizedTokens, i);
                bool hasChange = !string.IsNullOrWhiteSpace(suggested) && !string.Equals(sanitizedText, suggested, StringComparison.CurrentCulture);
                string baseTextForCounting = hasChange ? suggested! : sanitizedText;

                if (!string.IsNullOrWhiteSpace(cleanFullText))
                {
                    // Drops the token when neither its suggestion nor its sanitized text appears
                    // anywhere in the clean text, ignoring case; such tokens are not counted
                    // either.
                    if (cleanFullText!.IndexOf(baseTextForCounting, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                        cleanFullText!.IndexOf(sanitizedText, StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        continue;
                    }
                }

                int count = occurrences.TryGetValue(baseTextForCounting, out int existing) ? existing + 1 : 1;
                occurrences[baseTextForCounting] = count;

                if (!word.NeedsReview)
                    continue;

                // Digits, markers, single letters and known acronyms are skipped only when
                // normalization proposes no change.
                if (ShouldSkipNonReviewableToken(sanitizedText) && !hasChange)
                    continue;

                // Diacritic-Aware Review Gating
                bool hasDiacriticAnomaly = HasOrthographicAnomaly(rawText, sanitizedText);
                // Without a suggestion, a word needs both confidence under 50 and an anomaly. For
                // example, "hÔm" at 42 is listed, while a plain word at 42 is not.
                if (!hasChange && (word.Confidence >= CriticalConfidence || !hasDiacriticAnomaly))
                {
                    continue;
                }

                // Confidence is clamped for display, but severity compares the unclamped value
                // with 50.
                reviewWords.Add(new OcrReviewWord(
                    Text: sanitizedText,
                    SuggestedText: hasChange ? suggested : null,
                    Confidence: Math.Clamp(word.Confidence, 0, 100),
                    Occurrence: count,
                    ReviewSeverity: word.Confidence < CriticalConfidence ? OcrReviewSeverity.Critical : OcrReviewSeverity.Warning));
            }
        }

        return reviewWords;
    }

    /// <summary>
    /// Uses the whole-line normalization when its token count matches, mapping index to index.
    /// Otherwise it normalizes the token alone, then a window of up to three neighbours, and
    /// returns null if the window's token count changes. For example, with five tokens and index 4,
    /// the window is tokens 3–4 and normalizedContext[1] is returned.
    /// </summary>
    private static string? ResolveSuggestedToken(string[] originalTokens, string[] normalizedTokens, int index)
    {
        string original = originalTokens[index];
        if (normalizedTokens.Length == originalTokens.Length)
            return normalizedTokens[index];

        var normalizedToken = OcrPdfBuilder.NormalizeVietnameseOcrText(original);
        if (!string.Equals(original, normalizedToken, StringComparison.CurrentCulture))
            return normalizedToken;

        int start = Math.Max(0, index - 1);
        int end = Math.Min(originalTokens.Length - 1, index + 1);
        string[] context = originalTokens[start..(end + 1)];
        string[] normalizedContext = OcrPdfBuilder
            .NormalizeVietnameseOcrText(string.Join(" ", context))
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        return normalizedContext.Length == context.Length
            ? normalizedContext[index - start]
            : null;
    }

    /// <summary>
    /// True for blank tokens, section or list markers, tokens with no letter or with any digit such
    /// as "12a", tokens of one character once wrapping punctuation is stripped, and
    /// KnownValidAcronyms entries, matched ignoring case.
    /// </summary>
    private static bool ShouldSkipNonReviewableToken(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        if (OcrPdfBuilder.IsSectionOrListMarker(text))
            return true;

        if (!text.Any(char.IsLetter) || text.Any(char.IsDigit))
            return true;

        var strippedText = text.Trim('(', ')', '[', ']', '{', '}', '.', ',', ':', ';', '-', '!', '?', '"', '\'');
        if (strippedText.Length <= 1)
            return true;

        if (KnownValidAcronyms.Contains(strippedText))
            return true;
            
        return false;
    }

    private static readonly HashSet<string> KnownValidAcronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        "QĐATTT", "ATTT", "CNTT", "ĐHYD", "ISO", "IEC", "MOU", "NDA", "BIOS", "UEFI", "NTFS", "FAT",
        "DHCP", "DNS", "HTTP", "HTTPS", "TCP", "UDP", "ICMP", "SSH", "RDP", "SMB", "FTP", "SFTP",
        "TLS", "SSL", "VPN", "VLAN", "LAN", "WAN", "DMZ", "MAC", "RAM", "ROM", "CPU", "GPU", "USB", "SIEM", "SOC", "EDR", "XDR", "AV", "IDS", "IPS", "WAF", "AD", "GPO", "OU", "CVE", "CVSS", "OWASP", "NIST", "CIS", "OS", "IP", "IT", "ID", "PC", "SERVER"
    };

    // Diacritic-Aware Review Anomaly Detection
    // Catches OCR diacritic errors even when clean spell-checking token sequence redundancy check evaluates them identical to original word string.
    private static readonly Regex VietnameseOrthographicAnomalyRegex = new(
        @"(?:[iyIY][éèẻẽẹÉÈẺẼẸ]|[dD][éèẻẽẹếềểễệăắằẳẵặâấầẩẫậốồổỗộơớờởỡợứừửữựÉÈẺẼẸẾỀỂỄỆĂẮẰẲẴẶÂẤẦẨẪẬỐỒỔỖỘƠỚỜỞỠỢỨỪỬỮỰ])",
        RegexOptions.Compiled);

    // Punctuation-adjacent Anomaly Detector
    // Checks whether wrapping punctuation (e.g. closing parentheses, brackets, quotes) is adjacent to proper letters.
    private static readonly Regex AllowedPunctuationWrapperRegex = new(
        @"^[\(\[\{""'“”‘’]*[\p{L}]+(?:[-/][\p{L}]+)*[\)\]\}""'“”‘’\.,:;!\?]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns true at the first oddity found, checked in this order. First, the trimmed raw text
    /// differs from the sanitized text unless it ends with "|_". Next, the text is not letters
    /// inside optional wrappers, joined only by "-" or "/". Then no vowel remains, or an uppercase
    /// letter follows a lowercase one other than right after "-" or "/", so "hÔm" fails but
    /// "Hà-Nội" passes. Last, the diacritic pattern matches.
    /// </summary>
    private static bool HasOrthographicAnomaly(string rawText, string sanitizedText)
    {
        // Trim tesseract delimiter tokens (|) from surrounding string edges
        string t = rawText.Trim('|', ' ');

        if (!string.Equals(t, sanitizedText, StringComparison.Ordinal))
        {
            if (!t.EndsWith("_|_", StringComparison.Ordinal) && !t.EndsWith("|_", StringComparison.Ordinal))
            {
                return true;
            }
        }

        if (!AllowedPunctuationWrapperRegex.IsMatch(sanitizedText))
        {
            return true;
        }

        var coreWord = sanitizedText.Trim('(', ')', '[', ']', '{', '}', '.', ',', ':', ';', '-', '!', '?', '"', '\'');
        if (string.IsNullOrEmpty(coreWord))
        {
            return true;
        }

        if (!OcrPdfBuilder.ContainsVowel(coreWord))
        {
            return true;
        }

        bool hasSawLower = false;
        for (int i = 0; i < coreWord.Length; i++)
        {
            if (char.IsLower(coreWord[i]))
            {
                hasSawLower = true;
            }
            else if (char.IsUpper(coreWord[i]) && hasSawLower)
            {
                if (i > 0 && coreWord[i - 1] != '-' && coreWord[i - 1] != '/')
                {
                    return true;
                }
            }
        }

        if (VietnameseOrthographicAnomalyRegex.IsMatch(coreWord))
        {
            return true;
        }

        return false;
    }
}
