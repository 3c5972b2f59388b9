using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace RenreLin.Barcode;

/// <summary>
/// Classified patch-code image variants.
/// </summary>
public enum PatchCodeType
{
    Unknown,
    Patch1,
    Patch2,
    Patch3,
    Patch4,
    Patch6,
    PatchT,
    /// <summary>
    /// None has value 0 like Unknown, so both names denote the same value and the default of the
    /// type.
    /// </summary>
    None = Unknown,
}
