/*
 * Immutable records that hold what probe steps returned: the API call results, the values read
 * back and an error string, so that each step can be reported.
 */
namespace ObdeTra_Connector.Services;

/// <summary>
/// A null ComPrimitiveHandle records a run that produced no handle.
/// </summary>
internal sealed record PduVehicleIdentityReadProbe(
    string Label,
    string RequestHex,
    PduApiCallResult StartComPrimitive,
    uint? ComPrimitiveHandle,
    PduStatusProbe ComPrimitiveStatusAfterEvents,
    IReadOnlyList<PduEventProbe> Events,
    bool ResponseReceived,
    IReadOnlyList<string> ResponseHex,
    string DecodedText,
    PduApiCallResult CancelComPrimitive,
    string Error);

/// <summary>
/// PreviousValue, DataType and ParamClass are nullable, so they stay unset when not known, while
/// DesiredValue is always present.
/// </summary>
internal sealed record PduComParamSetProbe(
    uint ParamId,
    string ParamName,
    uint? DataType,
    uint? ParamClass,
    uint? PreviousValue,
    uint DesiredValue,
    string DesiredValueHex,
    PduApiCallResult Get,
    PduApiCallResult Set,
    string Error);

/// <summary>
/// EntryCount is null when the count is not known.
/// </summary>
internal sealed record PduUniqueRespTableProbe(
    PduApiCallResult Get,
    PduApiCallResult Set,
    uint? EntryCount,
    IReadOnlyList<PduUniqueRespTableParamChange> Changes,
    string Error);
