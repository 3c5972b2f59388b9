/*
 * Code-behind for the dashboard page. It binds the injected view model, asks it to load its data
 * once the page is loaded, and turns double-clicks on project and batch items into the view
 * model's navigation commands, each checked with CanExecute first.
 */
using System.Windows.Controls;
using System.Windows.Input;
using RenreLin.Application.Services;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

/// <summary>
/// Dashboard Page Code-Behind
/// </summary>
public partial class DashboardPage : Page
{
    public DashboardPage(DashboardViewModel viewModel)
    {
        // DataContext is set before InitializeComponent, so the bindings created while the XAML
        // loads already see the view model.
        DataContext = viewModel;
        InitializeComponent();

        // Loaded can fire again whenever the page is re-attached to the visual tree, and each time
        // the data is reloaded.
        Loaded += async (_, _) =>
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        };
    }

    private void ProjectItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a ContentControl holding the matching item type triggers navigation; any other
        // sender is ignored.
        if (sender is ContentControl border && border.Content is DashboardProjectItem item)
        {
            if (DataContext is DashboardViewModel vm && vm.NavigateToProjectDetailCommand.CanExecute(item))
                vm.NavigateToProjectDetailCommand.Execute(item);
        }
    }

    private void BatchItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ContentControl border && border.Content is RecentBatchItem batch)
        {
            if (DataContext is DashboardViewModel vm && vm.OpenBatchCommand.CanExecute(batch))
                vm.OpenBatchCommand.Execute(batch);
        }
    }
}
