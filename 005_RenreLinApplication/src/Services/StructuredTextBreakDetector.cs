/*
 * Runs OCR over a page image and tests text-break rules against the recognized text, returning one
 * match per rule whose regex hits. Enabled rules with a pattern are sorted by descending priority
 * and grouped by region of interest, so each distinct region is cropped and recognized once and
 * every rule sharing it is tested against that text. TryMatch is static and also works on text
 * from elsewhere: it applies a confidence gate, optional Vietnamese normalization and a
 * time-limited regex, then pulls code and type from named groups. An OCR failure for one region
 * skips only that region; cancellation propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using RenreLin.Domain.ValueObjects;
using RenreLin.Ocr.Abstractions;

namespace RenreLin.Application.Services;

/// <summary>
/// Decision is read through from the matched rule, and Tier is fixed to Ocr for every match.
/// </summary>
public class TextBreakMatch
{
    public RenreLin.Domain.Enums.SignalDecision Decision => Rule.Decision;
    public string Code { get; set; }
    public string DocumentType { get; set; }
    public string MatchedText { get; set; }
    public double OcrConfidence { get; set; }
    public RenreLin.Domain.Enums.BreakDetectionTier Tier => RenreLin.Domain.Enums.BreakDetectionTier.Ocr;
    public RenreLin.Domain.ValueObjects.TextBreakRule Rule { get; set; } = new RenreLin.Domain.ValueObjects.TextBreakRule();
}

public class StructuredTextBreakDetector
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// May be null, in which case IsAvailable is false and DetectAsync returns an empty list.
    /// </summary>
    private readonly IOcrEngine _ocrEngine;

    public StructuredTextBreakDetector(IOcrEngine ocrEngine = null)
    {
        _ocrEngine = ocrEngine;
    }

    public bool IsAvailable => _ocrEngine?.IsInitialized ?? false;

    /// <summary>
    /// Null, blank or malformed JSON yields an empty list instead of throwing; property names are
    /// matched case-insensitively and enums are read as strings.
    /// </summary>
    public static List<TextBreakRule> ParseRules(string rulesJson)
    {
        if (string.IsNullOrWhiteSpace(rulesJson))
            return new List<TextBreakRule>();

        try
        {
            return JsonSerializer.Deserialize<List<TextBreakRule>>(rulesJson, JsonOptions) ?? new List<TextBreakRule>();
        }
        catch
        {
            return new List<TextBreakRule>();
        }
    }

    /// <summary>
    /// Returns an empty list without running OCR when the engine is missing or uninitialized, there
    /// are no rules, or the image file does not exist.
    /// </summary>
    public async Task<List<TextBreakMatch>> DetectAsync(
        string imagePath,
        IReadOnlyList<TextBreakRule> rules,
        double defaultMinConfidence = 60d,
        CancellationToken ct = default)
    {
        var matches = new List<TextBreakMatch>();
        var engine = _ocrEngine;
        if (engine == null || !engine.IsInitialized)
            return matches;
        if (rules.Count == 0)
            return matches;
        if (!File.Exists(imagePath))
            return matches;

        // GroupBy keeps source order inside each group, so rules within a region stay in
        // descending priority and matches are added in that order.
        var groups = rules
            .Where(r => r.IsEnabled && !string.IsNullOrWhiteSpace(r.Pattern))
            .OrderByDescending(r => r.Priority)
            .GroupBy(r => RoiKey(r.Roi));

        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();
            // Every rule in a group shares the same region key, so the first rule's region stands
            // for all; a null region means the full page.
            var roi = group.First().Roi ?? RegionOfInterest.FullPage();

            string text;
            double confidence;
            try
            {
                (text, confidence) = await OcrRegionAsync(imagePath, roi, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Any non-cancellation failure while cropping or recognizing skips this region's
                // rules and moves on to the next region.
                continue;
            }

            if (string.IsNullOrWhiteSpace(text))
                continue;

            foreach (var rule in group)
            {
                var match = TryMatch(rule, text, confidence, defaultMinConfidence);
                if (match != null)
                    matches.Add(match);
            }
        }

        return matches;
    }

    public static TextBreakMatch TryMatch(TextBreakRule rule, string ocrText, double ocrConfidence, double defaultMinConfidence = 60d)
    {
        if (rule == null || !rule.IsEnabled || string.IsNullOrWhiteSpace(rule.Pattern))
            return null;
        if (string.IsNullOrWhiteSpace(ocrText))
            return null;

        // A rule threshold of zero or less falls back to the default; with the default of 60,
        // confidence 55 is rejected, while a confidence of zero or below skips the gate entirely.
        double minConfidence = rule.MinOcrConfidence > 0d ? rule.MinOcrConfidence : defaultMinConfidence;
        if (ocrConfidence > 0d && ocrConfidence < minConfidence)
            return null;

        // Input and pattern go through the same normalization so that both are compared in the
        // same form.
        string input = rule.NormalizeVietnamese
            ? VietnameseTextNormalizer.NormalizeForPatternMatch(ocrText, rule.IgnoreCase)
            : ocrText;
        string pattern = rule.NormalizeVietnamese
            ? VietnameseTextNormalizer.NormalizePattern(rule.Pattern)
            : rule.Pattern;

        var options = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (rule.IgnoreCase)
            options |= RegexOptions.IgnoreCase;

        Regex regex;
        try
        {
            // The 250 ms timeout bounds costly patterns; an invalid pattern returns null instead
            // of throwing.
            regex = new Regex(pattern, options, TimeSpan.FromMilliseconds(250));
        }
        catch
        {
            return null;
        }

        Match match;
        try
        {
            match = regex.Match(input);
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }

        if (!match.Success)
            return null;

        // Group names default to "code" and "type"; an absent or blank group gives null, and the
        // type then falls back to the rule's own DocumentType.
        string code = ExtractGroup(match, rule.CodeGroupName ?? "code");
        string documentType = ExtractGroup(match, rule.TypeGroupName ?? "type") ?? rule.DocumentType;

        return new TextBreakMatch
        {
            Rule = rule,
            Code = code,
            DocumentType = documentType,
            MatchedText = Truncate(match.Value, 160),
            OcrConfidence = ocrConfidence
        };
    }

    private static string ExtractGroup(Match m, string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName))
            return null;

        // Groups[name] returns an unsuccessful group for an unknown name, so the Success check
        // also covers patterns that lack the group.
        var group = m.Groups[groupName];
        if (group != null && group.Success && !string.IsNullOrWhiteSpace(group.Value))
            return group.Value.Trim();

        return null;
    }

    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Whitespace runs collapse to single spaces before the cut, so a 200-character match
        // becomes its first 160 characters plus an ellipsis.
        string collapsed = Regex.Replace(value, "\\s+", " ").Trim();
        if (collapsed.Length > max)
            return collapsed.Substring(0, max) + "…";

        return collapsed;
    }

    private static string RoiKey(RegionOfInterest roi)
    {
        if (roi == null)
            return "full";

        // Coordinates are formatted to three decimals in invariant culture, so regions differing
        // only beyond the third decimal share one OCR pass.
        return string.Create(CultureInfo.InvariantCulture, $"{roi.X:F3}|{roi.Y:F3}|{roi.W:F3}|{roi.H:F3}");
    }

    private async Task<(string Text, double Confidence)> OcrRegionAsync(string imagePath, RegionOfInterest roi, CancellationToken ct)
    {
        var profile = new OcrProfile
        {
            Languages = "vie+eng",
            PageSegmentationMode = 6,
            EnableOrientationDetection = false,
            OutputHocr = false
        };

        byte[] imageBytes;
        if (roi.IsFullPage)
        {
            imageBytes = await File.ReadAllBytesAsync(imagePath, ct);
        }
        else
        {
            using var image = await Image.LoadAsync(imagePath, ct);
            // Region values are fractions of the image size; X = 0.1 on a 2000-pixel-wide page
            // gives x = 200.
            int x = (int)Math.Round(roi.X * image.Width);
            int y = (int)Math.Round(roi.Y * image.Height);
            int w = (int)Math.Round(roi.W * image.Width);
            int h = (int)Math.Round(roi.H * image.Height);
            // Clamping keeps the crop inside the image with at least one pixel: X = 0.9 and W =
            // 0.2 on a 1000-pixel width give x = 900 and w trimmed from 200 to 100.
            x = Math.Clamp(x, 0, Math.Max(0, image.Width - 1));
            y = Math.Clamp(y, 0, Math.Max(0, image.Height - 1));
            w = Math.Clamp(w, 1, image.Width - x);
            h = Math.Clamp(h, 1, image.Height - y);

            image.Mutate(ctx => ctx.Crop(new Rectangle(x, y, w, h)));

            using var ms = new MemoryStream();
            await image.SaveAsync(ms, new PngEncoder(), ct);
            imageBytes = ms.ToArray();
        }

        var result = await _ocrEngine.RecognizeAsync(imageBytes, profile, ct);
        // A failed recognition returns empty text, which DetectAsync treats as nothing to match
        // and skips.
        return result.Success ? (result.FullText, result.MeanConfidence) : (string.Empty, 0d);
    }
}
