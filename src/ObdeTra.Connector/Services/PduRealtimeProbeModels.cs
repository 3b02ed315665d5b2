/*
 * Immutable records hold probe results: one event, and one resource query paired with its call
 * result and the module resources that matched it.
 */
namespace ObdeTra.Connector.Services;

/// <summary>
/// Only the item type code, its name and the timestamp are required; every other field is nullable,
/// and raw byte fields are kept as hex strings.
/// </summary>
internal sealed record PduEventProbe(
    uint ItemTypeCode,
    string ItemTypeName,
    uint? ComPrimitiveHandle,
    uint Timestamp,
    uint? StatusCode,
    string? StatusName,
    uint? ErrorCode,
    string? ErrorName,
    uint? ExtraErrorInfoId,
    uint? InfoCode,
    uint? ExtraInfoData,
    uint? UniqueRespIdentifier,
    uint? AcceptanceId,
    uint? TxMsgDoneTimestamp,
    uint? StartMsgTimestamp,
    string? RxFlagsHex,
    string? TimestampFlagsHex,
    string? HeaderHex,
    string? DataHex,
    string? FooterHex);

internal sealed record PduResourceProbe(
    uint QueryResourceId,
    string QueryShortName,
    string Description,
    string? BusType,
    string? Protocol,
    IReadOnlyList<MdfPinTemplate> Pins,
    PduApiCallResult Call,
    IReadOnlyList<PduResourceMatch> Matches);

/// <summary>
/// Pairs a resource id and its names with a module handle.
/// </summary>
internal sealed record PduResourceMatch(
    uint ModuleHandle,
    uint ResourceId,
    string ShortName,
    string Description);
