/*
 * Shows scan statistics details as a user control whose DataContext is the live statistics view
 * model it receives.
 */
using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class ScanStatisticsDetailDialog : UserControl
{
    public ScanStatisticsDetailDialog(ScanStatisticsLiveViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
