/*
 * Backs a dialog that collects settings for signing a PDF document and turns them into a
 * SignDocumentExecutionParams. Visibility, page and position choices are kept as indexes into
 * localized string lists; ReloadLocalizedOptions rebuilds those lists on each language change
 * while keeping the selected indexes, so the indexes, not the displayed text, carry the meaning.
 * The host is expected to call Validate and go on only when it returns true before calling
 * GetExecutionParams, which maps the indexes to signing modes, page numbers and fixed coordinates.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RenreLin.Application.Services;
using RenreLin.Services;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.ViewModels;

public partial class SignDocumentDialogViewModel : ObservableObject
{
    [ObservableProperty] private string _documentCode = string.Empty;
    [ObservableProperty] private string _documentTitle = string.Empty;
    /// <summary>
    /// Changing the file name also raises a change for PdfFileDisplayText, since that text is built
    /// from it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PdfFileDisplayText))] private string _pdfFileName = string.Empty;
    [ObservableProperty] private string _pdfFileSizeText = string.Empty;

    /// <summary>Chu?i hi?n th? text b?o t? ??ng l?y theo ngôn ng? th?c t?.</summary>
    public string PdfFileDisplayText => LocalizationService.Instance.Format("SignDialog.FilePrefix", PdfFileName);

    [ObservableProperty] private ObservableCollection<ISignatureProvider> _availableProviders = new();
    /// <summary>
    /// Validate refuses to continue while this is null, and GetExecutionParams reads its
    /// ProviderName.
    /// </summary>
    [ObservableProperty] private ISignatureProvider? _selectedProvider;
    [ObservableProperty] private string _signerCaIdentifier = string.Empty;

    public ObservableCollection<string> VisibilityModes { get; } = new();
    private int _selectedVisibilityIndex;
    /// <summary>
    /// Setting a new index also notifies IsCustomImageVisible and SelectedVisibilityMode, which are
    /// both computed from it; an unchanged value raises nothing.
    /// </summary>
    public int SelectedVisibilityIndex
    {
        get => _selectedVisibilityIndex;
        set
        {
            if (SetProperty(ref _selectedVisibilityIndex, value))
            {
                OnPropertyChanged(nameof(IsCustomImageVisible));
                OnPropertyChanged(nameof(SelectedVisibilityMode));
            }
        }
    }
    /// <summary>
    /// Text view of the index for bindings: an out-of-range index reads as an empty string, and
    /// setting text that is not in the list is ignored.
    /// </summary>
    public string SelectedVisibilityMode
    {
        get => SelectedVisibilityIndex >= 0 && SelectedVisibilityIndex < VisibilityModes.Count
            ? VisibilityModes[SelectedVisibilityIndex] : string.Empty;
        set
        {
            int idx = VisibilityModes.IndexOf(value);
            if (idx >= 0) SelectedVisibilityIndex = idx;
        }
    }
    /// <summary>
    /// Index 2 is the third option, loaded from the Visibility.Custom key; GetExecutionParams maps
    /// the same index to VisibleCustom.
    /// </summary>
    public bool IsCustomImageVisible => SelectedVisibilityIndex == 2;

    [ObservableProperty] private string _signatureImagePath = string.Empty;
    /// <summary>
    /// Each path change reloads the preview, so clearing the path or pointing at a missing file
    /// clears the preview.
    /// </summary>
    partial void OnSignatureImagePathChanged(string value) => LoadImagePreview(value);
    [ObservableProperty] private BitmapImage? _signatureImagePreview;

    [RelayCommand]
    private void BrowseSignatureImage()
    {
        LocalizationService loc = LocalizationService.Instance;
        OpenFileDialog ofd = new()
        {
            Title = loc["SignDialog.SelectImageTitle"],
            Filter = loc["SignDialog.ImageFilter"]
        };

        // ShowDialog returns a nullable bool, so only an explicit true, meaning the user confirmed
        // a file, updates the path; cancelling leaves it unchanged.
        if (ofd.ShowDialog() == true)
            SignatureImagePath = ofd.FileName;
    }

    public ObservableCollection<string> PageOptions { get; } = new();
    private int _selectedPageIndex;
    public int SelectedPageIndex
    {
        get => _selectedPageIndex;
        set
        {
            if (SetProperty(ref _selectedPageIndex, value))
            {
                OnPropertyChanged(nameof(IsCustomPageVisible));
                OnPropertyChanged(nameof(SelectedPageOption));
            }
        }
    }
    public string SelectedPageOption
    {
        get => SelectedPageIndex >= 0 && SelectedPageIndex < PageOptions.Count
            ? PageOptions[SelectedPageIndex] : string.Empty;
        set
        {
            int idx = PageOptions.IndexOf(value);
            if (idx >= 0) SelectedPageIndex = idx;
        }
    }
    /// <summary>
    /// Index 2 is the custom page option, the only case in which CustomPageNumber matters to
    /// Validate and GetExecutionParams.
    /// </summary>
    public bool IsCustomPageVisible => SelectedPageIndex == 2;
    [ObservableProperty] private int _customPageNumber = 1;

    public ObservableCollection<string> PositionOptions { get; } = new();
    private int _selectedPositionIndex;
    /// <summary>
    /// Only SelectedPositionOption depends on this index, so only it is notified.
    /// </summary>
    public int SelectedPositionIndex
    {
        get => _selectedPositionIndex;
        set
        {
            if (SetProperty(ref _selectedPositionIndex, value))
                OnPropertyChanged(nameof(SelectedPositionOption));
        }
    }
    public string SelectedPositionOption
    {
        get => SelectedPositionIndex >= 0 && SelectedPositionIndex < PositionOptions.Count
            ? PositionOptions[SelectedPositionIndex] : string.Empty;
        set
        {
            int idx = PositionOptions.IndexOf(value);
            if (idx >= 0) SelectedPositionIndex = idx;
        }
    }

    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string _location = string.Empty;

    [ObservableProperty] private string _validationMessage = string.Empty;
    [ObservableProperty] private bool _hasValidationError;

    public SignDocumentDialogViewModel()
    {
        ReloadLocalizedOptions();
        // Rebuilds the option lists and default texts whenever the language changes, keeping the
        // chosen indexes.
        LocalizationService.Instance.LanguageChanged += (_, _) => ReloadLocalizedOptions();
    }

    /// <summary>
    /// Remember the default Reason and Location last applied, so a later language change can tell
    /// an untouched default from text the user typed.
    /// </summary>
    private string _lastDefaultReason = string.Empty;
    private string _lastDefaultLocation = string.Empty;

    private void ReloadLocalizedOptions()
    {
        LocalizationService loc = LocalizationService.Instance;

        // Chúng ta gi? l?i index ?ang ch?n ?? khi thêm l?i option s? tr? v? ?úng m?c
        int oldVisIndex = SelectedVisibilityIndex;
        VisibilityModes.Clear();
        VisibilityModes.Add(loc["SignDialog.Visibility.Default"]);
        VisibilityModes.Add(loc["SignDialog.Visibility.Invisible"]);
        VisibilityModes.Add(loc["SignDialog.Visibility.Custom"]);
        // The index saved before the clear is restored; one outside 0 to 2 falls back to 0, the
        // first option.
        SelectedVisibilityIndex = oldVisIndex >= 0 && oldVisIndex < VisibilityModes.Count ? oldVisIndex : 0;

        int oldPageIndex = SelectedPageIndex;
        PageOptions.Clear();
        PageOptions.Add(loc["SignDialog.Page.Last"]);
        PageOptions.Add(loc["SignDialog.Page.First"]);
        PageOptions.Add(loc["SignDialog.Page.Custom"]);
        SelectedPageIndex = oldPageIndex >= 0 && oldPageIndex < PageOptions.Count ? oldPageIndex : 0;

        int oldPosIndex = SelectedPositionIndex;
        PositionOptions.Clear();
        PositionOptions.Add(loc["SignDialog.Position.BottomRight"]);
        PositionOptions.Add(loc["SignDialog.Position.BottomLeft"]);
        PositionOptions.Add(loc["SignDialog.Position.BottomCenter"]);
        PositionOptions.Add(loc["SignDialog.Position.TopRight"]);
        SelectedPositionIndex = oldPosIndex >= 0 && oldPosIndex < PositionOptions.Count ? oldPosIndex : 0;

        // X? lý Reason / Location
        string newDefaultReason = loc["SignDialog.DefaultReason"];
        // Replace Reason only when empty or still equal to the previous default: if the old
        // default was applied and left untouched, switching language swaps in the new default,
        // while text the user typed is kept.
        if (string.IsNullOrEmpty(Reason) || Reason == _lastDefaultReason)
        {
            Reason = newDefaultReason;
        }
        _lastDefaultReason = newDefaultReason;

        string newDefaultLocation = loc["SignDialog.DefaultLocation"];
        if (string.IsNullOrEmpty(Location) || Location == _lastDefaultLocation)
        {
            Location = newDefaultLocation;
        }
        _lastDefaultLocation = newDefaultLocation;

        // B?t ?? binding update
        OnPropertyChanged(nameof(PdfFileDisplayText));
        // The lists were rebuilt with new text at the same indexes, so SetProperty may have seen
        // no change and stayed silent; these raise the text properties explicitly.
        OnPropertyChanged(nameof(SelectedVisibilityMode));
        OnPropertyChanged(nameof(SelectedPageOption));
        OnPropertyChanged(nameof(SelectedPositionOption));
    }

    /// <summary>
    /// Builds a preview for the given path; a blank or nonexistent path, or any load failure,
    /// leaves the preview null instead of throwing.
    /// </summary>
    private void LoadImagePreview(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            SignatureImagePreview = null;
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open after
            // loading; Freeze then makes the bitmap read-only and usable from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            SignatureImagePreview = bitmap;
        }
        catch
        {
            SignatureImagePreview = null;
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, setting the localized message and the
    /// error flag; only when all pass are both cleared and true returned. The image and page checks
    /// apply only when the custom options are chosen.
    /// </summary>
    public bool Validate()
    {
        LocalizationService loc = LocalizationService.Instance;

        if (SelectedProvider == null)
        {
            ValidationMessage = loc["SignDialog.ValNoProvider"];
            HasValidationError = true;
            return false;
        }

        if (string.IsNullOrWhiteSpace(SignerCaIdentifier))
        {
            ValidationMessage = loc["SignDialog.ValNoSignerId"];
            HasValidationError = true;
            return false;
        }

        // The file is checked again here since it may have been removed after the preview loaded.
        if (IsCustomImageVisible && (string.IsNullOrWhiteSpace(SignatureImagePath) || !File.Exists(SignatureImagePath)))
        {
            ValidationMessage = loc["SignDialog.ValNoImage"];
            HasValidationError = true;
            return false;
        }

        if (IsCustomPageVisible && CustomPageNumber < 1)
        {
            ValidationMessage = loc["SignDialog.ValInvalidPage"];
            HasValidationError = true;
            return false;
        }

        ValidationMessage = string.Empty;
        HasValidationError = false;
        return true;
    }

    /// <summary>
    /// Maps the dialog state to signing parameters; it relies on Validate having passed, because
    /// SelectedProvider is dereferenced with the null-forgiving operator.
    /// </summary>
    public SignDocumentExecutionParams GetExecutionParams()
    {
        SignatureVisibilityMode visibilityMode = SelectedVisibilityIndex switch
        {
            1 => SignatureVisibilityMode.Invisible,
            2 => SignatureVisibilityMode.VisibleCustom,
            _ => SignatureVisibilityMode.VisibleDefault
        };

        // Index 1 gives page 1; index 2 uses CustomPageNumber raised to at least 1, so 0 becomes
        // 1; index 0 and any other value give null.
        int? pageNumber = SelectedPageIndex switch
        {
            1 => 1,
            2 => Math.Max(1, CustomPageNumber),
            _ => null
        };

        // The signature box is always 190 by 65; only its coordinates change with the position
        // index, for example index 3 gives x 380 and y 90, and any index outside 1 to 3 gets the
        // index 0 values.
        float x, y, w = 190f, h = 65f;
        switch (SelectedPositionIndex)
        {
            case 1: // Góc d??i trái
                x = 50f; y = 700f;
                break;
            case 2: // ? gi?a d??i
                x = 210f; y = 700f;
                break;
            case 3: // Góc trên ph?i
                x = 380f; y = 90f;
                break;
            default: // 0: Góc d??i ph?i
                x = 380f; y = 700f;
                break;
        }

        // The image path is passed only in the custom visibility mode, blank Reason or Location
        // become null while others are trimmed, and signer name and date are always shown.
        var signingOptions = new SigningOptions
        {
            VisibilityMode = visibilityMode,
            SignaturePage = pageNumber,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            SignatureImagePath = IsCustomImageVisible ? SignatureImagePath : null,
            Reason = string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim(),
            Location = string.IsNullOrWhiteSpace(Location) ? null : Location.Trim(),
            ShowSignerName = true,
            ShowSignedDate = true
        };

        return new SignDocumentExecutionParams
        {
            ProviderName = SelectedProvider!.ProviderName,
            SignerCaIdentifier = SignerCaIdentifier.Trim(),
            Options = signingOptions
        };
    }
}
