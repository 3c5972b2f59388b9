/*
 * Resolves which separation profile applies to a scan job, for an organization's default scan
 * profile or for a specific scan profile. Repositories are fetched from the service provider on
 * each call instead of being injected. Scan-job resolution hands ten repositories to
 * ProfileService.ResolveAsync and keeps only the resulting profile. The non-default path loads the
 * scan profile and passes it to SeparationProfileResolver.
 */
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Domain.Common;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Application.Services;

/// <summary>Applies an organisation's separation profile to a scan made with its default scan profile.</summary>
public interface IAutoProfileApplyService
{
    Task<bool> IsDefaultScanProfileAsync(Guid organizationId, Guid scanProfileId, CancellationToken ct = default);
    Task<ScanJobProfile> ResolveForScanJobAsync(Guid organizationId, Guid? batchDefinitionId, Guid? separationLayoutId, CancellationToken ct = default);
    Task<ResolvedSeparationProfile> BuildFromScanProfileAsync(Guid scanProfileId, CancellationToken ct = default);
}

/// <summary>An organisation's separation profile for a scan job.</summary>
public sealed record ScanJobProfile(SeparationProfile Profile)
{
    /// <summary>
    /// Wraps the stored profile with a caller-given source label.
    /// </summary>
    public ResolvedSeparationProfile ToResolvedProfile(string sourceDisplay)
        => new() { Profile = Profile, SourceDisplay = sourceDisplay };
}

public class AutoProfileApplyService : IAutoProfileApplyService
{
    private readonly IServiceProvider _services;
    private readonly SeparationProfileResolver _resolver;

    public AutoProfileApplyService(IServiceProvider services, SeparationProfileResolver resolver)
    {
        _services = services;
        _resolver = resolver;
    }

    /// <summary>
    /// Looks up the repository on every call; GetRequiredService throws when no repository is
    /// registered for T.
    /// </summary>
    private IRepository<T> Repository<T>() where T : BaseEntity => _services.GetRequiredService<IRepository<T>>();

    /// <summary>
    /// True when at least one default-profile row links this organization to this scan profile;
    /// every match is loaded just to count them.
    /// </summary>
    public async Task<bool> IsDefaultScanProfileAsync(Guid organizationId, Guid scanProfileId, CancellationToken ct = default)
        => (await Repository<DefaultSeparationProfile>().QueryAsync(
            d => d.OrganizationId == organizationId && d.ScanProfileId == scanProfileId, ct)).Count > 0;

    /// <summary>
    /// Everything in the resolved result except its Profile is dropped.
    /// </summary>
    public async Task<ScanJobProfile> ResolveForScanJobAsync(Guid organizationId, Guid? batchDefinitionId, Guid? separationLayoutId, CancellationToken ct = default)
    {
        var resolved = await ProfileService.ResolveAsync(Repository<Organization>(), Repository<BatchDefinition>(),
            Repository<SeparationLayout>(), Repository<SeparationRule>(), Repository<OrganizationClient>(),
            Repository<OrganizationEmployee>(), Repository<MergeGroup>(), Repository<MergeDocument>(),
            Repository<ScanProfile>(), Repository<DefaultSeparationProfile>(), organizationId,
            batchDefinitionId: batchDefinitionId, separationLayoutId: separationLayoutId, ct: ct);
        return new ScanJobProfile(resolved.Profile);
    }

    /// <summary>The separation profile of a scan profile that is not the organisation's default.</summary>
    public async Task<ResolvedSeparationProfile> BuildFromScanProfileAsync(Guid scanProfileId, CancellationToken ct = default)
        => await _resolver.ResolveAsync(null, null, await Repository<ScanProfile>().GetByIdAsync(scanProfileId, ct), ct);
}
