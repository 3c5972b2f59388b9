/*
 * Maps paper sizes to millimetres, finds which WIA device-info entry belongs to the selected
 * scanner, tracks whether a scanner's feeder sensor has been marked as stuck reporting true, and
 * reads feeder readiness from WIA handling-status properties. The stuck mark is kept in an
 * instance flag and in the shared StuckFeederSensorDevices dictionary, stored under the
 * calibration key and the trimmed name. A later instance for the same scanner therefore sees the
 * mark too. Feeder readiness combines the status of the device with the status of one scan item.
 */
using RenreLin.Domain.Enums;
using RenreLin.Scanner.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenreLin.Scanner.Twain;

public partial class WiaScannerDevice : IScannerDevice, IDisposable
{
    /// <summary>
    /// Sizes are width by height in portrait. Any value not listed, A4 included, falls to 210 x
    /// 297.
    /// </summary>
    private static (double widthMm, double heightMm) GetPaperSizeMm(PaperSize size)
    {
        return size switch
        {
            PaperSize.A3 => (297, 420),
            PaperSize.A5 => (148, 210),
            PaperSize.Letter => (215.9, 279.4),
            PaperSize.Legal => (215.9, 355.6),
            PaperSize.Largo => (250, 353),
            PaperSize.Executivo => (176, 250),
            _ => (210, 297) // A4 default
        };
    }

    /// <summary>
    /// Resolve qual entrada de WIA.DeviceInfos corresponde ao scanner selecionado.
    /// Retorna (índice 1-based, DeviceID, Name) ou null se não achar.
    /// </summary>
    private static (int Index, string DeviceId, string Name)? ResolveTargetDeviceInfo(object deviceInfos, ScannerInfo info, out System.Collections.Generic.List<(int Index, string DeviceId, string Name)> candidates)
    {
        // The list is filled with every readable entry before matching, so the caller gets all
        // candidates even when null is returned.
        candidates = new System.Collections.Generic.List<(int Index, string DeviceId, string Name)>();

        dynamic dynInfos = deviceInfos;
        // WIA collections are 1-based, so the loop runs from 1 to Count inclusive.
        int count = (int)dynInfos.Count;
        for (int i = 1; i <= count; i++)
        {
            object? entry = null;
            try
            {
                entry = dynInfos[i];
                string devId = (string)((dynamic)entry).DeviceID;
                string name = ReadWiaDeviceName(entry) ?? devId;
                // A null DeviceID is stored as empty, so the Trim calls in the matching passes
                // cannot fail on it.
                candidates.Add((i, devId ?? string.Empty, name));
            }
            catch
            {
                // ignora entradas inválidas
            }
            finally
            {
                // This also runs for entries that threw, so a failed entry is still released.
                SafeReleaseComObject(entry);
            }
        }

        // match exato por DeviceID
        foreach (var c in candidates)
        {
            // Passes go from strictest to loosest: exact ordinal ID, then trimmed case-insensitive
            // ID, then trimmed case-insensitive name. Within each pass the lowest index wins.
            if (string.Equals(c.DeviceId, info.Id, StringComparison.Ordinal))
            {
                return c;
            }
        }

        // match por DeviceID (case-insensitive, trim)
        if (!string.IsNullOrWhiteSpace(info.Id))
        {
            foreach (var c in candidates)
            {
                if (string.Equals(c.DeviceId.Trim(), info.Id.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }
        }

        // match por nome
        if (!string.IsNullOrWhiteSpace(info.Name))
        {
            foreach (var c in candidates)
            {
                if (string.Equals(c.Name?.Trim(), info.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }
        }

        // fallback: se houver exatamente um dispositivo na sessão WIA, utilizá-lo.
        if (candidates.Count == 1)
        {
            // With a single device present, it is returned even if neither ID nor name matched.
            return candidates[0];
        }

        return null;
    }

    private string GetDeviceCalibrationKey()
    {
        // The ID is preferred over the name. When both are blank the result is empty, and callers
        // then skip the shared cache.
        if (!string.IsNullOrWhiteSpace(Info.Id))
        {
            return Info.Id.Trim();
        }

        return Info.Name?.Trim() ?? string.Empty;
    }

    public void MarkFeederSensorStuckTrue()
    {
        // The instance flag is set first, so this object reports stuck even when no key can be
        // built.
        _feederSensorStuckTrue = true;

        string key = GetDeviceCalibrationKey();
        if (!string.IsNullOrEmpty(key))
        {
            StuckFeederSensorDevices[key] = 1;
        }

        if (!string.IsNullOrWhiteSpace(Info.Name))
        {
            // The mark is also stored under the name, so an instance whose key comes only from the
            // name still finds it.
            StuckFeederSensorDevices[Info.Name.Trim()] = 1;
        }
    }

    public bool IsFeederSensorStuckTrue()
    {
        // Checks the instance flag, then the shared cache by key, then by trimmed name.
        if (_feederSensorStuckTrue)
        {
            return true;
        }

        string key = GetDeviceCalibrationKey();
        if (!string.IsNullOrEmpty(key) && StuckFeederSensorDevices.ContainsKey(key))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(Info.Name) && StuckFeederSensorDevices.ContainsKey(Info.Name.Trim()))
        {
            return true;
        }

        return false;
    }

    public static void ResetStuckFeederSensorCacheForTesting()
    {
        // Only the shared cache is cleared; instance flags already set stay true.
        StuckFeederSensorDevices.Clear();
    }

    public static bool TryReadFeederHasPages(object device, out bool hasPages)
    {
        return TryReadFeederHasPages(device, null, out hasPages);
    }

    public static bool TryReadFeederHasPages(object device, object? scanItem, out bool hasPages)
    {
        // On false, no status was read or an exception occurred, and hasPages stays false, so
        // callers must check the return value first.
        hasPages = false;
        try
        {
            bool anyStatusRead = false;
            bool allReady = true;
            dynamic dynDevice = device;

            // status do próprio dispositivo
            if (TryReadHandlingStatusFromProperties((object)dynDevice.Properties, out int deviceStatus))
            {
                anyStatusRead = true;
                // Ready needs bit 1 set and no bit of FEEDER_STATUS_ERROR_MASK set. Because of the
                // AND, one not-ready source makes the whole result not ready.
                bool ready = (deviceStatus & 1) != 0 && (deviceStatus & FEEDER_STATUS_ERROR_MASK) == 0;
                allReady &= ready;
            }

            object? item = scanItem;
            dynamic? items = null;
            object? firstItem = null;
            try
            {
                // A caller-supplied item is never released here; only the collection and first
                // item fetched below are.
                if (item == null)
                {
                    try
                    {
                        items = dynDevice.Items;
                        if (items != null && (int)items.Count > 0)
                        {
                            firstItem = items[1];
                            item = firstItem;
                        }
                    }
                    catch
                    {
                        // sem itens disponíveis
                    }
                }

                // status do item de digitalização
                if (item != null)
                {
                    if (TryReadHandlingStatusFromProperties((object)((dynamic)item).Properties, out int itemStatus))
                    {
                        anyStatusRead = true;
                        bool ready = (itemStatus & 1) != 0 && (itemStatus & FEEDER_STATUS_ERROR_MASK) == 0;
                        allReady &= ready;
                    }
                }
            }
            finally
            {
                SafeReleaseComObject(firstItem);
                SafeReleaseComObject(items);
            }

            if (anyStatusRead)
            {
                // Example: the device status reads ready but the item status does not, so this
                // returns true with hasPages false.
                hasPages = allReady;
                return true;
            }
        }
        catch (Exception)
        {
        }

        return false;
    }
}
