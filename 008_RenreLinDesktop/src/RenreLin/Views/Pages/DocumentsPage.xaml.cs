using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class DocumentsPage : Page
{
    public DocumentsPage(DocumentsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await viewModel.LoadDataAsync();
        SizeChanged += (_, e) => viewModel.OnWindowSizeChanged(e.NewSize.Width);
    }
}
