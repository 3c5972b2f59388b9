/*
 * Stores separation profiles as versioned rows. A change is saved as a new row with a higher
 * ProfileVersion, while older rows stay in place. The lookups pick an active profile for a project
 * or for the global scope, preferring the default flag and then the highest version.
 */
using Microsoft.EntityFrameworkCore;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Persistence.Repositories;

public class SeparationProfileRepository : Repository<SeparationProfile>, ISeparationProfileRepository
{
    public SeparationProfileRepository(AppDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Default profiles are listed first, then alphabetically by name. This replaces the base
    /// ordering by creation time.
    /// </summary>
    public override async Task<IReadOnlyList<SeparationProfile>> GetAllAsync(CancellationToken ct = default)
        => await _dbSet
            .OrderByDescending(e => e.IsDefault)
            .ThenBy(e => e.Name)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<SeparationProfile>> GetActiveAsync(CancellationToken ct = default)
        => await _dbSet
            .Where(p => p.IsActive)
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToListAsync(ct);

    /// <summary>
    /// Among the active profiles of the project, a default one wins over a newer non-default
    /// version. If none is default, the highest ProfileVersion is returned. Null means the project
    /// has no active profile; falling back to the global one is left to the caller.
    /// </summary>
    public async Task<SeparationProfile?> GetByProjectIdAsync(Guid projectId, CancellationToken ct = default)
        => await _dbSet
            .Where(p => p.ProjectId == projectId && p.IsActive)
            .OrderByDescending(p => p.IsDefault)
            .ThenByDescending(p => p.ProfileVersion)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Global profiles are the ones with no ProjectId. The same tie-break applies as for project
    /// profiles: default first, then the highest version.
    /// </summary>
    public async Task<SeparationProfile?> GetGlobalDefaultAsync(CancellationToken ct = default)
        => await _dbSet
            .Where(p => p.ProjectId == null && p.IsActive)
            .OrderByDescending(p => p.IsDefault)
            .ThenByDescending(p => p.ProfileVersion)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Copies every listed setting of the source into a new active, non-default row one version
    /// higher. The source row is neither changed nor deactivated. Because the clone is not default,
    /// the project and global lookups still return an active default source ahead of it.
    /// </summary>
    public async Task<SeparationProfile> CreateNewVersionAsync(
        SeparationProfile source,
        string? reason = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The reason is appended to the description. "Scan A" with reason "fix" becomes "Scan A |
        // fix". With a null description, " | fix" is trimmed of spaces and bars to "fix". A blank
        // reason leaves the description as it is.
        var clone = new SeparationProfile
        {
            Name = source.Name,
            Description = string.IsNullOrWhiteSpace(reason)
                ? source.Description
                : (source.Description + " | " + reason).Trim(' ', '|'),
            ProfileVersion = source.ProfileVersion + 1,
            IsActive = true,
            IsDefault = false,
            ProjectId = source.ProjectId,
            MethodType = source.MethodType,
            EnableQrSeparator = source.EnableQrSeparator,
            EnableBarcodeSeparator = source.EnableBarcodeSeparator,
            EnablePatchCodeSeparator = source.EnablePatchCodeSeparator,
            EnableTextSeparator = source.EnableTextSeparator,
            EnableStructuredBarcodeSeparator = source.EnableStructuredBarcodeSeparator,
            SeparatorDisposition = source.SeparatorDisposition,
            SeparatorHmacKey = source.SeparatorHmacKey,
            SeparatorRoiJson = source.SeparatorRoiJson,
            TextBreakRulesJson = source.TextBreakRulesJson,
            StructuredBarcodeRulesJson = source.StructuredBarcodeRulesJson,
            FixedPageCount = source.FixedPageCount,
            BlankPageAsSeparator = source.BlankPageAsSeparator,
            BlankPageThreshold = source.BlankPageThreshold,
            BlankPageConsecutiveCount = source.BlankPageConsecutiveCount,
            BlankPageDuplexGuard = source.BlankPageDuplexGuard,
            AutoKeepThreshold = source.AutoKeepThreshold,
            AutoSplitThreshold = source.AutoSplitThreshold,
            MinOcrConfidenceForSignal = source.MinOcrConfidenceForSignal,
            HardSplitRulesJson = source.HardSplitRulesJson,
            HardKeepRulesJson = source.HardKeepRulesJson,
            SoftSignalWeightsJson = source.SoftSignalWeightsJson,
            ConflictPolicy = source.ConflictPolicy,
            IdentityFieldsJson = source.IdentityFieldsJson,
            DocumentTypeOverridesJson = source.DocumentTypeOverridesJson,
            ReviewFirstBoundary = source.ReviewFirstBoundary,
            ReviewIfPagesExceed = source.ReviewIfPagesExceed,
            AutoAcceptAll = source.AutoAcceptAll,
            MinPagesPerDocument = source.MinPagesPerDocument,
            MaxPagesPerDocument = source.MaxPagesPerDocument,
            MinSeparationBetweenBreaks = source.MinSeparationBetweenBreaks,
            AiModelName = source.AiModelName,
            AiModelVersion = source.AiModelVersion,
            AiModelPath = source.AiModelPath
        };

        // Legt das Clone-Profil als neue Versionszeile an (bisherige Profile bleiben unverändert).
        await _dbSet.AddAsync(clone, ct);
        // Saved at once so that the returned clone carries its store-assigned key and can be used
        // straight away.
        await _context.SaveChangesAsync(ct);
        return clone;
    }
}
