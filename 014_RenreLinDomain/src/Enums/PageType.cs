namespace RenreLin.Domain.Enums;

/// <summary>
/// Page type chip of a page, classified from the file-name prefix (CCCD_/HC_/PP_).
/// </summary>
public enum PageType
{
    Unknown = 0,
    CCCD = 1,
    HC = 2,
    PP = 3
}

/// <summary>
/// Page type detected automatically (same values as <see cref="PageType"/>).
/// </summary>
public enum DetectedPageType
{
    Unknown = 0,
    CCCD = 1,
    HC = 2,
    PP = 3
}
