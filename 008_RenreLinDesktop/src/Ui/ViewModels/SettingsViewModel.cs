using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using RenreLin.Application.Interfaces;
using RenreLin.License;
using RenreLin.Persistence.Data;
using RenreLin.Persistence.Data.Entities;
using RenreLin.Services.Artifacts;
using RenreLin.Services.Backup;
using RenreLin.Signing;
using ISignerImageService = RenreLin.Signing.ISignerImageService;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty] private string _caClientSecret;

    [ObservableProperty] private bool _hasSavedCaSecret;

    [ObservableProperty] private int _caTimeoutMinutes;
    [ObservableProperty] private ObservableCollection<string> _appearanceModes;
    [ObservableProperty] private string _selectedAppearanceMode;
    [ObservableProperty] private string _signatureImagePath;

    [ObservableProperty] private string _signerPhoneNumber;

    [ObservableProperty] private bool _isCustomStampMode;

    [ObservableProperty] private bool _isInternetAvailable;

    [ObservableProperty] private string _signingStatusMessage;

    [ObservableProperty] private bool _hasSigningStatusMessage;

    [ObservableProperty] private bool _isSigningStatusError;

    [ObservableProperty] private string _signingStatusBackgroundBrush;

    [ObservableProperty] private string _signingStatusBorderBrush;
    [ObservableProperty] private ObservableCollection<string> _backupTypes;

    [ObservableProperty] private string _selectedBackupType;

    [ObservableProperty] private bool _isBackupByProject;

    [ObservableProperty] private ObservableCollection<BackupProjectItem> _backupProjectList;

    [ObservableProperty] private bool _includeProcessedImages;

    [ObservableProperty] private bool _includeThumbnails;

    [ObservableProperty] private bool _isBackupInProgress;

    [ObservableProperty] private int _backupProgress;

    [ObservableProperty] private string _backupProgressText;

    [ObservableProperty] private bool _isAutoBackupEnabled;

    [ObservableProperty] private ObservableCollection<string> _autoBackupIntervals;

    [ObservableProperty] private string _selectedAutoBackupInterval;

    [ObservableProperty] private ObservableCollection<string> _autoBackupMaxCounts;

    [ObservableProperty] private string _selectedAutoBackupMaxCount;

    [ObservableProperty] private string _autoBackupPath;

    [ObservableProperty] private ObservableCollection<string> _autoBackupTypes;

    [ObservableProperty] private string _selectedAutoBackupType;

    [ObservableProperty] private string _lastAutoBackupInfo;
    partial void OnIsAllDeletableProjectStorageFoldersSelectedChanged(bool value)
    {
        if (_isUpdatingProjectStorageSelection)
        {
            return;
        }

        _isUpdatingProjectStorageSelection = true;
        foreach (var folder in ProjectStorageFolders.Where(f => f.IsDeletable))
        {
            folder.IsSelected = value;
        }

        _isUpdatingProjectStorageSelection = false;
        OnPropertyChanged(nameof(StorageSelectedCountText));
    }
    partial void OnSelectedConnectionProtocolChanged(string value)
    {
        if (_isLoadingSettings)
        {
            return;
        }

        _ = SaveConnectionProtocolAsync(value);
    }
}
