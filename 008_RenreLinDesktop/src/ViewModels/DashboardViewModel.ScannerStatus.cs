/*
 * Sets the dashboard's scanner status text and connected flag. An already connected active device
 * takes priority; otherwise a fresh scan treats the first scanner found as ready, and any
 * exception falls back to an undetected state. The optional status service receives either the
 * connected device's selection or the discovery result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Dispatcher = System.Windows.Threading.Dispatcher;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RenreLin.Application.Services;
using RenreLin.Domain.Entities;
using RenreLin.Domain.Enums;
using RenreLin.License;
using RenreLin.Scanner.Abstractions;
using RenreLin.Signing;
using RenreLin.ViewModels;
using RenreLin.Worker;
using RenreLin.Ocr.Tesseract;
using RenreLin.Sync.Models;
using Wpf.Ui.Controls;

namespace RenreLin.ViewModels;

public partial class DashboardViewModel
{

    private async Task RefreshScannerStatusAsync()
    {
        // Read once before the try so the catch block uses the same language choice as the rest of
        // the method.
        var isEnglish = LocalizationService.Instance.IsEnglish;
        try
        {
            var device = _scannerService.ActiveDevice;
            if (device != null && device.IsConnected)
            {
                ScannerStatusText = isEnglish
                    ? "Connected: " + device.Info.DisplayLabel
                    : LocalizationService.Instance.Format("DashI.T016", new object[] { device.Info.DisplayLabel });
                IsScannerConnected = true;
                // This path returns early, so ApplyDiscovery is not called and no scan runs.
                _scannerStatusService?.UpdateSelection(device.Info);
                return;
            }

            var scanners = await _scannerService.GetAllScannersAsync(CancellationToken.None);
            if (scanners.Count > 0)
            {
                ScannerStatusText = isEnglish
                    ? "Ready: " + scanners[0].DisplayLabel
                    : LocalizationService.Instance.Format("DashI.T017", new object[] { scanners[0].DisplayLabel });
                // The flag is true when a scanner is merely found, not only when one is connected.
                IsScannerConnected = true;
            }
            else
            {
                ScannerStatusText = isEnglish ? "No scanner detected" : LocalizationService.Instance["DashV.S001"];
                IsScannerConnected = false;
            }

            // For example, two scanners found give a list of two with the first as the selection;
            // none gives an empty list and null.
            _scannerStatusService?.ApplyDiscovery(scanners, scanners.Count > 0 ? scanners[0] : null);
        }
        catch
        {
            ScannerStatusText = isEnglish ? "Unable to detect scanner" : LocalizationService.Instance["DashV.S008"];
            IsScannerConnected = false;
            // Any exception ends here and is reported as an empty discovery with no selection.
            _scannerStatusService?.ApplyDiscovery(Array.Empty<ScannerInfo>(), null);
        }
    }
}
