/*
 * Binds the search page to its view model and starts the view model's initialization whenever the
 * page is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class SearchPage : System.Windows.Controls.Page
{
    public SearchPage(SearchViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Loaded may fire again when the page is shown again, so InitializeAsync runs each time.
        Loaded += async (s, e) =>
        {
            await viewModel.InitializeAsync();
        };
    }
}
