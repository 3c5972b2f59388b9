/*
 * Backs the separation-profile editor screen: it lists stored profiles, copies the selected one
 * into flat Edit* properties and rule collections, and writes them back through SaveToModel when
 * the user saves. Selecting a profile, either directly or after LoadAsync rebuilds the list, fires
 * OnSelectedProfileChanged, which runs LoadFromModel; NewProfile instead clears the selection and
 * loads a resolver-built default profile. Saving validates a scratch copy through
 * CheckConfiguration, then either adds a version-1 profile or updates a freshly fetched entity,
 * raising its version when a snapshot of separation fields differs. Presets, rule commands and the
 * tester only change or read the form state, while delete, duplicate, set-default and project
 * assignment go through repositories and then reload the list.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.Domain.ValueObjects;
using RenreLin.Barcode;
using RenreLin.License;
using RenreLin.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RenreLin.ViewModels;

public partial class SeparationProfilesViewModel : ObservableObject
{
    /// <summary>
    /// Used to list, add, update, clone and delete profiles; every write made through it is
    /// followed by LoadAsync so the list shows the stored state.
    /// </summary>
    private readonly ISeparationProfileRepository _profileRepository;
    private readonly IProjectRepository _projectRepository;
    /// <summary>
    /// Opens short-lived scopes so DeleteProfileAsync and LoadSampleFromLatestSessionAsync can
    /// query AppDbContext directly, without going through a repository.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// May hold null when no license manager was injected; EnsureBarcodeFeatureAllowed reads it
    /// with ?. and treats null as allowed.
    /// </summary>
    private readonly LicenseManager _licenseManager;

    // ===== Profile list =====
    public ObservableCollection<SeparationProfileListItem> Profiles { get; } = new();

    /// <summary>
    /// Setting this runs OnSelectedProfileChanged, which reloads the editor from the item's entity.
    /// The attributes re-raise every derived flag and the CanExecute of the set-default and delete
    /// commands, because each of them reads this property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProfileSelected))]
    [NotifyPropertyChangedFor(nameof(IsEditorVisible))]
    [NotifyPropertyChangedFor(nameof(HeaderText))]
    [NotifyPropertyChangedFor(nameof(IsSelectedProfileDefault))]
    [NotifyPropertyChangedFor(nameof(CanSetAsDefault))]
    [NotifyPropertyChangedFor(nameof(CanDeleteProfile))]
    [NotifyPropertyChangedFor(nameof(SetDefaultButtonText))]
    [NotifyPropertyChangedFor(nameof(CanEditDefaultFlag))]
    [NotifyCanExecuteChangedFor(nameof(SetAsDefaultCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    private SeparationProfileListItem? _selectedProfile;

    /// <summary>
    /// True only while LoadAsync runs; it is reset in a finally block, so a failed load still
    /// clears it.
    /// </summary>
    [ObservableProperty] private bool   _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// True while the form holds a profile that has not been saved yet. SaveProfileAsync uses it to
    /// choose between AddAsync and an update, and LoadAsync uses it to avoid overwriting that form
    /// when the list is empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditorVisible))]
    [NotifyPropertyChangedFor(nameof(HeaderText))]
    private bool _isNewProfile;

    /// <summary>
    /// Used by the view to enable actions that need a stored profile, as opposed to
    /// IsEditorVisible, which is also true for an unsaved new profile.
    /// </summary>
    public bool IsProfileSelected => SelectedProfile is not null;
    public bool IsEditorVisible   => SelectedProfile is not null || IsNewProfile;

    /// <summary>
    /// With a selection, the header joins the name and the summary, e.g. name "A" and summary "QR"
    /// give "A  ·  QR"; without a selection it shows one of two localized texts, depending on
    /// IsNewProfile.
    /// </summary>
    public string HeaderText => SelectedProfile is null
        ? (IsNewProfile
            ? LocalizationService.Instance["SepV.S019"]
            : LocalizationService.Instance["SepV.S013"])
        : SelectedProfile.Name + "  ·  " + SelectedProfile.SourcesSummary;

    // ===== Edit form: basics =====
    [ObservableProperty] private string  _editName        = string.Empty;
    /// <summary>
    /// The Edit* fields form a detached copy of one profile; nothing reaches the entity until
    /// SaveToModel copies them, so unsaved edits are lost whenever LoadFromModel runs again.
    /// </summary>
    [ObservableProperty] private string  _editDescription = string.Empty;
    [ObservableProperty] private bool    _editIsActive    = true;
    [ObservableProperty] private bool    _editIsDefault;
    /// <summary>
    /// Resolved against the Projects collection by id, so it stays null when the profile's project
    /// is not in the active-project list.
    /// </summary>
    [ObservableProperty] private Project? _editOwnerProject;

    // ===== Edit form: separation method =====
    [ObservableProperty] private OptionItem<SeparationMethodType>? _editMethodType;

    // ===== Edit form: sources =====
    [ObservableProperty] private bool _editEnableQr          = true;
    /// <summary>
    /// Each toggle maps to one Enable* flag on the entity, except the barcode toggle, which drives
    /// both the plain and the structured barcode flags.
    /// </summary>
    [ObservableProperty] private bool _editEnablePatchCode;
    [ObservableProperty] private bool _editEnableBarcode;
    [ObservableProperty] private bool _editEnableText;
    [ObservableProperty] private bool _editEnableBlankPage;
    [ObservableProperty] private bool _editEnableFixedCount;

    /// <summary>
    /// Saved trimmed, or as null when blank; TestRules counts an empty pattern as missing only when
    /// there are also no barcode rules.
    /// </summary>
    [ObservableProperty] private string _editBarcodePattern     = string.Empty;
    /// <summary>
    /// Shown even while fixed count is off; SaveToModel stores 0 in that case and at least 1 when
    /// it is on.
    /// </summary>
    [ObservableProperty] private int    _editFixedPageCount     = 10;
    /// <summary>
    /// Initialized to the first option by the constructor and re-resolved by LoadFromModel; a null
    /// value saves as Discard.
    /// </summary>
    [ObservableProperty] private OptionItem<SeparatorDisposition>? _editSeparatorDisposition;
    /// <summary>
    /// A blank key on save keeps the key already stored for an existing profile, because
    /// SaveProfileAsync restores it after SaveToModel clears it.
    /// </summary>
    [ObservableProperty] private string _editHmacKey            = string.Empty;
    /// <summary>
    /// When on, the region of interest is a top band of EditTopBandPercent percent of the page
    /// height; when off, the full page is used.
    /// </summary>
    [ObservableProperty] private bool   _editUseTopBandRoi      = true;
    /// <summary>
    /// Kept as a percentage in the form; SaveToModel divides it by 100 and clamps the fraction to
    /// the 0.05–1.0 range.
    /// </summary>
    [ObservableProperty] private double _editTopBandPercent     = 35.0;

    // ===== Edit form: confidence & safety =====
    [ObservableProperty] private double                  _editAutoSplitThreshold  = 0.85d;
    /// <summary>
    /// Thresholds are saved unchanged; any range checks come from SeparationProfileValidator
    /// through CheckConfiguration.
    /// </summary>
    [ObservableProperty] private double                  _editAutoKeepThreshold   = 0.15d;
    [ObservableProperty] private double                  _editMinOcrConfidence    = 60d;
    /// <summary>
    /// SaveToModel floors this at 0 and the minimum pages value at 1, so negative input never
    /// reaches the entity.
    /// </summary>
    [ObservableProperty] private int                     _editMaxPagesPerDocument = 200;
    [ObservableProperty] private int                     _editMinPagesPerDocument = 1;
    [ObservableProperty] private int                     _editMinSeparationBetweenBreaks = 1;
    /// <summary>
    /// Holds one of the three string values in ConflictPolicyOptions; a null value saves as
    /// "review".
    /// </summary>
    [ObservableProperty] private OptionItem<string>?     _editConflictPolicy;

    // ===== Edit form: blank page =====
    [ObservableProperty] private int  _editBlankPageThreshold       = 97;
    /// <summary>
    /// Floored at 1 on save, so zero or a negative count is stored as 1.
    /// </summary>
    [ObservableProperty] private int  _editBlankPageConsecutiveCount = 1;
    [ObservableProperty] private bool _editBlankPageDuplexGuard       = true;

    // ===== Edit form: review policy =====
    [ObservableProperty] private bool _editReviewFirstBoundary;
    /// <summary>
    /// Floored at 0 on save.
    /// </summary>
    [ObservableProperty] private int  _editReviewIfPagesExceed;

    // ===== Edit form: advanced JSON =====
    [ObservableProperty] private string _editSoftWeightsJson    = string.Empty;
    /// <summary>
    /// These advanced fields are stored as raw text, trimmed or set to null when blank; this class
    /// never parses them.
    /// </summary>
    [ObservableProperty] private string _editIdentityFieldsJson = string.Empty;
    [ObservableProperty] private string _editHardSplitRulesJson = string.Empty;
    [ObservableProperty] private string _editHardKeepRulesJson  = string.Empty;

    // ===== Collections =====
    public ObservableCollection<TextRuleItem>    TextRules    { get; } = new();
    /// <summary>
    /// Both collections are edited in place by the rule commands and serialized to JSON by
    /// SaveToModel; an empty collection is stored as null.
    /// </summary>
    public ObservableCollection<BarcodeRuleItem> BarcodeRules { get; } = new();

    /// <summary>
    /// Kept pointing at the first remaining rule after loads, presets and removals, so the detail
    /// panel is not left empty while rules exist.
    /// </summary>
    [ObservableProperty] private TextRuleItem?    _selectedTextRule;
    [ObservableProperty] private BarcodeRuleItem? _selectedBarcodeRule;

    // ===== Tester =====
    [ObservableProperty] private string _sampleText    = LocalizationService.Instance["sv2.X02"];
    /// <summary>
    /// Fed to TestRules as the value of a synthetic CODE_128 barcode;
    /// LoadSampleFromLatestSessionAsync replaces only SampleText, not this value.
    /// </summary>
    [ObservableProperty] private string _sampleBarcode = "SEP|HS-2026-001";
    [ObservableProperty] private string _testSummary   = string.Empty;
    /// <summary>
    /// Set by TestRules and by SaveProfileAsync to mark the current TestSummary as a failure
    /// report.
    /// </summary>
    [ObservableProperty] private bool   _testHasFailure;

    /// <summary>
    /// Index of the editor tab; OpenRulesTab selects index 1.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Computed from TestSummary, so it gets no automatic change notification and is raised by the
    /// hook below.
    /// </summary>
    public bool HasTestSummary => !string.IsNullOrWhiteSpace(TestSummary);

    /// <summary>
    /// Raises HasTestSummary each time TestSummary changes, so the summary panel shows and hides
    /// with its text.
    /// </summary>
    partial void OnTestSummaryChanged(string value) => OnPropertyChanged(nameof(HasTestSummary));

    /// <summary>
    /// Switches the editor to the tab at index 1.
    /// </summary>
    [RelayCommand]
    private void OpenRulesTab() => SelectedTabIndex = 1;

    // ===== Option lists for ComboBoxes =====
    public IReadOnlyList<OptionItem<SeparationMethodType>> MethodTypeOptions { get; } =
    [
        new() { Value = SeparationMethodType.Sequential,
                DisplayText = LocalizationService.Instance["SepV.S044"],
                HelpText    = LocalizationService.Instance["SepV.S026"] },
        new() { Value = SeparationMethodType.ContentBoundary,
                DisplayText = LocalizationService.Instance["SepV.S012"],
                HelpText    = LocalizationService.Instance["SepV.S010"] },
        new() { Value = SeparationMethodType.FixedCount,
                DisplayText = LocalizationService.Instance["SepV.S011"],
                HelpText    = LocalizationService.Instance["SepV.S038"] },
        new() { Value = SeparationMethodType.None,
                DisplayText = LocalizationService.Instance["SepV.S039"],
                HelpText    = LocalizationService.Instance["SepV.S052"] }
    ];

    /// <summary>
    /// The first entry of each option list is the fallback used by the constructor and by
    /// LoadFromModel when a stored value matches no entry.
    /// </summary>
    public IReadOnlyList<OptionItem<SeparatorDisposition>> SeparatorDispositionOptions { get; } =
    [
        new() { Value = SeparatorDisposition.Discard,
                DisplayText = LocalizationService.Instance["SepV.S045"],
                HelpText    = LocalizationService.Instance["SepV.S055"] },
        new() { Value = SeparatorDisposition.KeepInNewDoc,
                DisplayText = LocalizationService.Instance["SepV.S031"],
                HelpText    = LocalizationService.Instance["SepV.S027"] },
        new() { Value = SeparatorDisposition.KeepInPreviousDoc,
                DisplayText = LocalizationService.Instance["SepV.S030"],
                HelpText    = LocalizationService.Instance["SepV.S028"] },
        new() { Value = SeparatorDisposition.ContentOnly,
                DisplayText = LocalizationService.Instance["SepV.S053"],
                HelpText    = LocalizationService.Instance["SepV.S056"] }
    ];

    /// <summary>
    /// These string values are written as-is to the entity's ConflictPolicy, and LoadFromModel
    /// matches stored text against them exactly.
    /// </summary>
    public IReadOnlyList<OptionItem<string>> ConflictPolicyOptions { get; } =
    [
        new() { Value = "review",
                DisplayText = LocalizationService.Instance["SepV.S073"],
                HelpText    = LocalizationService.Instance["SepV.S035"] },
        new() { Value = "split_wins",
                DisplayText = LocalizationService.Instance["SepV.S076"],
                HelpText    = LocalizationService.Instance["SepV.S007"] },
        new() { Value = "keep_wins",
                DisplayText = LocalizationService.Instance["SepV.S075"],
                HelpText    = LocalizationService.Instance["SepV.S006"] }
    ];

    /// <summary>
    /// Offered to the rule editors, which store one of these two decisions on each text or barcode
    /// rule.
    /// </summary>
    public IReadOnlyList<OptionItem<SignalDecision>> RuleDecisionOptions { get; } =
    [
        new() { Value = SignalDecision.TreatAsStrongBreak,
                DisplayText = LocalizationService.Instance["SepV.S051"],
                HelpText    = LocalizationService.Instance["SepV.S036"] },
        new() { Value = SignalDecision.TreatAsContent,
                DisplayText = LocalizationService.Instance["SepV.S029"],
                HelpText    = LocalizationService.Instance["SepV.S037"] }
    ];

    /// <summary>
    /// Filled by LoadAsync with active projects only; it must be filled before a profile is loaded
    /// so EditOwnerProject can be resolved.
    /// </summary>
    public ObservableCollection<Project> Projects { get; } = new();

    // ========================================================
    // Presets: curated starting points → user edits → save
    // ========================================================
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQrOnlyPreset))]
    [NotifyPropertyChangedFor(nameof(IsQrAndCodePreset))]
    [NotifyPropertyChangedFor(nameof(IsBlankSeparatorPreset))]
    [NotifyPropertyChangedFor(nameof(IsFixedCountPreset))]
    [NotifyPropertyChangedFor(nameof(IsBarcodePreset))]
    [NotifyPropertyChangedFor(nameof(HasActivePreset))]
    private string _activePresetKey = string.Empty;

    /// <summary>
    /// These flags compare ActivePresetKey with the same key strings used in Presets and in the
    /// ApplyPreset switch, so a renamed key must be changed in all three places.
    /// </summary>
    public bool IsQrOnlyPreset         => ActivePresetKey == "qr-only";
    public bool IsQrAndCodePreset      => ActivePresetKey == "qr-and-code";
    public bool IsBlankSeparatorPreset => ActivePresetKey == "blank-separator";
    public bool IsFixedCountPreset     => ActivePresetKey == "fixed-count";
    public bool IsBarcodePreset        => ActivePresetKey == "barcode";
    /// <summary>
    /// False after LoadFromModel, because it clears the key whenever a profile or the default
    /// template is loaded into the form.
    /// </summary>
    public bool HasActivePreset        => !string.IsNullOrEmpty(ActivePresetKey);

    /// <summary>
    /// Cards shown to the user; ApplyPreset reacts to each Key, and MarkAppliedPreset flags the
    /// chosen instance.
    /// </summary>
    public IReadOnlyList<SeparationPresetItem> Presets { get; } =
    [
        new()
        {
            // Key is the value the ApplyPreset switch and the Is*Preset flags compare against;
            // Title is used in the status message after the preset is applied.
            Key = "qr-only",
            Title = LocalizationService.Instance["SepV.S077"],
            Description = LocalizationService.Instance["SepV.S004"],
            WhenToUse = LocalizationService.Instance["SepV.S023"],
            Icon = "QrCode24"
        },
        new()
        {
            Key = "qr-and-code",
            Title = LocalizationService.Instance["SepV.S078"],
            Description = LocalizationService.Instance["SepV.S050"],
            WhenToUse = LocalizationService.Instance["SepV.S021"],
            Icon = "DocumentText24"
        },
        new()
        {
            Key = "blank-separator",
            Title = LocalizationService.Instance["SepV.S079"],
            Description = LocalizationService.Instance["SepV.S048"],
            WhenToUse = LocalizationService.Instance["SepV.S025"],
            Icon = "DocumentDismiss24"
        },
        new()
        {
            Key = "fixed-count",
            Title = LocalizationService.Instance["SepV.S080"],
            Description = LocalizationService.Instance["SepV.S020"],
            WhenToUse = LocalizationService.Instance["SepV.S022"],
            Icon = "DocumentBulletList24"
        },
        new()
        {
            Key = "barcode",
            Title = LocalizationService.Instance["SepV.S081"],
            Description = LocalizationService.Instance["SepV.S049"],
            WhenToUse = LocalizationService.Instance["SepV.S024"],
            Icon = "BarcodeScanner24"
        }
    ];

    /// <summary>
    /// The license manager is optional, so the view model can be built without licensing, in which
    /// case barcode features are not gated.
    /// </summary>
    public SeparationProfilesViewModel(
        ISeparationProfileRepository profileRepository,
        IProjectRepository projectRepository,
        IServiceScopeFactory scopeFactory,
        LicenseManager? licenseManager = null)
    {
        _profileRepository = profileRepository;
        _projectRepository = projectRepository;
        _scopeFactory      = scopeFactory;
        // A null license manager is stored as is; every read of it in EnsureBarcodeFeatureAllowed
        // goes through ?. first.
        _licenseManager    = licenseManager!;

        // Starts each ComboBox on its first option, so the form has valid selections before any
        // profile is loaded.
        EditMethodType           = MethodTypeOptions[0];
        EditSeparatorDisposition = SeparatorDispositionOptions[0];
        EditConflictPolicy       = ConflictPolicyOptions[0];
    }

    /// <summary>
    /// Returns true when barcode features may be used, otherwise shows the lock reason as status
    /// and in a warning box and returns false.
    /// </summary>
    private bool EnsureBarcodeFeatureAllowed()
    {
        // The ?. makes the result null when no manager exists, and null != false is true; a
        // manager answering true also passes, and only an explicit false falls through.
        if (_licenseManager?.IsFeatureAllowed("Barcode") != false)
            return true;

        // Reached only with a manager present, since a null manager returns above.
        StatusMessage = _licenseManager.GetFeatureLockReason("Barcode");
        MessageBox.Show(StatusMessage, LocalizationService.Instance["SetV.S058"], MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // ========================================================
    // Lifecycle
    // ========================================================
    public async Task LoadAsync()
    {
        // Reloads both lists from the repositories and restores the previous selection when that
        // profile still exists.
        IsLoading = true;
        try
        {
            // Captured before the lists are cleared, because Profiles.Clear() may reset the bound
            // selection.
            var keepId = SelectedProfile?.Id;
            var wasCreatingNew = IsNewProfile;

            // Both queries finish before either list is touched, so a failing query leaves the old
            // lists on screen and goes to the catch.
            var profiles = await _profileRepository.GetAllAsync();
            var projects = await _projectRepository.GetActiveProjectsAsync();

            // The list is rebuilt with new wrapper items, so a caller that holds an old item must
            // select again by id, as the save and duplicate commands do.
            Profiles.Clear();
            foreach (var p in profiles) Profiles.Add(new SeparationProfileListItem(p));

            Projects.Clear();
            foreach (var p in projects) Projects.Add(p);

            // With profiles present, one of them is always selected after a reload, which loads it
            // into the editor.
            if (Profiles.Count > 0)
            {
                // If the kept id is gone, e.g. just deleted, the first profile is selected
                // instead; with no kept id the first is used as well.
                var target = keepId.HasValue
                    ? Profiles.FirstOrDefault(p => p.Id == keepId.Value) ?? Profiles[0]
                    : Profiles[0];
                // Assigning the selection runs OnSelectedProfileChanged, which reloads the form
                // from the stored entity and discards unsaved edits.
                SelectedProfile = target;
            }
            else if (!wasCreatingNew)
            {
                // Prepare a fresh profile for the user to save
                NewProfile();
                // Shown only when the list is empty and the user was not already creating a
                // profile, so an unsaved form is not reset by a reload.
                StatusMessage = LocalizationService.Instance["SepV.S008"];
            }
        }
        catch (Exception ex)
        {
            // A load error only sets a status message; the lists keep whatever state they had when
            // the exception was thrown.
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T002", ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so the loading flag never stays set.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs after SelectedProfile changes and copies the chosen entity into the form.
    /// </summary>
    partial void OnSelectedProfileChanged(SeparationProfileListItem? value)
    {
        // A null selection does nothing here, which lets NewProfile clear the selection without
        // this hook wiping the form it is about to fill.
        if (value == null) return;
        // Any selection leaves new-profile mode, so a later save updates this profile instead of
        // adding one.
        IsNewProfile = false;
        LoadFromModel(value.Profile);
        StatusMessage = LocalizationService.Instance.Format("sepvmI.T001", value.Name);
    }

    /// <summary>
    /// Select a profile and load it into the editor.
    /// </summary>
    [RelayCommand]
    private void SelectProfile(SeparationProfileListItem? item)
    {
        // A null item, e.g. an id lookup that found nothing after a reload, leaves the current
        // selection unchanged.
        if (item is null) return;
        SelectedProfile = item;
    }

    // ========================================================
    // Edit/Save flow
    // ========================================================
    private void LoadFromModel(SeparationProfile p)
    {
        // Copies every entity field into the form. It clears preset highlighting first, since the
        // loaded values no longer come from a preset.
        ClearAppliedPresets();
        EditName        = p.Name;
        EditDescription = p.Description ?? string.Empty;
        EditIsActive    = p.IsActive;
        EditIsDefault   = p.IsDefault;
        // Needs Projects to be filled already; a project id not in the active list gives null
        // here, and the next save would store no project.
        EditOwnerProject = p.ProjectId is { } pid
            ? Projects.FirstOrDefault(x => x.Id == pid)
            : null;

        // A stored method with no matching option falls back to the first option, and the fallback
        // is saved on the next save.
        EditMethodType = MethodTypeOptions.FirstOrDefault(o => o.Value == p.MethodType)
                         ?? MethodTypeOptions[0];
        EditEnableQr          = p.EnableQrSeparator;
        EditEnablePatchCode   = p.EnablePatchCodeSeparator;
        // The plain and structured barcode flags share one toggle; if either was on, both are
        // written as on by the next save.
        EditEnableBarcode     = p.EnableBarcodeSeparator || p.EnableStructuredBarcodeSeparator;
        EditEnableText        = p.EnableTextSeparator;
        EditEnableBlankPage   = p.BlankPageAsSeparator;
        // A stored count above zero means fixed count is on, e.g. 0 gives off with the editor
        // showing 10, and 4 gives on with 4.
        EditEnableFixedCount  = p.FixedPageCount > 0;
        EditBarcodePattern      = p.BarcodeSeparatorPattern ?? string.Empty;
        EditFixedPageCount      = p.FixedPageCount > 0 ? p.FixedPageCount : 10;
        EditSeparatorDisposition = SeparatorDispositionOptions
            .FirstOrDefault(o => o.Value == p.SeparatorDisposition) ?? SeparatorDispositionOptions[0];
        // The stored key is shown as plain text, so it can be copied or printed on a separator
        // sheet.
        EditHmacKey             = p.SeparatorHmacKey ?? string.Empty;

        // A missing or unreadable ROI is null and turns the top band off; a band with H = 0.35
        // shows as 35.0 percent.
        var roi = TryParseRoi(p.SeparatorRoiJson);
        EditUseTopBandRoi   = roi is not null && !roi.IsFullPage;
        // Rounded to one decimal, e.g. 0.3333 becomes 33.3; when the band is off the field shows
        // 35.
        EditTopBandPercent  = roi is not null && !roi.IsFullPage ? Math.Round(roi.H * 100, 1) : 35;

        // Thresholds and limits are copied unchanged; they are normalized only on the way back in
        // SaveToModel.
        EditAutoSplitThreshold = p.AutoSplitThreshold;
        EditAutoKeepThreshold  = p.AutoKeepThreshold;
        EditMinOcrConfidence   = p.MinOcrConfidenceForSignal;
        EditMaxPagesPerDocument = p.MaxPagesPerDocument;
        EditMinPagesPerDocument = p.MinPagesPerDocument;
        EditMinSeparationBetweenBreaks = p.MinSeparationBetweenBreaks;
        EditConflictPolicy = ConflictPolicyOptions
            .FirstOrDefault(o => o.Value == p.ConflictPolicy) ?? ConflictPolicyOptions[0];

        // Blank-page and review settings are also copied unchanged.
        EditBlankPageThreshold        = p.BlankPageThreshold;
        EditBlankPageConsecutiveCount = p.BlankPageConsecutiveCount;
        EditBlankPageDuplexGuard      = p.BlankPageDuplexGuard;
        EditReviewFirstBoundary       = p.ReviewFirstBoundary;
        EditReviewIfPagesExceed       = p.ReviewIfPagesExceed;

        // A null JSON column shows as an empty field, and an empty field is saved back as null.
        EditSoftWeightsJson     = p.SoftSignalWeightsJson ?? string.Empty;
        EditIdentityFieldsJson  = p.IdentityFieldsJson ?? string.Empty;
        EditHardSplitRulesJson  = p.HardSplitRulesJson ?? string.Empty;
        EditHardKeepRulesJson   = p.HardKeepRulesJson ?? string.Empty;

        // Rules are parsed by StructuredTextBreakDetector.ParseRules and wrapped into editable
        // items; rules it does not return do not appear in the list.
        TextRules.Clear();
        foreach (var r in StructuredTextBreakDetector.ParseRules(p.TextBreakRulesJson))
            TextRules.Add(TextRuleItem.FromModel(r));

        BarcodeRules.Clear();
        // ParseBarcodeRules returns an empty list on bad JSON, so a corrupt column shows no rules
        // and is saved as null on the next save.
        foreach (var r in ParseBarcodeRules(p.StructuredBarcodeRulesJson))
            BarcodeRules.Add(BarcodeRuleItem.FromModel(r));

        // Selects the first rule of each kind, or null when the collection is empty.
        SelectedTextRule    = TextRules.FirstOrDefault();
        SelectedBarcodeRule = BarcodeRules.FirstOrDefault();
    }

    /// <summary>
    /// Writes every form field onto the given entity, with trimming and minimums applied. It does
    /// not set Id, CreatedAt or ProfileVersion, which lets it serve both the real update and the
    /// scratch entity used for validation.
    /// </summary>
    private void SaveToModel(SeparationProfile p)
    {
        // A blank name is replaced by a localized default, so a profile is never stored with an
        // empty name.
        p.Name                            = string.IsNullOrWhiteSpace(EditName) ? LocalizationService.Instance["SepV.S017"] : EditName.Trim();
        p.Description                     = string.IsNullOrWhiteSpace(EditDescription) ? null : EditDescription.Trim();
        p.IsActive                        = EditIsActive;
        p.IsDefault                       = EditIsDefault;
        p.ProjectId                       = EditOwnerProject?.Id;

        // A null method selection saves as Sequential.
        p.MethodType                      = EditMethodType?.Value ?? SeparationMethodType.Sequential;
        p.EnableQrSeparator               = EditEnableQr;
        p.EnablePatchCodeSeparator         = EditEnablePatchCode;
        p.EnableBarcodeSeparator            = EditEnableBarcode;
        // Both barcode flags follow the single toggle.
        p.EnableStructuredBarcodeSeparator  = EditEnableBarcode;
        p.EnableTextSeparator               = EditEnableText;
        p.BlankPageAsSeparator              = EditEnableBlankPage;
        // With fixed count on, 0 or a negative count is stored as 1; with it off, 0 is stored,
        // which LoadFromModel reads as off.
        p.FixedPageCount                    = EditEnableFixedCount ? Math.Max(1, EditFixedPageCount) : 0;
        // Blank values become null and other values are trimmed.
        p.BarcodeSeparatorPattern          = string.IsNullOrWhiteSpace(EditBarcodePattern) ? null : EditBarcodePattern.Trim();
        p.SeparatorDisposition             = EditSeparatorDisposition?.Value ?? SeparatorDisposition.Discard;
        // Blank becomes null; for an existing profile SaveProfileAsync then restores the previous
        // key.
        p.SeparatorHmacKey                 = string.IsNullOrWhiteSpace(EditHmacKey) ? null : EditHmacKey.Trim();

        // Serialized with camelCase names and read back case-insensitively by TryParseRoi. For
        // example 35 percent becomes a 0.35 band, 2 is clamped up to 0.05 and 150 down to 1.0.
        p.SeparatorRoiJson = JsonSerializer.Serialize(
            EditUseTopBandRoi
                ? RegionOfInterest.TopBand(Math.Clamp(EditTopBandPercent / 100.0, 0.05, 1.0))
                : RegionOfInterest.FullPage(),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        p.AutoSplitThreshold                = EditAutoSplitThreshold;
        p.AutoKeepThreshold                 = EditAutoKeepThreshold;
        p.MinOcrConfidenceForSignal         = EditMinOcrConfidence;
        // Maximum pages is floored at 0 and the two minimums at 1, e.g. a minimum of 0 pages is
        // stored as 1.
        p.MaxPagesPerDocument               = Math.Max(0, EditMaxPagesPerDocument);
        p.MinPagesPerDocument               = Math.Max(1, EditMinPagesPerDocument);
        p.MinSeparationBetweenBreaks        = Math.Max(1, EditMinSeparationBetweenBreaks);
        // A null conflict selection saves as "review", the same as the first option.
        p.ConflictPolicy                    = EditConflictPolicy?.Value ?? "review";

        p.BlankPageThreshold                = EditBlankPageThreshold;
        // A consecutive-blank count below 1 is stored as 1.
        p.BlankPageConsecutiveCount         = Math.Max(1, EditBlankPageConsecutiveCount);
        p.BlankPageDuplexGuard              = EditBlankPageDuplexGuard;
        p.ReviewFirstBoundary               = EditReviewFirstBoundary;
        p.ReviewIfPagesExceed               = Math.Max(0, EditReviewIfPagesExceed);

        // Blank advanced JSON becomes null; other text is trimmed but not checked for valid JSON
        // here.
        p.SoftSignalWeightsJson             = Nullify(EditSoftWeightsJson);
        p.IdentityFieldsJson                = Nullify(EditIdentityFieldsJson);
        p.HardSplitRulesJson                = Nullify(EditHardSplitRulesJson);
        p.HardKeepRulesJson                 = Nullify(EditHardKeepRulesJson);

        // Each item is converted back to its rule model in the current list order.
        var textRules = TextRules.Select(r => r.ToModel()).ToList();
        // An empty list is stored as null rather than "[]", and the parsers read null back as no
        // rules.
        p.TextBreakRulesJson = textRules.Count > 0
            ? JsonSerializer.Serialize(textRules, RuleJsonOptions)
            : null;

        var barcodeRules = BarcodeRules.Select(r => r.ToModel()).ToList();
        p.StructuredBarcodeRulesJson = barcodeRules.Count > 0
            ? JsonSerializer.Serialize(barcodeRules, RuleJsonOptions)
            : null;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, otherwise the trimmed text.
    /// </summary>
    private static string? Nullify(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Any empty or unparsable JSON gives null, which LoadFromModel treats as no top band.
    /// </summary>
    private static RegionOfInterest? TryParseRoi(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<RegionOfInterest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    /// <summary>
    /// Never returns null: empty input, a null result or a parse error all give an empty list.
    /// </summary>
    private static List<BarcodeBreakRule> ParseBarcodeRules(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<List<BarcodeBreakRule>>(json, RuleJsonOptions) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Validates the current form by writing it into a new, unsaved entity, so checking never
    /// changes the stored or tracked profile.
    /// </summary>
    public ProfileValidationResult CheckConfiguration()
    {
        var p = new SeparationProfile();
        SaveToModel(p);
        return SeparationProfileValidator.Check(p);
    }

    /// <summary>
    /// Returns only the errors, each prefixed with a bullet; warnings are left out.
    /// </summary>
    public List<string> Validate()
        => CheckConfiguration().Errors.Select(e => "• " + e).ToList();

    // ========================================================
    // Commands
    // ========================================================
    [RelayCommand]
    private void NewProfile()
    {
        // Clearing the selection first keeps OnSelectedProfileChanged from reloading the form,
        // since it returns early on null.
        SelectedProfile = null;
        IsNewProfile    = true;
        // Starts from the resolver's project default profile, then replaces the name, default flag
        // and project that should not carry over.
        var defaults = SeparationProfileResolver.CreateProjectDefaultProfile(LocalizationService.Instance["SepV.S003"]);
        LoadFromModel(defaults);
        EditName            = LocalizationService.Instance["SepV.S018"];
        // A new profile never starts as the default; that is set only through SetAsDefaultAsync.
        EditIsDefault       = false;
        EditOwnerProject    = null;
        StatusMessage       = LocalizationService.Instance["SepV.S065"];
    }

    [RelayCommand]
    private async Task DuplicateProfileAsync()
    {
        // Does nothing when no profile is selected.
        if (SelectedProfile == null) return;
        try
        {
            // The repository creates the copy; the name, default flag and active flag are then
            // changed and stored with a second call.
            var clone = await _profileRepository.CreateNewVersionAsync(SelectedProfile.Profile, LocalizationService.Instance["SepV.S005"]);
            clone.Name      = LocalizationService.Instance.Format("sepvmI.T003", SelectedProfile.Name);
            // The copy is not the default even when the source is, and it is always active.
            clone.IsDefault = false;
            clone.IsActive  = true;
            await _profileRepository.UpdateAsync(clone);
            // The list is reloaded before selecting, because the copy only appears in Profiles
            // after LoadAsync.
            await LoadAsync();
            // Selects the copy by id; if it is not found, the selection that LoadAsync restored
            // stays in place.
            SelectProfile(Profiles.FirstOrDefault(p => p.Id == clone.Id));
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T004", clone.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T005", ex.Message);
        }
    }

    /// <summary>
    /// Saves the form. It checks the license first, then validates, then adds a new profile or
    /// updates the existing one, and reports the result through StatusMessage and TestSummary.
    /// </summary>
    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // License gate: barcode/QR separation requires the barcode feature.
        if ((EditEnableQr || EditEnablePatchCode || EditEnableBarcode || BarcodeRules.Count > 0)
            && !EnsureBarcodeFeatureAllowed())
            return;

        // Validation runs on a scratch copy, so an invalid form leaves the database and the
        // tracked entity untouched.
        var check = CheckConfiguration();
        if (!check.IsValid)
        {
            // Errors are listed one per line with bullets, and warnings are appended below them.
            TestSummary = string.Join("\n",
                check.Errors.Select(e => "• " + e));
            if (check.HasWarnings)
                TestSummary += LocalizationService.Instance["sv2.X03"]
                             + string.Join("\n", check.Warnings.Select(w => "  ⚠ " + w));
            TestHasFailure = true;
            // The error count is put into the status text, e.g. three errors report 3.
            StatusMessage  = LocalizationService.Instance.Format("sepvmI.T006", check.Errors.Count);
            return;
        }

        try
        {
            string savedName;
            // An unsaved form, or one with no selection, is added as a new row instead of
            // updating.
            if (IsNewProfile || SelectedProfile == null)
            {
                // Brand-new profiles always land at version 1.
                var p = new SeparationProfile { ProfileVersion = 1 };
                // Fields are written onto the new entity before it is added.
                SaveToModel(p);
                // The returned entity carries the new id, which is used to select the new profile
                // after the reload.
                var saved = await _profileRepository.AddAsync(p);
                savedName = saved.Name;
                await LoadAsync();
                // Falls back to the first profile if the new one is not found after the reload.
                SelectedProfile = Profiles.FirstOrDefault(x => x.Id == saved.Id)
                                  ?? Profiles.FirstOrDefault();
            }
            else
            {
                // Load a fresh tracked entity, preserve identity, and apply edits.
                var tracked = await _profileRepository.GetByIdAsync(SelectedProfile.Id);
                // The profile may have been deleted since it was listed; in that case nothing is
                // written.
                if (tracked is null)
                {
                    StatusMessage = LocalizationService.Instance["SepV.S040"];
                    return;
                }

                // These values are captured before SaveToModel changes the entity, so they can be
                // restored or compared afterwards.
                var id         = tracked.Id;
                var prevVer    = tracked.ProfileVersion;
                var prevHmac   = tracked.SeparatorHmacKey;
                var createdAt  = tracked.CreatedAt;

                // The snapshot taken before the edit is compared with one taken after it to decide
                // whether the version changes.
                var before = VersionedSnapshot.Capture(tracked);
                SaveToModel(tracked);

                // Restore identity columns (SaveToModel doesn't touch them, but be explicit)
                tracked.Id            = id;
                // Id and CreatedAt are written back to their captured values after SaveToModel.
                tracked.CreatedAt     = createdAt;

                // If the user actually changed any of the fields that influence
                // how this profile separates pages, bump the version.
                var contentChanged = before != VersionedSnapshot.Capture(tracked);
                // Record equality compares every snapshot field, e.g. version 3 becomes 4 after a
                // threshold change, and stays 3 after a change only to the name.
                tracked.ProfileVersion = contentChanged ? prevVer + 1 : prevVer;

                // Restore the prior HMAC key if the user didn't type a new one.
                if (string.IsNullOrWhiteSpace(tracked.SeparatorHmacKey))
                    tracked.SeparatorHmacKey = prevHmac;

                // Only this single entity is updated.
                await _profileRepository.UpdateAsync(tracked);

                // The id is kept in a local before LoadAsync, because the reload replaces the list
                // items.
                var savedId   = tracked.Id;
                savedName = tracked.Name;
                await LoadAsync();
                SelectedProfile = Profiles.FirstOrDefault(p => p.Id == savedId)
                                  ?? Profiles.FirstOrDefault();

                // The status message includes the new version number only when the version was
                // raised.
                if (contentChanged)
                    StatusMessage = LocalizationService.Instance.Format("sepvmI.T007", savedName, tracked.ProfileVersion);
                else
                    StatusMessage = LocalizationService.Instance.Format("sepvmI.T008", savedName);
                // Warnings do not block saving; they are shown after a successful save.
                if (check.HasWarnings)
                    TestSummary = LocalizationService.Instance["sv2.X01"] + string.Join("\n", check.Warnings.Select(w => "  ⚠ " + w));
                else
                    TestSummary = string.Empty;
                TestHasFailure = false;
                // Returns early so the update path skips the new-profile messages below.
                return;
            }

            // Reached only on the new-profile path.
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T009", savedName);
            if (check.HasWarnings)
                TestSummary = LocalizationService.Instance["sv2.X01"] + string.Join("\n", check.Warnings.Select(w => "  ⚠ " + w));
            else
                TestSummary = string.Empty;
            TestHasFailure = false;
        }
        catch (Exception ex)
        {
            // A repository exception only sets the status; the form keeps the user's edits.
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T010", ex.Message);
        }
    }

    /// <summary>
    /// Holds the fields whose change raises ProfileVersion; fields such as name, description,
    /// method type, ROI, HMAC key and the advanced JSON are not part of it, so changing them alone
    /// keeps the version.
    /// </summary>
    private sealed record VersionedSnapshot(
        bool Qr, bool Barcode, bool Patch, bool Text, bool Blank, int FixedCount,
        double AutoSplit, double AutoKeep, int MaxPages, int MinPages,
        string? TextRules, string? BarcodeRules, string? Pattern, string? Conflict,
        int BlankThreshold, int BlankConsecutive, bool BlankDuplexGuard)
    {
        /// <summary>
        /// Builds the snapshot from the entity, with values in the same order as the record's
        /// parameters.
        /// </summary>
        public static VersionedSnapshot Capture(SeparationProfile p) => new(
            p.EnableQrSeparator, p.EnableBarcodeSeparator, p.EnablePatchCodeSeparator,
            p.EnableTextSeparator, p.BlankPageAsSeparator, p.FixedPageCount,
            p.AutoSplitThreshold, p.AutoKeepThreshold,
            p.MaxPagesPerDocument, p.MinPagesPerDocument,
            p.TextBreakRulesJson, p.StructuredBarcodeRulesJson, p.BarcodeSeparatorPattern,
            p.ConflictPolicy, p.BlankPageThreshold, p.BlankPageConsecutiveCount, p.BlankPageDuplexGuard);
    }

    /// <summary>
    /// Deletes the selected profile only if it is not the default, no batch uses it, and the user
    /// confirms.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteProfile))]
    private async Task DeleteProfileAsync()
    {
        // The default check is repeated here because the command can also be run without its
        // CanExecute being checked.
        if (SelectedProfile == null) return;
        if (IsSelectedProfileDefault)
        {
            StatusMessage = LocalizationService.Instance["Sep.S149"];
            return;
        }
        // Counts batches that reference this profile id, using a fresh database scope.
        int batchUsage;
        try
        {
            // The scope and its context are disposed when this block ends.
            using var scope = _scopeFactory.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            batchUsage = await ctx.Batches.CountAsync(b => b.SeparationProfileId == SelectedProfile.Id);
        }
        catch { batchUsage = 0; }

        // A profile used by any batch is not deleted; the status shows the count, e.g. 2 batches.
        if (batchUsage > 0)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T011", batchUsage) + LocalizationService.Instance["SepV.S032"];
            return;
        }

        // Only OK continues; Cancel or closing the box stops here.
        if (MessageBox.Show(LocalizationService.Instance.Format("sepvmI.T012", SelectedProfile.Name) + LocalizationService.Instance["SepV.S015"],
            LocalizationService.Instance["SepV.S057"], MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK)
            return;

        try
        {
            // The selection is cleared before reloading, so LoadAsync selects the first remaining
            // profile instead of the deleted id.
            await _profileRepository.DeleteAsync(SelectedProfile.Id);
            SelectedProfile = null;
            await LoadAsync();
            StatusMessage = LocalizationService.Instance["SepV.S072"];
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T013", ex.Message);
        }
    }

    /// <summary>
    /// Makes the selected profile the only one this method marks as default.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSetAsDefault))]
    private async Task SetAsDefaultAsync()
    {
        // Does nothing without a selection, and only reports a status when the profile is already
        // the default.
        if (SelectedProfile == null) return;
        if (IsSelectedProfileDefault)
        {
            StatusMessage = LocalizationService.Instance["Sep.S148"];
            return;
        }
        try
        {
            // Clears the flag on every profile that has it before setting it on the target, each
            // with its own update call.
            var all = await _profileRepository.GetAllAsync();
            foreach (var p in all.Where(p => p.IsDefault))
            {
                p.IsDefault = false;
                await _profileRepository.UpdateAsync(p);
            }
            // The target is fetched again by id, so its changes are made on a current entity.
            var target = await _profileRepository.GetByIdAsync(SelectedProfile.Id);
            if (target == null) return;
            target.IsDefault = true;
            // A default profile is also made active.
            target.IsActive  = true;
            await _profileRepository.UpdateAsync(target);
            // Reloads the list so every item shows its new default flag, then selects the target
            // again.
            await LoadAsync();
            SelectProfile(Profiles.FirstOrDefault(p => p.Id == target.Id));
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T014", target.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T015", ex.Message);
        }
    }

    /// <summary>Whether the currently selected profile is the default.</summary>
    public bool IsSelectedProfileDefault => SelectedProfile?.Profile.IsDefault ?? false;
    /// <summary>
    /// Both commands need a selection that is not already the default; SelectedProfile's attributes
    /// re-raise these values and the commands' CanExecute.
    /// </summary>
    public bool CanSetAsDefault          => SelectedProfile is not null && !IsSelectedProfileDefault;
    public bool CanDeleteProfile         => SelectedProfile is not null && !IsSelectedProfileDefault;

    /// <summary>
    /// Button text depends only on whether the selected profile is already the default.
    /// </summary>
    public string SetDefaultButtonText => IsSelectedProfileDefault
        ? LocalizationService.Instance["Sep.S148"]
        : LocalizationService.Instance["Sep.S130"];

    /// <summary>Cannot change the IsDefault flag of profiles that are already default.</summary>
    public bool CanEditDefaultFlag => !IsSelectedProfileDefault;

    /// <summary>
    /// Makes the selected profile the default separation profile of the project chosen in the form,
    /// writing to the project rather than to the profile.
    /// </summary>
    [RelayCommand]
    private async Task AssignToProjectAsync()
    {
        // Needs both a saved profile and a chosen project.
        if (SelectedProfile == null || EditOwnerProject == null)
        {
            StatusMessage = LocalizationService.Instance["SepV.S014"];
            return;
        }
        try
        {
            // The project is fetched again by id; if it no longer exists, nothing happens and no
            // status is set.
            var project = await _projectRepository.GetByIdAsync(EditOwnerProject.Id);
            if (project is null) return;
            // Stores the selected profile's stored id, so unsaved form edits do not matter here.
            project.DefaultSeparationProfileId = SelectedProfile.Id;
            await _projectRepository.UpdateAsync(project);
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T016", SelectedProfile.Name, project.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T017", ex.Message);
        }
    }

    /// <summary>
    /// Replaces the form's key with a newly generated one; it is stored only when the profile is
    /// saved.
    /// </summary>
    [RelayCommand]
    private void GenerateHmacKey()
    {
        EditHmacKey   = SeparationProfileResolver.GenerateSeparatorHmacKey();
        StatusMessage = LocalizationService.Instance["SepV.S068"];
    }

    // ========================================================
    // PRESETS: curated starting points the user can customize.
    // ========================================================

    [RelayCommand]
    private void ApplyPreset(SeparationPresetItem? preset)
    {
        // Resets the source toggles and rules, then sets the values for the chosen preset; names,
        // thresholds and other fields already in the form are kept.
        if (preset is null) return;

        // The is-pattern binds before &&, so the license check runs only for the three
        // barcode-based presets.
        if (preset.Key is "qr-only" or "qr-and-code" or "barcode" && !EnsureBarcodeFeatureAllowed())
            return;

        // Reset transient toggles before applying the preset so the preset
        // is a true "fresh" profile rather than a mix with the current form state.
        EditEnableQr        = false;
        EditEnablePatchCode = false;
        EditEnableBarcode   = false;
        EditEnableText      = false;
        EditEnableBlankPage = false;
        EditEnableFixedCount = false;
        // Rules are cleared even for presets that add none, so a preset never keeps rules from the
        // earlier form.
        TextRules.Clear();
        BarcodeRules.Clear();

        // A key not listed here leaves every source off, but the preset is still marked as applied
        // below.
        switch (preset.Key)
        {
            case "qr-only":
                EditEnableQr = true;
                // Each case also picks a method type option; First throws if that option is
                // missing from MethodTypeOptions.
                EditMethodType = MethodTypeOptions.First(o => o.Value == SeparationMethodType.ContentBoundary);
                break;

            case "qr-and-code":
                EditEnableQr        = true;
                EditEnableText      = true;
                // Besides QR, this preset turns on text separation and copies the text rules of a
                // resolver-built default profile.
                EditMethodType      = MethodTypeOptions.First(o => o.Value == SeparationMethodType.Sequential);
                // Seed text rules from the project default profile.
                foreach (var r in StructuredTextBreakDetector.ParseRules(
                    SeparationProfileResolver.CreateProjectDefaultProfile("x").TextBreakRulesJson))
                    TextRules.Add(TextRuleItem.FromModel(r));
                // The profile name passed to the resolver is not used; only the text rules are
                // taken from it.
                break;

            case "blank-separator":
                // Sets the blank-page threshold, count and duplex guard to the same values as the
                // field defaults.
                EditEnableBlankPage            = true;
                EditBlankPageThreshold         = 97;
                EditBlankPageConsecutiveCount  = 1;
                EditBlankPageDuplexGuard       = true;
                EditMethodType                 = MethodTypeOptions.First(o => o.Value == SeparationMethodType.FixedCount);
                break;

            case "fixed-count":
                EditEnableFixedCount  = true;
                // Four pages per document; SaveToModel keeps it because it is at least 1.
                EditFixedPageCount    = 4;
                EditMethodType        = MethodTypeOptions.First(o => o.Value == SeparationMethodType.FixedCount);
                break;

            case "barcode":
                EditEnableBarcode     = true;
                // Sets a simple pattern and also adds one rule whose named group captures the code
                // after the prefix.
                EditBarcodePattern    = @"^SEP\|";
                // Seed a single barcode rule that matches the "SEP|..." format.
                BarcodeRules.Add(BarcodeRuleItem.FromModel(new BarcodeBreakRule
                {
                    Name          = LocalizationService.Instance["SepV.S047"],
                    Pattern       = @"^SEP\|(?<code>[\w\-]+)",
                    Decision      = SignalDecision.TreatAsStrongBreak,
                    CodeGroupName = "code",
                    Priority      = 100,
                    KeepPageInDocument = false
                }));
                // The barcode preset uses the Sequential method.
                EditMethodType        = MethodTypeOptions.First(o => o.Value == SeparationMethodType.Sequential);
                break;
        }

        // Points the selections at the first rule, or null when the preset added none.
        SelectedTextRule    = TextRules.FirstOrDefault();
        SelectedBarcodeRule = BarcodeRules.FirstOrDefault();
        StatusMessage       = LocalizationService.Instance.Format("sepvmI.T018", preset.Title);
        // Called last, so the preset card is highlighted only after every value has been set.
        MarkAppliedPreset(preset);
    }

    /// <summary>
    /// ReferenceEquals marks only the exact instance passed in, so at most one card in Presets is
    /// flagged by this call.
    /// </summary>
    private void MarkAppliedPreset(SeparationPresetItem preset)
    {
        ActivePresetKey = preset.Key;
        foreach (var p in Presets)
            p.IsApplied = ReferenceEquals(p, preset);
    }

    /// <summary>
    /// Removes every highlight; LoadFromModel calls this, so loading a profile or the default
    /// template clears the preset state.
    /// </summary>
    private void ClearAppliedPresets()
    {
        ActivePresetKey = string.Empty;
        foreach (var p in Presets)
            p.IsApplied = false;
    }

    [RelayCommand]
    private void AddTextRule()
    {
        // Adds a rule with a sample pattern; the name number is the new count, e.g. the third rule
        // gets 3, and its priority is 100 minus the previous count, i.e. 98.
        var n = new TextRuleItem
        {
            Name        = LocalizationService.Instance.Format("sepvmI.T019", TextRules.Count + 1),
            Pattern     = @"^\s*MA\s*HO\s*SO\s*[:#\-]?\s*(?<code>[A-Z0-9][A-Z0-9._/\-]{3,})",
            Priority    = 100 - TextRules.Count,
            Decision    = SignalDecision.TreatAsStrongBreak,
            MinOcrConfidence = 55,
            UseTopBand  = true,
            TopBandPercent = 28
        };
        // The new rule is selected so it opens in the editor.
        TextRules.Add(n);
        SelectedTextRule = n;
        // Adding a rule also turns text separation on, so it takes effect without another toggle.
        EditEnableText = true;
        StatusMessage = LocalizationService.Instance["SepV.S070"];
    }

    [RelayCommand]
    private void RemoveTextRule(TextRuleItem? rule)
    {
        // Uses the rule passed by the command, or the selected rule; with neither, nothing is
        // removed.
        var target = rule ?? SelectedTextRule;
        if (target == null) return;
        TextRules.Remove(target);
        // Selection moves to the first remaining rule, or null if none is left.
        SelectedTextRule = TextRules.FirstOrDefault();
    }

    [RelayCommand]
    private void AddBarcodeRule()
    {
        // Adding a barcode rule is gated by the license, unlike removing one.
        if (!EnsureBarcodeFeatureAllowed())
            return;
        // Name number and priority follow the same rule as text rules, e.g. a second rule gets 2
        // and priority 99.
        var n = new BarcodeRuleItem
        {
            Name          = LocalizationService.Instance.Format("sepvmI.T020", BarcodeRules.Count + 1),
            Pattern       = @"^SEP\|(?<code>[\w\-]+)",
            Priority      = 100 - BarcodeRules.Count,
            Decision      = SignalDecision.TreatAsStrongBreak,
            CodeGroupName = "code"
        };
        BarcodeRules.Add(n);
        SelectedBarcodeRule = n;
        // Turns barcode separation on together with the new rule.
        EditEnableBarcode = true;
        StatusMessage = LocalizationService.Instance["SepV.S069"];
    }

    [RelayCommand]
    private void RemoveBarcodeRule(BarcodeRuleItem? rule)
    {
        var target = rule ?? SelectedBarcodeRule;
        if (target == null) return;
        BarcodeRules.Remove(target);
        SelectedBarcodeRule = BarcodeRules.FirstOrDefault();
    }

    // ========================================================
    // Tester
    // ========================================================

    [RelayCommand]
    private void TestRules()
    {
        // Tests every rule against the sample inputs and collects the report lines that become
        // TestSummary; fail marks the report as a failure.
        var lines = new List<string>();
        var fail  = false;

        // ----- Text rules: every rule must compile and is tried on the sample -----
        var textRuleHits = 0;
        // With no text rules, a single note line is added and no text rule is tested.
        if (TextRules.Count == 0)
        {
            lines.Add(LocalizationService.Instance["SepV.S046"]);
        }
        else
        {
            lines.Add(LocalizationService.Instance["SepV.S083"]);
            foreach (var r in TextRules)
            {
                // Each item is converted to its model, so the test uses the values currently in
                // the form.
                var model = r.ToModel();
                TextBreakMatch? match;
                // Errors thrown by the matcher, such as an invalid pattern, are caught per rule,
                // marked on that rule and counted as a failure, and testing continues with the
                // next rule.
                try { match = StructuredTextBreakDetector.TryMatch(model, SampleText, 100); }
                catch (Exception ex)
                {
                    r.TestResult = LocalizationService.Instance.Format("sepvmI.T021", ex.Message);
                    r.TestPassed = false;
                    fail = true;
                    lines.Add(LocalizationService.Instance.Format("sepvmI.T022", r.Name, ex.Message));
                    continue;
                }

                // A null match means the rule did not apply to the sample; that does not count as
                // a failure by itself.
                if (match is not null)
                {
                    textRuleHits++;
                    r.TestPassed = true;
                    // Shows the extracted code if one was captured, otherwise a generic matched
                    // text.
                    r.TestResult = match.Code != null ? LocalizationService.Instance.Format("sepvmI.T023", match.Code) : LocalizationService.Instance["SepV.S034"];
                    lines.Add($"  ✔ {r.Name}: {r.TestResult}");
                    if (!string.IsNullOrEmpty(match.DocumentType))
                        lines.Add(LocalizationService.Instance.Format("sepvmI.T024", match.DocumentType));
                }
                else
                {
                    r.TestPassed = false;
                    r.TestResult = LocalizationService.Instance["SepV.S061"];
                    lines.Add(LocalizationService.Instance.Format("sepvmI.T025", r.Name));
                }
            }
        }

        // ----- Barcode rules -----
        var barcodeRuleHits = 0;
        // Barcode rules are tested only when some exist; no note line is added when the list is
        // empty.
        if (BarcodeRules.Count > 0)
        {
            lines.Add("");
            lines.Add(LocalizationService.Instance["SepV.S082"]);
            // One synthetic barcode is built from SampleBarcode with format CODE_128 and used for
            // every rule.
            var fakeBarcode = new BarcodeResult { Value = SampleBarcode, Format = "CODE_128" };
            foreach (var r in BarcodeRules)
            {
                // Each rule is matched alone, so one rule's result does not hide another's.
                var rules = new[] { r.ToModel() };
                var matches = BarcodeBreakRules.Match(rules, new[] { fakeBarcode });
                // Any match counts as a pass, and the first match's code is reported.
                if (matches.Count > 0)
                {
                    barcodeRuleHits++;
                    r.TestPassed = true;
                    r.TestResult = LocalizationService.Instance.Format("sepvmI.T026", matches[0].Code);
                    lines.Add($"  ✔ {r.Name}: {r.TestResult}");
                }
                else
                {
                    r.TestPassed = false;
                    r.TestResult = LocalizationService.Instance["SepV.S061"];
                    lines.Add(LocalizationService.Instance.Format("sepvmI.T027", r.Name));
                }
            }
        }

        // ----- Only flag a hard failure when NO detector produced any match -----
        var anyTextRulesConfigured   = TextRules.Count    > 0;
        var anyBarcodeRulesConfigured = BarcodeRules.Count > 0;
        // Text and barcode hits are added up, e.g. one text hit and no barcode hits still counts
        // as a match.
        var anyMatch = textRuleHits > 0 || barcodeRuleHits > 0;

        // ----- Other settings sanity checks -----
        lines.Add("");
        // Rules that exist but all missed count as a failure, unless an error has already set
        // fail. For example, two text rules with zero hits and no errors add three hint lines.
        if ((anyTextRulesConfigured || anyBarcodeRulesConfigured) && !anyMatch && !fail)
        {
            lines.Add(LocalizationService.Instance["SepV.S086"]);
            lines.Add(LocalizationService.Instance["SepV.S001"]);
            lines.Add(LocalizationService.Instance["SepV.S002"]);
            fail = true;
        }
        else if (anyMatch)
        {
            // Reports the total hits, e.g. 1 text hit plus 2 barcode hits gives 3.
            lines.Add(LocalizationService.Instance.Format("sepvmI.T028", textRuleHits + barcodeRuleHits));
        }

        // Barcode separation with neither rules nor a pattern is a failure.
        if (EditEnableBarcode && BarcodeRules.Count == 0 && string.IsNullOrWhiteSpace(EditBarcodePattern))
        {
            lines.Add(LocalizationService.Instance["SepV.S084"]);
            fail = true;
        }
        // Text separation with no text rules is a failure.
        if (EditEnableText && TextRules.Count == 0)
        {
            lines.Add(LocalizationService.Instance["SepV.S085"]);
            fail = true;
        }
        if (EditUseTopBandRoi)
        {
            // A band outside 5–60 percent only adds a note and does not set fail.
            if (EditTopBandPercent < 5 || EditTopBandPercent > 60)
                lines.Add(LocalizationService.Instance.Format("sepvmI.T029", EditTopBandPercent));
        }

        // Also surface the structural validator's warnings so users see them in one place.
        var validation = CheckConfiguration();
        // Validator warnings are added at the end of the report; its errors are not listed here.
        if (validation.HasWarnings)
        {
            lines.Add("");
            lines.Add(LocalizationService.Instance["SepV.S016"]);
            foreach (var w in validation.Warnings) lines.Add("  ⚠ " + w);
        }

        // The flag and the summary are set together, after all checks, so the view never shows a
        // partial report.
        TestHasFailure = fail;
        TestSummary    = string.Join("\n", lines);
        // Failure wins over success; with no failure, the status depends on whether any rule
        // matched.
        StatusMessage  = fail
            ? LocalizationService.Instance["SepV.S041"]
            : anyMatch ? LocalizationService.Instance["SepV.S042"] : LocalizationService.Instance["SepV.S043"];
    }

    /// <summary>
    /// Loads the newest stored quick OCR text into SampleText for testing text rules.
    /// </summary>
    [RelayCommand]
    private async Task LoadSampleFromLatestSessionAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Only pages with non-empty quick OCR text are considered, newest by CreatedAt first,
            // and only the text column is read.
            var sample = await ctx.RawPages
                .Where(p => p.QuickOcrText != null && p.QuickOcrText != string.Empty)
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => p.QuickOcrText!)
                .FirstOrDefaultAsync();

            // A whitespace-only result is also treated as no sample, and SampleText is left
            // unchanged.
            if (string.IsNullOrWhiteSpace(sample))
            {
                StatusMessage = LocalizationService.Instance["SepV.S009"];
                return;
            }

            SampleText    = sample;
            StatusMessage = LocalizationService.Instance["SepV.S066"];
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T030", ex.Message);
        }
    }

    // ========================================================
    // Printable separator sheet
    // ========================================================
    [RelayCommand]
    private async Task CreateSeparatorSheetAsync()
    {
        // Renders a printable separator sheet for the form's project and first text rule's
        // document type, and shows it in Explorer.
        if (!EnsureBarcodeFeatureAllowed())
            return;

        try
        {
            // Without a key one is generated into the form first; it is kept only when the profile
            // is saved afterwards.
            if (string.IsNullOrWhiteSpace(EditHmacKey))
            {
                EditHmacKey   = SeparationProfileResolver.GenerateSeparatorHmacKey();
                StatusMessage = LocalizationService.Instance["SepV.S071"];
            }
            // Without an owner project the sheet uses "GLOBAL" as its project code.
            var projectCode = EditOwnerProject?.Code ?? "GLOBAL";
            // The document type comes from the first text rule, with a literal fallback when there
            // are no rules or the rule has none.
            var docType     = TextRules.FirstOrDefault()?.DocumentType ?? "HO_SO";

            // Sheets are grouped in one folder per project code under the application data root;
            // CreateDirectory does nothing if the folder already exists.
            var dir = Path.Combine(RenreLin.Shared.AppPaths.DataRoot, "separator-sheets", projectCode);
            Directory.CreateDirectory(dir);
            // The file name depends only on project code and document type, so the same pair
            // always gives the same path.
            var path = Path.Combine(dir, $"separator_{projectCode}_{docType}.png");

            // Signs the sheet with the current form key, which may not match the stored key until
            // the profile is saved.
            var request = new SeparatorSheetRequest
            {
                ProjectCode   = projectCode,
                Action        = SeparatorAction.KeepNextPage,
                DocumentType  = docType,
                HmacKey       = EditHmacKey,
                Title         = LocalizationService.Instance.Format("sepvmI.T031", EditName),
                Instructions  = LocalizationService.Instance["SepV.S074"] + LocalizationService.Instance["SepV.S033"],
                CopiesPerPage = 1
            };

            // The status shows the path only after rendering succeeds.
            await SeparatorSheetRenderer.RenderToFileAsync(request, path);
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T032", path);

            // Opening Explorer is extra; if it fails, the sheet has already been written and the
            // success message stays.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName        = "explorer.exe",
                    Arguments       = $"/select,\"{path}\"",
                    UseShellExecute = true
                });
            }
            catch { /* Explorer not available; ignore */ }
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T033", ex.Message);
        }
    }

    /// <summary>
    /// Copies the current form key to the clipboard; a blank key is not copied.
    /// </summary>
    [RelayCommand]
    private void CopyHmacKey()
    {
        if (string.IsNullOrWhiteSpace(EditHmacKey)) return;
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // errors are reported in the status.
            System.Windows.Clipboard.SetText(EditHmacKey);
            StatusMessage = LocalizationService.Instance["SepV.S067"];
        }
        catch (Exception ex)
        {
            StatusMessage = LocalizationService.Instance.Format("sepvmI.T034", ex.Message);
        }
    }

    /// <summary>
    /// Shared by ParseBarcodeRules and SaveToModel, so rule JSON is written and read with the same
    /// camelCase names and string enum values; null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions RuleJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };
}
