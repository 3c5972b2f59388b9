using RenreLin.Domain.Enums;

namespace RenreLin.Domain.ValueObjects;

/// <summary>A text pattern (read by OCR) that breaks or keeps documents; stored as JSON in SeparationProfile.TextBreakRulesJson.</summary>
public sealed class TextBreakRule
{
    public bool IsEnabled { get; set; } = true;
    public string Name { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public int Priority { get; set; }
    public SignalDecision Decision { get; set; } = SignalDecision.HardSplit;
    public double MinOcrConfidence { get; set; }
    public string? CodeGroupName { get; set; }
    public string? TypeGroupName { get; set; }
    public string? DocumentType { get; set; }
    public RegionOfInterest? Roi { get; set; }
    public bool NormalizeVietnamese { get; set; } = true;
    public bool IgnoreCase { get; set; } = true;
    public string ApplyToPosition { get; set; } = "any";
}

/// <summary>A page region in fractions (0..1) of the page width and height.</summary>
public sealed class RegionOfInterest
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 1;
    public double H { get; set; } = 1;

    public bool IsFullPage => X <= 0 && Y <= 0 && W >= 1 && H >= 1;

    public static RegionOfInterest FullPage() => new();

    public static RegionOfInterest TopBand(double height) => new() { H = height };
}

/// <summary>An identifier read from the quick-OCR text: the first regex group of Pattern is stored under Name.</summary>
public sealed class IdentityFieldConfig
{
    public string Name { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
}
