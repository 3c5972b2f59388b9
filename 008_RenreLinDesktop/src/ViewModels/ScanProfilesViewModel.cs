/*
 * Backs an editor for scan profiles: a filtered list of ScanProfile entities on one side and a set
 * of flat form properties on the other, with scanner discovery settings alongside. Selecting a
 * profile copies its fields, plus values parsed from its OCR and processing JSON, into the form
 * properties. SaveProfileAsync writes them back onto that same entity, rebuilds both JSON strings,
 * creates or updates the entity through ScanProfileService and then reloads the whole list.
 * Presets only overwrite form properties, and ActivePresetKey is inferred again from the form
 * whenever the selection changes. Scanner protocol and offline-device choices are stored through
 * IAppSettingsService, and each stored change is followed by a fresh scanner list;
 * LoadScannerSettingsAsync raises a flag so the values it restores are not written back.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Application.Services;
using RenreLin.Scanner.Abstractions;
using RenreLin.Domain.Interfaces;
using RenreLin.Shared.Helpers;

namespace RenreLin.ViewModels
{
    /// <summary>
    /// ViewModel responsible for managing Scanning Profiles (Source, Resolution, ColorMode, filters), 
    /// holding their local properties, and hooking to the <see cref="ScanProfileService"/>.
    /// </summary>
    public partial class ScanProfilesViewModel : ObservableObject
    {
        /// <summary>
        /// Source of profile reads and of the create, update and delete calls; SaveProfileAsync and
        /// DeleteProfileAsync reload from it afterwards.
        /// </summary>
        private readonly ScanProfileService _scanProfileService;
        /// <summary>
        /// Supplies the templates that fill MetadataTemplates; a profile refers to one only through
        /// MetadataTemplateId.
        /// </summary>
        private readonly IMetadataTemplateRepository _metadataTemplateRepository;
        /// <summary>
        /// Provides the device list that RefreshScannersListAsync copies into Scanners.
        /// </summary>
        private readonly ScannerService _scannerService;
        /// <summary>
        /// Holds the two scanner preferences, ScannerConnectionProtocol and
        /// ScannerIncludeOfflineDevices, which LoadScannerSettingsAsync reads and the change hooks
        /// write.
        /// </summary>
        private readonly IAppSettingsService _appSettingsService;
        /// <summary>
        /// True only while LoadScannerSettingsAsync assigns stored values, so the protocol and
        /// offline change hooks skip saving; it is cleared in a finally block, so an exception
        /// cannot leave the hooks disabled.
        /// </summary>
        private bool _loadingScannerSettings;
        /// <summary>
        /// Shared localization instance; every status text is looked up through it, and its
        /// LanguageChanged event is subscribed in the constructor.
        /// </summary>
        private readonly RenreLin.Application.Services.LocalizationService _loc = RenreLin.Application.Services.LocalizationService.Instance;

        /// <summary>
        /// Gets or sets the current UI status banner.
        /// </summary>
        [ObservableProperty]
        private string _statusMessage;

        /// <summary>
        /// Gets or sets the collection of all retrieved Scan Profiles.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<ScanProfile> _scanProfiles = new();

        /// <summary>
        /// Gets or sets the currently selected profile being edited or viewed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProfileSelected))]
        private ScanProfile? _selectedScanProfile;

        /// <summary>
        /// Assigned in the constructor and replaced whenever ScanProfiles is swapped, so the
        /// null-forgiving getter below holds once construction is done.
        /// </summary>
        private System.ComponentModel.ICollectionView? _filteredScanProfilesView;

        /// <summary>
        /// Gets the filtered view of scan profiles bound to the list.
        /// </summary>
        public System.ComponentModel.ICollectionView FilteredScanProfiles => _filteredScanProfilesView!;

        /// <summary>
        /// Gets or sets the local search-text for filtering the Profiles list by Name or Description.
        /// </summary>
        [ObservableProperty]
        private string _profileSearchText = string.Empty;

        /// <summary>
        /// Gets the scan sources available to select.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ProfileSources { get; } = new()
        {
            nameof(ScanSource.Flatbed),
            nameof(ScanSource.Adf)
        };

        /// <summary>
        /// Gets the collection of available colour modes for scanning.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ProfileColorModes { get; } = new()
        {
            nameof(ColorMode.Color),
            nameof(ColorMode.Grayscale),
            nameof(ColorMode.BlackAndWhite)
        };

        /// <summary>
        /// Gets the collection of available paper sizes for scanning.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ProfilePaperSizes { get; } = new()
        {
            nameof(PaperSize.A4),
            nameof(PaperSize.A3),
            nameof(PaperSize.Letter),
            nameof(PaperSize.Auto)
        };

        /// <summary>
        /// Gets the collection of blank-page actions.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ProfileBlankPageActions { get; } = new()
        {
            nameof(BlankPageAction.Keep),    // keep blank pages as-is
            nameof(BlankPageAction.Flag),    // keep and tag for human review
            nameof(BlankPageAction.Remove)   // automatically remove
        };

        // ===============================================================
        // Form Properties bound to the Editor Pane
        // ===============================================================

        [ObservableProperty]
        private string _profileName = string.Empty;

        [ObservableProperty]
        private string _profileDescription = string.Empty;

        /// <summary>
        /// Source, color mode, paper size and blank-page action are held as enum names, the same
        /// strings the option lists above are built from with nameof. Entity values converted with
        /// ToString therefore match a list entry, and Enum.TryParse can turn them back on save.
        /// </summary>
        [ObservableProperty]
        private string _profileSource = nameof(ScanSource.Adf);

        [ObservableProperty]
        private bool _profileDuplex = true;

        /// <summary>
        /// Presets set 300 or 400 here, and the preset inference in OnSelectedScanProfileChanged
        /// keys on these two values.
        /// </summary>
        [ObservableProperty]
        private int _profileResolution = 300;

        [ObservableProperty]
        private string _profileColorMode = nameof(ColorMode.Grayscale);

        [ObservableProperty]
        private string _profilePaperSize = nameof(PaperSize.A4);

        /// <summary>
        /// Free text with no option list; copied to and from the entity's ImageFormat unchanged.
        /// </summary>
        [ObservableProperty]
        private string _profileImageFormat = "TIFF";

        [ObservableProperty]
        private bool _profileAutoDeskew = true;

        [ObservableProperty]
        private bool _profileAutoCrop = true;

        [ObservableProperty]
        private bool _profileAutoRotate = true;

        [ObservableProperty]
        private bool _profileAutoDespeckle = true;

        [ObservableProperty]
        private bool _profileAutoHolePunchRemoval = true;

        [ObservableProperty]
        private bool _profileAutoRemoveBlankPages = true;

        /// <summary>
        /// Also decides Mode in the saved processing JSON: Remove gives 2, and any other value
        /// gives 1.
        /// </summary>
        [ObservableProperty]
        private string _profileBlankPageAction = nameof(BlankPageAction.Remove);

        [ObservableProperty]
        private string _profileStoragePath = string.Empty;

        [ObservableProperty]
        private string _profileNamingTemplate = "{ProjectCode}_{BatchCode}_{DocumentCode}";

        /// <summary>
        /// Copied to IsDefault on save; clones always start with false.
        /// </summary>
        [ObservableProperty]
        private bool _profileIsDefault = false;

        // OCR sub-fields
        [ObservableProperty]
        private string _ocrLanguages = "vie+eng";

        /// <summary>
        /// Written under the ConfidenceThreshold key of the OCR JSON and read back from that key.
        /// </summary>
        [ObservableProperty]
        private int _ocrConfThreshold = 80;

        [ObservableProperty]
        private bool _ocrEnablePreprocessing = true;

        [ObservableProperty]
        private bool _ocrEnableOrientationDetection = true;

        // Image Processing sub-fields
        [ObservableProperty]
        private int _profileBrightness = 0;

        /// <summary>
        /// Brightness and contrast are stored directly on the entity rather than in JSON; among the
        /// presets only faded changes them, to 10 and 15.
        /// </summary>
        [ObservableProperty]
        private int _profileContrast = 0;

        /// <summary>
        /// Round-trips through the BlankPageThreshold key of the processing JSON; 97 is also the
        /// value AddNewProfile and the no-selection reset use.
        /// </summary>
        [ObservableProperty]
        private int _procBlankPageThreshold = 97;

        /// <summary>
        /// Round-trips through the BinarizationMethod key; the faded preset switches it to Sauvola.
        /// </summary>
        [ObservableProperty]
        private string _procBinarizationMethod = "Otsu";

        /// <summary>
        /// Gets or sets whether the advanced settings are shown.
        /// </summary>
        [ObservableProperty]
        private bool _isAdvancedMode;

        /// <summary>
        /// Key of the currently applied preset: "text" | "color" | "faded" | "mixed" | "" (none).
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTextPresetActive))]
        [NotifyPropertyChangedFor(nameof(IsColorPresetActive))]
        [NotifyPropertyChangedFor(nameof(IsFadedPresetActive))]
        [NotifyPropertyChangedFor(nameof(IsMixedPresetActive))]
        [NotifyPropertyChangedFor(nameof(HasActivePreset))]
        private string _activePresetKey = string.Empty;

        /// <summary>
        /// Filled by LoadProfilesAsync before a profile is selected, so
        /// OnSelectedScanProfileChanged can resolve the linked template by Id.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<MetadataTemplate> _metadataTemplates = new();

        /// <summary>
        /// Gets or sets the metadata template linked to the edited profile.
        /// </summary>
        [ObservableProperty]
        private MetadataTemplate? _selectedMetadataTemplate;

        /// <summary>
        /// Gets the available connection protocols.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ConnectionProtocols { get; } = new()
        {
            RenreLin.Application.Services.LocalizationService.Instance["SetV.S117"],
            "TWAIN",
            "WIA",
            "ISIS"
        };

        /// <summary>
        /// Gets or sets the discovered scanners.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<ScannerInfo> _scanners = new();

        /// <summary>
        /// Gets or sets the currently selected scanner.
        /// </summary>
        [ObservableProperty]
        private ScannerInfo? _selectedScanner;

        /// <summary>
        /// Gets or sets whether installed but offline devices are listed.
        /// </summary>
        [ObservableProperty]
        private bool _includeOfflineScanners;

        /// <summary>
        /// Gets or sets whether the inline scanner setup hint was dismissed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowScannerSetupHint))]
        private bool _isScannerSetupHintDismissed;

        /// <summary>
        /// Gets whether the inline scanner setup hint should be displayed.
        /// </summary>
        [ObservableProperty]
        private bool _showScannerSetupHint;

        /// <summary>
        /// Gets or sets the selected connection protocol.
        /// </summary>
        [ObservableProperty]
        private string _selectedConnectionProtocol = RenreLin.Application.Services.LocalizationService.Instance["SetV.S117"];

        /// <summary>
        /// Creates a new instance of <see cref="ScanProfilesViewModel"/>.
        /// Cross-layer rule: ViewModels take Application Services.
        /// </summary>
        public ScanProfilesViewModel(ScanProfileService scanProfileService, IMetadataTemplateRepository metadataTemplateRepository, ScannerService scannerService, IAppSettingsService appSettingsService)
        {
            _scanProfileService = scanProfileService;
            _metadataTemplateRepository = metadataTemplateRepository;
            _scannerService = scannerService;
            _appSettingsService = appSettingsService;
            // Initial banner; OnLanguageChanged replaces it only while the banner still shows the
            // ready text.
            _statusMessage = _loc["Profiles.StatusReady"];
            
            // GetDefaultView returns the view WPF shares for this collection instance, so
            // attaching FilterProfiles here makes the bound list hide profiles that do not match.
            _filteredScanProfilesView = CollectionViewSource.GetDefaultView(ScanProfiles);
            _filteredScanProfilesView.Filter = FilterProfiles;

            // A language switch re-localizes only the idle banner; other messages stay in the
            // language they were written in.
            _loc.LanguageChanged += (_, _) => OnLanguageChanged();
        }

        private void OnLanguageChanged()
        {
            // Compares against the text under spvm.S001 and the literal Ready; an error or saved
            // message matches neither and is left untouched.
            if (StatusMessage == RenreLin.Application.Services.LocalizationService.Instance["spvm.S001"] || StatusMessage == "Ready")
            {
                StatusMessage = _loc["Profiles.StatusReady"];
            }
        }

        /// <summary>
        /// Gets a value indicating whether triggers visibility of the right panel editor.
        /// </summary>
        public bool IsProfileSelected => SelectedScanProfile is not null;

        /// <summary>
        /// Predicate the view calls for each item. A blank or whitespace search shows every item;
        /// otherwise a profile matches when its Name or Description contains the text, ignoring
        /// case, so searching inv keeps a profile named Invoices.
        /// </summary>
        private bool FilterProfiles(object obj)
        {
            if (string.IsNullOrWhiteSpace(ProfileSearchText)) return true;
            if (obj is ScanProfile profile)
            {
                // A null Description counts as no match instead of throwing.
                return profile.Name.Contains(ProfileSearchText, StringComparison.OrdinalIgnoreCase) ||
                       (profile.Description?.Contains(ProfileSearchText, StringComparison.OrdinalIgnoreCase) ?? false);
            }
            // Items that are not ScanProfile are hidden while a search is active.
            return false;
        }

        /// <summary>
        /// Runs only when a different collection instance is assigned. The new collection has its
        /// own default view, so the filter is attached again, and FilteredScanProfiles, a computed
        /// property, is announced by hand.
        /// </summary>
        partial void OnScanProfilesChanged(System.Collections.ObjectModel.ObservableCollection<ScanProfile> value)
        {
            _filteredScanProfilesView = CollectionViewSource.GetDefaultView(value);
            _filteredScanProfilesView.Filter = FilterProfiles;
            OnPropertyChanged(nameof(FilteredScanProfiles));
        }

        // Watch search text (generated by [ObservableProperty])
        partial void OnProfileSearchTextChanged(string value)
        {
            // The view does not re-run its filter by itself when the search text changes, because
            // the predicate only reads ProfileSearchText; Refresh evaluates every item again.
            _filteredScanProfilesView?.Refresh();
        }

        // ── Preset helpers ────────────────────────────────────────────────

        public bool IsTextPresetActive  => ActivePresetKey == "text";
        /// <summary>
        /// These flags drive the preset highlights; ActivePresetKey raises change notifications for
        /// each of them and for HasActivePreset.
        /// </summary>
        public bool IsColorPresetActive => ActivePresetKey == "color";
        public bool IsFadedPresetActive => ActivePresetKey == "faded";
        public bool IsMixedPresetActive => ActivePresetKey == "mixed";
        public bool HasActivePreset     => !string.IsNullOrEmpty(ActivePresetKey);

        /// <summary>
        /// Overwrites only the form fields a preset names; other fields keep their current values,
        /// and nothing is persisted until SaveProfileAsync. For example, color sets 300 dpi, Color
        /// and Keep but leaves Duplex and Source as they were.
        /// </summary>
        [RelayCommand]
        private void ApplyPreset(string? key)
        {
            // An unknown key matches no case, so no field changes, yet ActivePresetKey is still
            // set to it: every Is...PresetActive flag then reads false while HasActivePreset reads
            // true.
            switch (key)
            {
                case "text":
                    ProfileSource             = nameof(ScanSource.Adf);
                    ProfileDuplex             = true;
                    ProfileResolution         = 300;
                    ProfileColorMode          = nameof(ColorMode.BlackAndWhite);
                    ProfileAutoDeskew         = true;
                    ProfileAutoCrop           = true;
                    ProfileAutoRotate         = true;
                    ProfileAutoDespeckle      = true;
                    ProfileBlankPageAction    = nameof(BlankPageAction.Remove);
                    OcrEnablePreprocessing    = true;
                    break;
                case "color":
                    ProfileResolution         = 300;
                    ProfileColorMode          = nameof(ColorMode.Color);
                    ProfileAutoDeskew         = true;
                    ProfileAutoCrop           = true;
                    ProfileAutoRotate         = true;
                    ProfileBlankPageAction    = nameof(BlankPageAction.Keep);
                    break;
                // Faded is the only preset that touches brightness, contrast and the binarization
                // method.
                case "faded":
                    ProfileResolution         = 400;
                    ProfileColorMode          = nameof(ColorMode.Grayscale);
                    ProfileAutoDeskew         = true;
                    ProfileAutoCrop           = true;
                    ProfileAutoDespeckle      = true;
                    ProfileBrightness         = 10;
                    ProfileContrast           = 15;
                    ProcBinarizationMethod    = "Sauvola";
                    break;
                case "mixed":
                    ProfileResolution         = 300;
                    ProfileColorMode          = nameof(ColorMode.Color);
                    ProfileDuplex             = true;
                    ProfileAutoCrop           = true;
                    ProfileAutoRotate         = true;
                    ProfileBlankPageAction    = nameof(BlankPageAction.Keep);
                    break;
            }
            // A null key becomes empty, which clears every preset highlight.
            ActivePresetKey = key ?? string.Empty;
            StatusMessage = _loc["Profiles.PresetApplied"];
        }

        // ── Scanner settings ──────────────────────────────────────────────

        public async Task LoadScannerSettingsAsync()
        {
            // Raised before any assignment so the two change hooks return early instead of saving
            // the values just read and refreshing the scanner list once for each property.
            _loadingScannerSettings = true;
            try
            {
                // A missing setting is treated as All.
                var savedProtocol = await _appSettingsService.GetValueAsync("ScannerConnectionProtocol") ?? "All";
                // TWAIN, WIA and ISIS map to themselves; All or any unrecognized stored text
                // selects the localized first entry of ConnectionProtocols, which
                // SaveConnectionProtocolAsync maps back to All.
                SelectedConnectionProtocol = savedProtocol switch
                {
                    "TWAIN" => "TWAIN",
                    "WIA" => "WIA",
                    "ISIS" => "ISIS",
                    _ => RenreLin.Application.Services.LocalizationService.Instance["SetV.S117"]
                };

                var includeOffline = await _appSettingsService.GetValueAsync("ScannerIncludeOfflineDevices");
                // Only a stored true, in any letter case, turns the option on; null or any other
                // text leaves it off.
                IncludeOfflineScanners = string.Equals(includeOffline, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // A failed read shows its message, and the scanner list is still refreshed below.
                StatusMessage = ex.Message;
            }
            finally
            {
                _loadingScannerSettings = false;
            }

            // Runs after the flag is cleared, giving one refresh for the restored settings.
            await RefreshScannersListAsync();
        }

        /// <summary>
        /// Refills Scanners in place, so the bound collection instance stays the same, and tries to
        /// keep the previously selected device.
        /// </summary>
        private async Task RefreshScannersListAsync()
        {
            try
            {
                var scanners = await _scannerService.GetAllScannersAsync();
                // Captured before the list is cleared so the old device can be looked up among the
                // new entries.
                var previous = SelectedScanner;

                Scanners.Clear();
                foreach (var scanner in scanners)
                {
                    Scanners.Add(scanner);
                }

                // The hint appears only when discovery returned no devices and the user has not
                // dismissed it; a non-empty list hides it again.
                ShowScannerSetupHint = Scanners.Count == 0 && !IsScannerSetupHintDismissed;
                // Matching uses IsSameDeviceAs rather than reference equality, because the entries
                // come from a new call. When nothing matches the first scanner is chosen, and an
                // empty list selects null.
                var match = previous is not null
                    ? Scanners.FirstOrDefault(s => s.IsSameDeviceAs(previous))
                    : null;
                SelectedScanner = match ?? Scanners.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // A discovery failure is handled like finding no scanners: the hint shows unless
                // it was dismissed, and if the fetch itself threw, Scanners keeps its previous
                // contents.
                ShowScannerSetupHint = !IsScannerSetupHintDismissed;
                StatusMessage = ex.Message;
            }
        }

        /// <summary>
        /// Command wrapper, so the view can trigger the same refresh that the settings changes use.
        /// </summary>
        [RelayCommand]
        private async Task RefreshScannersAsync()
        {
            await RefreshScannersListAsync();
        }

        /// <summary>
        /// Opens the guide address built by the localization service through the shell, which
        /// passes it to the system's default handler. UseShellExecute is needed for Process.Start
        /// to accept a target that is not an executable.
        /// </summary>
        [RelayCommand]
        private void OpenScannerGuide()
        {
            try
            {
                var url = RenreLin.Application.Services.LocalizationService.Instance.BuildDocsUrl("getting-started/cai-dat-may-quet");
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failed launch only updates the banner.
                StatusMessage = ex.Message;
            }
        }

        /// <summary>
        /// The dismissal lasts only for this instance, since nothing here writes it to settings;
        /// later refreshes respect it.
        /// </summary>
        [RelayCommand]
        private void DismissScannerSetupHint()
        {
            IsScannerSetupHintDismissed = true;
            ShowScannerSetupHint = false;
        }

        /// <summary>
        /// The generated hook runs only when the value actually changes. Outside loading, the
        /// choice is saved and the list refreshed without awaiting, because partial hooks are
        /// synchronous, so the setter returns before either finishes.
        /// </summary>
        partial void OnSelectedConnectionProtocolChanged(string value)
        {
            if (_loadingScannerSettings)
                return;

            _ = SaveConnectionProtocolAsync(value);
        }

        /// <summary>
        /// Same pattern as the protocol hook: skipped during loading, otherwise saved and then
        /// followed by a background scanner refresh.
        /// </summary>
        partial void OnIncludeOfflineScannersChanged(bool value)
        {
            if (_loadingScannerSettings)
                return;

            _ = SaveIncludeOfflineAsync(value);
        }

        /// <summary>
        /// Reverse of the mapping in LoadScannerSettingsAsync: the localized first entry, or any
        /// other text, is stored as All.
        /// </summary>
        private async Task SaveConnectionProtocolAsync(string value)
        {
            var settingValue = value switch
            {
                "TWAIN" => "TWAIN",
                "WIA" => "WIA",
                "ISIS" => "ISIS",
                _ => "All"
            };

            await _appSettingsService.SetValueAsync(
                "ScannerConnectionProtocol",
                settingValue,
                "Scanner",
                "Preferred connection protocol for scanners");
            // Awaited after the write, so the list is fetched only once the new setting is stored.
            await RefreshScannersListAsync();
        }

        private async Task SaveIncludeOfflineAsync(bool value)
        {
            await _appSettingsService.SetValueAsync(
                "ScannerIncludeOfflineDevices",
                value ? "true" : "false",
                "Scanner",
                "Show scanner sources that are installed but not currently connected");
            // As with the protocol, the refresh waits until the value is stored.
            await RefreshScannersListAsync();
        }

        /// <summary>
        /// Loads all Scanning Profiles and metadata templates asynchronously.
        /// </summary>
        public async Task LoadProfilesAsync()
        {
            // Profiles are refilled into the existing collection, so the filtered view stays
            // attached. Templates load before any selection so that the template lookup in
            // OnSelectedScanProfileChanged can succeed.
            try
            {
                var items = await _scanProfileService.GetAllProfilesAsync();
                
                ScanProfiles.Clear();
                foreach (var item in items)
                {
                    ScanProfiles.Add(item);
                }

                // If loading profiles throws, templates are not reloaded and the list and
                // selection stay as they were.
                var templates = await _metadataTemplateRepository.GetAllAsync();
                MetadataTemplates.Clear();
                foreach (var t in templates)
                {
                    MetadataTemplates.Add(t);
                }

                // Ends on the first profile in the service result or on none, so after a save or
                // delete the selection moves to whichever profile comes first.
                if (ScanProfiles.Count > 0)
                {
                    SelectedScanProfile = ScanProfiles[0];
                }
                else
                {
                    SelectedScanProfile = null;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(_loc["Profiles.StatusLoadError"], ex.Message);
            }
        }

        /// <summary>
        /// Copies the chosen entity into the form; edits remain in the form properties until
        /// SaveProfileAsync writes them back. Null sets the fields listed below to defaults and
        /// clears the preset key.
        /// </summary>
        partial void OnSelectedScanProfileChanged(ScanProfile? value)
        {
            if (value == null)
            {
                ProfileName                   = string.Empty;
                ProfileDescription            = string.Empty;
                ProfileSource                 = nameof(ScanSource.Adf);
                ProfileDuplex                 = true;
                ProfileResolution             = 300;
                ProfileColorMode              = nameof(ColorMode.Grayscale);
                ProfilePaperSize              = nameof(PaperSize.A4);
                ProfileImageFormat            = "TIFF";
                ProfileAutoDeskew             = true;
                ProfileAutoCrop               = true;
                ProfileBlankPageAction        = nameof(BlankPageAction.Flag);
                ProfileBrightness             = 0;
                ProfileContrast               = 0;
                ProfileStoragePath            = string.Empty;
                ProfileNamingTemplate         = "{ProjectCode}_{BatchCode}_{DocumentCode}";
                ProfileIsDefault              = false;
                SelectedMetadataTemplate      = null;
                OcrLanguages                  = "vie+eng";
                OcrConfThreshold              = 80;
                OcrEnablePreprocessing        = true;
                OcrEnableOrientationDetection = true;
                ProcBlankPageThreshold        = 97;
                ProcBinarizationMethod        = "Otsu";
                ActivePresetKey               = string.Empty;
                return;
            }

            ProfileName                   = value.Name;
            ProfileDescription            = value.Description ?? string.Empty;
            // Enum names produced by ToString line up with the option lists, so the pickers show
            // the stored value.
            ProfileSource                 = value.Source.ToString();
            ProfileDuplex                 = value.Duplex;
            ProfileResolution             = value.Resolution;
            ProfileColorMode              = value.ColorMode.ToString();
            ProfilePaperSize              = value.PaperSize.ToString();
            ProfileImageFormat            = value.ImageFormat;
            ProfileAutoDeskew             = value.AutoDeskew;
            ProfileAutoCrop               = value.AutoCrop;
            ProfileAutoRotate             = value.AutoRotate;
            ProfileAutoDespeckle          = value.AutoDespeckle;
            ProfileAutoHolePunchRemoval   = value.AutoHolePunchRemoval;
            ProfileAutoRemoveBlankPages   = value.AutoRemoveBlankPages;
            // Already a string on the entity, so it is copied without conversion.
            ProfileBlankPageAction        = value.BlankPageAction;
            ProfileBrightness             = value.Brightness;
            ProfileContrast               = value.Contrast;
            ProfileStoragePath            = value.StoragePath;
            ProfileNamingTemplate         = value.NamingTemplate;
            ProfileIsDefault              = value.IsDefault;
            // Resolved against MetadataTemplates by Id, giving null when nothing matches. The
            // preset inference that follows checks its arms in order: 300 dpi BlackAndWhite gives
            // text; 300 dpi Color with Keep, deskew off and duplex on gives mixed; any other 300
            // dpi Color, including deskew on, gives color; 400 dpi Grayscale gives faded; anything
            // else, such as 200 dpi Color, clears the key.
            SelectedMetadataTemplate      = MetadataTemplates.FirstOrDefault(t => t.Id == value.MetadataTemplateId);

            // Restore preset highlight by matching current settings
            ActivePresetKey = (ProfileResolution, ProfileColorMode, ProfileBlankPageAction, ProfileAutoDeskew, ProfileDuplex) switch
            {
                (300, nameof(ColorMode.BlackAndWhite), _, _, _)                                   => "text",
                (300, nameof(ColorMode.Color),      nameof(BlankPageAction.Keep), false, _) when ProfileDuplex => "mixed",
                (300, nameof(ColorMode.Color),      _, _, _)                                   => "color",
                (400, nameof(ColorMode.Grayscale),  _, _, _)                                   => "faded",
                _                                                                               => string.Empty
            };

            // Deserialize (hydrate) OCR and Processing config JSON back to UI properties
            if (!string.IsNullOrEmpty(value.OcrConfigJson))
            {
                // A malformed document or a value of the wrong type lands in the empty catch.
                // Properties assigned before the failure keep their new values: a valid Languages
                // followed by a string ConfidenceThreshold updates only OcrLanguages. With empty
                // JSON the OCR fields keep whatever the previous selection left.
                try
                {
                    // The using disposes the document, returning the pooled buffers JsonDocument
                    // rents.
                    using var doc = System.Text.Json.JsonDocument.Parse(value.OcrConfigJson);
                    var root = doc.RootElement;
                    // Each key is optional, and an absent key leaves its property unchanged; a
                    // JSON null for Languages falls back to vie+eng.
                    if (root.TryGetProperty("Languages", out var langProp))
                        OcrLanguages = langProp.GetString() ?? "vie+eng";
                    if (root.TryGetProperty("ConfidenceThreshold", out var confProp))
                        OcrConfThreshold = confProp.GetInt32();
                    if (root.TryGetProperty("EnablePreprocessing", out var preprocessProp))
                        OcrEnablePreprocessing = preprocessProp.GetBoolean();
                    if (root.TryGetProperty("EnableOrientationDetection", out var orientProp))
                        OcrEnableOrientationDetection = orientProp.GetBoolean();
                }
                catch { /* Keep default */ }
            }

            if (!string.IsNullOrEmpty(value.ProcessingConfigJson))
            {
                // Same rules apply to the processing JSON; only BlankPageThreshold and
                // BinarizationMethod are read, and the other keys SaveProfileAsync writes are
                // ignored here.
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(value.ProcessingConfigJson);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("BlankPageThreshold", out var thrProp))
                        ProcBlankPageThreshold = thrProp.GetInt32();
                    if (root.TryGetProperty("BinarizationMethod", out var binProp))
                        ProcBinarizationMethod = binProp.GetString() ?? "Otsu";
                }
                catch { /* Keep default */ }
            }
        }

        // ==========================================
        // COMMANDS (Property Changes)
        // ==========================================

        /// <summary>Adds a new unsaved profile to the UI cache list only.</summary>
        [RelayCommand]
        private void AddNewProfile()
        {
            // Starting documents in the same shape SaveProfileAsync writes, so selecting the new
            // profile fills the OCR and processing fields from them.
            var ocrConfig = new { Languages = "vie+eng", EnablePreprocessing = true, EnableOrientationDetection = true, ConfidenceThreshold = 80, RedactionKeywordsThresholdPercent = 3, MaskKeywordsThresholdPercent = 3, AutoApplyRedactionOnAccepted = true };
            // The numbers from Sensitivity through SauvolaSensitivity are the same constants every
            // save writes. Mode is 1 here although BlankPageAction is Remove; the first save
            // recomputes it to 2.
            var processingConfig = new { Sensitivity = 895, BlankPageThreshold = 97, Mode = 1, StapleRemovalSensitivity = 0, StapleRemovalMaxHeight = 0, BlankPageAction = "", Colour = "", Filter = 15.0, Threshold = 3, Gamma = 1.2, Rotation = 10.0, BinarizationMethod = "Otsu", WindowSize = 128, SauvolaThreshold = 200, SauvolaSensitivity = 50.0 };

            // Id is not set here; SaveProfileAsync chooses between create and update by looking
            // the Id up through the service.
            var defaultProfile = new ScanProfile
            {
                Name = _loc["Profiles.DefaultNewName"],
                Description = _loc["Profiles.DefaultNewDesc"],
                Source = ScanSource.Adf,
                Duplex = true,
                Resolution = 300,
                ColorMode = ColorMode.Grayscale,
                PaperSize = PaperSize.A4,
                ImageFormat = "TIFF",
                AutoDeskew = true,
                AutoCrop = true,
                AutoRotate = true,
                AutoDespeckle = true,
                AutoHolePunchRemoval = true,
                AutoRemoveBlankPages = true,
                BlankPageAction = "Remove",
                IsDefault = false,
                StoragePath = string.Empty,
                NamingTemplate = "{ProjectCode}_{BatchCode}_{DocumentCode}",
                OcrConfigJson = System.Text.Json.JsonSerializer.Serialize(ocrConfig),
                ProcessingConfigJson = System.Text.Json.JsonSerializer.Serialize(processingConfig)
            };
            
            // Added to the list only, with no service call until SaveProfileAsync. Selecting it
            // fills the form, and ActivePresetKey ends empty because 300 dpi Grayscale matches no
            // preset arm.
            ScanProfiles.Add(defaultProfile);
            SelectedScanProfile = defaultProfile;
            StatusMessage = _loc["Profiles.StatusAddedNew"];
        }

        /// <summary>Clones the selected profile with a new name.</summary>
        [RelayCommand]
        private void CloneProfile()
        {
            // Needs a selection; without one only the banner changes.
            if (SelectedScanProfile is null)
            {
                StatusMessage = _loc["Profiles.StatusNoSelectionClone"];
                return;
            }

            var source = SelectedScanProfile;
            // Copies the entity's stored fields, not the form, so unsaved edits on the source are
            // not carried over. Id is not copied, IsDefault is forced to false, and the localized
            // CloneSuffix text is appended to the name.
            var cloned = new ScanProfile
            {
                Name                 = source.Name + _loc["Profiles.CloneSuffix"],
                Description          = source.Description,
                Source               = source.Source,
                Duplex               = source.Duplex,
                Resolution           = source.Resolution,
                ColorMode            = source.ColorMode,
                PaperSize            = source.PaperSize,
                ImageFormat          = source.ImageFormat,
                AutoDeskew           = source.AutoDeskew,
                AutoCrop             = source.AutoCrop,
                AutoRotate           = source.AutoRotate,
                AutoDespeckle        = source.AutoDespeckle,
                AutoHolePunchRemoval = source.AutoHolePunchRemoval,
                AutoRemoveBlankPages = source.AutoRemoveBlankPages,
                BlankPageAction      = source.BlankPageAction,
                Brightness           = source.Brightness,
                Contrast             = source.Contrast,
                IsDefault            = false,
                StoragePath          = source.StoragePath,
                NamingTemplate       = source.NamingTemplate,
                MetadataTemplateId   = source.MetadataTemplateId,
                OcrConfigJson        = source.OcrConfigJson,
                ProcessingConfigJson = source.ProcessingConfigJson
            };

            // Like a new profile, the clone exists only in the list until it is saved.
            ScanProfiles.Add(cloned);
            SelectedScanProfile  = cloned;
            StatusMessage        = string.Format(_loc["Profiles.StatusCloned"], source.Name);
        }

        /// <summary>Opens a Folder Browser dialog to select a destination folder for the profile.</summary>
        [RelayCommand]
        private async Task ChangeProfileStoragePathAsync()
        {
            // Starts in the current storage path when that folder exists; otherwise the dialog
            // uses its own start location.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = _loc["Profiles.DialogSelectFolder"],
                // If current path exists, pass it as InitialDirectory; else leave it empty
                InitialDirectory = Directory.Exists(ProfileStoragePath) ? ProfileStoragePath : string.Empty
            };

            // ShowDialog returns a nullable bool; cancelling gives false and leaves both the path
            // and the banner unchanged.
            if (dialog.ShowDialog() == true)
            {
                string selectedPath = dialog.FolderName;

                // Validate path using StoragePathValidator
                var validation = StoragePathValidator.Validate(selectedPath, allowNetworkPath: true);
                // An invalid path shows an error box and keeps the previous path.
                if (!validation.IsValid)
                {
                    System.Windows.MessageBox.Show(
                        validation.Message,
                        _loc["Profiles.DialogInvalidFolderTitle"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    StatusMessage = _loc["Profiles.StatusInvalidPath"];
                    return;
                }

                // A valid path that needs confirmation is accepted only on Yes; any other answer
                // keeps the old path.
                if (validation.NeedsConfirmation)
                {
                    var result = System.Windows.MessageBox.Show(
                        validation.Message,
                        _loc["Profiles.DialogConfirmFolderTitle"],
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                    {
                        StatusMessage = _loc["Profiles.StatusCancelledFolder"];
                        return;
                    }
                }

                // Only the form property changes; the entity receives it on SaveProfileAsync.
                ProfileStoragePath = selectedPath;
                StatusMessage = string.Format(_loc["Profiles.StatusUpdatedPath"], selectedPath);
            }
            
            await Task.CompletedTask; // async signature consistency
        }

        /// <summary>Persists local properties back to the selected profile object and saves.</summary>
        [RelayCommand]
        private async Task SaveProfileAsync()
        {
            // Does nothing without a selection; a blank or whitespace name stops with a banner
            // message before anything is written.
            if (SelectedScanProfile == null) return;

            if (string.IsNullOrWhiteSpace(ProfileName))
            {
                StatusMessage = _loc["Profiles.StatusNameEmpty"];
                return;
            }

            try
            {
                // 1. Update SelectedScanProfile
                SelectedScanProfile.Name                 = ProfileName;
                // Form values are written into the selected entity itself, the same object held in
                // ScanProfiles, before the service call, so a failing create or update still
                // leaves that object edited in memory.
                SelectedScanProfile.Description          = ProfileDescription;
                // Text that does not parse falls back to Adf here, Grayscale for color mode and A4
                // for paper size.
                SelectedScanProfile.Source               = Enum.TryParse<ScanSource>(ProfileSource, out var src) ? src : ScanSource.Adf;
                SelectedScanProfile.Duplex               = ProfileDuplex;
                SelectedScanProfile.Resolution           = ProfileResolution;
                SelectedScanProfile.ColorMode            = Enum.TryParse<ColorMode>(ProfileColorMode, out var cm) ? cm : ColorMode.Grayscale;
                SelectedScanProfile.PaperSize            = Enum.TryParse<PaperSize>(ProfilePaperSize, out var ps) ? ps : PaperSize.A4;
                SelectedScanProfile.ImageFormat          = ProfileImageFormat;
                SelectedScanProfile.AutoDeskew           = ProfileAutoDeskew;
                SelectedScanProfile.AutoCrop             = ProfileAutoCrop;
                SelectedScanProfile.AutoRotate           = ProfileAutoRotate;
                SelectedScanProfile.AutoDespeckle        = ProfileAutoDespeckle;
                SelectedScanProfile.AutoHolePunchRemoval = ProfileAutoHolePunchRemoval;
                SelectedScanProfile.AutoRemoveBlankPages = ProfileAutoRemoveBlankPages;
                SelectedScanProfile.BlankPageAction      = ProfileBlankPageAction;
                SelectedScanProfile.Brightness           = ProfileBrightness;
                SelectedScanProfile.Contrast             = ProfileContrast;
                SelectedScanProfile.StoragePath          = ProfileStoragePath;
                SelectedScanProfile.NamingTemplate       = ProfileNamingTemplate;
                SelectedScanProfile.IsDefault            = ProfileIsDefault;
                // No chosen template stores null.
                SelectedScanProfile.MetadataTemplateId   = SelectedMetadataTemplate?.Id;

                // 2. Serialize OCR and Processing config JSON
                var ocrConfig = new 
                { 
                    Languages = OcrLanguages, 
                    EnablePreprocessing = OcrEnablePreprocessing, 
                    EnableOrientationDetection = OcrEnableOrientationDetection, 
                    ConfidenceThreshold = OcrConfThreshold, 
                    RedactionKeywordsThresholdPercent = 3, 
                    MaskKeywordsThresholdPercent = 3, 
                    AutoApplyRedactionOnAccepted = true 
                };
                // Besides the form values, three keys carry fixed values: both threshold percents
                // are 3 and auto-apply is true, as in AddNewProfile.
                SelectedScanProfile.OcrConfigJson = System.Text.Json.JsonSerializer.Serialize(ocrConfig);

                // Mode is derived from the blank-page action just written: Remove gives 2, and
                // Keep or Flag give 1. The other numbers are the same constants AddNewProfile
                // uses; only BlankPageThreshold and BinarizationMethod come from the form.
                var processingConfig = new 
                { 
                    Sensitivity = 895, 
                    BlankPageThreshold = ProcBlankPageThreshold, 
                    Mode = SelectedScanProfile.BlankPageAction == "Remove" ? 2 : 1, 
                    StapleRemovalSensitivity = 0, 
                    StapleRemovalMaxHeight = 0, 
                    BlankPageAction = "", 
                    Colour = "", 
                    Filter = 15.0, 
                    Threshold = 3, 
                    Gamma = 1.2, 
                    Rotation = 10.0,
                    BinarizationMethod = ProcBinarizationMethod,
                    WindowSize = 128,
                    SauvolaThreshold = 200,
                    SauvolaSensitivity = 50.0
                };
                SelectedScanProfile.ProcessingConfigJson = System.Text.Json.JsonSerializer.Serialize(processingConfig);

                // Create or update is chosen by whether the service finds the Id, so a profile the
                // service does not know is inserted and a loaded one is updated.
                if (await _scanProfileService.GetProfileByIdAsync(SelectedScanProfile.Id) is null)
                {
                    // New Profile Insert
                    await _scanProfileService.CreateProfileAsync(SelectedScanProfile);
                }
                else
                {
                    // Update Existing Profile
                    await _scanProfileService.UpdateProfileAsync(SelectedScanProfile);
                }

                StatusMessage = string.Format(_loc["Profiles.StatusSaved"], ProfileName);
                // The reload replaces the list contents with service data and selects the first
                // profile, which refreshes the form from the stored values.
                await LoadProfilesAsync(); // Reload list including default logic changes
            }
            catch (Exception ex)
            {
                StatusMessage = string.Format(_loc["Profiles.StatusSaveError"], ex.Message);
            }
        }

        /// <summary>Deletes the selected profile from Repository and the UI cache list.</summary>
        [RelayCommand]
        private async Task DeleteProfileAsync()
        {
            // Without a selection nothing happens.
            if (SelectedScanProfile == null) return;

            // An Id equal to Guid.Empty takes the local path: the profile leaves only the list,
            // and the first remaining profile, or null, is selected, with no service call or
            // status message.
            if (SelectedScanProfile.Id == Guid.Empty)
            {
                ScanProfiles.Remove(SelectedScanProfile);
                SelectedScanProfile = ScanProfiles.FirstOrDefault();
            }
            else
            {
                try
                {
                    // The name is captured before the service call so the message can name the
                    // removed profile.
                    var nameBackup = SelectedScanProfile.Name;
                    await _scanProfileService.DeleteProfileAsync(SelectedScanProfile.Id);
                    StatusMessage = string.Format(_loc["Profiles.StatusDeleted"], nameBackup);
                    // The reload selects the first remaining profile; if the delete throws, the
                    // list and selection stay unchanged.
                    await LoadProfilesAsync();
                }
                catch (Exception ex)
                {
                    StatusMessage = string.Format(_loc["Profiles.StatusDeleteError"], ex.Message);
                }
            }
        }
    }
}
