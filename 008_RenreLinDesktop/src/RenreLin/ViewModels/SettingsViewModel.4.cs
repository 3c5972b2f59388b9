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
    static SettingsViewModel()
    {
        var loc = LocalizationService.Instance;
        AllSearchableSettings = new List<SettingSearchItem>
        {
            new SettingSearchItem
            {
                Title = loc["SetV.S033"],
                Description = loc["SetV.S116"],
                CategoryKey = "General",
                CategoryName = loc["SetV.S047"],
                Icon = (WpfUi.SymbolRegular)62198,
                Keywords = "chu de ung dung giao dien toi sang theo windows dark light theme mau sac"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S091"],
                Description = loc["SetV.S077"],
                CategoryKey = "General",
                CategoryName = loc["SetV.S047"],
                Icon = (WpfUi.SymbolRegular)63540,
                Keywords = "ngon ngu hien thi tieng viet english language default mac dinh"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S190"],
                Description = loc["SetV.S112"],
                CategoryKey = "OcrAi",
                CategoryName = loc["SetV.S094"],
                Icon = (WpfUi.SymbolRegular)58712,
                Keywords = "dong co nhan dang chu ocr paddleocr tesseract nhan dien van ban"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S093"],
                Description = loc["SetV.S090"],
                CategoryKey = "OcrAi",
                CategoryName = loc["SetV.S094"],
                Icon = (WpfUi.SymbolRegular)63167,
                Keywords = "nguong tin cay ocr confidence threshold phan tram"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S111"],
                Description = loc["SetV.S184"],
                CategoryKey = "Storage",
                CategoryName = loc["SetV.S073"],
                Icon = (WpfUi.SymbolRegular)62489,
                Keywords = "thu muc luu tru mac dinh default storage path thu muc ho so du lieu"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S186"],
                Description = loc["SetV.S185"],
                CategoryKey = "Storage",
                CategoryName = loc["SetV.S073"],
                Icon = (WpfUi.SymbolRegular)62329,
                Keywords = "dinh dang xuat ho so pdf tiff docx word export format"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S098"],
                Description = loc["SetV.S010"],
                CategoryKey = "Storage",
                CategoryName = loc["SetV.S073"],
                Icon = (WpfUi.SymbolRegular)59107,
                Keywords = "phan tich don dep dung luong o dia disk clean storage usage tep tam log"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S016"],
                Description = loc["SetV.S139"],
                CategoryKey = "License",
                CategoryName = loc["SetV.S015"],
                Icon = (WpfUi.SymbolRegular)63167,
                Keywords = "ban quyen kich hoat phan mem license product key machine id goi ban quyen"
            },
            new SettingSearchItem
            {
                Title = loc["SetV.S040"],
                Description = loc["SetV.S067"],
                CategoryKey = "Update",
                CategoryName = loc["SetV.S038"],
                Icon = (WpfUi.SymbolRegular)61777,
                Keywords = "cap nhat phan mem auto update phien ban version check update release channel"
            },
        };
    }

    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current;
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

        if (UpdateStatusDescription == LocalizationService.Instance["SetV.S052"] || UpdateStatusDescription == "System is ready to check for updates.")
        {
            UpdateStatusDescription = Loc["License.SystemReadyUpdate"];
        }

        if (StorageAnalysisStatus == LocalizationService.Instance["SetV.S025"] || StorageAnalysisStatus == "Not analyzed")
        {
            StorageAnalysisStatus = Loc["License.NotAnalyzed"];
        }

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
        OnPropertyChanged(nameof(Loc));
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            IsInternetAvailable = e.IsAvailable;
        });
    }

    public void SetActiveProvider(string value)
    {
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
                    CaClientSecret = secret is not null ? "●●●●●●●●" : string.Empty;
                    CaTimeoutMinutes = int.TryParse(timeout, out var t) ? t : 10;
                });
            }
            catch { }
        });
    }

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
