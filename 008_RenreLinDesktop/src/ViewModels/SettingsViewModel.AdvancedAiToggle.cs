/*
 * Adds a command that flips whether the advanced AI configuration section is expanded.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Velopack;
using Velopack.Core;
using Velopack.Sources;
namespace RenreLin.ViewModels;
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// [RelayCommand] generates a ToggleAdvancedAiConfigCommand that the view can bind to.
    /// </summary>
    [RelayCommand]
    private void ToggleAdvancedAiConfig()
    {
        IsAdvancedAiConfigExpanded = !IsAdvancedAiConfigExpanded;
        // This runs after the flip so that visibility is recomputed from the new expanded state.
        UpdateAiConfigVisibility();
    }
}
