/*
 * Carries one metadata-extraction result: which engine produced it, how long it took, whether it
 * was a fallback and why, warnings, the template used, and field values keyed by `Guid`.
 */
using RenreLin.Application.Extraction;
using RenreLin.Domain.Entities;

namespace RenreLin.Application.Services;

/// <summary>What MetadataService.AutoExtractMetadataDetailedAsync extracted and which engine did it.</summary>
public class MetadataExtractionOutcome
{
    public string EngineId { get; set; } = string.Empty;
    public string EngineDisplayName { get; set; } = string.Empty;
    public ExtractionTier EngineTier { get; set; }
    public TimeSpan Duration { get; set; }
    public bool IsFallback { get; set; }
    public string? FallbackReason { get; set; }
    public List<string> Warnings { get; set; } = new();
    public MetadataTemplate? Template { get; set; }
    public Dictionary<Guid, string> Values { get; set; } = new();
    /// <summary>
    /// Computed from `Values` on each read, so it always matches the dictionary.
    /// </summary>
    public int FieldCount => Values.Count;
}
