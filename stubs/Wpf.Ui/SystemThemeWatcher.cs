// Stands in for the WPF-UI library (Wpf.Ui): SystemThemeWatcher, which re-applies the system theme
// to the application while a watched window is open and Windows' light/dark setting changes.
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public static class SystemThemeWatcher
{
    private static readonly Dictionary<Window, UserPreferenceChangedEventHandler> Handlers = new();

    public static void Watch(Window? window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true)
    {
        if (window is null || Handlers.ContainsKey(window))
            return;

        UserPreferenceChangedEventHandler handler = (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
                window.Dispatcher.BeginInvoke(ApplicationThemeManager.ApplySystemTheme);
        };
        Handlers[window] = handler;
        SystemEvents.UserPreferenceChanged += handler;
        window.Closed += (_, _) => UnWatch(window);
    }

    public static void UnWatch(Window? window)
    {
        if (window is not null && Handlers.Remove(window, out var handler))
            SystemEvents.UserPreferenceChanged -= handler;
    }
}
