/*
 * Attaches the separation profiles view model to the page and asks it to load its data each time
 * the page is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using RenreLin.ViewModels;

using System;

namespace RenreLin.Views.Pages;

public partial class SeparationProfilesPage : System.Windows.Controls.Page
{
    /// <summary>
    /// Kept in a field so the Loaded handler can reach the view model.
    /// </summary>
    private readonly SeparationProfilesViewModel _viewModel;

    public SeparationProfilesPage(SeparationProfilesViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Any exception from LoadAsync is caught and discarded, so the page shows whatever state
        // the view model holds.
        try
        {
            await _viewModel.LoadAsync();
        }
        catch (Exception)
        {
        }
    }
}
