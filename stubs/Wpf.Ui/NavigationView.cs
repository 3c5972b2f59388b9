// Stands in for the WPF-UI library (Wpf.Ui): NavigationView on plain WPF, a pane of items on the left and the page in a Frame.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.Controls;

public class NavigationView : DockPanel
{
    private readonly DockPanel _pane = new();
    private readonly ContentControl _paneHeader = new();
    private readonly ContentControl _header = new();
    private readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden };
    private IServiceProvider? _serviceProvider;

    public NavigationView()
    {
        var footer = new ItemsControl { ItemsSource = FooterMenuItems };
        SetDock(_paneHeader, Dock.Top);
        SetDock(footer, Dock.Bottom);
        _pane.Children.Add(_paneHeader);
        _pane.Children.Add(footer);
        _pane.Children.Add(new ItemsControl { ItemsSource = MenuItems });
        SetDock(_pane, Dock.Left);
        SetDock(_header, Dock.Top);
        Children.Add(_pane);
        Children.Add(_header);
        Children.Add(_frame);
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Only a click on an item with TargetPageType navigates, and an item's Icon is never
            // drawn, unlike in WPF-UI.
            if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pageType })
                Navigate(pageType);
        }));
    }

    public event EventHandler? Navigated;

    /// <summary>
    /// Both are stored but ignored: the pane always docks left with no back button, whereas WPF-UI
    /// lays it out by these values.
    /// </summary>
    public NavigationViewPaneDisplayMode PaneDisplayMode { get; set; }

    public NavigationViewBackButtonVisible IsBackButtonVisible { get; set; }

    public double OpenPaneLength
    {
        get => _pane.Width;
        set => _pane.Width = value;
    }

    public object? PaneHeader
    {
        get => _paneHeader.Content;
        set => _paneHeader.Content = value;
    }

    public object? Header
    {
        get => _header.Content;
        set => _header.Content = value;
    }

    public ObservableCollection<object> MenuItems { get; } = new();

    public ObservableCollection<object> FooterMenuItems { get; } = new();

    public bool IsPaneOpen
    {
        get => _pane.Visibility == Visibility.Visible;
        set => _pane.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    internal INavigationViewPageProvider? PageProvider { get; set; }

    public void SetServiceProvider(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    public bool Navigate(Type pageType)
    {
        var page = PageProvider?.GetPage(pageType) ?? _serviceProvider?.GetService(pageType);
        if (page is null)
            return false;

        _frame.Navigate(page);
        Navigated?.Invoke(this, EventArgs.Empty);
        return true;
    }
}

public class NavigationViewItem : System.Windows.Controls.Button
{
    public Type? TargetPageType { get; set; }

    public object? Icon { get; set; }
}
