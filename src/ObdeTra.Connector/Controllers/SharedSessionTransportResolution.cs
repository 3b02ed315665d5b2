namespace ObdeTra.Connector.Controllers;

/// <summary>
/// A tri-state flag set, keyed on the transport-family names the adapter wire
/// contract uses (<c>uds_can</c>, <c>doip</c>, ...). Read the all-unknown value
/// as <see cref="SharedSessionTransportResolution.Unknown"/>.
/// </summary>
internal sealed record SharedSessionTransportResolution(
    bool? UdsCan,
    bool? DoIp,
    bool? Kwp2000CanTp20,
    bool? Kwp2000Kline)
{
    /// <summary>
    /// Builds a new dictionary on every read. A null value means that family's availability is
    /// unknown.
    /// </summary>
    internal IReadOnlyDictionary<string, bool?> ByFamily => new Dictionary<string, bool?>(StringComparer.Ordinal)
    {
        ["uds_can"] = UdsCan,
        ["doip"] = DoIp,
        ["kwp2000_can_tp20"] = Kwp2000CanTp20,
        ["kwp2000_kline"] = Kwp2000Kline,
    };

    internal static SharedSessionTransportResolution Unknown { get; } = new(null, null, null, null);
}
