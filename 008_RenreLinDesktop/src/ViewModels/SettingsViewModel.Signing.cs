/*
 * Handles changes to the digital-signing, signature appearance and backup settings. Enabling
 * signing checks the network and clears the status message, while disabling saves the off state in
 * the background and shows a status text; both paths report the signing status to the server. A
 * provider change resets the CA base URL and stores a short provider key.
 */
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Windows;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Services;
using RenreLin.Signing;
using RenreLin.Signing.Abstractions;
using RenreLin.Scanner.Abstractions;
using Velopack;
using Velopack.Sources;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel
{
    // ── Digital Signature partial change handlers ──────────────────────

    partial void OnIsDigitalSigningEnabledChanged(bool value)
    {
        if (_isLoadingSettings) return;

        if (value)
        {
            // GetIsNetworkAvailable only reports whether a network interface is up, so an offline
            // warning appears only when no interface is up.
            IsInternetAvailable = NetworkInterface.GetIsNetworkAvailable();
            if (!IsInternetAvailable)
            {
                StatusMessage = LocalizationService.Instance["SetV.S037"];
            }

            HasSigningStatusMessage = false;
            ReportSigningStatusToServer();
        }
        else
        {
            // The save and the report run off the UI thread; the report still runs if the save
            // throws.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _appSettingsService.SetValueAsync("DigitalSigning:Enabled", "False");
                }
                catch { }
                ReportSigningStatusToServer();
            });

            SetSigningStatus(LocalizationService.Instance["SetV.S182"], false);
        }
    }

    partial void OnSelectedSigningProviderChanged(string value)
    {
        if (_isLoadingSettings) return;

        // The base URL is reset at once on the calling thread, before the background save of the
        // provider key.
        CaBaseUrl = GetDefaultBaseUrl(value);

        _ = Task.Run(async () =>
        {
            try
            {
                // The cases are tested in order, so a label containing "FPT" stores "fpt" even if
                // it also contains another name; a label matching none of them stores "viettel".
                var providerKey = value switch
                {
                    var v when v.Contains("FPT") => "fpt",
                    var v when v.Contains("Viettel") => "viettel",
                    var v when v.Contains("Lao Cai") || v.Contains("Lào Cai") => "laocai",
                    var v when v.Contains("VNPT") => "vnpt",
                    _ => "viettel"
                };

                await _appSettingsService.SetValueAsync("DigitalSigning:Provider", providerKey);
            }
            catch { }
        });
    }

    partial void OnSelectedAppearanceModeChanged(string value)
    {
        if (!_isLoadingSettings)
        {
            // Either the English text or the localized label turns custom stamp mode on.
            IsCustomStampMode = value.Contains("Custom Stamp") || value.Contains(LocalizationService.Instance["SetV.S144"]);
        }
        else
        {
            IsCustomStampMode = value.Contains("Custom Stamp") || value.Contains(LocalizationService.Instance["SetV.S144"]);
        }
    }

    partial void OnSignatureImagePathChanged(string? value)
    {
        // An error status is hidden once the user supplies a non-blank value; non-error messages
        // are left as they are.
        if (HasSigningStatusMessage && IsSigningStatusError && !string.IsNullOrWhiteSpace(value))
        {
            HasSigningStatusMessage = false;
        }
    }

    partial void OnSignerPhoneNumberChanged(string? value)
    {
        if (HasSigningStatusMessage && IsSigningStatusError && !string.IsNullOrWhiteSpace(value))
        {
            HasSigningStatusMessage = false;
        }
    }

    partial void OnSelectedBackupTypeChanged(string value)
    {
        // Per-project mode depends on the localized label, and entering it reloads the project
        // list.
        IsBackupByProject = value == LocalizationService.Instance["SetV.S107"];
        if (IsBackupByProject)
        {
            _ = LoadBackupProjectListAsync();
        }
    }

    partial void OnIsAutoBackupEnabledChanged(bool value)
    {
        if (_isLoadingSettings) return;
        
        _ = SaveAutoBackupSettingsAsync();
    }
}
