/*
 * Resolves the separation profile for opening a batch through a scoped resolver, then falls back
 * to a stored JSON setting when neither batch nor project names one.
 */
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    private async Task<ResolvedSeparationProfile> ResolveSeparationProfileForBatchOpenAsync(CancellationToken ct)
    {
        // The scope is disposed when the method returns, so the resolver lives only for this call.
        using var resolveScope = _scopeFactory.CreateScope();
        var sp = resolveScope.ServiceProvider;
        var resolved = await sp.GetRequiredService<SeparationProfileResolver>().ResolveAsync(
            SelectedProject, SelectedBatch, SelectedScanProfile, ct);
        // The fallback applies only when no batch override was applied and the batch and project
        // supply no override JSON or profile id.
        if (!resolved.BatchOverrideApplied &&
            string.IsNullOrWhiteSpace(SelectedBatch?.SeparationOverrideJson) &&
            SelectedBatch?.SeparationProfileId == null && SelectedProject?.DefaultSeparationProfileId == null)
        {
            var j = await _appSettingsService
                .GetValueAsync("DefaultBreakPointConfigJson", ct);
            // A blank setting leaves the profile untouched; the success flag from applying the
            // JSON is discarded.
            if (!string.IsNullOrWhiteSpace(j))
                SeparationProfileResolver.TryApplyJsonOverride(resolved.Profile, j, out _);
        }
        return resolved;
    }
}
