/*
 * Lists scanners through WIA by creating the WIA.DeviceManager COM object from its ProgID on a
 * dedicated STA thread, keeping only entries whose Type marks a scanner. Each scanner's name and
 * PnP ID are read from its property collection. These are then matched against the present imaging
 * devices from ImagingDevicePresence to set online state, serial number and Windows display name.
 * A static semaphore lets one enumeration run at a time across all instances. A static flag, set
 * when the manager could not be created, makes later calls return an empty list without retrying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Scanner.Twain;

/// <summary>
/// Provides access to scanners via the Windows Imaging Acquisition (WIA) driver. Uses late-bound COM to avoid a hard
/// WIA interop assembly dependency.
/// </summary>
public class WiaScannerProvider : IScannerProvider
{
    private const int WIA_DIP_DEV_NAME = 7;
    private const int WIA_DIP_PNP_ID = 16;
    private const int WIA_DEVICE_TYPE_SCANNER = 1;
    /// <summary>
    /// Static, so enumerations from every provider instance queue behind one another.
    /// </summary>
    private static readonly SemaphoreSlim EnumerationGate = new(1, 1);

    /// <summary>
    /// Set to true only by a failure before the manager object exists; once true, enumeration never
    /// runs again, so nothing in this class clears it.
    /// </summary>
    private static volatile bool _activationFailed;
    private static volatile string? _lastFailureReason;

    public string InterfaceName => "WIA";


    public bool IsAvailable => OperatingSystem.IsWindows();

    /// <summary>Last message when <see cref="GetAvailableScannersAsync"/> could not activate WIA (empty list alone is ambiguous).</summary>
    public string? LastFailureReason => _lastFailureReason;

    public async Task<IReadOnlyList<ScannerInfo>> GetAvailableScannersAsync(CancellationToken ct = default)
    {
        // Checked before the gate, so after a failed activation callers get an empty list at once
        // instead of waiting.
        if (_activationFailed)
            return [];
        // The token only cancels the wait for the gate; it is not passed to the enumeration.
        await EnumerationGate.WaitAsync(ct);
        try
        {
            return await EnumerateOnStaThreadAsync();
        }
        finally
        {
            EnumerationGate.Release();
        }
    }

    private Task<IReadOnlyList<ScannerInfo>> EnumerateOnStaThreadAsync()
    {
        var tcs = new TaskCompletionSource<IReadOnlyList<ScannerInfo>>();
        // The COM objects created inside live in this thread's single-threaded apartment and are
        // released before it ends.
        var thread = new Thread(() =>
        {
            var result = new List<ScannerInfo>();
            object? manager = null;
            object? list = null;
            try
            {
                // An unregistered ProgID gives null, which yields an empty list without setting
                // the failure flag or reason.
                Type? mgrType = Type.GetTypeFromProgID("WIA.DeviceManager");
                if (mgrType != null)
                {
                    manager = Activator.CreateInstance(mgrType);
                    list = ((dynamic)manager!).DeviceInfos;
                    ImagingDevicePresence.Invalidate();
                    var presentEntries = ImagingDevicePresence.GetPresentDevices();
                    var vendorModels = presentEntries?.SelectMany(d => d.MatchNames).ToList();
                    var pnpCandidates = presentEntries?.Select(d => d.PnpDeviceId).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
                    var devices = new List<(string? DeviceId, string? FriendlyName, string? PnpId)>();
                    // WIA collections are 1-based, so indexes run from 1 to Count inclusive.
                    for (int i = 1; i <= (int)((dynamic)list!).Count; i++)
                    {
                        object? info = null;
                        // A failure on one entry is swallowed so the remaining devices are still
                        // read.
                        try
                        {
                            info = ((dynamic)list!).Item(i);
                            if ((int)((dynamic)info!).Type == WIA_DEVICE_TYPE_SCANNER)
                            {
                                var deviceId = (string?)((dynamic)info).DeviceID;
                                // Falls back to the DeviceID when the name property is missing or
                                // unreadable.
                                var friendly = GetDeviceName(info) ?? deviceId;
                                var pnpDeviceId = GetDevicePnpId(info);
                                devices.Add((deviceId, friendly, pnpDeviceId));
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            SafeReleaseComObject(info);
                        }
                    }
                    // The returned states are read by index below, so they line up with devices
                    // because both input lists are built from devices in the same order.
                    var states = ScannerPresenceMatcher.ResolveOnlineStates(
                        devices.Select(c => c.FriendlyName).ToList(),
                        devices.Select(c => c.PnpId).ToList(),
                        vendorModels,
                        pnpCandidates);
                    var presentWithPnp = ImagingDevicePresence.GetPresentImagingDevicesWithPnpId(presentEntries);
                    for (int i = 0; i < devices.Count; i++)
                    {
                        var d = devices[i];
                        bool online = states[i];
                        var serial = ImagingDevicePresence.ExtractSerialFromPnpDeviceId(d.PnpId, presentEntries);
                        // When the device's own PnP ID gives no serial, a present PnP ID found by
                        // friendly name is tried instead.
                        if (string.IsNullOrWhiteSpace(serial))
                            serial = ImagingDevicePresence.ExtractSerialFromPnpDeviceId(ImagingDevicePresence.TryFindPresentPnpDeviceId(d.FriendlyName, presentWithPnp), presentEntries);
                        var windowsDisplayName = ImagingDevicePresence.ResolveWindowsDisplayName(d.PnpId, d.FriendlyName, presentEntries);
                        result.Add(new ScannerInfo(d.DeviceId, d.FriendlyName, "WIA Driver", "WIA", online, serial, d.PnpId, windowsDisplayName));
                    }
                }
            }
            catch (Exception ex)
            {
                _lastFailureReason = ex.Message;
                // The flag is only set if creation failed; for example, a failure while reading
                // Count leaves the manager non-null, so the next call enumerates again.
                _activationFailed = manager == null;
            }
            finally
            {
                SafeReleaseComObject(list);
                SafeReleaseComObject(manager);
            }

            // Always completes with a result, even after an exception, so the awaited task does
            // not fault; the list holds whatever was added before any failure.
            tcs.SetResult(result);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Walks the device's properties for the name ID and returns null when it is absent or any
    /// late-bound call throws; GetDevicePnpId below does the same for the PnP ID.
    /// </summary>
    private static string? GetDeviceName(object deviceInfo)
    {
        try
        {
            dynamic props = ((dynamic)deviceInfo).Properties;
            foreach (object prop in props)
            {
                if ((int)((dynamic)prop).PropertyID == WIA_DIP_DEV_NAME)
                    return ((dynamic)prop).Value?.ToString();
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? GetDevicePnpId(object deviceInfo)
    {
        try
        {
            dynamic props = ((dynamic)deviceInfo).Properties;
            foreach (object prop in props)
            {
                if ((int)((dynamic)prop).PropertyID == WIA_DIP_PNP_ID)
                    return ((dynamic)prop).Value?.ToString();
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the object; null and non-COM values
    /// are ignored, and release errors are swallowed.
    /// </summary>
    private static void SafeReleaseComObject(object? comObj)
    {
        if (comObj != null && Marshal.IsComObject(comObj))
        {
            try { Marshal.FinalReleaseComObject(comObj); }
            catch { }
        }
    }

    /// <summary>
    /// No device is contacted here; the info is only wrapped, and the token is unused.
    /// </summary>
    public Task<IScannerDevice> OpenAsync(ScannerInfo scanner, CancellationToken ct = default)
    {
        return Task.FromResult<IScannerDevice>(new WiaScannerDevice(scanner));
    }
}
