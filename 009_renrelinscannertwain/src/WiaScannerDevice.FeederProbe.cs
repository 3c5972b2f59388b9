/*
 * Asks a WIA scanner over late-bound COM whether its document feeder holds pages, and reports the
 * answer through the TaskCompletionSource as true, false, or null when the answer cannot be
 * determined. The probe resolves the target device, connects, sets document handling to 1 when its
 * lowest bit is clear, takes the first item, then reads feeder status. The six acquired COM
 * objects are released in reverse order of acquisition.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenreLin.Scanner.Abstractions;
namespace RenreLin.Scanner.Twain;
public partial class WiaScannerDevice : IScannerDevice, IDisposable
{
	private static bool WaitForStaThreadExit(Thread staThread)
	{
		// Returns false if the thread is still running after five seconds.
		return staThread.Join(TimeSpan.FromSeconds(5.0));
	}

	private void ProbeFeederHasPages(TaskCompletionSource<bool?> tcs, CancellationToken ct)
	{
		dynamic deviceManager = null;
		dynamic deviceInfos = null;
		dynamic deviceInfo = null;
		dynamic device = null;
		dynamic items = null;
		dynamic item = null;
		try
		{
			Type typeFromProgID = Type.GetTypeFromProgID("WIA.DeviceManager");
			if (typeFromProgID == null)
			{
				tcs.TrySetResult(null);
				return;
			}
			deviceManager = Activator.CreateInstance(typeFromProgID);
			deviceInfos = deviceManager.DeviceInfos;
			List<(int, string, string)> candidates;
			(int, string, string)? target = ResolveTargetDeviceInfo(deviceInfos, Info, out candidates);
			if (!target.HasValue)
			{
				tcs.TrySetResult(null);
				return;
			}
			deviceInfo = deviceInfos.Item(target.Value.Item1);
			device = ConnectWithRetry(deviceInfo, ct);
			if (device == null)
			{
				tcs.TrySetResult(null);
				return;
			}
			try
			{
				int? value = GetWiaPropertyValue(device.Properties, WIA_DPS_DOCUMENT_HANDLING_SELECT);
				// For example, a value of 2 has the lowest bit clear and is overwritten with 1.
				if (value.HasValue && (value.Value & 1) == 0)
				{
					SetWiaProperty(device.Properties, WIA_DPS_DOCUMENT_HANDLING_SELECT, 1);
				}
			}
			catch
			{
			}
			try
			{
				items = device.Items;
				if (items != null && (int)items.Count > 0)
				{
					item = items.Item(1);
				}
			}
			catch
			{
			}
			bool hasPages;
			// Item stays null when Items is empty or fails.
			tcs.TrySetResult(TryReadFeederHasPages(device, item, out hasPages) ? new bool?(hasPages) : null);
		}
		catch (Exception)
		{
			// Failures produce null instead of faulting the task.
			tcs.TrySetResult(null);
		}
		finally
		{
			SafeReleaseComObject(item);
			SafeReleaseComObject(items);
			SafeReleaseComObject(device);
			SafeReleaseComObject(deviceInfo);
			SafeReleaseComObject(deviceInfos);
			SafeReleaseComObject(deviceManager);
		}
	}
}
