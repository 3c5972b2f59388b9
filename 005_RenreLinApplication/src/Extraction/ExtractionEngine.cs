/*
 * Defines the contract every extraction engine meets: identity text, a tier, hardware
 * requirements, a per-machine support check that explains refusals, and cancellable asynchronous
 * extraction.
 */
namespace RenreLin.Application.Extraction;

public enum ExtractionTier
{
    LightweightFast = 1,
    LocalAI = 2,
    CloudServer = 3,
    /// <summary>
    /// These aliases share values 2 and 3 with the named tiers, so converting to text may yield
    /// either name.
    /// </summary>
    Tier3_Privacy = LocalAI,
    Tier4_Cloud = CloudServer
}

public interface IExtractionEngine
{
    string EngineId { get; }
    string DisplayName { get; }
    string Description { get; }
    
    ExtractionTier Tier { get; }
    ExtractionEngineRequirements Requirements { get; }

    bool IsSupportedOnCurrentMachine(HardwareProfile profile, out string? reasonIfNotSupported);

    Task<ExtractionResult> ExtractAsync(ExtractionContext context, CancellationToken ct = default);
}
