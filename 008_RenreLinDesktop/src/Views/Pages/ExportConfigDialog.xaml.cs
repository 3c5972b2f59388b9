/*
 * Hosts the export settings, whose bindings resolve directly against the supplied workspace view
 * model.
 */
using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class ExportConfigDialog : UserControl
{
    public ExportConfigDialog(ScanWorkspaceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
