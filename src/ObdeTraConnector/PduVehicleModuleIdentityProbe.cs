/*
 * Declares two immutable positional records that hold probe results; the second nests the first
 * and adds the results of the connect and disconnect calls, with a status snapshot after each.
 */
namespace ObdeTraConnector;

/// <summary>
/// Payloads are stored as hex strings, and InstalledCount is a separate value, not one derived from
/// InstalledModules.
/// </summary>
internal sealed record PduGatewayInstallationListProbe(
    string SourceDid,
    string SourceName,
    bool ResponseReceived,
    string PresentPayloadHex,
    string DatabusPayloadHex,
    string EcuPayloadHex,
    string AdditionalPayloadHex,
    int InstalledCount,
    IReadOnlyList<PduGatewayInstalledModule> InstalledModules,
    IReadOnlyList<PduVehicleIdentityReadProbe> Reads,
    string Error);

/// <summary>
/// ResponseCount is likewise stored as given, not computed from Targets.
/// </summary>
internal sealed record PduVehicleModuleIdentityProbe(
    PduResourceProbe Resource,
    uint? SelectedResourceId,
    PduApiCallResult ModuleConnect,
    PduStatusProbe ModuleStatusAfterConnect,
    IReadOnlyList<PduVehicleIdentityTargetProbe> Targets,
    int ResponseCount,
    PduGatewayInstallationListProbe GatewayInstallationList,
    PduApiCallResult ModuleDisconnect,
    PduStatusProbe ModuleStatusAfterDisconnect,
    string LogPath,
    string Error);
