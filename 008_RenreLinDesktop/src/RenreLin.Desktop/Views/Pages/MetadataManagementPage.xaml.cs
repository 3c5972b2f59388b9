using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class MetadataManagementPage : Page
{
    public MetadataManagementPage(MetadataManagementViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await viewModel.LoadDataAsync();
    }
}
