/*
 * Immutable records that carry parameter-change, identity-target and identity-request data, with
 * value equality and no behavior.
 */
namespace ObdeTra.Connector;

internal sealed record PduUniqueRespTableParamChange(
    uint ParamId,
    string ParamName,
    uint DataType,
    uint ParamClass,
    uint PreviousValue,
    uint DesiredValue,
    string DesiredValueHex);

/// <summary>
/// The six trailing address fields default to null when a caller omits them.
/// </summary>
internal sealed record PduVehicleIdentityTarget(
    string TargetId,
    string BaseVariant,
    string DiagnosticAddress,
    string Name,
    uint RequestCanId,
    uint ResponseCanId,
    string AddressSource,
    uint? TargetAddress = null,
    uint? TesterAddress = null,
    uint? LogicalEcuAddress = null,
    uint? LogicalTesterAddress = null,
    uint? LogicalGatewayAddress = null,
    uint? LogicalFunctionalAddress = null);

/// <summary>
/// Equality compares Bytes by reference, so requests with the same bytes in separate lists are not
/// equal.
/// </summary>
internal sealed record PduVehicleIdentityRequest(string Label, IReadOnlyList<byte> Bytes);
