/*
 * Keeps discovered scanners and the current selection as observable state for bound views.
 * ApplyDiscovery replaces the list's contents, sets the count and picks the given scanner, else
 * the first device, or null when the list is empty. UpdateSelection changes only the selection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Services;

/// <summary>Observable scanner state shared by the console and scan workspace.</summary>
public sealed partial class ScannerStatusService : ObservableObject
{
    [ObservableProperty]
    private ScannerInfo? _selectedScanner;

    [ObservableProperty]
    private int _deviceCount;

    public ObservableCollection<ScannerInfo> Devices { get; } = [];

    public bool HasDevices => DeviceCount > 0;

    public void ApplyDiscovery(IReadOnlyList<ScannerInfo> devices, ScannerInfo? selected)
    {
        Devices.Clear();
        foreach (var device in devices)
            Devices.Add(device);

        DeviceCount = devices.Count;
        SelectedScanner = selected ?? devices.FirstOrDefault();
        // HasDevices is computed from DeviceCount, so its change is raised by hand.
        OnPropertyChanged(nameof(HasDevices));
    }

    public void UpdateSelection(ScannerInfo scanner)
    {
        SelectedScanner = scanner;
    }
}
