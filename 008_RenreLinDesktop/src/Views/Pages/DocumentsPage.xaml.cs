using System.Windows;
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
        // Only the new width is passed on. Height-only resizes still call the view model, with an
        // unchanged width.
        SizeChanged += (_, e) => viewModel.OnWindowSizeChanged(e.NewSize.Width);

        // Signing dialog requested by the view model: the parameters when confirmed, null when cancelled.
        viewModel.RequestShowSignDialog += signViewModel =>
        {
            // Owner keeps the dialog above the window that hosts this page.
            var dialog = new Window
            {
                Content = new SignDocumentDialog(signViewModel),
                SizeToContent = SizeToContent.WidthAndHeight,
                Owner = Window.GetWindow(this)
            };
            // ShowDialog blocks until the dialog closes, so the returned task has already
            // completed.
            return Task.FromResult(dialog.ShowDialog() == true ? signViewModel.GetExecutionParams() : null!);
        };
    }
}
