using System.Collections.Concurrent;
using RenreLin.Scanner.Abstractions;

namespace RenreLin.Scanner.Twain;

/// <summary>
/// Implements IScannerDevice using Windows Image Acquisition (WIA 2.0).
/// Provides direct driver access via COM for feeder detection.
/// </summary>
public partial class WiaScannerDevice : IScannerDevice, IDisposable
{
    /// <summary>
    /// Reads WIA_DPS_DOCUMENT_HANDLING_STATUS from the scanner item properties enumerable.
    /// </summary>
    private static bool TryReadHandlingStatusFromProperties(dynamic properties, out int status)
    {
        // status stays 0 whenever false is returned: null input, no matching property, or a COM
        // failure partway through enumeration.
        status = 0;
        if (properties == null) return false;
        try
        {
            foreach (dynamic prop in properties)
            {
                if (prop != null && (int)prop.PropertyID == WIA_DPS_DOCUMENT_HANDLING_STATUS)
                {
                    status = (int)prop.Value;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    // Device IDs whose feeder sensor has been seen stuck.
    private static readonly ConcurrentDictionary<string, byte> StuckFeederSensorDevices = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Get WIA property value from properties enumerable (keep as dynamic for COM interop)
    /// </summary>
    private static int? GetWiaPropertyValue(dynamic properties, int propertyId)
    {
        try
        {
            foreach (dynamic prop in properties)
            {
                if ((int)prop.PropertyID == propertyId)
                {
                    return (int)prop.Value;
                }
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Get WIA property max value from properties enumerable
    /// </summary>
    private static int? GetWiaPropertyMax(dynamic properties, int propertyId)
    {
        try
        {
            foreach (dynamic prop in properties)
            {
                // Only a matching entry whose SubType is 1 yields SubTypeMax; other subtypes are
                // skipped, so null means either absent or not that subtype.
                if ((int)prop.PropertyID == propertyId && (int)prop.SubType == 1)
                {
                    return (int)prop.SubTypeMax;
                }
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Set WIA property value
    /// </summary>
    private static bool SetWiaProperty(dynamic properties, int propertyId, object value)
    {
        try
        {
            foreach (dynamic prop in properties)
            {
                if ((int)prop.PropertyID == propertyId)
                {
                    // Skip the write when the property already holds the value.
                    try
                    {
                        // object.Equals compares the boxed values, so an int already held as a
                        // boxed int skips the write; a value of another numeric type, e.g. short 1
                        // against int 1, is not equal and gets written.
                        if (object.Equals(prop.Value, value))
                        {
                            return true;
                        }
                    }
                    catch { }
                    // A failing write lands in the outer catch and reports false; true means
                    // either written or already equal.
                    prop.Value = value;
                    return true;
                }
            }
        }
        catch (Exception) { }
        return false;
    }

    private static readonly string WIA_FORMAT_BMP = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

    /// <summary>
    /// Retry backoff delays
    /// </summary>
    private static readonly int[] BACKOFF_DELAYS_MS = { 500, 1000, 2000, 4000, 8000 };

    /// <summary>
    /// Only clears IsConnected.
    /// </summary>
    public void Dispose()
    {
        IsConnected = false;
    }

    private static void SafeReleaseComObject(object? comObj)
    {
        if (comObj == null) return;
        if (System.Runtime.InteropServices.Marshal.IsComObject(comObj))
        {
            // FinalReleaseComObject drops every reference count on the runtime wrapper, so any
            // other holder of the same wrapper can no longer use it. Null and non-COM objects are
            // ignored.
            try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(comObj); }
            catch { }
        }
    }
}
