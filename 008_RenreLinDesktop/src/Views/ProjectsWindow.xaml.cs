namespace RenreLin.Views;

public partial class ProjectsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Only loads the XAML; this class adds no behaviour.
    /// </summary>
    public ProjectsWindow()
    {
        InitializeComponent();
    }
}
