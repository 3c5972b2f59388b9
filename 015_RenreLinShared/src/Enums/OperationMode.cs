namespace RenreLin.Shared.Enums;

/// <summary>
/// Betriebsmodus der Anwendung.
/// </summary>
public enum OperationMode
{
    Standalone = 0,
    Centralized = 1,
    /// <summary>
    /// These aliases share numeric values, so Local, LocalOnly and Standalone compare equal, as do
    /// LocalWithSync and Centralized.
    /// </summary>
    Local = Standalone,
    LocalOnly = Standalone,
    LocalWithSync = Centralized
}
