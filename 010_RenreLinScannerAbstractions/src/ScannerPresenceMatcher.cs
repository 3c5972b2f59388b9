/*
 * Decides whether a saved scanner source still corresponds to something in the present device
 * list. It compares display names and PnP ids through normalized strings, token sets, model-like
 * tokens, vendor families and a USB or network transport classification. Tokenize is the shared
 * base: it splits on non-alphanumerics, uppercases, and adds merged compound tokens, and most
 * other helpers reason over its sets. MatchCore does the per-candidate comparison and is reached
 * through Match, MatchIgnoringTransport, EvaluateMatchStrength and ResolveOnlineStates.
 * ResolveOnlineStates runs two passes over all sources, so one source's result can change
 * another's online flag. All members are static and the lookup tables are only read, so no state
 * carries between calls.
 */
namespace RenreLin.Scanner.Abstractions;

/// <summary>
/// Determines whether a previously selected scanner source still corresponds to a
/// presently installed physical device. Matching is deliberately tolerant: TWAIN/WIA
/// source names rarely carry the full printer-port name (e.g. "USB001", "WIA-USB001"),
/// so we fall back to a normalized substring / token comparison.
/// </summary>
public enum ScannerPresenceMatch
{
    /// <summary>The saved scanner could not be related to anything currently present.</summary>
    None = 0,

    /// <summary>No USB printer identifier matched, but the name and driver family match.</summary>
    SameVendor = 1,

    /// <summary>Printer port or bridged WIA/TWAIN name is defensibly the same device.</summary>
    Strong = 2,

    /// <summary>
    /// Alias of Strong with the same value 2, so a check against either name gives the same result.
    /// </summary>
    ExactOrNormalized = Strong,

    /// <summary>The names match only once parenthetical suffixes are dropped.</summary>
    NormalizedBeyondParentheticals = 3
}

/// <summary>How a TWAIN/WIA source is attached. Used to avoid fake Network matches from Print PnP IDs.</summary>
public enum ScannerTransportKind
{
    /// <summary>Transport cannot be inferred from the display name alone.</summary>
    Unspecified = 0,

    /// <summary>TWAIN/WIA advertises a physical USB connection.</summary>
    Usb = 1,

    /// <summary>TWAIN/WIA advertises a LAN/Wi-Fi/WSD network device.</summary>
    Network = 2
}

public static class ScannerPresenceMatcher
{
    /// <summary>
    /// WIA bridge entries that mirror a TWAIN source as <c>WIA-USB001</c> or similar
    /// bridge-only entries. These may be tracked as monitoring candidates, but the Home
    /// device-card scan path should always prefer the original TWAIN entry.
    /// </summary>
    public static bool IsWiaTwainBridgeName(string? name)
    {
        // Blank or null names are never bridge names.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Trimmed first so leading or trailing spaces do not hide the prefix or suffix; e.g. '
        // WIA-Model 100 ' yields true.
        var n = name.Trim();
        return n.StartsWith("WIA-", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("WIA ", StringComparison.OrdinalIgnoreCase)
            || n.EndsWith("(WIA)", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a TWAIN/WIA source name (or its underlying PnP id) to a coarse vendor
    /// family that is stable across driver variants. Used to recognise, for example,
    /// that an "HP Scanjet" TWAIN source and an "HP Scan x86" WIA source
    /// are both different drivers for the same HP scanner hardware.
    /// </summary>
    public static string? ResolveVendorFamily(string? textOrDeviceId, string? pnpDeviceId = null)
    {
        // The PnP id is tried before the display name, and the name is only consulted when the id
        // resolves to no family.
        var fromPnp = ResolveVendorFamilyFromSingleInput(pnpDeviceId);
        if (!string.IsNullOrEmpty(fromPnp))
        {
            return fromPnp;
        }

        return ResolveVendorFamilyFromSingleInput(textOrDeviceId);
    }

    private static string? ResolveVendorFamilyFromSingleInput(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // Pass one is a case-insensitive search for the literal 'VID_' followed by a listed VID,
        // which finds the vendor field inside a raw PnP id without tokenizing; families are tried
        // in table order and the first hit wins.
        foreach (var (family, vendors, vids) in VendorFamilies)
        {
            foreach (var vid in vids)
            {
                if (input.Contains("VID_" + vid, StringComparison.OrdinalIgnoreCase))
                {
                    return family;
                }
            }
        }

        // Tokens are uppercased, so the token passes only match because the table entries are
        // uppercase as well.
        var tokens = Tokenize(input);

        // Pass two handles ids where VID and its value are split by another separator such as '#'
        // or a space and so become two tokens; it is gated on a VID token so a bare number in a
        // display name is not read as a vendor id.
        if (tokens.Contains("VID"))
        {
            foreach (var (family, vendors, vids) in VendorFamilies)
            {
                foreach (var vid in vids)
                {
                    if (tokens.Contains(vid))
                    {
                        return family;
                    }
                }
            }
        }

        // Pass three matches vendor words, first as whole tokens, then, for words of five or more
        // letters, as a plain substring so a word fused to a model number still counts; shorter
        // words must be whole tokens so they do not hit inside unrelated words.
        foreach (var (family, vendors, vids) in VendorFamilies)
        {
            foreach (var vendor in vendors)
            {
                if (tokens.Contains(vendor))
                {
                    return family;
                }

                if (vendor.Length >= 5 && input.Contains(vendor, StringComparison.OrdinalIgnoreCase))
                {
                    return family;
                }
            }
        }

        // No id or word matched; IsSameVendorFamily then falls back to name tokens rather than
        // treating null as a mismatch.
        return null;
    }

    /// <summary>
    /// True when a selected source identity still refers to the same device family as the
    /// candidate token set (PnP id, display name, or model tokens).
    /// </summary>
    public static bool IsSameVendorFamily(
        string? nameA,
        string? pnpA,
        string? nameB,
        string? pnpB)
    {
        // Families are resolved independently for each side, each preferring its PnP id; only when
        // both resolve is the answer a straight family comparison, otherwise the names alone
        // decide.
        var familyA = ResolveVendorFamily(nameA, pnpA);
        var familyB = ResolveVendorFamily(nameB, pnpB);

        if (!string.IsNullOrEmpty(familyA) && !string.IsNullOrEmpty(familyB))
        {
            return string.Equals(familyA, familyB, StringComparison.OrdinalIgnoreCase);
        }

        if (string.IsNullOrWhiteSpace(nameA) || string.IsNullOrWhiteSpace(nameB))
        {
            return false;
        }

        // SharesVendor is looser than a family check: any shared token of three or more characters
        // that is not noise counts, so two names sharing a series word also pass.
        return SharesVendor(Tokenize(nameA), Tokenize(nameB));
    }

    /// <summary>
    /// True when two sources both carry concrete model tokens (e.g. S300 and S500) and those
    /// tokens do not overlap — for example, ignore "SCAN", keep "S300" vs "S500" distinct.
    /// </summary>
    public static bool HasConflictingModelTokens(string? nameA, string? nameB)
    {
        // With either name blank there is nothing to conflict with, so the answer is false.
        if (string.IsNullOrWhiteSpace(nameA) || string.IsNullOrWhiteSpace(nameB))
        {
            return false;
        }

        var modelsA = ExtractModelTokens(Tokenize(nameA));
        var modelsB = ExtractModelTokens(Tokenize(nameB));
        // Conflict needs model tokens on both sides and none in common; e.g. 'Unit S300' vs 'Unit
        // S500' gives {S300} and {S500}, no overlap, so true, while 'Unit S300' vs 'Unit' gives
        // false.
        return modelsA.Count > 0 && modelsB.Count > 0 && !modelsA.Overlaps(modelsB);
    }

    /// <summary>
    /// Two-hit matcher:
    /// <list type="number">
    ///   <item><description><b>Strong</b> — same PnP device id, same installed model (model token, substring) or bridged WIA mirror of the saved source.</description></item>
    ///   <item><description><b>SameVendor</b> — same brand / driver family only.</description></item>
    /// </list>
    /// </summary>
    public static ScannerPresenceMatch EvaluateMatchStrength(
        string? sourceName,
        string? candidateName,
        string? sourceDeviceId = null,
        string? candidateDeviceId = null)
    {
        // An id match settles the result before any name comparison, and PnpIdMatches also accepts
        // one id contained in the other.
        if (!string.IsNullOrWhiteSpace(sourceDeviceId)
            && !string.IsNullOrWhiteSpace(candidateDeviceId)
            && PnpIdMatches(sourceDeviceId, new[] { candidateDeviceId }))
        {
            return ScannerPresenceMatch.Strong;
        }

        // Blank names become empty sets so model extraction yields no models instead of failing.
        var sourceTokens = !string.IsNullOrWhiteSpace(sourceName)
            ? Tokenize(sourceName!)
            : new HashSet<string>(StringComparer.Ordinal);

        var candidateTokens = !string.IsNullOrWhiteSpace(candidateName)
            ? Tokenize(candidateName!)
            : new HashSet<string>(StringComparer.Ordinal);

        var sourceModels = ExtractModelTokens(sourceTokens);
        var candidateModels = ExtractModelTokens(candidateTokens);

        // Two concrete model tokens that disagree (e.g. S300 vs S500) are separate products —
        // never Strong, even if vendor tokens (CANOSCAN) overlap.
        if (sourceModels.Count > 0 && candidateModels.Count > 0)
        {
            // A shared model token is enough for Strong, with no vendor or transport check.
            if (sourceModels.Overlaps(candidateModels))
            {
                return ScannerPresenceMatch.Strong;
            }

            if (IsSameVendorFamily(sourceName, sourceDeviceId, candidateName, candidateDeviceId))
            {
                return ScannerPresenceMatch.SameVendor;
            }

            return ScannerPresenceMatch.None;
        }

        // Same named device: the saved unit is present across name and unique drivers / bridges.
        var candidateFragments = new List<string>(2);
        // Name and device id become a small present list so MatchCore can find the source name
        // inside either; e.g. a source name contained in the candidate's PnP id string still gives
        // Strong.
        if (!string.IsNullOrWhiteSpace(candidateName))
        {
            candidateFragments.Add(candidateName!);
        }

        if (!string.IsNullOrWhiteSpace(candidateDeviceId))
        {
            candidateFragments.Add(candidateDeviceId!);
        }

        // Transport is not checked here, so a USB source can still match a candidate whose name or
        // id reads as network.
        var namePresence = MatchIgnoringTransport(sourceName, candidateFragments);
        if (namePresence == ScannerPresenceMatch.Strong)
        {
            return ScannerPresenceMatch.Strong;
        }

        // MatchCore's SameVendor result uses names only; the extra IsSameVendorFamily call adds
        // the PnP ids of both sides.
        if (namePresence == ScannerPresenceMatch.SameVendor
            || IsSameVendorFamily(sourceName, sourceDeviceId, candidateName, candidateDeviceId))
        {
            return ScannerPresenceMatch.SameVendor;
        }

        return ScannerPresenceMatch.None;
    }

    /// <summary>
    /// Infers the transport from USB or network tokens in a source display name. Names that
    /// carry both kinds of evidence, or neither, stay Unspecified.
    /// </summary>
    public static ScannerTransportKind ClassifySourceTransport(string? sourceName)
    {
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return ScannerTransportKind.Unspecified;
        }

        // Transport words are checked as whole tokens, so 'NET' inside a longer word does not
        // count.
        var tokens = Tokenize(sourceName);
        var hasUsb = tokens.Overlaps(UsbTransportTokens);
        // 'WI-FI' must be searched as text because Tokenize splits it into 'WI' and 'FI', neither
        // of which is a network token.
        var hasNetwork = tokens.Overlaps(NetworkTransportTokens)
            || sourceName.Contains("WI-FI", StringComparison.OrdinalIgnoreCase);

        // Evidence of both kinds cancels out; e.g. 'Model USB LAN' has USB and LAN tokens and
        // stays Unspecified.
        if (hasNetwork && !hasUsb)
        {
            return ScannerTransportKind.Network;
        }

        if (hasUsb && !hasNetwork)
        {
            return ScannerTransportKind.Usb;
        }

        return ScannerTransportKind.Unspecified;
    }

    /// <summary>
    /// Tests known PnP enumerator prefixes first and falls back to the name-token rules, so the
    /// same function works on ids and on display names.
    /// </summary>
    public static ScannerTransportKind ClassifyPnpTransport(string? pnpIdOrName)
    {
        if (string.IsNullOrWhiteSpace(pnpIdOrName))
        {
            return ScannerTransportKind.Unspecified;
        }

        // Device interface paths begin with '\\?\'; stripping it lets the enumerator prefix be
        // tested at the start.
        var p = pnpIdOrName.Trim();
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            p = p[4..].TrimStart();
        }

        // Each enumerator is checked both in the backslash form of an instance id and in the '#'
        // form used inside interface paths.
        if (p.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("USB#", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(@"DOT4\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("DOT4#", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(@"DOT4USB\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("DOT4USB#", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("USBPRINT#", StringComparison.OrdinalIgnoreCase))
        {
            return ScannerTransportKind.Usb;
        }

        // Software, bus-enumerated and WSD ids, plus ids mentioning the listed network scan
        // providers anywhere, count as network; USB prefixes are tested first, so an id matching
        // both lists is USB.
        if (p.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("SWD#", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(@"UMB\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("UMB#", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(@"WSD\", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("WSD#", StringComparison.OrdinalIgnoreCase)
            || p.Contains("DAFWSDProvider", StringComparison.OrdinalIgnoreCase)
            || p.Contains("Escl", StringComparison.OrdinalIgnoreCase)
            || p.Contains("WSDPrint", StringComparison.OrdinalIgnoreCase)
            || p.Contains("WSDScan", StringComparison.OrdinalIgnoreCase)
            || p.Contains("IP_SCAN", StringComparison.OrdinalIgnoreCase))
        {
            return ScannerTransportKind.Network;
        }

        return ClassifySourceTransport(p);
    }

    /// <summary>
    /// True only for names whose tokens show network and no USB; unknown transport is not
    /// network-only.
    /// </summary>
    public static bool IsNetworkOnlySource(string? sourceName)
    {
        return ClassifySourceTransport(sourceName) == ScannerTransportKind.Network;
    }

    /// <summary>
    /// Matches a source against the present names with transport awareness. A network source
    /// never matches when the present list is known to be USB only.
    /// </summary>
    public static ScannerPresenceMatch Match(string? sourceName, IReadOnlyList<string?>? presentNames)
    {
        // Only a clearly network source is filtered up front; a USB or unknown source goes
        // straight to MatchCore.
        var sourceTransport = ClassifySourceTransport(sourceName);
        // No PnP ids are passed, so 'USB only' is decided from the present names alone: at least
        // one classifies as USB and none as network.
        if (sourceTransport == ScannerTransportKind.Network
            && IsPresentListExplicitlyUsbOnly(presentNames, null))
        {
            return ScannerPresenceMatch.None;
        }

        return MatchCore(sourceName, presentNames, sourceTransport);
    }

    public static ScannerPresenceMatch MatchIgnoringTransport(
        string? sourceName,
        IReadOnlyList<string?>? presentNames)
    {
        // Passing Unspecified disables MatchCore's cross-transport skipping, so every candidate is
        // compared.
        return MatchCore(sourceName, presentNames, ScannerTransportKind.Unspecified);
    }

    private static ScannerPresenceMatch MatchCore(
        string? sourceName,
        IReadOnlyList<string?>? presentNames,
        ScannerTransportKind sourceTransport)
    {
        // Empty inputs give None; ResolveOnlineStates handles an empty present list itself before
        // reaching here.
        if (presentNames is null || presentNames.Count == 0 || string.IsNullOrWhiteSpace(sourceName))
        {
            return ScannerPresenceMatch.None;
        }

        var normalizedSource = Normalize(sourceName);
        // Sources with fewer than three letters and digits, e.g. 'A-1', are too short to match on.
        if (normalizedSource.Length < 3)
        {
            return ScannerPresenceMatch.None;
        }

        var sourceTokens = Tokenize(sourceName);
        var sourceModels = ExtractModelTokens(sourceTokens);
        // SameVendor is only noted during the loop and returned after every candidate fails to
        // give Strong, so a Strong hit on a later candidate still wins.
        var sameVendor = false;

        foreach (var candidate in presentNames)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            // Candidates use the PnP-aware rules because the present list may hold ids as well as
            // names; a candidate of unknown transport is never skipped.
            var candidateTransport = ClassifyPnpTransport(candidate);
            if (sourceTransport == ScannerTransportKind.Network
                && candidateTransport == ScannerTransportKind.Usb)
            {
                continue;
            }

            if (sourceTransport == ScannerTransportKind.Usb
                && candidateTransport == ScannerTransportKind.Network)
            {
                continue;
            }

            var normalizedCandidate = Normalize(candidate);
            if (normalizedCandidate.Length < 3)
            {
                continue;
            }

            // Substring matching needs at least six normalized characters on the shorter side so
            // short fragments do not match everything; e.g. 'Model X-200' becomes 'MODELX200',
            // found inside 'MODELX200TWAIN', giving Strong.
            var hasSubstring = Math.Min(normalizedSource.Length, normalizedCandidate.Length) >= 6
                && (normalizedSource.Contains(normalizedCandidate, StringComparison.Ordinal)
                    || normalizedCandidate.Contains(normalizedSource, StringComparison.Ordinal));

            if (hasSubstring)
            {
                return ScannerPresenceMatch.Strong;
            }

            var candidateTokens = Tokenize(candidate);

            // A model token present on both sides, including a merged compound such as FBS500, is
            // Strong.
            if (sourceModels.Count > 0)
            {
                foreach (var model in candidateTokens)
                {
                    if (sourceModels.Contains(model) && IsModelToken(model))
                    {
                        return ScannerPresenceMatch.Strong;
                    }
                }
            }

            // Do not treat shared vendor tokens (CANOSCAN) as Strong when both rows carry
            // specific models; S300 ≠ S500.
            var allowGenericTokenStrong = sourceModels.Count == 0
                || candidateTokens.Overlaps(sourceModels);
            // In effect the generic pass only runs when the source has no model tokens, since a
            // shared model token has already returned Strong above.
            if (allowGenericTokenStrong)
            {
                foreach (var token in sourceTokens)
                {
                    // Short tokens and noise words such as transport or driver terms never count
                    // as shared evidence.
                    if (token.Length < 3 || NoiseTokens.Contains(token) || !candidateTokens.Contains(token))
                    {
                        continue;
                    }

                    // A shared token is Strong if it looks like a model, or has six or more
                    // characters and is not a vendor word; a shared brand word alone only leads to
                    // SameVendor below.
                    if (IsModelToken(token)
                        || (token.Length >= 6 && !VendorTokens.Contains(token, StringComparer.Ordinal)))
                    {
                        return ScannerPresenceMatch.Strong;
                    }
                }
            }

            // The vendor check stops after the first hit, since later candidates can no longer
            // change the flag.
            if (!sameVendor
                && (SharesVendor(sourceTokens, candidateTokens)
                    || IsSameVendorFamily(sourceName, null, candidate, null)))
            {
                sameVendor = true;
            }
        }

        return sameVendor ? ScannerPresenceMatch.SameVendor : ScannerPresenceMatch.None;
    }

    private static bool IsPresentListExplicitlyUsbOnly(
        IReadOnlyList<string?>? presentNames,
        IReadOnlyList<string?>? presentPnpIds)
    {
        // Entries of unknown transport are ignored, so the list counts as USB only when at least
        // one entry is USB and none is network; an empty or all-unknown list gives false.
        var sawUsb = false;
        var sawNetwork = false;

        if (presentPnpIds is not null)
        {
            foreach (var pnp in presentPnpIds)
            {
                var transport = ClassifyPnpTransport(pnp);
                if (transport == ScannerTransportKind.Usb)
                {
                    sawUsb = true;
                }
                else if (transport == ScannerTransportKind.Network)
                {
                    sawNetwork = true;
                }
            }
        }

        if (presentNames is not null)
        {
            foreach (var name in presentNames)
            {
                var transport = ClassifyPnpTransport(name);
                if (transport == ScannerTransportKind.Usb)
                {
                    sawUsb = true;
                }
                else if (transport == ScannerTransportKind.Network)
                {
                    sawNetwork = true;
                }
            }
        }

        return sawUsb && !sawNetwork;
    }

    private static bool HasAnyNetworkPresent(
        IReadOnlyList<string?>? presentNames,
        IReadOnlyList<string?>? presentPnpIds)
    {
        // True as soon as any id or name classifies as network; null lists count as having none.
        if (presentPnpIds is not null
            && presentPnpIds.Any(p => ClassifyPnpTransport(p) == ScannerTransportKind.Network))
        {
            return true;
        }

        if (presentNames is not null
            && presentNames.Any(n => ClassifyPnpTransport(n) == ScannerTransportKind.Network))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Home device-card monitor: resolves an online flag for each positional source.
    /// When the present list is USB-only, or physical matches exist without any network
    /// presence, network sources go Offline unless their PnP id matches a present device.
    /// </summary>
    public static IReadOnlyList<bool> ResolveOnlineStates(
        IReadOnlyList<string?> sourceNames,
        IReadOnlyList<string?>? sourcePnpIds,
        IReadOnlyList<string?>? presentNames,
        IReadOnlyList<string?>? presentPnpIds)
    {
        // Flags are positional: states[i] belongs to sourceNames[i].
        var states = new bool[sourceNames.Count];
        // With no present list nothing can be judged offline, so every source is reported online.
        if (presentNames is null || presentNames.Count == 0)
        {
            Array.Fill(states, true);
            return states;
        }

        // Both presence summaries are computed once over names and ids together, before the
        // per-source passes.
        var presenceIsPhysicalOnlyRemote = IsPresentListExplicitlyUsbOnly(presentNames, presentPnpIds);
        var presenceHasNetwork = HasAnyNetworkPresent(presentNames, presentPnpIds);
        var strengths = new ScannerPresenceMatch[sourceNames.Count];
        var physicalOrGenericHit = false;

        for (var i = 0; i < sourceNames.Count; i++)
        {
            // A missing or shorter id list gives null ids for the remaining sources, which
            // PnpIdMatches treats as no match.
            var pnp = sourcePnpIds is not null && i < sourcePnpIds.Count ? sourcePnpIds[i] : null;
            var transport = ClassifySourceTransport(sourceNames[i]);
            // Pass one scores every source with transport ignored, so a network source can match a
            // USB present entry here; filtering happens in pass two.
            var pnpMatch = PnpIdMatches(pnp, presentPnpIds);
            strengths[i] = pnpMatch
                ? ScannerPresenceMatch.Strong
                : MatchCore(sourceNames[i], presentNames, ScannerTransportKind.Unspecified);

            // Any match by a source that is not clearly network records that physical or generic
            // evidence exists.
            if (strengths[i] != ScannerPresenceMatch.None
                && transport != ScannerTransportKind.Network)
            {
                physicalOrGenericHit = true;
            }
        }

        // Network sources are suppressed when the present list is USB only, or when a non-network
        // source matched and nothing present is network; e.g. sources 'Model USB' and 'Model LAN'
        // against only USB-enumerated present ids both match by name, so the LAN source drops to
        // None.
        bool suppressNetworkBridges = presenceIsPhysicalOnlyRemote
            || (physicalOrGenericHit && !presenceHasNetwork);

        var networkBridgeSawPhysicalMatch = false;
        var adjusted = new ScannerPresenceMatch[sourceNames.Count];
        for (var i = 0; i < sourceNames.Count; i++)
        {
            var pnp = sourcePnpIds is not null && i < sourcePnpIds.Count ? sourcePnpIds[i] : null;
            var transport = ClassifySourceTransport(sourceNames[i]);
            // A PnP id match keeps a network source even while suppression is on.
            if (transport == ScannerTransportKind.Network && suppressNetworkBridges && !PnpIdMatches(pnp, presentPnpIds))
            {
                // Remembered so that dropping a matched network source does not make the set look
                // as if nothing matched.
                if (strengths[i] != ScannerPresenceMatch.None)
                {
                    networkBridgeSawPhysicalMatch = true;
                }

                adjusted[i] = ScannerPresenceMatch.None;
            }
            else
            {
                adjusted[i] = strengths[i];
            }
        }

        // When nothing matched at all every source is reported online, not all offline; the
        // remembered network match stops this fallback after suppression, so a lone suppressed
        // network source gets false.
        var anyMatch = adjusted.Any(m => m != ScannerPresenceMatch.None) || networkBridgeSawPhysicalMatch;
        for (var i = 0; i < adjusted.Length; i++)
        {
            states[i] = !anyMatch || adjusted[i] != ScannerPresenceMatch.None;
        }

        return states;
    }

    public static bool PnpIdMatches(string? sourcePnpId, IReadOnlyList<string?>? presentPnpIds)
    {
        if (string.IsNullOrWhiteSpace(sourcePnpId))
        {
            return false;
        }

        if (presentPnpIds is null || presentPnpIds.Count == 0)
        {
            return false;
        }

        // Ids are compared on uppercased letters and digits only, so differences in case and
        // separators such as '\' vs '#' or '&' vs '_' do not matter.
        var normalized = NormalizePnpId(sourcePnpId);
        // Ids under eight characters are ignored on both sides so containment cannot match on tiny
        // fragments.
        if (normalized.Length < 8)
        {
            return false;
        }

        foreach (var candidate in presentPnpIds)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var other = NormalizePnpId(candidate);
            if (other.Length < 8)
            {
                continue;
            }

            // Containment in either direction counts, so an instance id matches a longer path that
            // embeds it; e.g. 'USBVID1A2BPID3C4D' inside 'USBVID1A2BPID3C4DSN01'.
            if (normalized == other
                || normalized.Contains(other, StringComparison.Ordinal)
                || other.Contains(normalized, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SharesVendor(HashSet<string> left, HashSet<string> right)
    {
        // Token-based family lookup uses whole tokens only; if both sides resolve, their equality
        // is final.
        var vendorA = ResolveVendorFamilyFromTokens(left);
        var vendorB = ResolveVendorFamilyFromTokens(right);
        if (!string.IsNullOrEmpty(vendorA) && !string.IsNullOrEmpty(vendorB))
        {
            return string.Equals(vendorA, vendorB, StringComparison.OrdinalIgnoreCase);
        }

        // Otherwise a vendor word on both sides, present directly or through a VID token of its
        // family, is enough.
        foreach (var vendor in VendorTokens)
        {
            if (HasVendorToken(left, vendor) && HasVendorToken(right, vendor))
            {
                return true;
            }
        }

        // Last resort: any shared token of three or more characters that is not noise, which also
        // lets shared model or series tokens count as same vendor.
        foreach (var token in left)
        {
            if (token.Length < 3 || NoiseTokens.Contains(token))
            {
                continue;
            }

            if (right.Contains(token))
            {
                return true;
            }
        }

        return false;
    }

    private static string? ResolveVendorFamilyFromTokens(HashSet<string> tokens)
    {
        if (tokens.Count == 0)
        {
            return null;
        }

        // VID values count only when a VID token is present, vendor words must be whole tokens,
        // and table order decides which family is returned.
        if (tokens.Contains("VID"))
        {
            foreach (var (family, _, vids) in VendorFamilies)
            {
                foreach (var vid in vids)
                {
                    if (tokens.Contains(vid))
                    {
                        return family;
                    }
                }
            }
        }

        foreach (var (family, vendors, _) in VendorFamilies)
        {
            foreach (var vendor in vendors)
            {
                if (tokens.Contains(vendor))
                {
                    return family;
                }
            }
        }

        return null;
    }

    private static bool HasVendorToken(HashSet<string> tokens, string vendor)
    {
        if (tokens.Contains(vendor))
        {
            return true;
        }

        // Without a VID token the vendor word itself was the only evidence; with one, the VID
        // values of every family listing this word are checked.
        if (!tokens.Contains("VID"))
        {
            return false;
        }

        foreach (var (_, vendors, vids) in VendorFamilies)
        {
            if (!vendors.Contains(vendor, StringComparer.Ordinal))
            {
                continue;
            }

            foreach (var vid in vids)
            {
                if (tokens.Contains(vid))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsModelToken(string token)
    {
        // Model-like means four or more characters mixing letters and digits: 'S500' qualifies,
        // 'X86' (too short) and '1234' (no letter) do not.
        return token.Length >= 4
            && token.Any(char.IsDigit)
            && token.Any(char.IsLetter);
    }

    private static HashSet<string> ExtractModelTokens(HashSet<string> tokens)
    {
        var models = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in tokens)
        {
            if (IsModelToken(token))
            {
                models.Add(token);
            }
        }

        return models;
    }

    private static string Normalize(string value)
    {
        // Keeps only letters and digits, uppercased invariantly; e.g. 'Model X-200 (USB)' becomes
        // 'MODELX200USB'.
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToUpperInvariant(character));
            }
        }

        return builder.ToString();
    }

    private static string NormalizePnpId(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToUpperInvariant(character));
            }
        }

        return builder.ToString();
    }

    private static HashSet<string> Tokenize(string value)
    {
        // The set gets every uppercased alphanumeric run plus merged compounds; the ordered list
        // keeps each run with the separator before it for the merge pass.
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        var sequential = new List<(string Token, char LeadingSep)>(8);
        var current = new System.Text.StringBuilder();
        var lastSeparator = '\0';

        // Ends the current run. A run of several separators is recorded as its first separator
        // unless a '-' appears in it; e.g. in 'AB - 123' the separator recorded before 123 is '-'.
        void Flush(char nextSep)
        {
            if (current.Length == 0)
            {
                if (lastSeparator == 0 || nextSep == '-')
                {
                    lastSeparator = nextSep;
                }

                return;
            }

            var token = current.ToString().ToUpperInvariant();
            tokens.Add(token);
            sequential.Add((token, lastSeparator));
            current.Clear();
            lastSeparator = nextSep;
        }

        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                current.Append(character);
                continue;
            }

            Flush(character);
        }

        // Emits the trailing run, since no separator follows the last character.
        Flush('\0');

        // Only neighbouring runs are merged, and the separate parts stay in the set as well.
        for (var i = 0; i < sequential.Count - 1; i++)
        {
            var left = sequential[i].Token;
            var right = sequential[i + 1].Token;
            var sep = sequential[i + 1].LeadingSep;

            // "FB S500" -> FBS500 (short letter prefix + digit model).
            if ((sep is '-' or ' ')
                && left.Length is >= 1 and <= 4
                && !NonModelCompoundPrefixes.Contains(left)
                && left.All(char.IsLetter)
                && right.Length >= 3
                && right.Any(char.IsDigit))
            {
                tokens.Add(left + right);
                continue;
            }

            // "6750 HR" -> 6750HR (numeric series + letter revision).
            if ((sep is '-' or ' ')
                && left.Length is >= 3 and <= 5
                && left.All(char.IsDigit)
                && right.Length is >= 1 and <= 4
                && right.Any(char.IsLetter))
            {
                tokens.Add(left + right);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Words that never count as shared evidence in MatchCore's generic token pass or in
    /// SharesVendor's last pass.
    /// </summary>
    private static readonly HashSet<string> NoiseTokens = new(StringComparer.Ordinal)
    {
        "TWAIN", "WIA", "ISIS", "USB", "SCANNER", "SCAN", "DRIVER", "DEVICE", "SOURCE",
        "TW", "DS", "PORT", "PORTS", "INTERFACE", "COMPOSITE", "WINDOWS", "RENRELIN",
        "NETWORK", "LAN", "ETHERNET", "WSD", "NET", "WIFI", "WIRELESS", "WLAN",
        "X86", "X64", "32", "64"
    };

    /// <summary>
    /// Whole-token network evidence for ClassifySourceTransport; 'WI-FI' is tested separately
    /// because it tokenizes into two parts.
    /// </summary>
    private static readonly HashSet<string> NetworkTransportTokens = new(StringComparer.Ordinal)
    {
        "LAN", "NET", "NETWORK", "ETHERNET", "WSD", "WIFI", "WIRELESS", "WLAN"
    };

    private static readonly HashSet<string> UsbTransportTokens = new(StringComparer.Ordinal)
    {
        "USB", "USBC", "USB2", "USB3"
    };

    /// <summary>
    /// Vendor words shared by both sides make SharesVendor true, and they are kept out of
    /// MatchCore's six-character generic Strong rule.
    /// </summary>
    private static readonly string[] VendorTokens =
    {
        "BROTHER", "CANON", "EPSON", "FUJITSU", "RICOH", "PFU", "KODAK", "ALARIS",
        "AVISION", "PLUSTEK", "MICROTEK", "XEROX", "LEXMARK", "SAMSUNG", "PANASONIC",
        "MATSUSHITA", "KONICA", "MINOLTA", "HP", "HEWLETT", "PACKARD", "SCANJET", "SCANSNAP",
        "PAPERSTREAM", "SCANGEAR", "IMAGEFORMULA", "CANOSCAN", "SMARTOFFICE", "OPTICBOOK",
        "OPTICPRO", "OPTICSLIM", "MOBILOFFICE", "SCANMATE", "PAPERAIR", "DOCUMATE",
        "ROADWARRIOR", "ARTIXSCAN", "SCANMAKER", "PANTUM", "KYOCERA", "TASKALFA", "ECOSYS",
        "BIZHUB", "DELI", "AMBIR", "IMAGESCAN", "MUSTEK", "UMAX", "VISIONEER", "COLORTRAC",
        "DELPHI", "SICAN", "BOWE"
    };

    /// <summary>
    /// Families are searched in array order and the first hit wins; entries must be uppercase
    /// because the token passes compare ordinally with uppercased tokens, and a family with no VIDs
    /// is found only by its words.
    /// </summary>
    private static readonly (string Family, string[] Vendors, string[] Vids)[] VendorFamilies =
    {
        ("HP", new[] { "HP", "HEWLETT", "PACKARD", "SCANJET", "LASERJET", "OFFICEJET", "HPXSTWAIN" }, new[] { "03F0" }),
        ("CANON", new[] { "CANON", "SCANGEAR", "IMAGEFORMULA", "CANOSCAN", "PIXMA", "IMAGECLASS", "IMAGERUNNER" }, new[] { "04A9", "1083" }),
        ("FUJITSU_RICOH", new[] { "FUJITSU", "RICOH", "PFU", "PAPERSTREAM", "SCANSNAP" }, new[] { "04C5", "05CA" }),
        ("BROTHER", new[] { "BROTHER", "ADS", "DCP", "MFC" }, new[] { "04F9" }),
        ("EPSON", new[] { "EPSON", "SEIKO", "PERFECTION", "WORKFORCE" }, new[] { "04B8" }),
        ("PLUSTEK", new[] { "PLUSTEK", "SMARTOFFICE", "OPTICBOOK", "OPTICPRO", "OPTICSLIM", "MOBILOFFICE", "ESCAN" }, new[] { "07B3" }),
        ("KODAK", new[] { "KODAK", "ALARIS", "SCANMATE" }, new[] { "040A", "2997" }),
        ("AVISION", new[] { "AVISION", "PAPERAIR" }, new[] { "0638" }),
        ("PANASONIC", new[] { "PANASONIC", "MATSUSHITA" }, new[] { "04DA" }),
        ("XEROX_VISIONEER", new[] { "XEROX", "VISIONEER", "DOCUMATE", "ROADWARRIOR" }, new[] { "0924", "04A7" }),
        ("MICROTEK", new[] { "MICROTEK", "ARTIXSCAN", "SCANMAKER" }, new[] { "05DA" }),
        ("PANTUM", new[] { "PANTUM" }, new[] { "2B75" }),
        ("KYOCERA", new[] { "KYOCERA", "TASKALFA", "ECOSYS" }, new[] { "0482" }),
        ("KONICA_MINOLTA", new[] { "KONICA", "MINOLTA", "BIZHUB" }, new[] { "132B" }),
        ("DELI", new[] { "DELI" }, System.Array.Empty<string>()),
        ("AMBIR", new[] { "AMBIR", "IMAGESCAN" }, System.Array.Empty<string>()),
        ("LEXMARK", new[] { "LEXMARK" }, new[] { "043D" }),
        ("SAMSUNG", new[] { "SAMSUNG" }, new[] { "04E8" })
    };

    /// <summary>
    /// Two-letter-or-long prefixes that must not merge with the next numeric group
    /// (e.g. WSD-NET-…, WI-FI, VID_…).
    /// </summary>
    private static readonly HashSet<string> NonModelCompoundPrefixes = new(StringComparer.Ordinal)
    {
        "TW", "WIA", "TWAIN", "ISIS", "USB", "USBC", "LAN", "NET", "WSD", "WIFI", "WLAN",
        "WI", "VID", "PID", "MI", "REV", "SN", "HP", "PRO", "SCAN", "PORT", "WIN", "X86", "X64"
    };
}
