/*
 * Reacts to two settings property changes: the select-all toggle copies its value to each
 * deletable storage folder under a guard flag and refreshes the count text, and a protocol change
 * is saved in the background unless settings are loading.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using RenreLin.License;
using RenreLin.Signing;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{

    partial void OnIsAllDeletableProjectStorageFoldersSelectedChanged(bool value)
    {
        if (_isUpdatingProjectStorageSelection)
        {
            return;
        }

        // While set, re-entrant calls to this handler return at once; folders that are not
        // deletable keep their selection.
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
        // Values assigned during loading are not written back.
        if (_isLoadingSettings)
        {
            return;
        }

        // The save is started without being awaited.
        _ = SaveConnectionProtocolAsync(value);
    }
}
