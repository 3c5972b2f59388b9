using Wpf.Ui.Appearance;
using ApplicationTheme = Wpf.Ui.Appearance.ApplicationTheme;
namespace RenreLin.Services
{
    public enum AppThemeMode
    {
        Dark,
        Light,
        System
    }
}
