/*
 * Describes how an export is produced: image format and DPI, document format, a file naming
 * template, metadata format, an optional custom path, and whether text files are written.
 */
using RenreLin.Domain.Common;

namespace RenreLin.Domain.Entities;

public class ExportProfile : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string ImageFormat { get; set; } = "JPEG"; // JPEG, PNG, TIFF
    public int Dpi { get; set; } = 300;
    public string DocumentFormat { get; set; } = "SearchablePDF"; // SearchablePDF, OriginalJPEG
    public string NamingTemplate { get; set; } = "{ProjectCode}_{BatchCode}_{DocumentCode}";
    public string MetadataFormat { get; set; } = "CSV"; // CSV, JSON, XML
    public string? CustomExportPath { get; set; }
    public bool ExportTxtFiles { get; set; }
    /// <summary>
    /// A per-row flag; nothing here keeps it unique across profiles.
    /// </summary>
    public bool IsDefault { get; set; }
}
