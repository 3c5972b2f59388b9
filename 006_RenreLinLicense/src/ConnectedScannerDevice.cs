/*
 * Immutable value type grouping four descriptive strings for one device.
 */
namespace RenreLin.License;


/// <summary>
/// Positional record: equality compares all four strings by value.
/// </summary>
public record ConnectedScannerDevice(string Name, string Manufacturer, string PnpDeviceId, string SerialNumber);
