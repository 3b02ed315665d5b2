/*
 * Immutable records that group one audit snapshot: a selection, an optional observed candidate and
 * an opened adapter, with a schema number and observation time.
 */
namespace ObdeTra.Connector;

/// <summary>
/// ObservedCandidate may be null; Selection and OpenedAdapter are required.
/// </summary>
internal sealed record ConnectorVciAuditSnapshot(
    int Schema,
    DateTimeOffset ObservedAt,
    ConnectorVciAuditSelection Selection,
    ConnectorVciAuditCandidate? ObservedCandidate,
    ConnectorVciAuditOpenedAdapter OpenedAdapter);

/// <summary>
/// Source, Mode, Status and UpdatedAt are required; identity fields are optional.
/// </summary>
internal sealed record ConnectorVciAuditSelection(
    string Source,
    string Mode,
    string? SelectionId,
    string? DisplayName,
    string? SerialNumber,
    string? SerialNumberProvenance,
    string? InstanceId,
    string? IpAddress,
    string Status,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Unlike the selection, DisplayName and Model are required here.
/// </summary>
internal sealed record ConnectorVciAuditCandidate(
    DateTimeOffset ObservedAt,
    string Source,
    string SelectionMode,
    string Status,
    string DisplayName,
    string Model,
    string? ModelProvenance,
    string? SerialNumber,
    string? SerialNumberProvenance,
    string? InstanceId,
    string? Manufacturer,
    string? DriverName,
    string? IpAddress);
