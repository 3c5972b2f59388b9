/*
 * Shows jobs; the view model is assigned before InitializeComponent, so bindings resolve against
 * it.
 */
using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class JobsPage : Page
{
    public JobsPage(JobsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
