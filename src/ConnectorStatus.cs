/// <summary>
/// Holds one immutable snapshot of the connector: host and process details, listen URL, runtimes,
/// interfaces, device candidates, capabilities, the active VCI selection and vehicle monitor, plus
/// notes; as a positional record, two snapshots compare equal by value.
/// </summary>
internal sealed record ConnectorStatus(
    string Service,
    string Version,
    DateTimeOffset Timestamp,
    string MachineName,
    string ProcessArchitecture,
    string OperatingSystem,
    string ListenUrl,
    RockwayInstall Rockway,
    IReadOnlyList<PduRuntime> PduRuntimes,
    IReadOnlyList<InterfaceDetail> InterfaceDetails,
    IReadOnlyList<DeviceCandidate> DeviceCandidates,
    CapabilitySummary Capabilities,
    ActiveVciSelectionStatus ActiveVci,
    VehicleMonitor VehicleMonitor,
    IReadOnlyList<string> Notes);

/// <summary>
/// Holds the five identifying fields of a selection, which ActiveVciSelectionStatus repeats under
/// the same names.
/// </summary>
internal sealed record ActiveVciSelectionRequest(
    string SelectionId,
    string DisplayName,
    string SerialNumber,
    string InstanceId,
    string IpAddress);

/// <summary>
/// Reported through ConnectorStatus.ActiveVci; adds Mode, Status, Detail and UpdatedAt to the
/// request's identifying fields.
/// </summary>
internal sealed record ActiveVciSelectionStatus(
    string Mode,
    string SelectionId,
    string DisplayName,
    string SerialNumber,
    string InstanceId,
    string IpAddress,
    string Status,
    string Detail,
    DateTimeOffset UpdatedAt);
