/*
 * Builds a separation profile by starting from the built-in default and overwriting parts of it
 * with data from several repositories. The data is read in a fixed sequence: organisation,
 * default-profile entry, batch definition, layout and its rules, merge groups, scan profile, then
 * client and employee codes. A repository lookup that finds nothing leaves the earlier value in
 * place. `SourceDisplay` grows along the way, gaining the layout name when a layout is applied.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Services;

/// <summary>
/// Resolves an organisation's separation profile: the batch definition that its default entry names
/// (else its first) gives the layout, whose rules start documents; its merge groups keep their documents'
/// pages together; its default scan profile's duplex setting guards blank backs. With unknowns excluded,
/// only its clients' and employees' codes separate by barcode; auto-approve accepts every boundary.
/// Without an organisation the built-in default profile applies.
/// </summary>
public static class ProfileService
{
    public static async Task<ResolvedSeparationProfile> ResolveAsync(
        IRepository<Organization> organizations, IRepository<BatchDefinition> definitions,
        IRepository<SeparationLayout> layouts, IRepository<SeparationRule> rules,
        IRepository<OrganizationClient> clients, IRepository<OrganizationEmployee> employees,
        IRepository<MergeGroup> mergeGroups, IRepository<MergeDocument> mergeDocuments,
        IRepository<ScanProfile> scanProfiles, IRepository<DefaultSeparationProfile> defaultProfiles,
        Guid? organizationId, bool autoApprove = false, bool excludeUnknowns = false,
        Guid? batchDefinitionId = null, Guid? separationLayoutId = null, CancellationToken ct = default)
    {
        // Without an id, the first active organisation is used. An id that finds nothing gives
        // null, which falls back to the built-in default.
        var organization = organizationId is Guid id
            ? await organizations.GetByIdAsync(id, ct)
            : (await organizations.QueryAsync(o => o.IsActive, ct)).FirstOrDefault();
        // `AutoAcceptAll` is set even on the default-profile path below.
        var profile = SeparationProfileResolver.CreateProjectDefaultProfile(organization?.Name ?? "Mặc định");
        profile.AutoAcceptAll = autoApprove;
        if (organization is null)
            return new ResolvedSeparationProfile { Profile = profile, SourceDisplay = "Cấu hình mặc định" };

        var orgId = organization.Id;
        var source = $"Tổ chức {organization.Name}";
        var entry = (await defaultProfiles.QueryAsync(d => d.OrganizationId == orgId, ct)).FirstOrDefault();
        // An explicit `batchDefinitionId` takes precedence over the default entry's. When neither
        // exists, the organisation's first definition is used.
        var definition = (batchDefinitionId ?? entry?.BatchDefinitionId) is Guid definitionId
            ? await definitions.GetByIdAsync(definitionId, ct)
            : (await definitions.QueryAsync(d => d.OrganizationId == orgId, ct)).FirstOrDefault();
        // The layout is applied only if one is found. If every rule keyword is blank, `RulesJson`
        // returns null and the default `HardSplitRulesJson` is kept.
        if ((separationLayoutId ?? definition?.SeparationLayoutId) is Guid layoutId
            && await layouts.GetByIdAsync(layoutId, ct) is { } layout)
        {
            source += $": {layout.Name}";
            profile.MethodType = layout.MethodType;
            profile.FixedPageCount = layout.FixedPageCount;
            profile.BlankPageAsSeparator = layout.BlankPageAsSeparator;
            var layoutRules = await rules.QueryAsync(r => r.SeparationLayoutId == layoutId, ct);
            profile.HardSplitRulesJson = RulesJson(layoutRules.Select(r => (r.Name, r.Keyword))) ?? profile.HardSplitRulesJson;
        }

        var groups = await mergeGroups.QueryAsync(g => g.OrganizationId == orgId, ct);
        var groupIds = groups.Select(g => g.Id).ToList();
        var merged = await mergeDocuments.QueryAsync(m => groupIds.Contains(m.MergeGroupId), ct);
        // Each merge keyword is filed under its group's name. Documents come only from this
        // organisation's groups, so `First` finds the matching group.
        profile.HardKeepRulesJson = RulesJson(merged.Select(m => (groups.First(g => g.Id == m.MergeGroupId).Name, m.Keyword)))
            ?? profile.HardKeepRulesJson;

        // The duplex guard changes only when a default entry exists and its scan profile is found.
        if (entry is not null && await scanProfiles.GetByIdAsync(entry.ScanProfileId, ct) is { } scanProfile)
            profile.BlankPageDuplexGuard = scanProfile.Duplex;

        if (excludeUnknowns)
        {
            // Codes are regex-escaped so they match literally: codes "A.1" and "B7" give
            // `^(?:A\.1|B7)$`. With no codes, the barcode separator is still enabled but its
            // pattern is null.
            var codes = (await clients.QueryAsync(c => c.OrganizationId == orgId, ct)).Select(c => c.Code)
                .Concat((await employees.QueryAsync(e => e.OrganizationId == orgId, ct)).Select(e => e.Code))
                .Where(c => !string.IsNullOrWhiteSpace(c)).Select(Regex.Escape).ToList();
            profile.EnableBarcodeSeparator = true;
            profile.BarcodeSeparatorPattern = codes.Count == 0 ? null : $"^(?:{string.Join("|", codes)})$";
        }

        return new ResolvedSeparationProfile { Profile = profile, SourceDisplay = source };
    }

    /// <summary>
    /// Drops blank keywords and groups the rest by name. For example, ("Invoice","INV"),
    /// ("Invoice","HD") and ("Contract","") give `{"Invoice":["INV","HD"]}`. Returns null when
    /// nothing is left, so callers keep their existing JSON.
    /// </summary>
    private static string? RulesJson(IEnumerable<(string Name, string Keyword)> rules)
    {
        var byName = rules.Where(r => !string.IsNullOrWhiteSpace(r.Keyword))
            .GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.Select(r => r.Keyword).ToList());
        return byName.Count == 0 ? null : JsonSerializer.Serialize(byName);
    }
}
