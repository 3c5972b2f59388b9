using System;
using System.Text.RegularExpressions;

namespace RenreLin.Scanner.Abstractions;

/// <summary>
/// Normalizes raw driver/device names for UI display across TWAIN, WIA, ISIS and SANE drivers.
/// </summary>
public static class ScannerDisplayName
{
    /// <summary>
    /// The prefix is stripped only when a separator follows it. "TW-Brother ADS" becomes "Brother
    /// ADS", and "TWAIN_Foo" becomes "Foo" after the TW branch backtracks to TWAIN.
    /// </summary>
    private static readonly Regex LeadingDriverPrefix = new(
        @"^\s*(?:TW|DS|WIA|TWAIN|ISIS)\s*[-_:]\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Serial number block stitched into the name, e.g. "sn[...]" or "sn(...)", up to the next
    // closing bracket.
    private static readonly Regex SerialInBrackets = new(
        @"\s*\bsn\s*[\[(][^\])]*[\])]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Any bracketed token: "Brother ADS-2800W Series [USB]", "Brother ADS-2800W Series [LAN] #1".
    private static readonly Regex BracketToken = new(
        @"\s*\[[^\]]*\]",
        RegexOptions.Compiled);

    // Trailing protocol token in parentheses: "Xerox Multifunction Device (TWAIN)".
    private static readonly Regex ProtocolSuffix = new(
        @"\s*\((?:TWAIN|WIA|ISIS)\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Trailing transport in parentheses/brackets or bare. The transport names the physical
    // port/link, not the product, so it is stripped for display.
    private static readonly Regex TransportSuffix = new(
        @"\s*[\(\[]?\s*(?:USB|USBC|USB2|USB3|LAN|NET|NETWORK|ETHERNET|WLAN|WIFI|WI-FI|WSD)\s*[\)\]]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Name truncated inside a parenthesized transport or protocol: "...Series (US", "... (TW".
    private static readonly Regex TruncatedParenTransportSuffix = new(
        @"\s*\(\s*(?:USB|USBC|USB2|USB3|US|U|LAN|LA|NET|NETWORK|WIA|WI|TWAIN|TW)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Runs of whitespace left behind by the substitutions above.
    private static readonly Regex MultiSpace = new(@"\s{2,}", RegexOptions.Compiled);

    // Trailing index disambiguator such as "#1" / "#2".
    private static readonly Regex HashIndex = new(@"\s*#\d+\s*$", RegexOptions.Compiled);

    // Leading/trailing separators left behind after stripping noise.
    private static readonly Regex EdgeSeparators = new(@"^[\s\-–—_:]+|[\s\-–—_:]+$", RegexOptions.Compiled);

    /// <summary>
    /// Compared to the whole trimmed name, ignoring case. An entry here matches only when it is the
    /// entire name.
    /// </summary>
    private static readonly string[] GenericExactNames =
    {
        "Scanner",
        "WSD Scan Device",
        "Imaging Device",
        "Image",
        "Camera",
        "USB Composite Device",
        "Composite Device",
        "Thiết bị USB tổng hợp",
        "USB Input Device",
        "HID-compliant device",
        "USB Printing Support",
        "Printing Support",
        "DOT4 USB Printing Support",
        "Generic USB Hub",
        "USB Root Hub",
        "USB Mass Storage Device",
        "Unknown Device",
        "USB Device",
        "REST",
        "LEDM",
        "Null",
    };

    /// <summary>
    /// Matched anywhere in the name, so "Brother Composite Device 2" also counts as generic.
    /// </summary>
    private static readonly string[] GenericSubstrings =
    {
        "Composite Device",
        "Thiết bị USB tổng hợp",
        "Root Hub",
        "Generic USB Hub",
        "Generic Hub",
        "USB Input Device",
        "USB Mass Storage",
        "Printing Support",
        "Unknown Device",
    };

    /// <summary>True when the string is a Windows USB/printer/WSD label, not a real scanner product name.</summary>
    public static bool IsGenericDeviceName(string? rawName)
    {
        // Blank names count as generic, so callers fall back to another name source.
        if (string.IsNullOrWhiteSpace(rawName))
            return true;

        var t = rawName.Trim();
        foreach (var exact in GenericExactNames)
        {
            if (t.Equals(exact, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        foreach (var fragment in GenericSubstrings)
        {
            if (t.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static string Normalize(string? rawName)
    {
        var t = rawName?.Trim() ?? string.Empty;
        if (t.Length == 0) return string.Empty;

        // The order matters. Serial blocks go before generic brackets, and brackets before the
        // hash index. Example: "TW-Brother ADS-2800W Series [LAN] #1" becomes "Brother ADS-2800W
        // Series [LAN] #1", then "Brother ADS-2800W Series #1", then "Brother ADS-2800W Series".
        var s = LeadingDriverPrefix.Replace(t, string.Empty);
        s = SerialInBrackets.Replace(s, string.Empty);
        // Strip any remaining bracket token.
        s = BracketToken.Replace(s, string.Empty);
        s = ProtocolSuffix.Replace(s, string.Empty);
        s = HashIndex.Replace(s, string.Empty);

        // Strip transport suffixes only when something is left of the name.
        var transportStripped = TransportSuffix.Replace(s, string.Empty);
        // A name that is only a transport, such as "USB", is kept rather than reduced to empty.
        if (!string.IsNullOrWhiteSpace(transportStripped)) s = transportStripped;
        var truncatedParenStripped = TruncatedParenTransportSuffix.Replace(s, string.Empty);
        if (!string.IsNullOrWhiteSpace(truncatedParenStripped)) s = truncatedParenStripped;
        s = MultiSpace.Replace(s, " ");
        s = EdgeSeparators.Replace(s, string.Empty).Trim();

        // If every token was noise, the trimmed raw name is returned, so the result is never empty
        // for non-blank input.
        return string.IsNullOrWhiteSpace(s) ? t : s;
    }

    /// <summary>
    /// Repairs names cut off inside a parenthesized transport or protocol, e.g.
    /// "Epson WorkForce DS-1630(US" becomes "Epson WorkForce DS-1630 (USB)". An unrecognized
    /// truncated suffix is dropped. Returns the trimmed input unchanged when no unclosed
    /// parenthesis is present.
    /// </summary>
    public static string RepairTruncatedSourceName(string? rawName)
    {
        var t = rawName?.Trim() ?? string.Empty;
        if (t.Length == 0) return string.Empty;
        // Only the last "(" is checked, and only when no ")" follows it. A "(" at index 0 is left
        // alone.
        var openAt = t.LastIndexOf('(');
        if (openAt > 0 && t.IndexOf(')', openAt) < 0)
        {
            var suffix = t[(openAt + 1)..].Trim();
            var prefix = t[..openAt].TrimEnd();
            if (suffix.Equals("US", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("U", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("USB", StringComparison.OrdinalIgnoreCase))
                return prefix + " (USB)";
            if (suffix.Equals("LA", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("LAN", StringComparison.OrdinalIgnoreCase))
                return prefix + " (LAN)";
            // Accepts every truncation of NETWORK from "NE" on. A bare "N" is not recognised and
            // falls to the drop-the-tail branch.
            if (suffix.Equals("NE", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("NET", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("NETW", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("NETWO", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("NETWOR", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("NETWORK", StringComparison.OrdinalIgnoreCase))
                return prefix + " (Network)";
            if (suffix.Equals("WI", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("WIA", StringComparison.OrdinalIgnoreCase))
                return prefix + " (WIA)";
            if (suffix.Equals("TW", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("TWA", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("TWAI", StringComparison.OrdinalIgnoreCase) ||
                suffix.Equals("TWAIN", StringComparison.OrdinalIgnoreCase))
                return prefix + " (TWAIN)";
            // Unknown truncated suffix: drop the tail.
            if (!string.IsNullOrWhiteSpace(prefix))
                return prefix;
        }
        return t;
    }

    /// <summary>
    /// True when the raw driver name carries decorations that Normalize strips (driver
    /// prefixes, serial blocks, bracket tokens, protocol/transport suffixes, hash indices).
    /// </summary>
    public static bool HasDriverDecoration(string? rawName)
    {
        var t = rawName?.Trim();
        if (string.IsNullOrWhiteSpace(t)) return false;
        // Uses the same patterns as Normalize. Keep the two lists in step, or decorated names will
        // be reported as plain, or the reverse.
        return LeadingDriverPrefix.IsMatch(t)
            || SerialInBrackets.IsMatch(t)
            || BracketToken.IsMatch(t)
            || ProtocolSuffix.IsMatch(t)
            || HashIndex.IsMatch(t)
            || TransportSuffix.IsMatch(t)
            || TruncatedParenTransportSuffix.IsMatch(t);
    }
}
