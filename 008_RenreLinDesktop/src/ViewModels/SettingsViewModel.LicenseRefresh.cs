/*
 * Loads CA connection settings and refreshes the license online, doing the slow work off the UI
 * thread and applying results through the WPF dispatcher so bound properties change on the UI
 * thread.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private void LoadValues(string value)
    {
        var _ = Task.Run(async () =>
        {
            var url = await _appSettingsService.GetValueAsync("CA_BASE_URL");
            var clientId = await _appSettingsService.GetValueAsync("CA_CLIENT_ID");
            var secret = await _appSettingsService.GetValueAsync("CA_CLIENT_SECRET");
            var timeout = await _appSettingsService.GetValueAsync("CA_TIMEOUT_MINUTES");
            
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                CaBaseUrl = !string.IsNullOrWhiteSpace(url) ? url : GetDefaultBaseUrl(value);
                CaClientId = clientId ?? string.Empty;
                // The saved secret never enters the edit field; only its presence is exposed.
                CaClientSecret = string.Empty;
                HasSavedCaSecret = !string.IsNullOrEmpty(secret);
                // A missing or non-numeric timeout falls back to 15 minutes.
                CaTimeoutMinutes = int.TryParse(timeout, out var t) ? t : 15;
            });
        });
    }

    [RelayCommand]
    private async Task RefreshLicenseAsync()
    {
        try
        {
            var url = string.IsNullOrWhiteSpace(LicenseServerUrl) ? "https://license-portal.example/admin" : LicenseServerUrl;
            await _licenseManager.RefreshOnlineAsync(url, null);

            // Reloads license info only after the refresh succeeds; an exception skips this and
            // leaves the shown info as it was.
            System.Windows.Application.Current?.Dispatcher?.Invoke(LoadLicenseInfo);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Carries what a signing run needs; all three values are required at initialization.
/// </summary>
public class SignDocumentExecutionParams
{
    public required string ProviderName { get; init; }
    public required string SignerCaIdentifier { get; init; }
    public required SigningOptions Options { get; init; }
}
