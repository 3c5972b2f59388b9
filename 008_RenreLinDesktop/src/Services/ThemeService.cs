/*
 * Stores the user's theme choice under the ThemeMode setting and applies it through Wpf.Ui's theme
 * manager. InitializeThemeAsync supplies the window that System mode needs in order to watch OS
 * theme changes. Without that window, the system theme is applied once and never followed.
 * SetThemeModeAsync saves the choice, then applies it, then raises ThemeChanged.
 */
using Wpf.Ui.Appearance;
using ApplicationTheme = Wpf.Ui.Appearance.ApplicationTheme;
using System.Windows;
using RenreLin.Domain.Interfaces;

namespace RenreLin.Services
{
    public class ThemeService
    {
        private const string SettingKey = "ThemeMode";
        private readonly IAppSettingsService _appSettingsService;
        private Window? _window;

        public event EventHandler<AppThemeMode>? ThemeChanged;

        public ThemeService(IAppSettingsService appSettingsService)
        {
            _appSettingsService = appSettingsService;
        }

        public async Task<AppThemeMode> GetCurrentThemeModeAsync(CancellationToken ct = default)
        {
            var value = await _appSettingsService.GetValueAsync(SettingKey, ct);
            // A missing or unrecognised stored value falls back to Dark. Enum.TryParse also
            // accepts numeric text, so "1" reads as Light.
            return Enum.TryParse<AppThemeMode>(value, out var mode) ? mode : AppThemeMode.Dark;
        }

        public async Task InitializeThemeAsync(Window window, CancellationToken ct = default)
        {
            // The window is kept for later Apply calls, which need it to start or stop
            // system-theme watching.
            _window = window;
            Apply(await GetCurrentThemeModeAsync(ct));
        }

        public async Task SetThemeModeAsync(AppThemeMode mode, CancellationToken ct = default)
        {
            // The save comes first, so if it throws, neither the theme nor the listeners change.
            await _appSettingsService.SetValueAsync(SettingKey, mode.ToString(), "Appearance", null, ct);
            Apply(mode);
            ThemeChanged?.Invoke(this, mode);
        }

        private void Apply(AppThemeMode mode)
        {
            if (mode == AppThemeMode.System)
            {
                // Watching follows the OS theme as it changes. Choosing an explicit mode
                // unwatches, so the OS cannot override that choice.
                if (_window != null)
                    SystemThemeWatcher.Watch(_window);
                ApplicationThemeManager.ApplySystemTheme();
            }
            else
            {
                if (_window != null)
                    SystemThemeWatcher.UnWatch(_window);
                // Any mode other than Light, including an undefined numeric value, applies Dark.
                ApplicationThemeManager.Apply(mode == AppThemeMode.Light ? ApplicationTheme.Light : ApplicationTheme.Dark);
            }
        }
    }

    public enum AppThemeMode
    {
        Dark,
        Light,
        System
    }
}
