namespace RenreLin.Domain.Enums;

/// <summary>
/// Defines the application's operational mode for licensing.
/// </summary>
public enum ActivationMode
{
    /// <summary>Normal online operation.</summary>
    Online = 0,
    /// <summary>Offline mode granted by an administrator.</summary>
    OfflineByAdmin = 1
}
