using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class MetadataManagementPage : Page
{
    public MetadataManagementPage(MetadataManagementViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // The view model reloads on every Loaded, not only after construction.
        Loaded += async (_, _) => await viewModel.LoadDataAsync();
    }

    // TreeView.SelectedItem chỉ đọc: nút đang chọn được đưa về view model tại đây.
    private void ClassificationTree_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        => ((MetadataManagementViewModel)DataContext).SelectedNode = e.NewValue as ClassificationNodeViewModel;
}
