namespace RenreLin.Domain.Enums;

/// <summary>
/// MCAE 1.0 package types.
/// </summary>
public enum ArchivalPackageType
{
    /// <summary>
    /// Values start at 1, so default(ArchivalPackageType), which is 0, names no member.
    /// </summary>
    SIP = 1,  // Submission Information Package
    AIP = 2,  // Archival Information Package
    DIP = 3   // Dissemination Information Package
}

/// <summary>
/// Archival package lifecycle status.
/// </summary>
public enum ArchivalPackageStatus
{
    /// <summary>
    /// Starts at 1, so 0 names no status.
    /// </summary>
    Draft = 1,
    Validated = 2,
    Archived = 3,
    Preserved = 4,
    Packaged = 5
}

/// <summary>
/// MCAE 1.0 security levels.
/// </summary>
public enum ArchivalSecurityLevel
{
    /// <summary>
    /// Levels rise in number with restriction, from Public (1) to TopSecret (5).
    /// </summary>
    Public = 1,
    Internal = 2,
    Confidential = 3,
    Secret = 4,
    TopSecret = 5
}
