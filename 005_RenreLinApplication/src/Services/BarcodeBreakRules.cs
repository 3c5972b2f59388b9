using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RenreLin.Barcode;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;

namespace RenreLin.Application.Services;

/// <summary>A barcode pattern that breaks (or keeps) documents; stored as JSON in SeparationProfile.StructuredBarcodeRulesJson.</summary>
public sealed class BarcodeBreakRule
{
    public bool IsEnabled { get; set; } = true;
    public string Name { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public int Priority { get; set; }
    public SignalDecision Decision { get; set; } = SignalDecision.Break;
    public string? CodeGroupName { get; set; } = "code";
    public string? DocumentType { get; set; }

    /// <summary>True: the page carrying the code is the first page of the new document; false: it is a separator sheet.</summary>
    public bool KeepPageInDocument { get; set; }

    /// <summary>ZXing format names (e.g. CODE_128) the rule applies to; empty = any format.</summary>
    public List<string> Formats { get; set; } = new();
    public Dictionary<string, string>? Metadata { get; set; }
}

/// <summary>A barcode read on a page that matched a <see cref="BarcodeBreakRule"/>.</summary>
public sealed class BarcodeBreakMatch
{
    public BarcodeBreakRule Rule { get; init; } = new();
    public string Code { get; init; } = string.Empty;
    public string? DocumentType { get; init; }
    public SignalDecision Decision => Rule.Decision;
    public bool KeepPageInDocument => Rule.KeepPageInDocument;
}

/// <summary>Reads a profile's barcode break rules and matches them against the barcodes of a page.</summary>
public static class BarcodeBreakRules
{
    public const string FeatureCode = "Barcode";

    /// <summary>Licence check by feature code, wired by the app to the licence manager; null allows everything.</summary>
    public static Func<string, bool>? FeatureGate { get; set; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The enabled rules of the profile, highest priority first; none when the licence lacks the Barcode feature.</summary>
    public static List<BarcodeBreakRule> Parse(SeparationProfile profile)
    {
        if (FeatureGate != null && !FeatureGate(FeatureCode))
            return new List<BarcodeBreakRule>();
        return ReadRules(profile);
    }

    /// <summary>Barcode separation is switched on but no rule or pattern says which codes break.</summary>
    public static bool IsEnabledButUnconfigured(SeparationProfile profile)
        => (profile.EnableBarcodeSeparator || profile.EnableStructuredBarcodeSeparator) && ReadRules(profile).Count == 0;

    public static List<BarcodeBreakMatch> Match(IEnumerable<BarcodeBreakRule> rules, IEnumerable<BarcodeResult> barcodes)
    {
        var matches = new List<BarcodeBreakMatch>();
        var codes = barcodes.ToList();
        foreach (var rule in rules.Where(r => r.IsEnabled && !string.IsNullOrWhiteSpace(r.Pattern)).OrderByDescending(r => r.Priority))
        {
            Regex regex;
            try { regex = new Regex(rule.Pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)); }
            catch (ArgumentException) { continue; }

            foreach (var barcode in codes)
            {
                if (rule.Formats.Count > 0 && !rule.Formats.Contains(barcode.Format, StringComparer.OrdinalIgnoreCase))
                    continue;

                System.Text.RegularExpressions.Match m;
                try { m = regex.Match(barcode.Value); }
                catch (RegexMatchTimeoutException) { continue; }
                if (!m.Success) continue;

                var code = m.Groups[string.IsNullOrWhiteSpace(rule.CodeGroupName) ? "code" : rule.CodeGroupName];
                var type = m.Groups["type"];
                matches.Add(new BarcodeBreakMatch
                {
                    Rule = rule,
                    Code = code.Success ? code.Value : barcode.Value,
                    DocumentType = type.Success ? type.Value : rule.DocumentType,
                });
            }
        }
        return matches;
    }

    private static List<BarcodeBreakRule> ReadRules(SeparationProfile profile)
    {
        var rules = new List<BarcodeBreakRule>();
        if (!profile.EnableBarcodeSeparator && !profile.EnableStructuredBarcodeSeparator)
            return rules;

        if (!string.IsNullOrWhiteSpace(profile.StructuredBarcodeRulesJson))
        {
            try { rules.AddRange(JsonSerializer.Deserialize<List<BarcodeBreakRule>>(profile.StructuredBarcodeRulesJson, JsonOptions) ?? new()); }
            catch (JsonException) { }
        }
        if (!string.IsNullOrWhiteSpace(profile.BarcodeSeparatorPattern))
            rules.Add(new BarcodeBreakRule { Name = "BarcodeSeparatorPattern", Pattern = profile.BarcodeSeparatorPattern });

        return rules.Where(r => r.IsEnabled && !string.IsNullOrWhiteSpace(r.Pattern))
                    .OrderByDescending(r => r.Priority)
                    .ToList();
    }
}
