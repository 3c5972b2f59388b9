/*
 * Hosts the document-signing form bound to its view model, and closes the surrounding dialog with
 * a positive result only after the view model's validation passes.
 */
using System.Windows;
using System.Windows.Controls;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class SignDocumentDialog : UserControl
{
    public SignDocumentDialogViewModel ViewModel { get; }

    public SignDocumentDialog(SignDocumentDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    private void Sign_Click(object sender, RoutedEventArgs e)
    {
        // If validation fails or the control is not inside a Window, the dialog stays open.
        if (ViewModel.Validate() && Window.GetWindow(this) is Window window)
            window.DialogResult = true;
    }
}
