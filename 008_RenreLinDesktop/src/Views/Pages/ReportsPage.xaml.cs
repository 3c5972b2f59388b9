/*
 * Binds the page to its ReportsViewModel and awaits its initialization each time the page loads.
 */
using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class ReportsPage : Page
{
    public ReportsPage(ReportsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (s, e) => await viewModel.InitializeAsync();
    }
}
