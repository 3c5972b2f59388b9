namespace RenreLin.Views;

public partial class ScanWorkspaceWindow : Wpf.Ui.Controls.FluentWindow
{
    public ScanWorkspaceWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Plain settable flags; nothing in this class reads them.
    /// </summary>
    public bool IgnoreMandatoryClose { get; set; }

    public bool IsClosingWithMainWindow { get; set; }
}
