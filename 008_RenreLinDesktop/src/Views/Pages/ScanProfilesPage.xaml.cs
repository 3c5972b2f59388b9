/*
 * Binds the page to a ScanProfilesViewModel and, on every Loaded event, loads profiles first and
 * scanner settings after that.
 */
using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class ScanProfilesPage : Page
{
    public ScanProfilesPage(ScanProfilesViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        
        Loaded += async (_, _) => 
        {
            await viewModel.LoadProfilesAsync();
            await viewModel.LoadScannerSettingsAsync();
        };
    }
}
