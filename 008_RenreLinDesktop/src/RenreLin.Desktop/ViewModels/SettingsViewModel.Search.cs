using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Application.Services;


namespace RenreLin.ViewModels;

public partial class SettingsViewModel
{
    [RelayCommand]
    private void MoveSearchSelection(int direction)
    {
        if (!IsSearchOpen || SearchResults.Count == 0)
        {
            return;
        }

        if (SelectedSearchIndex < 0)
        {
            SelectedSearchIndex = 0;
        }
        else
        {
            SelectedSearchIndex = (SelectedSearchIndex + direction + SearchResults.Count) % SearchResults.Count;
        }
    }

    [RelayCommand]
    private void ConfirmSearchSelection()
    {
        if (!IsSearchOpen || SearchResults.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(SettingsSearchText))
            {
                OnSearchSettingsTextChanged(SettingsSearchText);
            }
            return;
        }

        var index = SelectedSearchIndex >= 0 ? SelectedSearchIndex : 0;
        SelectSearchResult(SearchResults[index]);
    }

    [RelayCommand]
    private void SelectSearchResult(SettingSearchItem? item)
    {
        if (item == null) return;

        var targetCategory = item.CategoryKey;
        if (string.IsNullOrWhiteSpace(targetCategory))
        {
            targetCategory = "General";
        }

        SelectedNavCategory = targetCategory;
        SelectedSearchResult = item;
        IsSearchOpen = false;
        SettingsSearchText = string.Empty;
    }

    [RelayCommand]
    private void CloseSearch()
    {
        IsSearchOpen = false;
        SettingsSearchText = string.Empty;
    }

    [RelayCommand]
    private void SelectNavCategory(string? key)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            SelectedNavCategory = key;
        }
    }

    private static readonly string ContactFacebookUrl = $"https://www.facebook.com/sharing/share-offsite/?url={ContactWebsiteUrl}";
    private static readonly string ContactLinkedInUrl = $"https://www.linkedin.com/sharing/share-offsite/?url={ContactWebsiteUrl}";
    private static readonly string ContactTelegramUrl = $"https://t.me/share/url?url={ContactWebsiteUrl}";
}
