/*
 * Holds a call's numeric code, hex text, name, success flag and optional detail.
 */
namespace ObdeTra.Connector;

internal sealed record PduApiCallResult(
    uint Code,
    string Hex,
    string Name,
    bool Succeeded,
    string? Detail = null);
