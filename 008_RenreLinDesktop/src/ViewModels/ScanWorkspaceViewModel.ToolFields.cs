/*
 * Holds the bindable settings and status for the workspace's tools: page margins and ruler unit,
 * binarization options, the original-versus-processed preview toggle, auto-scan and folder-watch
 * options, and counters for failed page processing. The CommunityToolkit MVVM generator turns each
 * attributed private field into a public property that raises change notification.
 * NotifyPropertyChangedFor attributes also raise notification for the named computed properties,
 * so bound views refresh them whenever one of their inputs changes. Defaults taken from
 * AppSettings are read once, when each view model instance is created.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using OpenCvSharp;
using RenreLin;
using RenreLin.Application.Interfaces;
using RenreLin.Barcode;
using RenreLin.Imaging;
using RenreLin.Ocr.Tesseract;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.Domain.Interfaces;
using RenreLin.License.Interfaces;
using RenreLin.License.Models;
using RenreLin.Ocr.Abstractions;
using RenreLin.Pdf;
using RenreLin.Persistence.Data;
using RenreLin.Scanner.Abstractions;
using RenreLin.Shared.Storage;
using RenreLin.Sync;
using RenreLin.Sync.Models;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Models;
using RenreLin.Signing.Pdf;
using RenreLin.ViewModels.Controls;
using RenreLin.ViewModels.Models;
using RenreLin.ViewModels.Services;
using RenreLin.Worker;
using Wpf.Ui.Controls;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using Rect = OpenCvSharp.Rect;
using IOCodecs = SixLabors.ImageSharp.Formats;
using DIImageEncoder = System.Drawing.Imaging.Encoder;
using DIImageEncoderParameter = System.Drawing.Imaging.EncoderParameter;
using DIImageEncoderParameters = System.Drawing.Imaging.EncoderParameters;
using DIImageCodecInfo = System.Drawing.Imaging.ImageCodecInfo;

namespace RenreLin.ViewModels;

public partial class ScanWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Initialized from AppSettings when the instance is created, so later changes to that setting
    /// do not reach an existing view model.
    /// </summary>
    [ObservableProperty]
    private bool _isMarginSafeShadingVisible = AppSettings.MarginSafeShadingEnabled;

    [ObservableProperty]
    private string _rulerUnit = AppSettings.DefaultRulerUnit == "Inches" ? "Inches" : "Metric";

    /// <summary>
    /// The left and right margins notify ContentWidthCm and AvailableContentWidthText, while the
    /// top and bottom margins below notify ContentHeightCm. Each pair therefore drives one
    /// dimension, and all four refresh MarginSummaryText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentWidthCm))]
    [NotifyPropertyChangedFor(nameof(AvailableContentWidthText))]
    private double _marginLeftCm = 2.0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentWidthCm))]
    [NotifyPropertyChangedFor(nameof(AvailableContentWidthText))]
    private double _marginRightCm = 2.0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentHeightCm))]
    private double _marginTopCm = 2.5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarginSummaryText))]
    [NotifyPropertyChangedFor(nameof(ContentHeightCm))]
    private double _marginBottomCm = 2.5;

    [ObservableProperty]
    private string _selectedMarginPreset = "Normal";

    [ObservableProperty]
    private bool _isMarginFlyoutOpen;

    [ObservableProperty]
    private string _toolBinarizationMethod = "Default";

    [ObservableProperty]
    private int _toolBinarizationThreshold = 128;

    /// <summary>
    /// Flipping this refreshes the preview source, the image status text and IsCurrentPageProcessed
    /// together, so all three read this flag to pick which image state they report.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagePreviewSource))]
    [NotifyPropertyChangedFor(nameof(CurrentPageImageStatusText))]
    [NotifyPropertyChangedFor(nameof(IsCurrentPageProcessed))]
    private bool _isShowingOriginal;

    [ObservableProperty]
    private bool _isAutoProcessEnabled;

    /// <summary>
    /// As with the other AppSettings-backed fields below, this snapshot is taken per instance, and
    /// the user can change it for this workspace without touching the stored setting.
    /// </summary>
    [ObservableProperty]
    private bool _isAutoScanEnabled = AppSettings.AutoScanAfterImport;

    [ObservableProperty]
    private int _autoScanIdleDelaySeconds = AppSettings.AutoScanIdleDelaySeconds;

    [ObservableProperty]
    private int _autoScanIdleTimeoutMinutes = AppSettings.AutoScanIdleTimeoutMinutes;

    [ObservableProperty]
    private bool _isAutoScanWaitingForPaper;

    /// <summary>
    /// There is no initializer, so this stays null until code assigns a status. The same holds for
    /// the other status text fields in this class.
    /// </summary>
    [ObservableProperty]
    private string _autoScanStatusText;

    [ObservableProperty]
    private bool _isFolderWatchEnabled = AppSettings.FolderWatchEnabled;

    [ObservableProperty]
    private string _folderWatchPath = FolderWatchImportService.GetDefaultFolderPath();

    [ObservableProperty]
    private int _folderWatchGroupingIndex = AppSettings.FolderWatchDefaultGrouping;

    [ObservableProperty]
    private int _folderWatchAfterImportIndex = AppSettings.FolderWatchDefaultAfterImport;

    [ObservableProperty]
    private int _folderWatchQuietSeconds = AppSettings.FolderWatchQuietSeconds;

    [ObservableProperty]
    private bool _folderWatchIncludeSubfolders = AppSettings.FolderWatchIncludeSubfolders;

    [ObservableProperty]
    private bool _folderWatchIngestExisting = AppSettings.FolderWatchIngestExisting;

    [ObservableProperty]
    private string _folderWatchStatusText;

    [ObservableProperty]
    private int _folderWatchIngestedFiles;

    [ObservableProperty]
    private int _folderWatchIngestedPages;

    /// <summary>
    /// Setting the count also raises notification for HasFailedProcessingPages, so bindings to that
    /// flag stay in step with the count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailedProcessingPages))]
    private int _failedProcessingPageCount;

    [ObservableProperty]
    private string _failedProcessingInfoText;
}
