/*
 * Runs a three-step first-run wizard. A step counter decides which panels, buttons and localized
 * texts are shown, and Next, Back and Skip move through the steps or close the window. Step 2 lets
 * the user pick a storage folder, which is created and saved to app settings at once. Step 3 lists
 * the scanners the scanner service reports. Skip ends with the same true DialogResult as Finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using RenreLin.Domain.Interfaces;
using RenreLin.Application.Services;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Views;

/// <summary>
/// First-run setup wizard – guides the user through storage and scanner configuration.
/// </summary>
public partial class SetupWizardWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly IAppSettingsService _appSettings;
    private readonly ScannerService _scannerService;

    /// <summary>
    /// Holds the current step. ShowStep keeps it within 1..TotalSteps, and Next and Back step from
    /// it.
    /// </summary>
    private int _step = 1;
    private const int TotalSteps = 3;

    public SetupWizardWindow(IAppSettingsService appSettings, ScannerService scannerService)
    {
        _appSettings = appSettings;
        _scannerService = scannerService;

        InitializeComponent();

        // Pre-fill default storage path
        Loaded += async (_, _) =>
        {
            // If reading the default path fails, the box keeps its XAML text, and step 1 is still
            // shown.
            try { StoragePathBox.Text = await _appSettings.GetDefaultStoragePathAsync(); }
            catch { }
            ShowStep(1);
        };
    }

    private void ShowStep(int step)
    {
        // Clamping turns Back on step 1 into a redraw of step 1, because ShowStep(0) becomes 1.
        _step = Math.Clamp(step, 1, TotalSteps);
        var loc = LocalizationService.Instance;

        // Resource keys are built from the step number, so step 2 reads Setup.Step2.Title and
        // Setup.Step2.Desc.
        StepTitle.Text = loc[$"Setup.Step{_step}.Title"];
        StepDesc.Text = loc[$"Setup.Step{_step}.Desc"];

        // Step 1 has no panel of its own; only the step 2 and step 3 panels are toggled.
        Step2Panel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3Panel.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        BackButton.Visibility = _step > 1 ? Visibility.Visible : Visibility.Collapsed;
        // On the last step Skip is hidden and Next reads Finish, which Next_Click mirrors by
        // calling Finish.
        SkipButton.Visibility = _step < TotalSteps ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = _step < TotalSteps ? loc["Setup.Next"] : loc["Setup.Finish"];
        StepIndicator.Text = $"{_step}/{TotalSteps}";
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowStep(_step - 1);

    /// <summary>
    /// Skipping keeps whatever was already saved, such as a folder picked in step 2.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e) => Finish();

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step < TotalSteps)
            ShowStep(_step + 1);
        else
            Finish();
    }

    private void Finish()
    {
        DialogResult = true;
        Close();
    }

    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = LocalizationService.Instance["Setup.Step2.Title"]
        };

        var currentPath = StoragePathBox.Text;
        // Only an existing folder is used as the dialog's start; a blank or missing path leaves
        // the dialog at its own default.
        if (!string.IsNullOrWhiteSpace(currentPath) && Directory.Exists(currentPath))
            dlg.InitialDirectory = currentPath;

        if (dlg.ShowDialog() == true)
        {
            var folderPath = dlg.FolderName;
            StoragePathBox.Text = folderPath;

            // Persist immediately
            try
            {
                // The folder is created if needed and saved here, not at Finish. If either step
                // throws, the error is swallowed and the box still shows a path that may not be
                // stored.
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                await _appSettings.SetDefaultStoragePathAsync(folderPath);
            }
            catch { /* non-fatal */ }
        }
    }

    private async void CheckScanner_Click(object sender, RoutedEventArgs e)
    {
        var loc = LocalizationService.Instance;
        // The button stays disabled during the lookup so checks can't overlap; finally re-enables
        // it even after an error.
        CheckScannerButton.IsEnabled = false;
        ScannerResultBorder.Visibility = Visibility.Visible;
        ScannerList.ItemsSource = null;
        ScannerResultText.Text = loc["Setup.Scanner.Checking"];

        try
        {
            var scanners = await _scannerService.GetAllScannersAsync();
            if (scanners.Count > 0)
            {
                // The scanner count is passed as the first format argument of the localized Found
                // text. The border color then differs between results found and none found.
                ScannerResultText.Text = string.Format(loc["Setup.Scanner.Found"], scanners.Count);
                ScannerList.ItemsSource = scanners.Select(s => $"• {s.DisplayLabel}").ToList();
                ScannerResultBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
            }
            else
            {
                ScannerResultText.Text = loc["Setup.Scanner.None"];
                ScannerResultBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
            }
            ScannerList.Items.Refresh();
        }
        catch (Exception ex)
        {
            // On error only the message is shown, and the list stays cleared.
            ScannerResultText.Text = ex.Message;
        }
        finally
        {
            CheckScannerButton.IsEnabled = true;
        }
    }
}
