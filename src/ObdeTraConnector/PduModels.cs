/*
 * Immutable records that hold probe results as a tree: a session holds one result per runtime,
 * each runtime holds its API call results and module results, and each module holds its resources,
 * connection and link checks.
 */
namespace ObdeTraConnector;

internal sealed record PduSessionProbe(
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    bool Succeeded,
    IReadOnlyList<PduRuntimeSessionProbe> Runtimes);

internal sealed record PduRuntimeSessionProbe(
    string RuntimeShortName,
    string LibraryPath,
    bool ApiLoaded,
    PduApiCallResult Construct,
    PduApiCallResult GetModuleIds,
    PduApiCallResult Destruct,
    IReadOnlyList<PduModuleProbe> Modules,
    string? Error);

internal sealed record PduModuleProbe(
    uint ModuleTypeId,
    string ModuleTypeName,
    uint ModuleHandle,
    string VendorModuleName,
    string VendorAdditionalInfo,
    uint StatusCode,
    string StatusName,
    IReadOnlyList<PduResourceProbe> Resources,
    PduModuleConnectionProbe Connection,
    PduLogicalLinkLifecycleProbe LinkLifecycle,
    PduVehiclePresenceProbe VehiclePresence,
    PduVehiclePresenceProbe VehicleVin,
    PduVehicleModuleIdentityProbe VehicleModuleIdentity);

/// <summary>
/// Stands apart from the probe tree, pairing a numeric id with a name, data type and class as
/// strings.
/// </summary>
internal sealed record MdfComParameter(
    uint Id,
    string Name,
    string DataType,
    string Class);
