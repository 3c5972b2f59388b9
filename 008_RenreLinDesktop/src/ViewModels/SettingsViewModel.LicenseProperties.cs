/*
 * Holds the bindable state of the settings view's license, release-notes, scanner and storage
 * sections. Each private field marked [ObservableProperty] is turned by the CommunityToolkit.Mvvm
 * source generator into a public property (for example _machineId becomes MachineId) that raises
 * change notifications when set. Every field starts with a placeholder text, "-", an empty value
 * or a default flag that the view shows until other code assigns a value.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using Velopack;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

public partial class SettingsViewModel : ObservableObject
{

    [ObservableProperty]
    private string _releaseNotesText = "Sedang memeriksa catatan rilis...";

    [ObservableProperty]
    private string _machineId = "Sedang memuat...";

    [ObservableProperty]
    private string _productKey = "";

    [ObservableProperty]
    private string _customerNameText = "Belum diaktifkan.";

    [ObservableProperty]
    private string _licenseStatusText = "Belum aktif.";

    /// <summary>
    /// Starts on a warning symbol, matching the unlicensed defaults around it.
    /// </summary>
    [ObservableProperty]
    private SymbolRegular _licenseStatusIcon = SymbolRegular.Warning24;

    [ObservableProperty]
    private string _editionText = "-";

    [ObservableProperty]
    private string _skuCodeText = "-";

    [ObservableProperty]
    private string _activeLicenseCodeText = "-";

    [ObservableProperty]
    private string _activatedAtText = "-";

    [ObservableProperty]
    private string _expirationDateText = "-";

    [ObservableProperty]
    private string _timeRemainingText = "Waktu pemakaian belum tersedia.";

    [ObservableProperty]
    private string _timeRemainingFormatted = "Belum tersedia.";

    [ObservableProperty]
    private string _featuresText = "Belum ada fitur terbatas.";

    /// <summary>
    /// Starts true, so the view opens in its unlicensed state until a license is applied.
    /// </summary>
    [ObservableProperty]
    private bool _isNotLicensed = true;

    [ObservableProperty]
    private bool _canActivateTrial = true;

    /// <summary>
    /// Holds a brush name as text rather than a Brush object.
    /// </summary>
    [ObservableProperty]
    private string _statusBadgeBrush = "SuccessFillColorDefaultBrush";

    [ObservableProperty]
    private string _scannerSerialInput = "";

    [ObservableProperty]
    private string _boundScannerInfoText = "Belum ada scanner yang terikat.";

    [ObservableProperty]
    private string _licenseActionMessage = "";

    [ObservableProperty]
    private string _licenseActionBrush = "WarningFillColorDefaultBrush";

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _defaultStoragePath = "";

    [ObservableProperty]
    private StorageOverview _storageOverview = new();

    /// <summary>
    /// Begins as an empty ObservableCollection, so bound lists can also follow items being added or
    /// removed.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProjectStorageInfo> _projectStorageInfos = [];
}
