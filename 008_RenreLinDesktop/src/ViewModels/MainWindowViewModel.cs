/*
 * Keeps the main window's shell state: the license banner and badge, a title-bar scanner chip, and
 * a status bar with job, memory, storage, OCR, archive and daily-activity figures. The constructor
 * subscribes to the license manager, localization and whichever optional services were injected,
 * marshalling to the WPF dispatcher where an event can arrive off the UI thread, and then builds
 * the first state. Scanner properties act as a proxy: they read from the active scan workspace
 * when there is one and otherwise from the shared scanner status service, and
 * RaiseScannerProxyChanged re-announces all of them whenever either source changes. Status-bar
 * statistics come from the database through a new DI scope on each refresh. Hardware-change
 * handling queues scanner rediscovery behind a pending flag so refreshes never overlap.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

using RenreLin.Application.Services;
using RenreLin.Domain.Enums;
using RenreLin.License;
using RenreLin.Persistence;
using RenreLin.Scanner.Abstractions;
using RenreLin.Services;
using RenreLin.Shared;
using RenreLin.Worker;
using WpfApplication = System.Windows.Application;

namespace RenreLin.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _applicationTitle = LocalizationService.Instance["App.Title"];

        [ObservableProperty]
        private object? _currentPage;

        [ObservableProperty]
        private bool _isLicenseNotificationVisible;

        [ObservableProperty]
        private string _licenseNotificationMessage = string.Empty;

        [ObservableProperty]
        private Wpf.Ui.Controls.SymbolRegular _licenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.Info24;

        [ObservableProperty]
        private string _licenseNotificationColor = "#F59E0B";

        [ObservableProperty]
        private string _licenseBadgeText = LocalizationService.Instance["License.TrialBadge"];

        /// <summary>
        /// When non-null, every scanner proxy property reads from this workspace instead of the
        /// status service; the generated change hook moves the PropertyChanged subscription to the
        /// new value.
        /// </summary>
        [ObservableProperty]
        private ScanWorkspaceViewModel? _activeScanWorkspace;

        /// <summary>
        /// Only the license manager is required; for each optional service left null its event
        /// wiring is skipped and the features built on it do nothing or fall back to defaults.
        /// </summary>
        public MainWindowViewModel(
            RenreLin.License.LicenseManager licenseManager,
            RenreLin.Services.ActiveSessionService? activeSessionService = null,
            RenreLin.Services.ScannerStatusService? scannerStatusService = null,
            RenreLin.Application.Services.ScannerService? scannerService = null,
            IServiceScopeFactory? scopeFactory = null,
            JobManager? jobManager = null,
            RenreLin.Services.ThemeService? themeService = null)
        {
            _licenseManager = licenseManager;
            _activeSessionService = activeSessionService;
            _scannerStatusService = scannerStatusService;
            _scannerService = scannerService;
            _scopeFactory = scopeFactory;
            _jobManager = jobManager;
            _themeService = themeService;

            if (_scannerStatusService != null)
            {
                // Any change in the status service can alter several derived chip values, so every
                // proxy property is re-raised rather than mapping names one to one.
                _scannerStatusService.PropertyChanged += (_, _) => RaiseScannerProxyChanged();
            }

            if (_activeSessionService != null)
            {
                // Uses synchronous Invoke, so the raising thread waits until the dimmer flag is
                // set on the UI thread; on the UI thread, or with no WPF Application, the flag is
                // set directly.
                _activeSessionService.ModalStateChanged += (isModalOpen) =>
                {
                    var dispatcher = WpfApplication.Current;
                    if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
                    {
                        dispatcher.Dispatcher.Invoke(() => IsModalDimmerActive = isModalOpen);
                    }
                    else
                    {
                        IsModalDimmerActive = isModalOpen;
                    }
                };
            }

            if (_jobManager != null)
            {
                // BeginInvoke queues the recount without blocking the thread that reported the job
                // change.
                _jobManager.JobStatusChanged += (_, _) =>
                {
                    var dispatcher = WpfApplication.Current;
                    if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
                    {
                        dispatcher.Dispatcher.BeginInvoke(() => UpdateJobsTelemetry());
                    }
                    else
                    {
                        UpdateJobsTelemetry();
                    }
                };
            }

            if (_themeService != null)
            {
                // The mode is stored before the labels are rebuilt because
                // UpdateThemeAndLanguageLabels reads _currentThemeMode.
                _themeService.ThemeChanged += (_, mode) =>
                {
                    _currentThemeMode = mode;
                    UpdateThemeAndLanguageLabels();
                };
            }

            // License changes can come from any thread; the status check is queued onto the
            // dispatcher when the caller is not on it.
            _licenseManager.LicenseChanged += (_, _) =>
            {
                var dispatcher = WpfApplication.Current;
                if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
                {
                    dispatcher.Dispatcher.BeginInvoke(CheckLicenseStatus);
                }
                else
                {
                    CheckLicenseStatus();
                }
            };

            // Every localized value is rebuilt here; the status-bar refresh runs as a discarded
            // task, so its database queries finish after the handler returns.
            LocalizationService.Instance.LanguageChanged += (_, _) =>
            {
                ApplicationTitle = LocalizationService.Instance["App.Title"];
                CheckLicenseStatus();
                UpdateThemeAndLanguageLabels();
                UpdateJobsTelemetry();
                _ = RefreshStatusBarAsync();
            };

            // Only in-memory state is built here; the database-backed status texts keep their
            // Vietnamese defaults until RefreshStatusBarAsync runs.
            ApplicationTitle = LocalizationService.Instance["App.Title"];
            CheckLicenseStatus();
            UpdateThemeAndLanguageLabels();
            UpdateJobsTelemetry();
            UpdateSystemAndDiskTelemetry();
        }

        /// <summary>
        /// Maps the validated license onto banner visibility, icon, color, badge and message. Case
        /// labels are tested in order, so the quota-exceeded cases for Valid and Trial must stay
        /// above the plain Trial and Valid cases, or an exhausted quota would show the trial
        /// countdown or no banner. Statuses that hide the banner leave the previous badge and
        /// message values in place.
        /// </summary>
        public void CheckLicenseStatus()
        {
            var licenseInfo = _licenseManager.ValidateCurrentLicense();
            var loc = LocalizationService.Instance;

            switch (licenseInfo.Status)
            {
                case LicenseStatus.Unlicensed:
                    IsLicenseNotificationVisible = true;
                    LicenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.Key24;
                    LicenseNotificationColor = "#F59E0B";
                    LicenseBadgeText = loc["License.Unlicensed"];
                    LicenseNotificationMessage = loc["License.UnlicensedBanner"];
                    break;
                case LicenseStatus.TrialExpired:
                    IsLicenseNotificationVisible = true;
                    LicenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.Warning16;
                    LicenseNotificationColor = "#EF4444";
                    LicenseBadgeText = loc["License.TrialExpiredBadge"];
                    LicenseNotificationMessage = loc["License.TrialExpiredBanner"];
                    break;
                case LicenseStatus.Expired:
                    IsLicenseNotificationVisible = true;
                    LicenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.Warning16;
                    LicenseNotificationColor = "#EF4444";
                    LicenseBadgeText = loc["License.ExpiredBadge"];
                    // The expired banner's format string receives the expiration display text as
                    // its only argument.
                    LicenseNotificationMessage = string.Format(loc["License.ExpiredBanner"], licenseInfo.ExpirationDisplayString);
                    break;
                case LicenseStatus.Invalid:
                // Invalid and HardwareMismatch share the same error badge and mismatch banner.
                case LicenseStatus.HardwareMismatch:
                    IsLicenseNotificationVisible = true;
                    LicenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.ErrorCircle24;
                    LicenseNotificationColor = "#EF4444";
                    LicenseBadgeText = loc["License.ErrorBadge"];
                    LicenseNotificationMessage = loc["License.MismatchBanner"];
                    break;
                case LicenseStatus.Valid when licenseInfo.IsPageQuotaExceeded:
                case LicenseStatus.Trial when licenseInfo.IsPageQuotaExceeded:
                    {
                        // Shows the larger of the two counters; with UsedPages 480 and
                        // DeviceUsedPages 500 the message reads 500/500.
                        var used = Math.Max(licenseInfo.UsedPages, licenseInfo.DeviceUsedPages);
                        IsLicenseNotificationVisible = true;
                        LicenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.Warning16;
                        LicenseNotificationColor = "#F59E0B";

                        // Daily quotas get a message saying the limit resets tomorrow; total
                        // quotas point to renewal instead.
                        if (licenseInfo.IsDailyPageLimit)
                        {
                            // Hết trang scan trong ngày (cấp phép theo ngày)
                            LicenseBadgeText = "Hết trang hôm nay";
                            LicenseNotificationMessage = $"Đã sử dụng hết hạn mức số trang quét trong ngày hôm nay ({used:N0}/{licenseInfo.MaxPages:N0} trang/ngày). Hạn mức sẽ tự động làm mới vào ngày mai hoặc vui lòng liên hệ Quản trị viên để nâng cấp. Bạn vẫn có thể xem, OCR và xuất file các tài liệu đã quét.";
                        }
                        else
                        {
                            // Hết trang scan tổng (cấp phép theo tổng số trang)
                            LicenseBadgeText = "Hết trang scan";
                            LicenseNotificationMessage = $"Đã sử dụng hết hạn mức số trang quét vật lý ({used:N0}/{licenseInfo.MaxPages:N0} trang). Vui lòng liên hệ Nhà cung cấp để gia hạn. Bạn vẫn có thể xem, OCR và xuất file các tài liệu đã quét.";
                        }
                        break;
                    }
                case LicenseStatus.Trial:
                    {
                        IsLicenseNotificationVisible = true;
                        LicenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.Timer24;
                        LicenseNotificationColor = "#3B82F6";
                        LicenseBadgeText = loc["License.TrialBadge"];
                        var p = string.Format(loc["License.TrialValidBanner"], licenseInfo.DaysRemaining, licenseInfo.ExpirationDisplayString);
                        // With a page quota the trial text gains a remaining-pages suffix, e.g.
                        // 120 left of 500 gives "(Còn 120/500 trang scan)" on a total quota;
                        // without a quota the formatted trial text is used as is.
                        LicenseNotificationMessage = licenseInfo.HasPageQuota 
                            ? (licenseInfo.IsDailyPageLimit ? $"{p} (Hôm nay còn {licenseInfo.RemainingPages:N0}/{licenseInfo.MaxPages:N0} trang/ngày)" : $"{p} (Còn {licenseInfo.RemainingPages:N0}/{licenseInfo.MaxPages:N0} trang scan)")
                            : p;
                        break;
                    }
                case LicenseStatus.Valid:
                    {
                        // A license with an expiry date warns from 14 days remaining downward (14
                        // shows the banner, 15 hides it); one without ExpiresAt never warns here.
                        if (licenseInfo.ExpiresAt.HasValue && licenseInfo.DaysRemaining <= 14)
                        {
                            IsLicenseNotificationVisible = true;
                            LicenseNotificationIcon = Wpf.Ui.Controls.SymbolRegular.Alert24;
                            LicenseNotificationColor = "#F59E0B";
                            LicenseBadgeText = loc["License.ExpiringSoonBadge"];
                            LicenseNotificationMessage = string.Format(loc["License.ExpiringSoonBanner"], licenseInfo.Edition, licenseInfo.DaysRemaining, licenseInfo.ExpirationDisplayString);
                        }
                        else
                        {
                            IsLicenseNotificationVisible = false;
                        }
                        break;
                    }
                default:
                    // Any status not matched above hides the banner.
                    IsLicenseNotificationVisible = false;
                    break;
            }
        }

        public bool HasActiveScanWorkspace => ActiveScanWorkspace != null;

        /// <summary>
        /// Null when there is neither a workspace nor a status service.
        /// </summary>
        public ObservableCollection<ScannerInfo>? ScannerDevices =>
            ActiveScanWorkspace?.AvailableScanners ?? _scannerStatusService?.Devices;

        public bool IsRefreshingScanner => ActiveScanWorkspace?.IsRefreshingScanners ?? _isRefreshingScannerStatus;

        /// <summary>
        /// Falls back to 0 when neither source exists.
        /// </summary>
        public int ScannerDeviceCount => ActiveScanWorkspace?.AvailableScanners.Count ?? _scannerStatusService?.DeviceCount ?? 0;

        /// <summary>
        /// Writes go to whichever source currently backs the chip; the early return when that
        /// source already holds the value avoids redundant notifications. After a change, the chip
        /// text, tooltip and color are raised too, since they derive from the selection.
        /// </summary>
        public ScannerInfo? SelectedScanner
        {
            get => ActiveScanWorkspace?.SelectedScanner ?? _scannerStatusService?.SelectedScanner;
            set
            {
                if (ActiveScanWorkspace != null)
                {
                    if (ActiveScanWorkspace.SelectedScanner == value) return;
                    ActiveScanWorkspace.SelectedScanner = value;
                }
                else
                {
                    if (_scannerStatusService?.SelectedScanner == value) return;
                    _scannerStatusService?.UpdateSelection(value);
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(ScannerChipText));
                OnPropertyChanged(nameof(ScannerChipTooltip));
                OnPropertyChanged(nameof(ScannerStatusColor));
            }
        }

        public bool HasScannerDevices => ActiveScanWorkspace != null
            ? ActiveScanWorkspace.AvailableScanners.Count > 0
            : _scannerStatusService?.HasDevices == true;

        /// <summary>
        /// Falls back to the localized "none" label when nothing is selected.
        /// </summary>
        public string ScannerChipText => SelectedScanner?.DisplayLabel ?? LocalizationService.Instance["Scanner.TitleBar.None"];

        /// <summary>
        /// Prefers the workspace's own display name, then the selected scanner's label, then the
        /// "none" label.
        /// </summary>
        public string ScannerChipTooltip => ActiveScanWorkspace?.SelectedScannerDisplayName
            ?? SelectedScanner?.DisplayLabel
            ?? LocalizationService.Instance["Scanner.TitleBar.None"];

        /// <summary>
        /// Anything but a confirmed online scanner, including no selection, gets the second color.
        /// </summary>
        public string ScannerStatusColor => SelectedScanner?.IsOnline == true ? "#10B981" : "#F59E0B";

        /// <summary>
        /// The command stays enabled while a workspace can scan, or while no service-level refresh
        /// is in progress.
        /// </summary>
        private bool CanRefreshScanners() => ActiveScanWorkspace?.CanScan == true || !_isRefreshingScannerStatus;

        /// <summary>
        /// Hands off to the workspace's own refresh command when one is active; otherwise runs the
        /// service-level discovery below.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRefreshScanners))]
        private async Task RefreshScannersAsync()
        {
            var workspace = ActiveScanWorkspace;
            if (workspace != null)
            {
                workspace.RefreshScannersCommand.Execute(null);
                return;
            }
            await RefreshScannerStatusAsync();
        }

        /// <summary>
        /// Does nothing without both scanner services or while a refresh is already running. The
        /// flag is set and the command re-evaluated before the first await, so a second call made
        /// during discovery returns at once; HandleHardwareDeviceChangeAsync relies on this flag to
        /// queue its follow-up.
        /// </summary>
        public async Task RefreshScannerStatusAsync()
        {
            if (_scannerService == null || _scannerStatusService == null || _isRefreshingScannerStatus) return;

            _isRefreshingScannerStatus = true;
            RefreshScannersCommand.NotifyCanExecuteChanged();

            try
            {
                // The device list is copied before discovery so the selection logic can compare
                // against what was listed before.
                var previousList = _scannerStatusService.Devices.ToList();
                // Falls back to the last remembered selection when the service currently has none.
                var previous = _scannerStatusService.SelectedScanner ?? _lastKnownSelectedScanner;
                var availableScanners = await _scannerService.GetAllScannersAsync();
                var selected = ScannerService.SelectScannerAfterDiscovery(availableScanners, previous, previousList);

                // Only a non-null result replaces the remembered scanner, so a discovery that
                // finds nothing keeps the earlier choice for the next attempt.
                if (selected != null)
                    _lastKnownSelectedScanner = selected;

                // The connection is dropped only when there was a previous scanner and it is lost
                // or replaced: previous A with selected B disconnects, previous A with A again
                // keeps the connection, no previous scanner never disconnects.
                if (previous != null &&
                    (selected == null || !selected.IsSameDeviceAs(previous)))
                {
                    _scannerService.Disconnect();
                }

                // The discovered list and selection are published after any disconnect, so
                // observers never see the new selection while the old device is still connected.
                _scannerStatusService.ApplyDiscovery(availableScanners, selected);
            }
            catch { }
            finally
            {
                // Runs on every outcome, including ignored errors, so the guard is always released
                // and the chip reflects whatever state the service ended in.
                _isRefreshingScannerStatus = false;
                RefreshScannersCommand.NotifyCanExecuteChanged();
                RaiseScannerProxyChanged();
            }
        }

        /// <summary>
        /// Generated-property hook: moving the handler keeps only the current workspace raising
        /// chip updates, and the proxies are raised because their source has just switched.
        /// </summary>
        partial void OnActiveScanWorkspaceChanged(ScanWorkspaceViewModel? oldValue, ScanWorkspaceViewModel? newValue)
        {
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= OnActiveScanWorkspacePropertyChanged;
            }

            if (newValue != null)
            {
                newValue.PropertyChanged += OnActiveScanWorkspacePropertyChanged;
            }

            RaiseScannerProxyChanged();
        }

        private void OnActiveScanWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these four workspace properties feed the proxies; other workspace changes are
            // ignored here.
            if (e.PropertyName is nameof(ScanWorkspaceViewModel.SelectedScanner) or
                nameof(ScanWorkspaceViewModel.AvailableScanners) or
                nameof(ScanWorkspaceViewModel.IsRefreshingScanners) or
                nameof(ScanWorkspaceViewModel.CanScan))
            {
                RaiseScannerProxyChanged();
            }
        }

        /// <summary>
        /// Raises every proxy property and re-evaluates the refresh command, because a source
        /// switch can change all of them at once.
        /// </summary>
        private void RaiseScannerProxyChanged()
        {
            OnPropertyChanged(nameof(HasActiveScanWorkspace));
            OnPropertyChanged(nameof(IsRefreshingScanner));
            OnPropertyChanged(nameof(ScannerDeviceCount));
            OnPropertyChanged(nameof(ScannerDevices));
            OnPropertyChanged(nameof(SelectedScanner));
            OnPropertyChanged(nameof(HasScannerDevices));
            OnPropertyChanged(nameof(ScannerChipText));
            OnPropertyChanged(nameof(ScannerChipTooltip));
            OnPropertyChanged(nameof(ScannerStatusColor));
            RefreshScannersCommand.NotifyCanExecuteChanged();
        }

        [ObservableProperty]
        private bool _isNavigationShortcutOverlayVisible;

        [ObservableProperty]
        private bool _isModalDimmerActive;
        private readonly RenreLin.License.LicenseManager _licenseManager;
        private readonly RenreLin.Services.ActiveSessionService? _activeSessionService;
        private readonly RenreLin.Services.ScannerStatusService? _scannerStatusService;
        private readonly ScannerService? _scannerService;
        private readonly IServiceScopeFactory? _scopeFactory;
        private readonly JobManager? _jobManager;
        private readonly ThemeService? _themeService;

        /// <summary>
        /// Guards service-level discovery against overlap; also read by IsRefreshingScanner and
        /// CanRefreshScanners.
        /// </summary>
        private bool _isRefreshingScannerStatus;
        /// <summary>
        /// Last non-null selection produced by discovery, used as the fallback "previous" scanner.
        /// </summary>
        private ScannerInfo? _lastKnownSelectedScanner;
        /// <summary>
        /// Set when a hardware change arrives during a running refresh; the loop in
        /// HandleHardwareDeviceChangeAsync repeats discovery while it is set.
        /// </summary>
        private bool _pendingHardwareChangeRefresh;

        [ObservableProperty] private double _statusBarOcrPercent;
        [ObservableProperty] private double _statusBarArchivePercent;
        /// <summary>
        /// Bar widths run from 3 to 40 once computed; 4 is only the value before the first refresh.
        /// </summary>
        [ObservableProperty] private double _statusBarOcrBarWidth = 4.0;
        [ObservableProperty] private double _statusBarArchiveBarWidth = 4.0;
        /// <summary>
        /// These Vietnamese defaults stay until RefreshStatusBarAsync or a language change replaces
        /// them.
        /// </summary>
        [ObservableProperty] private string _statusBarOcrText = "Nhận dạng 0% · 0 chờ";
        [ObservableProperty] private string _statusBarArchiveText = "Lưu kho 0% · 0 hồ sơ";
        [ObservableProperty] private string _statusBarTodayText = "Hôm nay: 0 trang · 0 hồ sơ";
        [ObservableProperty] private string _statusBarDiskText = "Dung lượng: 0 B";
        [ObservableProperty] private string _statusBarDiskTooltip = "Dung lượng lưu trữ phần mềm đang sử dụng — Nhấp để mở thư mục lưu trữ";
        [ObservableProperty] private string _statusBarRamText = "RAM: -- MB";
        [ObservableProperty] private string _statusBarVersionText = "v" + UpdateService.GetCurrentAppVersion();
        [ObservableProperty] private bool _hasRunningJobs;
        [ObservableProperty] private string _statusBarJobsText = "Tiến trình: Sẵn sàng";
        [ObservableProperty] private string _statusBarProjectScopeText = "Toàn bộ hệ thống";
        [ObservableProperty] private string _statusBarScaleText = "Cỡ: Vừa";
        [ObservableProperty] private string _statusBarThemeText = "Tối";
        [ObservableProperty] private string _statusBarLanguageText = "VI";

        /// <summary>
        /// Kept so the scale label can be rebuilt in the other language when the theme or language
        /// labels refresh.
        /// </summary>
        private AppUiScale _currentUiScale = AppUiScale.Medium;

        /// <summary>
        /// Any language other than en-US gets Vietnamese text; an unrecognized scale is labeled
        /// Medium.
        /// </summary>
        public void UpdateScaleLabel(AppUiScale scale)
        {
            _currentUiScale = scale;
            bool isEn = string.Equals(LocalizationService.Instance.CurrentLanguage, "en-US", StringComparison.OrdinalIgnoreCase);
            StatusBarScaleText = scale switch
            {
                AppUiScale.Small => isEn ? "Size: Small" : "Cỡ: Nhỏ",
                AppUiScale.Large => isEn ? "Size: Large" : "Cỡ: Lớn",
                _ => isEn ? "Size: Medium" : "Cỡ: Vừa"
            };
        }

        /// <summary>
        /// Only Light and System are matched explicitly, so Dark and any other mode show the Dark
        /// label.
        /// </summary>
        public void UpdateThemeAndLanguageLabels()
        {
            bool isEn = string.Equals(LocalizationService.Instance.CurrentLanguage, "en-US", StringComparison.OrdinalIgnoreCase);
            StatusBarLanguageText = isEn ? "EN" : "VI";

            StatusBarThemeText = _currentThemeMode switch
            {
                AppThemeMode.Light => isEn ? "Light" : "Sáng",
                AppThemeMode.System => isEn ? "Auto" : "Tự động",
                _ => isEn ? "Dark" : "Tối"
            };

            // Also rebuilds the scale label and RAM/version text, so one call updates every
            // language-dependent chip.
            UpdateScaleLabel(_currentUiScale);
            UpdateSystemAndDiskTelemetry();
        }

        /// <summary>
        /// The working set is shown in whole megabytes rounded down, with a floor of 1: 157,286,400
        /// bytes gives 150 MB. If reading the process fails, the placeholder text is shown.
        /// </summary>
        public void UpdateSystemAndDiskTelemetry()
        {
            StatusBarVersionText = "v" + UpdateService.GetCurrentAppVersion();

            // 1. RAM Process Working Memory
            try
            {
                using var proc = Process.GetCurrentProcess();
                var workingSetMb = Math.Max(1L, proc.WorkingSet64 / (1024L * 1024L));
                StatusBarRamText = $"RAM: {workingSetMb:N0} MB";
            }
            catch
            {
                StatusBarRamText = "RAM: -- MB";
            }
        }

        /// <summary>
        /// Uses binary thresholds, one decimal below 100 units and none at or above: 1,610,612,736
        /// bytes gives "1.5 GB", 150 GiB gives "150 GB", 1,536 bytes gives "1.5 KB". Values below
        /// 1024 print as whole bytes, negative ones as 0 B. Invariant formatting keeps a dot as the
        /// decimal separator in any culture.
        /// </summary>
        private static string FormatStorageSize(long bytes)
        {
            if (bytes >= 1073741824L)
            {
                var gb = bytes / 1073741824.0;
                return gb < 100 ? FormattableString.Invariant($"{gb:0.0} GB") : FormattableString.Invariant($"{gb:0} GB");
            }
            if (bytes >= 1048576L)
            {
                var mb = bytes / 1048576.0;
                return mb < 100 ? FormattableString.Invariant($"{mb:0.0} MB") : FormattableString.Invariant($"{mb:0} MB");
            }
            if (bytes >= 1024L)
            {
                return FormattableString.Invariant($"{(bytes / 1024.0):0.0} KB");
            }
            return $"{Math.Max(0L, bytes)} B";
        }

        /// <summary>
        /// Pending and Running jobs both count as in progress; with no job manager or job list the
        /// count is 0.
        /// </summary>
        public void UpdateJobsTelemetry()
        {
            bool isEn = string.Equals(LocalizationService.Instance.CurrentLanguage, "en-US", StringComparison.OrdinalIgnoreCase);
            int running = _jobManager?.Jobs?.Count(j => j.Status == JobStatus.Pending || j.Status == JobStatus.Running) ?? 0;
            HasRunningJobs = running > 0;
            StatusBarJobsText = running > 0
                ? (isEn ? $"Processing: {running}" : $"Đang xử lý: {running}")
                : (isEn ? "Tasks: Ready" : "Tiến trình: Sẵn sàng");
        }

        /// <summary>
        /// Updates in a fixed order: project scope, jobs, RAM, theme (errors ignored), then
        /// database statistics. An exception in the database section leaves any later value at its
        /// previous text.
        /// </summary>
        [RelayCommand]
        public async Task RefreshStatusBarAsync()
        {
            bool isEn = string.Equals(LocalizationService.Instance.CurrentLanguage, "en-US", StringComparison.OrdinalIgnoreCase);
            var project = _activeSessionService?.CurrentProject;

            // Update Project Scope
            StatusBarProjectScopeText = project != null
                ? (string.IsNullOrWhiteSpace(project.Code) ? project.Name : project.Code)
                : (isEn ? "Entire System" : "Toàn bộ hệ thống");

            // Update Jobs Telemetry
            UpdateJobsTelemetry();

            // Update RAM and Disk size
            UpdateSystemAndDiskTelemetry();

            // Load current theme preference
            if (_themeService != null)
            {
                try
                {
                    var currentMode = await _themeService.GetCurrentThemeModeAsync();
                    _currentThemeMode = currentMode;
                    UpdateThemeAndLanguageLabels();
                }
                catch { }
            }

            // Query database for progress & statistics
            if (_scopeFactory == null) return;
            try
            {
                // A new scope per refresh keeps the DbContext limited to this call and disposes it
                // at the end of the using block.
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetService<AppDbContext>();
                if (db == null) return;

                // Uses the registered statistics service if there is one, else builds one over the
                // same context.
                var stats = scope.ServiceProvider.GetService<DashboardStatisticsService>()
                            ?? new DashboardStatisticsService(db);

                var pageStats = await stats.GetPageStatisticsAsync(null);

                // OCR Progress
                long totalPages = pageStats.TotalPages;
                long completedOcr = pageStats.Ocr(OcrStatus.Completed);
                long pendingOcr = pageStats.Ocr(OcrStatus.Pending) + pageStats.Ocr(OcrStatus.Processing);

                // 250 of 1,000 pages completed gives 25% and a bar width of 10; with no pages the
                // percent is 0 and the width falls to the minimum of 3.
                double ocrPct = totalPages > 0 ? Math.Clamp((completedOcr * 100.0) / totalPages, 0, 100) : 0;
                StatusBarOcrPercent = Math.Round(ocrPct, 0);
                // The minimum width of 3 keeps the bar visible at 0%.
                StatusBarOcrBarWidth = Math.Max(3, Math.Round(40 * (ocrPct / 100.0), 1));
                StatusBarOcrText = isEn
                    ? $"Recognized {ocrPct:0}% · {pendingOcr:N0} pending"
                    : $"Nhận dạng {ocrPct:0}% · {pendingOcr:N0} chờ";

                // Disk Storage
                string diskTextStr = FormatStorageSize(pageStats.TotalBytes);
                StatusBarDiskText = isEn ? $"Storage: {diskTextStr}" : $"Dung lượng: {diskTextStr}";
                StatusBarDiskTooltip = isEn
                    ? $"App storage used: {diskTextStr} ({totalPages:N0} pages) — Click to open storage folder"
                    : $"Dung lượng lưu trữ đã dùng: {diskTextStr} ({totalPages:N0} trang) — Nhấp để mở thư mục kho";

                // Archive Progress
                int totalDocs = await db.Documents.CountAsync(d => !d.IsDeleted && !d.IsArchivedByResplit);
                // Only Published or Archived documents count as stored, among documents that are
                // neither deleted nor archived by resplit; 3 of 8 gives 37.5%, shown as 38% with a
                // bar width of 15.
                int stored = await db.Documents.CountAsync(d => !d.IsDeleted && !d.IsArchivedByResplit && (d.RepositoryStatus == RepositoryStatus.Published || d.RepositoryStatus == RepositoryStatus.Archived));
                double archPct = totalDocs > 0 ? Math.Clamp((stored * 100.0) / totalDocs, 0, 100) : 0;
                StatusBarArchivePercent = Math.Round(archPct, 0);
                StatusBarArchiveBarWidth = Math.Max(3, Math.Round(40 * (archPct / 100.0), 1));
                StatusBarArchiveText = isEn
                    ? $"Archived {archPct:0}% · {stored:N0}/{totalDocs:N0} docs"
                    : $"Lưu kho {archPct:0}% · {stored:N0}/{totalDocs:N0} hồ sơ";

                // Today's activity
                var todayStartUtc = DateTime.Now.Date.ToUniversalTime();
                // Compares against local midnight converted to UTC, so "today" follows the
                // machine's local day.
                var todayPages = await db.Pages.CountAsync(p => !p.IsDeleted && p.CreatedAt >= todayStartUtc);
                var todayDocs = await db.Documents.CountAsync(d => !d.IsDeleted && d.CreatedAt >= todayStartUtc);
                StatusBarTodayText = isEn
                    ? $"Today: {todayPages:N0} pages · {todayDocs:N0} docs"
                    : $"Hôm nay: {todayPages:N0} trang · {todayDocs:N0} hồ sơ";
            }
            catch
            {
                // Silently safe fallbacks
            }
        }

        /// <summary>
        /// Opens the current project's storage folder if it exists, else the projects folder under
        /// the data root, creating that folder if needed. UseShellExecute lets the shell open the
        /// directory; any error is ignored.
        /// </summary>
        [RelayCommand]
        private void OpenStorageFolder()
        {
            try
            {
                string? projectFolder = _activeSessionService?.CurrentProject?.StoragePath;
                string fallbackPath = System.IO.Path.Combine(RenreLin.Shared.AppPaths.DataRoot, "projects");
                string targetPath = !string.IsNullOrWhiteSpace(projectFolder) && System.IO.Directory.Exists(projectFolder)
                    ? projectFolder
                    : fallbackPath;

                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }

                System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = targetPath,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Light switches to Dark, and every other mode, including System, switches to Light. The
        /// label is updated before the mode is saved so the status bar changes immediately.
        /// </summary>
        [RelayCommand]
        private async Task ToggleThemeAsync()
        {
            var newMode = _currentThemeMode == AppThemeMode.Light ? AppThemeMode.Dark : AppThemeMode.Light;
            _currentThemeMode = newMode;
            UpdateThemeAndLanguageLabels();
            if (_themeService != null)
            {
                await _themeService.SetThemeModeAsync(newMode);
            }
        }

        /// <summary>
        /// Any language other than en-US switches to en-US; en-US switches to vi-VN.
        /// </summary>
        [RelayCommand]
        private void ToggleLanguage()
        {
            bool isEn = string.Equals(LocalizationService.Instance.CurrentLanguage, "en-US", StringComparison.OrdinalIgnoreCase);
            LocalizationService.Instance.SetLanguage(isEn ? "vi-VN" : "en-US");
            UpdateThemeAndLanguageLabels();
        }

        /// <summary>
        /// The detector cache is cleared first so the next discovery sees the new hardware. An
        /// active workspace handles its own rediscovery; otherwise a refresh already running only
        /// records a pending request and returns.
        /// </summary>
        public async Task HandleHardwareDeviceChangeAsync()
        {
            RenreLin.License.ScannerHardwareDetector.InvalidateCache();

            var workspace = ActiveScanWorkspace;
            if (workspace != null)
            {
                await workspace.RefreshScannersOnHardwareChangeAsync();
                return;
            }

            // Xử lý Main Queue (Re-entrancy safe execution loop)
            if (_isRefreshingScannerStatus)
            {
                _pendingHardwareChangeRefresh = true;
                return;
            }

            // If event A starts a refresh and event B arrives during it, B sets the flag and
            // returns, and A's loop then runs discovery once more so B's change is not lost.
            do
            {
                _pendingHardwareChangeRefresh = false;
                await RefreshScannerStatusAsync();
            }
            while (_pendingHardwareChangeRefresh);

            // Vì phần mềm dùng TWAIN 1.9 (TAKE_CONTROL/RELEASE) để lấy dây cắm thật cổng USB ảo (WIA vSFF),
            // việc rút phích cắm thiết bị thật sẽ khiến cổng WIA vSFF bị tắt trong một vài giây.
            // Nếu chưa có thiết bị nào được chọn hoặc thiết bị đang chọn là thiết bị ảo (TWAIN qua WIA bridge), tự động kích hoạt Retry ngắn sau cú phích cắm.
            var currentScanner = _scannerStatusService?.SelectedScanner;
            // The delayed retry is skipped if another refresh started during the 650 ms wait, and
            // the cache is cleared again before rediscovery.
            if (currentScanner == null || ScannerService.IsWiaTwainBridge(currentScanner) || string.Equals(currentScanner.Interface, "WIA", StringComparison.OrdinalIgnoreCase))
            {
                await Task.Delay(650);
                if (!_isRefreshingScannerStatus)
                {
                    RenreLin.License.ScannerHardwareDetector.InvalidateCache();
                    await RefreshScannerStatusAsync();
                }
            }
        }

        /// <summary>
        /// Cached theme mode read by the labels and the toggle; updated by ThemeChanged,
        /// RefreshStatusBarAsync and ToggleThemeAsync.
        /// </summary>
        private RenreLin.Services.AppThemeMode _currentThemeMode;
    }
}
