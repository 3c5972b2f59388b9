/*
 * Hosts the application's main shell window: it wires the navigation view, dialog host, UI scale,
 * language and keyboard shortcuts, then drives startup in order on Loaded (dashboard, license
 * status, trial onboarding, first-run wizard, scanner status, forced license sync). A window hook
 * listens for Windows device-change messages and debounces them into one scanner refresh through a
 * shared DispatcherTimer. Online license refreshes run on a background task, guarded by an
 * interlocked flag and a timestamp, and post their result back to the UI thread. Status bar
 * buttons and Ctrl+Alt shortcuts map to page types that are passed to the navigation service.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media;
using RenreLin.License;
using RenreLin.ViewModels;
using RenreLin.Services;
using RenreLin.Persistence;
using RenreLin.Persistence.Repositories;
using RenreLin.Application.Services;
using RenreLin.Domain.Interfaces;
using RenreLin.Views.Pages;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace RenreLin.Views;

public partial class MainWindow : FluentWindow
{
    private readonly INavigationService _navigationService;
    private readonly IContentDialogService _contentDialogService;
    private readonly IServiceProvider _serviceProvider;
    private readonly LicenseManager _licenseManager;
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Optional dependency; every use goes through a null-conditional call, so the window still
    /// works when it is not registered.
    /// </summary>
    private readonly ActiveSessionService? _activeSessionService;
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked, so at most one online license refresh
    /// runs at a time, even though the refresh finishes on a thread-pool thread.
    /// </summary>
    private int _isOnlineSyncRunning;
    /// <summary>
    /// Created lazily on the first device event and reused after that, so repeated events restart
    /// one timer instead of stacking refreshes.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _usbDeviceChangeTimer;
    /// <summary>
    /// Standard Windows device-change message and the three event codes in wParam that trigger a
    /// scanner refresh.
    /// </summary>
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVNODES_CHANGED = 0x0007;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    /// <summary>
    /// Starts at MinValue so the first unforced sync is never blocked by the 3-second throttle.
    /// </summary>
    private DateTime _lastOnlineSyncUtc = DateTime.MinValue;

    public MainWindow(
        INavigationService navigationService,
        IContentDialogService contentDialogService,
        IServiceProvider serviceProvider,
        MainWindowViewModel viewModel,
        LicenseManager licenseManager,
        ActiveSessionService? activeSessionService = null)
    {
        _navigationService = navigationService;
        _contentDialogService = contentDialogService;
        _serviceProvider = serviceProvider;
        _licenseManager = licenseManager;
        _viewModel = viewModel;
        _activeSessionService = activeSessionService;

        // Set before InitializeComponent so bindings in the XAML resolve against the view model as
        // soon as the tree is built.
        DataContext = _viewModel;

        InitializeComponent();
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        // Scaling is optional: if no UiScaleService is registered, the window keeps its default
        // scale and never subscribes.
        var uiScaleService = _serviceProvider.GetService<UiScaleService>();
        if (uiScaleService != null)
        {
            uiScaleService.ScaleChanged += (_, scale) => ApplyUiScale(scale);
            ApplyUiScale(uiScaleService.Current);
        }

        // Make menu item Language update instantly on language switch
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(LocalizationService.Instance.CurrentLanguage);
        // Invoke marshals the change onto the UI thread, because the event may be raised from
        // another thread.
        LocalizationService.Instance.LanguageChanged += (_, _) => Dispatcher.Invoke(() =>
        {
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(LocalizationService.Instance.CurrentLanguage);
        });

        // Wire NavigationView to the service provider and navigation service
        NavigationView.SetServiceProvider(serviceProvider);
        _navigationService.SetNavigationControl(NavigationView);

        _contentDialogService.SetDialogHost(RootContentDialogHost);

        // Runs after every page change. The outer scroll viewers are disabled again, and the
        // license status, session modals and status bar are refreshed for the new page.
        NavigationView.Navigated += (_, _) =>
        {
            DisableOuterScrollViewer(NavigationView);
            _viewModel.CheckLicenseStatus();
            _activeSessionService?.ResetModals();
            _viewModel.RefreshStatusBarAsync();
        };

        // Each time the window gains focus it asks for a sync, and the 3-second throttle stops
        // rapid focus changes from flooding the network.
        Activated += (_, _) =>
        {
            TriggerBackgroundLicenseSync();
            _viewModel.RefreshStatusBarAsync();
        };

        // The order matters. The dashboard is shown first, the onboarding dialog is awaited before
        // the setup wizard so the two never overlap, and the forced sync comes last so it bypasses
        // the throttle set by an earlier Activated event.
        Loaded += async (_, _) =>
        {
            DisableOuterScrollViewer(NavigationView);
            _navigationService.Navigate(typeof(Views.Pages.DashboardPage));
            _viewModel.CheckLicenseStatus();
            _viewModel.RefreshStatusBarAsync();
            await CheckInitialOnboardingAsync();
            await CheckFirstRunSetupAsync();
            _viewModel.RefreshScannerStatusAsync();
            TriggerBackgroundLicenseSync(force: true);
        };

        AccessKeyManager.AddAccessKeyPressedHandler(this, OnAccessKeyPressed);
        // The window handle only exists after SourceInitialized, so the message hook cannot be
        // added any earlier.
        SourceInitialized += OnMainWindowSourceInitialized;
    }

    private void OnMainWindowSourceInitialized(object? sender, EventArgs e)
    {
        if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source)
        {
            source.AddHook(WndProc);
        }
    }

    /// <summary>
    /// Only watches for messages: it never sets handled and always returns zero, so every message
    /// still reaches normal WPF processing.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_DEVICECHANGE)
        {
            int wParamInt = wParam.ToInt32();
            if (wParamInt == DBT_DEVICEARRIVAL || wParamInt == DBT_DEVNODES_CHANGED || wParamInt == DBT_DEVICEREMOVECOMPLETE)
            {
                ScheduleUsbScannerRefresh();
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Debounces device events. Each call stops and restarts a 1500 ms timer, so a burst of events
    /// (for example, arrival followed by several node changes) produces one refresh about 1.5 s
    /// after the last event.
    /// </summary>
    private void ScheduleUsbScannerRefresh()
    {
        if (_usbDeviceChangeTimer is null)
        {
            _usbDeviceChangeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            _usbDeviceChangeTimer.Tick += async (_, _) =>
            {
                // Stopped before the await so the refresh runs once per burst, not once per
                // interval.
                _usbDeviceChangeTimer.Stop();
                await _viewModel.HandleHardwareDeviceChangeAsync();
            };
        }

        _usbDeviceChangeTimer.Stop();
        _usbDeviceChangeTimer.Start();
    }

    /// <summary>
    /// Background license refresh. It needs a license file and an available network, is throttled
    /// to once every 3 seconds unless forced, and is skipped while another refresh is still
    /// running.
    /// </summary>
    private void TriggerBackgroundLicenseSync(bool force = false)
    {
        if (!_licenseManager.HasLicenseFile) return;

        // Limit network check to once per 3 seconds unless forced
        try
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return;
        }
        catch { }

        DateTime now = DateTime.UtcNow;
        if (!force && (now - _lastOnlineSyncUtc).TotalSeconds < 3) return;
        // Atomically sets the flag from 0 to 1. Example: a sync starts at t=0, is still running at
        // t=4, and a new call here sees 1 and returns without updating the timestamp.
        if (System.Threading.Interlocked.CompareExchange(ref _isOnlineSyncRunning, 1, 0) != 0) return;
        _lastOnlineSyncUtc = now;

        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await _licenseManager.RefreshOnlineAsync("https://licensing.example/admin", null);
                // The refresh finishes off the UI thread, so the status check is posted back
                // through the dispatcher.
                Dispatcher.BeginInvoke(() =>
                {
                    _viewModel.CheckLicenseStatus();
                });
            }
            catch { }
            finally
            {
                // Cleared in finally so a failed refresh never leaves later syncs blocked.
                System.Threading.Interlocked.Exchange(ref _isOnlineSyncRunning, 0);
            }
        });
    }

    private void ApplyUiScale(AppUiScale scale)
    {
        double factor = UiScaleService.GetFactor(scale);
        // ScaleChanged may be raised from another thread. In that case the method re-enters itself
        // on the UI thread and returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ApplyUiScale(scale));
            return;
        }

        if (UiScaleTransform is not null)
        {
            UiScaleTransform.ScaleX = factor;
            UiScaleTransform.ScaleY = factor;
        }
        _viewModel.UpdateScaleLabel(scale);
    }

    private async Task CheckInitialOnboardingAsync()
    {
        // Offered only when there is no license file and a trial can still be activated, so
        // licensed or expired installs never see it.
        if (_licenseManager.ValidateCurrentLicense().Status == LicenseStatus.NoLicenseFile && _licenseManager.CanActivateTrial())
        {
            var dialog = new ContentDialog
            {
                Title = LocalizationService.Instance["mwcs.S002"],
                Content = new System.Windows.Controls.TextBlock 
                { 
                    Text = LocalizationService.Instance["mw2.X01"] + LocalizationService.Instance["mwcs.S001"] + LocalizationService.Instance["mwcs.S006"],
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 8, 0, 8)
                },
                PrimaryButtonText = LocalizationService.Instance["mwcs.S003"],
                SecondaryButtonText = LocalizationService.Instance["mwcs.S005"],
                CloseButtonText = LocalizationService.Instance["mwcs.S007"]
            };

            var result = await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
            // Primary activates a trial, Secondary opens Settings, and closing the dialog does
            // nothing. The license status is refreshed after any activation attempt, but the
            // message box appears only on success.
            if (result == ContentDialogResult.Primary)
            {
                var (success, message) = await _licenseManager.ActivateTrialAsync(7, null);
                _viewModel.CheckLicenseStatus();
                if (success) System.Windows.MessageBox.Show(message, LocalizationService.Instance["mwcs.S004"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (result == ContentDialogResult.Secondary)
            {
                _navigationService.Navigate(typeof(Views.Pages.SettingsPage));
            }
        }
    }

    private async Task CheckFirstRunSetupAsync()
    {
        try
        {
            // The scope stays alive until the modal wizard closes, so the settings and scanner
            // services it hands out remain usable for the whole wizard.
            using var scope = _serviceProvider.CreateScope();
            var settings = scope.ServiceProvider.GetService<IAppSettingsService>();
            if (settings == null)
            {
                return;
            }

            var completed = await settings.GetValueAsync("SetupCompleted");
            // Compared case-insensitively, so "True" or "TRUE" also count as done. Any other
            // value, or a missing one, shows the wizard.
            if (string.Equals(completed, "true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var scannerService = scope.ServiceProvider.GetRequiredService<ScannerService>();
            var wizard = new SetupWizardWindow(settings, scannerService)
            {
                Owner = this
            };
            // Modal, with this window as owner. The flag is stored only when the wizard returns
            // true, so a cancelled wizard appears again on the next start.
            var result = wizard.ShowDialog();
            if (result == true)
            {
                await settings.SetValueAsync("SetupCompleted", "true", "General", "First-run setup completed");
            }
        }
        catch (Exception ex)
        {
            // Failures are written to debug output only, so startup goes on without the wizard.
            System.Diagnostics.Debug.WriteLine(ex);
        }
    }

    private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // System keys are reported as SystemKey when Alt is held
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Reused so it is true only for Ctrl plus / (main keyboard or numpad). Ctrl with any other
        // key falls through to the Escape and Ctrl+Alt checks below.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (ctrl)
            ctrl = key == Key.Divide || key == Key.OemQuestion;
        if (ctrl)
        {
            if (_viewModel.ActiveScanWorkspace is not null)
                return; // Pop-up scan workspace open; leave the shortcut to it
            _viewModel.IsNavigationShortcutOverlayVisible = !_viewModel.IsNavigationShortcutOverlayVisible;
            e.Handled = true;
            return;
        }
        if (key == Key.Escape && _viewModel.IsNavigationShortcutOverlayVisible)
        {
            _viewModel.IsNavigationShortcutOverlayVisible = false;
            e.Handled = true;
            return;
        }
        // Requires both Ctrl and Alt. Digits 1 to 9 map to screens 1 to 9, 0 maps to 10, and minus
        // maps to 11. Any other key gives 0, so the event is left unhandled.
        var ctrlAlt = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == (ModifierKeys.Control | ModifierKeys.Alt);
        if (ctrlAlt)
        {
            int index = key switch
            {
                Key.D1 => 1, Key.D2 => 2, Key.D3 => 3, Key.D4 => 4, Key.D5 => 5,
                Key.D6 => 6, Key.D7 => 7, Key.D8 => 8, Key.D9 => 9, Key.D0 => 10,
                Key.NumPad1 => 1, Key.NumPad2 => 2, Key.NumPad3 => 3, Key.NumPad4 => 4, Key.NumPad5 => 5,
                Key.NumPad6 => 6, Key.NumPad7 => 7, Key.NumPad8 => 8, Key.NumPad9 => 9, Key.NumPad0 => 10,
                Key.OemMinus => 11, Key.Subtract => 11,
                _ => 0
            };
            if (index > 0)
            {
                NavigateToScreen(index);
                _viewModel.IsNavigationShortcutOverlayVisible = false;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Example: Ctrl+Alt+0 gives index 10 and opens SettingsPage. An index outside 1 to 11 gives
    /// null and nothing happens.
    /// </summary>
    private void NavigateToScreen(int index)
    {
        var pageType = index switch
        {
            1 => typeof(DashboardPage),
            2 => typeof(ProjectListPage),
            3 => typeof(ScanWorkspacePage),
            4 => typeof(DocumentsPage),
            5 => typeof(Views.Pages.ScanProfilesPage),
            6 => typeof(Views.Pages.MetadataManagementPage),
            7 => typeof(JobsPage),
            8 => typeof(ReportsPage),
            9 => typeof(SearchPage),
            10 => typeof(Views.Pages.SettingsPage),
            11 => typeof(SeparationProfilesPage),
            _ => null,
        };

        if (pageType != null)
        {
            _navigationService.Navigate(pageType);
        }
    }

    private void NavigationShortcutOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _viewModel.IsNavigationShortcutOverlayVisible = false;
        // Handled so the click that closes the overlay does not also reach the controls underneath
        // it.
        e.Handled = true;
    }

    private void NavigationShortcutOverlayClose_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.IsNavigationShortcutOverlayVisible = false;
    }

    private void NavigateToSettings_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _navigationService.Navigate(typeof(Views.Pages.SettingsPage));
    }

    private void StatusBarScan_Click(object sender, RoutedEventArgs e) { e.Handled = true; _navigationService.Navigate(typeof(Views.Pages.ScanWorkspacePage)); }
    private void StatusBarDocuments_Click(object sender, RoutedEventArgs e) { e.Handled = true; _navigationService.Navigate(typeof(Views.Pages.DocumentsPage)); }
    private void StatusBarReports_Click(object sender, RoutedEventArgs e) { e.Handled = true; _navigationService.Navigate(typeof(Views.Pages.ReportsPage)); }
    private void StatusBarJobs_Click(object sender, RoutedEventArgs e) { e.Handled = true; _navigationService.Navigate(typeof(Views.Pages.JobsPage)); }
    private void StatusBarProjects_Click(object sender, RoutedEventArgs e) { e.Handled = true; _navigationService.Navigate(typeof(Views.Pages.ProjectListPage)); }

    private async void StatusBarScale_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Cycles through three scales. Any value other than Small or Medium, including Large,
        // wraps back to Small.
        var uiScaleService = _serviceProvider.GetService<UiScaleService>();
        if (uiScaleService == null) return;

        // Cycle: Small → Medium → Large → Small
        var next = uiScaleService.Current switch
        {
            AppUiScale.Small => AppUiScale.Medium,
            AppUiScale.Medium => AppUiScale.Large,
            _ => AppUiScale.Small
        };
        try
        {
            await uiScaleService.SetScaleAsync(next);
        }
        catch
        {
            // If the service call throws, the next scale is applied straight to this window so the
            // click still has a visible effect.
            ApplyUiScale(next);
        }
    }

    private void StatusBarShortcuts_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _viewModel.IsNavigationShortcutOverlayVisible = !_viewModel.IsNavigationShortcutOverlayVisible;
    }

    private void OpenDocumentation_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        try
        {
            // UseShellExecute is needed so the URL opens in the system's default handler instead
            // of being started as an executable.
            var url = LocalizationService.Instance.BuildDocsUrl(string.Empty);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
        }
    }

    private void TogglePane_Click(object sender, RoutedEventArgs e)
    {
        NavigationView.IsPaneOpen = !NavigationView.IsPaneOpen;
    }

    /// <summary>
    /// Lets Alt access keys on navigation items navigate. The target's nearest NavigationViewItem
    /// ancestor (or the target itself) is navigated to and focused. Items without a TargetPageType
    /// are ignored, and so are events already handled elsewhere.
    /// </summary>
    private void OnAccessKeyPressed(object? sender, AccessKeyPressedEventArgs e)
    {
        if (e.Handled) return;
        var menuItem = FindParent<NavigationViewItem>(e.Target);
        if (menuItem != null && menuItem.TargetPageType != null)
        {
            // Wire NavigationViewItem click to navigate 
            NavigationView.Navigate(menuItem.TargetPageType);
            menuItem.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Checks the starting object itself first, then climbs logical parents. It falls back to the
    /// visual parent only where the logical parent is null, and returns null when it reaches the
    /// root without a match.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject? obj = child;
        while (obj is not null)
        {
            if (obj is T t)
                return t;
            var parent = LogicalTreeHelper.GetParent(obj);
            if (parent == null && obj is Visual vis)
                parent = VisualTreeHelper.GetParent(vis);
            obj = parent;
        }
        return null;
    }

    /// <summary>
    /// Walks the visual tree and disables scrollbar visibility on any ScrollViewer
    /// that sits above the NavigationView's page host. This prevents the main window
    /// from itself becoming scrollable, while still allowing each page to maintain
    /// its own inner scroll area.
    /// </summary>
    private static void DisableOuterScrollViewer(DependencyObject parent)
    {
        // Stop at Page level — anything deeper belongs to page content
        if (parent is Page) return;

        // Depth-first over visual children. The Page check runs on each node before its children
        // are visited, so page content is never touched, while every ScrollViewer found above a
        // page, including those in the NavigationView template, is disabled.
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer sv)
            {
                sv.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            DisableOuterScrollViewer(child);
        }
    }
}
