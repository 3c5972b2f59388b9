/*
 * Feature codes are fixed string constants; the feature list, display names and per-edition
 * defaults are passed straight through to FeatureCatalog, so this class keeps no data or state of
 * its own.
 */
using System.Collections.Generic;
using RenreLin.Domain.Licensing;

namespace RenreLin.License;

/// <summary>
/// License feature codes; lists, display names and edition defaults come from the shared feature catalog.
/// </summary>
public static class LicenseFeature
{
    public const string Scan = "Scan";
    public const string OcrBasic = "OcrBasic";
    public const string OcrPaddle = "OcrPaddle";
    public const string ExportPdf = "ExportPdf";
    public const string ExportData = "ExportData";
    public const string Barcode = "Barcode";
    public const string Search = "Search";
    public const string BatchProcessing = "BatchProcessing";
    public const string Customization = "Customization";
    public const string BackupRestore = "BackupRestore";
    public const string DigitalSignature = "DigitalSignature";

    public static IReadOnlyList<string> AllFeatures => FeatureCatalog.AllFeatures;

    public static string GetDisplayName(string featureCode)
    {
        return FeatureCatalog.GetDisplayName(featureCode);
    }

    /// <summary>
    /// The edition string goes unchanged to the catalog's tier lookup, so spelling and casing rules
    /// are the catalog's.
    /// </summary>
    public static List<string> GetDefaultFeaturesForEdition(string edition)
    {
        return FeatureCatalog.GetDefaultFeaturesForTier(edition);
    }
}
