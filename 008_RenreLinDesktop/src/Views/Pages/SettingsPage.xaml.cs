using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenreLin.ViewModels;

namespace RenreLin.Views.Pages;

public partial class SettingsPage : Page
{
    /// <summary>
    /// Instanz des Hosting-Fensters. Wird beim Loaded-Event gesetzt.
    /// </summary>
    private Window? _hostWindow;

    public SettingsPage(SettingsViewModel viewModel)
    {
        // The view model is assigned before InitializeComponent, so the XAML bindings find it as
        // soon as they are created.
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) =>
        {
            AttachHostWindowHandlers();
            viewModel.LoadLicenseInfo();
            // License info is loaded synchronously before the settings load is awaited.
            await viewModel.LoadSettingsAsync();
        };
        Unloaded += (_, _) =>
        {
            // Suchpopup schliessen, falls die Seite verlassen wird: das Popup
            // darf nicht "offen stehenbleiben", wenn der User woanders
            // hinnavigiert oder die Seite verlaesst.
            if (DataContext is SettingsViewModel unloadVm)
            {
                unloadVm.IsSearchOpen = false;
            }
            // The popup is closed before the window handlers are removed, so it is not left open
            // after the page is gone.
            DetachHostWindowHandlers();
        };
    }

    // Haengt Handler fuer das Hosting-Fenster an (PreviewMouseDown, Deactivated,
    // LocationChanged, SizeChanged). Wird bei jedem Loaded neu aufgerufen, um
    // sauber nach Page-Wechseln zu bleiben.
    private void AttachHostWindowHandlers()
    {
        // Detaching first keeps Loaded, which fires again after each navigation back, from
        // subscribing the same handlers twice, and releases a previously stored window.
        DetachHostWindowHandlers();
        // This is null while the page is not yet in a window; then no handlers are attached and
        // _hostWindow stays null.
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow != null)
        {
            _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
            _hostWindow.Deactivated += HostWindow_Deactivated;
            _hostWindow.LocationChanged += HostWindow_LocationOrSizeChanged;
            _hostWindow.SizeChanged += HostWindow_LocationOrSizeChanged;
        }
    }

    private void DetachHostWindowHandlers()
    {
        if (_hostWindow != null)
        {
            _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
            _hostWindow.Deactivated -= HostWindow_Deactivated;
            _hostWindow.LocationChanged -= HostWindow_LocationOrSizeChanged;
            _hostWindow.SizeChanged -= HostWindow_LocationOrSizeChanged;
            // Clearing the field makes a second detach a no-op, so Unloaded and
            // AttachHostWindowHandlers can both call this safely.
            _hostWindow = null;
        }
    }

    private void HostWindow_Deactivated(object? sender, EventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.IsSearchOpen = false;
        }
    }

    private void HostWindow_LocationOrSizeChanged(object? sender, EventArgs e)
    {
        // Moving or resizing raises many events, so the property is only written while the popup
        // is actually open.
        if (DataContext is SettingsViewModel vm && vm.IsSearchOpen)
        {
            vm.IsSearchOpen = false;
        }
    }

    private void HostWindow_PreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // OriginalSource may not be a DependencyObject; IsDescendantOf then returns false and only
        // the IsMouseOver checks can keep the popup open.
        CloseSearchIfClickedOutside(e.OriginalSource as DependencyObject);
    }

    private void Page_PreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        CloseSearchIfClickedOutside(e.OriginalSource as DependencyObject);
    }

    // Schliesst das Suchpopup, falls der Klick ausserhalb von SearchBox oder
    // SearchPopupBorder lag. Greift fuer beide Pfade: Klick auf die Page selbst
    // (Page_PreviewMouseDown) und Klick auf das Hosting-Fenster
    // (HostWindow_PreviewMouseDown).
    private void CloseSearchIfClickedOutside(DependencyObject? originalSource)
    {
        if (DataContext is not SettingsViewModel vm || !vm.IsSearchOpen)
        {
            return;
        }

        // Klick auf SearchBox (inkl. Kind-Elemente wie der Suche-Button, der zum
        // Template der TextBox gehoert)?
        if (SearchBox != null && (SearchBox.IsMouseOver || IsDescendantOf(originalSource, SearchBox)))
        {
            return;
        }

        // Klick im Popup darf das Popup nicht schliessen, sonst feuert der
        // Klick nie auf das SelectedItem-Setter in der ListBox.
        if (SearchPopupBorder != null && (SearchPopupBorder.IsMouseOver || IsDescendantOf(originalSource, SearchPopupBorder)))
        {
            return;
        }

        vm.IsSearchOpen = false;
    }

    // Walkt die visuelle Hierarchie nach oben und prueft, ob `ancestor` ein
    // Vorfahr von `child` ist. Faengt auch Klicks auf den integrierten Such-Button
    // der WPF-UI TextBox ab (er liegt als Visual im Template, nicht logisch).
    private static bool IsDescendantOf(DependencyObject? child, DependencyObject ancestor)
    {
        if (child == null || ancestor == null)
        {
            return false;
        }

        DependencyObject? current = child;
        while (current != null)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
            // Kurzform: Visual-Tree zuerst, dann Logical-Tree (fuer Popup-Childs)
            DependencyObject? parent = current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : null;
            // A popup's root has no visual parent, so the logical parent bridges from popup
            // content back to the Popup and on up the page.
            parent ??= System.Windows.LogicalTreeHelper.GetParent(current);
            current = parent;
        }
        return false;
    }

    private void CaClientSecretBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && sender is PasswordBox box)
        {
            // The password is copied into the view model on every change, so the view model always
            // holds the current text.
            vm.CaClientSecret = box.Password;
        }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Strg + F = fokussiert die Suchleiste und markiert den vollstaendigen Inhalt.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
            e.Key == Key.F)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }

        // PreviewKeyDown feuert bevor die TextBox intern eingegebene Zeichen in
        // sich aufnimmt. Wir markieren die Events als handled, was die TextBox
        // daran hindert, "Down"/"Up"/"Enter" als Eingabe zu verarbeiten.

        // Pfeil runter: naechstes Element im Popup (Auto-open wenn zu)
        if (e.Key == Key.Down)
        {
            // When the popup is closed, Down opens it instead of moving the selection.
            if (!vm.IsSearchOpen)
            {
                vm.OpenSearchOrSuggestions();
            }
            else
            {
                vm.MoveSearchSelection(1);
                ScrollSelectedSearchResultIntoView();
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            // Up, Enter and Escape are only marked handled while the popup is open; otherwise the
            // TextBox processes them normally.
            if (vm.IsSearchOpen)
            {
                vm.MoveSearchSelection(-1);
                ScrollSelectedSearchResultIntoView();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter)
        {
            if (vm.IsSearchOpen)
            {
                vm.ConfirmSearchSelection();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            if (vm.IsSearchOpen)
            {
                vm.CloseSearchCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    // Stellt sicher, dass der selektierte Suchtreffer im Viewport der
    // ListBox sichtbar ist.
    private void ScrollSelectedSearchResultIntoView()
    {
        if (SearchResultsListBox != null && SearchResultsListBox.SelectedItem != null)
        {
            SearchResultsListBox.ScrollIntoView(SearchResultsListBox.SelectedItem);
        }
    }

    private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && !vm.IsSearchOpen)
        {
            vm.OpenSearchOrSuggestions();
        }
    }

    private void SearchBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Schliesst das Popup nur wenn weder die TextBox noch das Popup den
        // Tastatur-Fokus haben. Dispatcher-Schedule weil der Fokus erst nach
        // ListBox-PreviewMouseLeftButtonUp-Handling konsistent steht.
        if (DataContext is not SettingsViewModel vm || !vm.IsSearchOpen)
        {
            return;
        }

        // Input priority defers the check until pending input, including the ListBox mouse-up
        // confirmation, has been processed.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                // The state is checked again because the popup may already have been closed or the
                // DataContext changed before this queued action runs.
                if (DataContext is not SettingsViewModel current || !current.IsSearchOpen)
                {
                    return;
                }
                bool boxFocus = SearchBox != null && SearchBox.IsKeyboardFocusWithin;
                // IsMouseOver counts as well, because a click on a list item may not move keyboard
                // focus into the popup before this check runs.
                bool popupFocus = SearchPopupBorder != null &&
                    (SearchPopupBorder.IsKeyboardFocusWithin || SearchPopupBorder.IsMouseOver);
                if (!boxFocus && !popupFocus)
                {
                    current.IsSearchOpen = false;
                }
            }));
    }

    private void SearchBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SettingsViewModel)
        {
            return;
        }
        // Verzoegerte Pruefung: der Klick fokussiert die TextBox erst nach
        // PreviewMouseDown.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                if (DataContext is SettingsViewModel v && !v.IsSearchOpen)
                {
                    Wpf.Ui.Controls.TextBox? box = SearchBox;
                    if (box != null && box.IsKeyboardFocusWithin)
                    {
                        v.OpenSearchOrSuggestions();
                    }
                }
            }));
    }

    private void SearchResultsListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Bestaetigt den angeklickten Suchtreffer.
        if (DataContext is SettingsViewModel vm && vm.SelectedSearchResult != null)
        {
            vm.ConfirmSearchSelection();
        }
    }
}
