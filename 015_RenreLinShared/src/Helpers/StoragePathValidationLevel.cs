namespace RenreLin.Shared.Helpers;

/// <summary>
/// Schweregrad des Validierungsergebnisses eines Speicherpfads.
/// </summary>
public enum StoragePathValidationLevel
{
    /// <summary>Pfad ist gueltig und verfuegbar.</summary>
    Valid,

    /// <summary>Pfad existiert nicht, wird aber automatisch erstellt.</summary>
    Warning,

    /// <summary>Pfad ist ungueltig oder nicht verfuegbar.</summary>
    Error,

    /// <summary>Kein Pfad angegeben: (noch) nicht zulaessig.</summary>
    NotAllowed = Error
}
