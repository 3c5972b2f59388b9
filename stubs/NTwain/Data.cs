// Stand-in for NTwain's NTwain.Data types (TWAIN identity, return codes and capability values); values are TWAIN's own.
using System.Reflection;

namespace NTwain.Data;

public enum ReturnCode
{
    Success = 0,
    Failure = 1,
    CheckStatus = 2,
    Cancel = 3,
    DSEvent = 4,
    NotDSEvent = 5,
    XferDone = 6,
    EndOfList = 7,
    InfoNotSupported = 8,
    DataNotAvailable = 9,
    Busy = 10,
    ScannerLocked = 11
}

[Flags]
public enum DataGroups : uint
{
    None = 0,
    Control = 1,
    Image = 2,
    Audio = 4
}

public enum BoolType : ushort
{
    False = 0,
    True = 1
}

public enum PixelType : ushort
{
    BlackWhite = 0,
    Gray = 1,
    RGB = 2,
    Palette = 3,
    CMY = 4,
    CMYK = 5,
    YUV = 6,
    YUVK = 7,
    CIEXYZ = 8,
    LAB = 9,
    SRGB = 10,
    SCRGB = 11,
    Infrared = 16
}

public enum BlankPage
{
    Disabled = -2,
    NoDetection = -1
}

public enum SourceEnableMode
{
    NoUI,
    ShowUI,
    ShowUIOnly
}

public struct TWFix32
{
    public short Whole { get; set; }
    public ushort Frac { get; set; }

    public override string ToString() => (Whole + Frac / 65536f).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Unlike NTwain's TWIdentity, this one holds only the names and data groups, with no id, version
/// or protocol numbers.
/// </summary>
public sealed class TWIdentity
{
    public string? Manufacturer { get; private set; }
    public string? ProductFamily { get; private set; }
    public string? ProductName { get; private set; }
    public DataGroups DataGroup { get; private set; }

    public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly)
    {
        var name = assembly.GetName();
        return new TWIdentity
        {
            Manufacturer = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? name.Name,
            ProductFamily = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? name.Name,
            ProductName = name.Name,
            DataGroup = DataGroups.Control | supportedGroups
        };
    }
}
