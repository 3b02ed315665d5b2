/// <summary>
/// Maps a loosely written diagnostic transport description onto one of a fixed set of transport
/// profiles, or rejects it with an error message. TryResolve first runs every field through
/// Normalize and filters out unsupported diagnostic standards and protocols. An explicit protocol
/// then picks its profile, after the other metadata is checked for contradictions. Without an
/// explicit protocol, resolution falls through a priority order of keyword matches that ends at
/// high-speed UDS over CAN. The Mentions helpers do substring matching on normalized text, and the
/// Is predicates let callers branch on a resolved profile's family or physical standard.
/// </summary>
internal sealed record PduTransportProfile(
    string Protocol,
    string TransportFamily,
    string DiagnosticStandard,
    string PhysicalLayerStandard,
    string PhysicalLayer,
    string ResourceHint,
    bool IsCanFd = false)
{
    /// <summary>
    /// Joins the two standard fields, e.g. "ISO 14229 over ISO 11898-2" for the default profile.
    /// </summary>
    public string DisplayName => $"{DiagnosticStandard} over {PhysicalLayerStandard}";
}

internal static class PduApiTransportProfiles
{
    /// <summary>
    /// Always assigns profile, even when returning false, and error is null exactly when the result
    /// is true. A null transport normalizes every field to empty text and resolves to the default
    /// high-speed CAN profile with no resource.
    /// </summary>
    public static bool TryResolve(
        VdcoreInstructionTransport transport,
        out PduTransportProfile profile,
        out string? error)
    {
        string protocol = Normalize(transport?.Protocol);
        string? resource = transport?.Resource?.Trim();
        string physicalLayer = Normalize(transport?.PhysicalLayer);
        string diagnosticStandard = Normalize(transport?.DiagnosticStandard);
        string physicalStandard = Normalize(transport?.PhysicalStandard);
        // combined feeds the keyword matching stage. conflictText leaves out the protocol, so
        // contradiction checks judge only the resource, physical layer and standards, not the
        // protocol's own name.
        string combined = Normalize($"{transport?.Protocol} {transport?.Resource} {transport?.PhysicalLayer} {transport?.DiagnosticStandard} {transport?.PhysicalStandard}");
        string conflictText = Normalize($"{transport?.Resource} {transport?.PhysicalLayer} {transport?.DiagnosticStandard} {transport?.PhysicalStandard}");

        // Pre-set so every early return leaves profile assigned; Contradictory later replaces it
        // with a profile that drops the resource.
        profile = DefaultHighSpeed(resource);
        error = null;

        // An empty diagnostic standard passes. Otherwise only six normalized spellings are
        // accepted, e.g. "ISO 14230-3" becomes "iso142303" and passes.
        if (!string.IsNullOrWhiteSpace(diagnosticStandard)
            && diagnosticStandard is not ("iso14229" or "uds" or "iso142303" or "kwp2000" or "iso150315" or "obd"))
        {
            error = "The primitive instruction executor currently supports read-only UDS, KWP2000, and OBD diagnostic services.";
            return false;
        }

        // An empty protocol passes, and resolution then relies on keywords alone.
        if (!string.IsNullOrWhiteSpace(protocol) && protocol is not (
            "udscan" or "udsoncan" or "iso14229" or "iso14229can" or "iso142293" or "udscanfd" or "udsoncanfd" or "iso14229canfd" or
            "udsdoip" or "udsondoip" or "iso14229doip" or "iso142295" or "doip" or
            "kwp2000" or "kwp2000kline" or
            "kwp2000tp20" or "kwp2000cantp20" or "kwp2000can20" or "kwp2000can" or "vw2000lp" or "tp20" or
            "obdcan" or "obdkline" or "iso15031can" or "obd"))
        {
            error = "The primitive instruction executor currently supports read-only UDS, KWP2000, and OBD transports.";
            return false;
        }

        // Runs on combined, so a J2534 or J1850 mention in any field, the resource included,
        // rejects the whole transport even when the protocol itself is listed.
        if (MentionsUnsupportedTransport(combined))
        {
            error = "The primitive instruction executor currently supports D-PDU CAN, DoIP, and K-line resources only; J1850 and J2534 passthrough are outside this slice.";
            return false;
        }

        // Explicit stage: each explicit protocol family returns its own profile but first rejects
        // metadata that names an incompatible transport.
        if (IsExplicitUdsCan(protocol))
        {
            if (MentionsDoIp(conflictText) || MentionsTp20(conflictText) || MentionsKwp2000(conflictText) || MentionsKLine(conflictText))
            {
                return Contradictory(out profile, out error);
            }

            // Low speed is read only from the physical layer and physical standard, not from the
            // resource; e.g. "Low-Speed CAN" normalizes to "lowspeedcan" and selects ISO 11898-3.
            if (MentionsLowSpeedCan(physicalLayer) || MentionsLowSpeedCan(physicalStandard))
            {
                profile = new PduTransportProfile("iso14229_can", "can", "ISO 14229", "ISO 11898-3", "low-speed fault-tolerant CAN", resource);
                return true;
            }

            // CAN FD comes from the protocol name or from any "canfd" in the other metadata, such
            // as a layer written "CAN-FD". The with expression keeps ISO 11898-2 as the physical
            // standard.
            bool canFd = protocol is "udscanfd" or "udsoncanfd" or "iso14229canfd" || conflictText.Contains("canfd", StringComparison.Ordinal);
            profile = DefaultHighSpeed(resource) with
            {
                IsCanFd = canFd,
                PhysicalLayer = canFd ? "CAN FD" : "high-speed CAN"
            };
            return true;
        }

        // DoIP rejects every CAN speed keyword, so a resource such as "OBD_6_14" (normalized
        // "obd614", counted as high-speed CAN) contradicts an explicit DoIP protocol.
        if (IsExplicitDoIp(protocol))
        {
            if (MentionsTp20(conflictText) || MentionsKwp2000(conflictText) || MentionsKLine(conflictText)
                || MentionsHighSpeedCan(conflictText) || MentionsLowSpeedCan(conflictText))
            {
                return Contradictory(out profile, out error);
            }

            profile = new PduTransportProfile("iso14229_doip", "doip", "ISO 14229", "ISO 13400", "DoIP", resource);
            return true;
        }

        // TP2.0 runs over CAN, so unlike the UDS CAN branch it does not reject CAN or KWP2000
        // mentions, only DoIP and K-line.
        if (IsExplicitTp20(protocol))
        {
            if (MentionsDoIp(conflictText) || MentionsKLine(conflictText))
            {
                return Contradictory(out profile, out error);
            }

            profile = new PduTransportProfile(
                "kwp2000_tp20",
                "vw_tp20",
                "ISO 14230-3",
                "VW TP2.0 over ISO 11898-2",
                "KWP2000 over CAN TP2.0",
                resource);
            return true;
        }

        // Only the exact "kwp2000kline" spelling counts as explicit here. A bare "kwp2000"
        // protocol falls through to the keyword stage, where a TP2.0 mention elsewhere can still
        // turn it into the TP2.0 profile.
        if (IsExplicitKwpKLine(protocol))
        {
            if (MentionsDoIp(conflictText) || MentionsTp20(conflictText)
                || MentionsHighSpeedCan(conflictText) || MentionsLowSpeedCan(conflictText))
            {
                return Contradictory(out profile, out error);
            }

            profile = new PduTransportProfile("kwp2000_kline", "kwp2000_kline", "ISO 14230-3", "ISO 9141-2", "K-line", resource);
            return true;
        }

        // OBD over CAN accepts CAN speed keywords but rejects anything naming KWP2000, K-line,
        // TP2.0 or DoIP.
        if (protocol is "obdcan" or "iso15031can")
        {
            if (MentionsDoIp(conflictText) || MentionsTp20(conflictText) || MentionsKwp2000(conflictText)
                || MentionsKLine(conflictText))
            {
                return Contradictory(out profile, out error);
            }

            profile = new PduTransportProfile("obd_can", "obd_can", "ISO 15031-5", "ISO 15765-4", "OBD CAN", resource);
            return true;
        }

        if (protocol == "obdkline")
        {
            if (MentionsDoIp(conflictText) || MentionsTp20(conflictText)
                || MentionsHighSpeedCan(conflictText) || MentionsLowSpeedCan(conflictText))
            {
                return Contradictory(out profile, out error);
            }

            profile = new PduTransportProfile("obd_kline", "obd_kline", "ISO 15031-5", "ISO 9141-2", "K-line", resource);
            return true;
        }

        // Keyword stage: the first match wins, in the order OBD, TP2.0, KWP2000, DoIP, CAN FD,
        // low-speed CAN, then the default, and no contradictions are checked. Example: protocol
        // "kwp2000" with resource "TP2.0" gives combined "kwp2000tp20", which contains "tp20" and
        // resolves to TP2.0 rather than K-line.
        if (MentionsObd(combined) || diagnosticStandard == "obd" || protocol is "obdcan" or "iso15031can" or "obd")
        {
            // OBD defaults to CAN unless K-line appears somewhere in the metadata.
            if (MentionsKLine(combined) || protocol == "obdkline")
            {
                profile = new PduTransportProfile("obd_kline", "obd_kline", "ISO 15031-5", "ISO 9141-2", "K-line", resource);
                return true;
            }

            profile = new PduTransportProfile("obd_can", "obd_can", "ISO 15031-5", "ISO 15765-4", "OBD CAN", resource);
            return true;
        }

        if (MentionsTp20(combined) || protocol is "kwp2000tp20" or "kwp2000cantp20" or "kwp2000can20" or "kwp2000can" or "vw2000lp" or "tp20")
        {
            profile = new PduTransportProfile(
                "kwp2000_tp20",
                "vw_tp20",
                "ISO 14230-3",
                "VW TP2.0 over ISO 11898-2",
                "KWP2000 over CAN TP2.0",
                resource);
            return true;
        }

        if (MentionsKwp2000(combined) || protocol is "kwp2000kline" or "kwp2000")
        {
            profile = new PduTransportProfile("kwp2000_kline", "kwp2000_kline", "ISO 14230-3", "ISO 9141-2", "K-line", resource);
            return true;
        }

        if (MentionsDoIp(combined) || protocol is "udsdoip" or "udsondoip" or "iso14229doip" or "iso142295" or "doip")
        {
            profile = new PduTransportProfile("iso14229_doip", "doip", "ISO 14229", "ISO 13400", "DoIP", resource);
            return true;
        }

        // Any "canfd" in any field is enough here, since no explicit protocol restricted the
        // choice.
        if (combined.Contains("canfd", StringComparison.Ordinal))
        {
            profile = DefaultHighSpeed(resource) with { IsCanFd = true, PhysicalLayer = "CAN FD" };
            return true;
        }

        // Unlike the explicit UDS CAN branch, this also sees low-speed keywords in the resource
        // through combined.
        if (MentionsLowSpeedCan(physicalLayer) || MentionsLowSpeedCan(physicalStandard) || MentionsLowSpeedCan(combined))
        {
            profile = new PduTransportProfile("iso14229_can", "can", "ISO 14229", "ISO 11898-3", "low-speed fault-tolerant CAN", resource);
            return true;
        }

        // Reached when nothing matched, e.g. a transport that only carries a resource like "CAN1".
        profile = DefaultHighSpeed(resource);
        return true;
    }

    /// <summary>
    /// Exposes the fallback profile. The default hint "obd_6_14" is kept as given, only trimmed.
    /// </summary>
    internal static PduTransportProfile DefaultHighSpeedCan(string resourceHint = "obd_6_14")
        => DefaultHighSpeed(resourceHint);

    /// <summary>
    /// Drops the resource hint, so a caller that ignores the false result gets a profile without a
    /// resource.
    /// </summary>
    private static bool Contradictory(out PduTransportProfile profile, out string? error)
    {
        profile = DefaultHighSpeed(null);
        error = "Explicit diagnostic protocol conflicts with its transport resource or standards metadata.";
        return false;
    }

    private static bool IsExplicitUdsCan(string protocol) => protocol is
        "udscan" or "udsoncan" or "udscanfd" or "iso14229can" or "iso142293" or "udsoncanfd" or "iso14229canfd";

    private static bool IsExplicitDoIp(string protocol) => protocol is
        "udsdoip" or "udsondoip" or "iso14229doip" or "iso142295" or "doip";

    private static bool IsExplicitTp20(string protocol) => protocol is
        "kwp2000tp20" or "kwp2000cantp20" or "kwp2000can20" or "kwp2000can" or "vw2000lp" or "tp20";

    private static bool IsExplicitKwpKLine(string protocol)
        => protocol == "kwp2000kline";

    /// <summary>
    /// A blank hint becomes null; any other hint is trimmed.
    /// </summary>
    private static PduTransportProfile DefaultHighSpeed(string? resourceHint)
        => new(
            "iso14229_can", "can", "ISO 14229", "ISO 11898-2", "high-speed CAN",
            string.IsNullOrWhiteSpace(resourceHint) ? null : resourceHint.Trim());

    /// <summary>
    /// True only for family "can", the UDS profiles over high-speed, low-speed or FD CAN. OBD CAN
    /// and TP2.0 carry their own families and return false.
    /// </summary>
    internal static bool IsCan(PduTransportProfile profile)
        => string.Equals(profile.TransportFamily, "can", StringComparison.OrdinalIgnoreCase);

    internal static bool IsDoIp(PduTransportProfile profile)
        => string.Equals(profile.TransportFamily, "doip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact match on the standard, so the CAN FD profile counts as high speed. TP2.0, whose
    /// standard text only contains "ISO 11898-2", does not.
    /// </summary>
    internal static bool IsHighSpeed(PduTransportProfile profile)
        => string.Equals(profile.PhysicalLayerStandard, "ISO 11898-2", StringComparison.OrdinalIgnoreCase);

    internal static bool IsLowSpeed(PduTransportProfile profile)
        => string.Equals(profile.PhysicalLayerStandard, "ISO 11898-3", StringComparison.OrdinalIgnoreCase);

    internal static bool IsObdCan(PduTransportProfile profile)
        => string.Equals(profile.TransportFamily, "obd_can", StringComparison.OrdinalIgnoreCase);

    internal static bool IsTp20(PduTransportProfile profile)
        => string.Equals(profile.TransportFamily, "vw_tp20", StringComparison.OrdinalIgnoreCase);

    internal static bool IsKwpKLine(PduTransportProfile profile)
        => string.Equals(profile.TransportFamily, "kwp2000_kline", StringComparison.OrdinalIgnoreCase);

    internal static bool IsObdKLine(PduTransportProfile profile)
        => string.Equals(profile.TransportFamily, "obd_kline", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for the TP2.0, KWP2000 K-line and OBD K-line profiles.
    /// </summary>
    internal static bool IsLegacyAddressed(PduTransportProfile profile)
        => IsTp20(profile) || IsKwpKLine(profile) || IsObdKLine(profile);

    /// <summary>
    /// Keeps letters and digits and lowercases them invariantly, e.g. "ISO 15765-4" becomes
    /// "iso157654" and null becomes empty. Every keyword comparison in this class depends on this
    /// form.
    /// </summary>
    internal static string Normalize(string? value)
        => new(((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)).ToArray());

    /// <summary>
    /// The Mentions helpers expect text already passed through Normalize, and null counts as no
    /// mention. Here "obd614" also counts as high-speed CAN, which matches the default resource
    /// hint "obd_6_14".
    /// </summary>
    internal static bool MentionsHighSpeedCan(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("iso118982", StringComparison.Ordinal)
               || text.Contains("highspeedcan", StringComparison.Ordinal)
               || text.Contains("hscan", StringComparison.Ordinal)
               || text.Contains("canhs", StringComparison.Ordinal)
               || text.Contains("obd614", StringComparison.Ordinal);
    }

    internal static bool MentionsLowSpeedCan(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("iso118983", StringComparison.Ordinal)
               || text.Contains("lowspeedcan", StringComparison.Ordinal)
               || text.Contains("faulttolerantcan", StringComparison.Ordinal)
               || text.Contains("ftcan", StringComparison.Ordinal)
               || text.Contains("lscan", StringComparison.Ordinal)
               || text.Contains("canls", StringComparison.Ordinal);
    }

    internal static bool MentionsDoIp(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("doip", StringComparison.Ordinal)
               || text.Contains("iso13400", StringComparison.Ordinal)
               || text.Contains("iso142295", StringComparison.Ordinal);
    }

    /// <summary>
    /// A plain "TP2.0" normalizes to "tp20", which is already enough to match.
    /// </summary>
    internal static bool MentionsTp20(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("tp20", StringComparison.Ordinal)
               || text.Contains("tp20can", StringComparison.Ordinal)
               || text.Contains("kwp2000can20", StringComparison.Ordinal)
               || text.Contains("vw2000lp", StringComparison.Ordinal);
    }

    internal static bool MentionsKLine(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("kline", StringComparison.Ordinal)
               || text.Contains("iso9141", StringComparison.Ordinal);
    }

    internal static bool MentionsKwp2000(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("kwp2000", StringComparison.Ordinal)
               || text.Contains("iso142303", StringComparison.Ordinal)
               || text.Contains("iso142302", StringComparison.Ordinal);
    }

    /// <summary>
    /// A bare "obd" is not a keyword here, which is why TryResolve tests the protocol and
    /// diagnostic standard for "obd" separately.
    /// </summary>
    internal static bool MentionsObd(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("obdcan", StringComparison.Ordinal)
               || text.Contains("obdkline", StringComparison.Ordinal)
               || text.Contains("isoobd", StringComparison.Ordinal)
               || text.Contains("iso150315", StringComparison.Ordinal)
               || text.Contains("iso157654", StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches the J2534 pass-through and J1850 spellings once separators are stripped.
    /// </summary>
    private static bool MentionsUnsupportedTransport(string? normalizedText)
    {
        string text = normalizedText ?? string.Empty;
        return text.Contains("j2534", StringComparison.Ordinal)
               || text.Contains("passthru", StringComparison.Ordinal)
               || text.Contains("j1850", StringComparison.Ordinal);
    }

    /// <summary>
    /// True for a blank resource or one of three normalized OBD pin spellings.
    /// </summary>
    private static bool IsLegacyHighSpeedResource(string? resource)
        => string.IsNullOrWhiteSpace(resource)
           || Normalize(resource) is "obd614" or "obdcan614" or "can1hsobd614";
}
