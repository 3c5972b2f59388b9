/*
 * Keeps the settings screen in step with events from the license, update, localization, network
 * and backup services. Each handler writes bound properties on the WPF UI thread. Some hand the
 * work to the dispatcher, and the license handler runs directly when it is already on that thread
 * or when no Application exists. SetActiveProvider loads a certificate authority's settings on a
 * background task and then pushes the values to the UI in a single dispatcher call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.License;
using RenreLin.Sync;
using RenreLin.Worker;
using WpfUi = Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

/// <summary>
/// ViewModel for the Settings view.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current;
        // With no Application, this falls through to a direct call. BeginInvoke queues the reload
        // without blocking the thread that raised the event.
        if (dispatcher is not null && !dispatcher.Dispatcher.CheckAccess())
        {
            dispatcher.Dispatcher.BeginInvoke(new Action(LoadLicenseInfo));
        }
        else
        {
            LoadLicenseInfo();
        }
    }

    private void OnUpdateProgressChanged(object? sender, int progress)
    {
        UpdateDownloadProgress = progress;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        SelectedLanguage = LocalizationService.Instance.CurrentLanguage;
        IsVietnameseLanguageSelected = LocalizationService.Instance.IsVietnamese;
        IsEnglishLanguageSelected = LocalizationService.Instance.IsEnglish;
        LoadLicenseInfo();

        // Only the default ready text is swapped, whether it is the current SetV string or the
        // English literal, so a status written by an update check survives a language switch.
        if (UpdateStatusDescription == LocalizationService.Instance["SetV.S052"] || UpdateStatusDescription == "System is ready to check for updates.")
        {
            UpdateStatusDescription = Loc["License.SystemReadyUpdate"];
        }

        if (StorageAnalysisStatus == LocalizationService.Instance["SetV.S025"] || StorageAnalysisStatus == "Not analyzed")
        {
            StorageAnalysisStatus = Loc["License.NotAnalyzed"];
        }

        // Each folder re-renders its own labels before the summary is rebuilt, so the summary
        // reads the relabelled folders.
        foreach (var folder in ProjectStorageFolders)
        {
            folder.RefreshLocalization();
        }
        UpdateProjectStorageFoldersSummary();

        if (ServerConnectionStatusText == LocalizationService.Instance["SetV.S024"] || ServerConnectionStatusText == "Not connected")
        {
            ServerConnectionStatusText = Loc["License.NotConnected"];
        }

        NotifyUpdateUxPropertiesChanged();
        // Raising Loc lets bindings that go through the Loc indexer pick up the new language.
        OnPropertyChanged(nameof(Loc));
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // Invoke blocks the raising thread until the UI thread applies the value. If there is no
        // Application, the event is dropped.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            IsInternetAvailable = e.IsAvailable;
        });
    }

    public void SetActiveProvider(string value)
    {
        // The settings are read off the UI thread, and the method returns before any of them
        // arrive.
        _ = Task.Run(async () =>
        {
            try
            {
                var key = ResolveProviderKey(value);
                var url = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{key}:BaseUrl");
                var clientId = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{key}:ClientId");
                var secret = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{key}:ClientSecretEncrypted");
                var timeout = await _appSettingsService.GetValueAsync($"DigitalSigning:CA:{key}:TimeoutMinutes");
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    CaBaseUrl = url ?? string.Empty;
                    CaClientId = clientId ?? string.Empty;
                    // The stored secret is never shown. A fixed mask only signals that a value
                    // exists.
                    CaClientSecret = secret is not null ? "●●●●●●●●" : string.Empty;
                    // A missing or unparsable timeout falls back to 10 minutes, so "abc" gives 10
                    // and "15" gives 15.
                    CaTimeoutMinutes = int.TryParse(timeout, out var t) ? t : 10;
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// The backup, restore and auto-backup handlers all write the same progress fields, so the bar
    /// and the status show whichever operation reported last.
    /// </summary>
    private void OnBackupProgressChanged(object? s, BackupProgress p)
        => System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            BackupProgress = p.PercentComplete;
            BackupProgressText = p.Stage;
            StatusMessage = p.Stage;
        });

    private void OnRestoreProgressChanged(object? s, BackupProgress p)
        => System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            BackupProgress = p.PercentComplete;
            BackupProgressText = p.Stage;
            StatusMessage = p.Stage;
        });

    private void OnAutoBackupProgressChanged(object? s, BackupProgress p)
        => System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            BackupProgress = p.PercentComplete;
            BackupProgressText = p.Stage;
            StatusMessage = p.Stage;
        });

}
