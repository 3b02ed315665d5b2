/*
 * Immutable records describing a resource template and its pins, each pairing numeric ids with
 * readable names.
 */
namespace ObdeTra.Connector;

internal sealed record MdfResourceTemplate(
    string Eid,
    uint ResourceId,
    string ShortName,
    string Description,
    uint BusTypeId,
    string BusTypeName,
    uint ProtocolId,
    string ProtocolName,
    IReadOnlyList<MdfPinTemplate> Pins);

internal sealed record MdfPinTemplate(
    uint PinNumber,
    uint PinTypeId,
    string PinTypeName);
