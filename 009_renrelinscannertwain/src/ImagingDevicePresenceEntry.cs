/*
 * Pairs an imaging device's names with its PnP device id for name matching.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenreLin.Scanner.Twain;

internal sealed record ImagingDevicePresenceEntry(IReadOnlyList<string> Names, string PnpDeviceId)
{
    /// <summary>
    /// A null or blank id is skipped, so only the listed names are matched.
    /// </summary>
    public IEnumerable<string> MatchNames => string.IsNullOrWhiteSpace(PnpDeviceId)
        ? this.Names
        : this.Names.Append(this.PnpDeviceId);
}
