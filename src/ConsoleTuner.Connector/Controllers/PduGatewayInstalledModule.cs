/*
 * Immutable record with value equality that holds one installed module's address, name, status
 * flags and optional identifier and event data.
 */
namespace ConsoleTuner.Connector.Controllers;

/// <summary>
/// The byte identifiers and their hex strings are separate parameters, so nothing here keeps each
/// pair in agreement.
/// </summary>
internal sealed record PduGatewayInstalledModule(
    string DiagnosticAddress,
    string Name,
    bool Present,
    bool Additional,
    bool SleepIndication,
    bool DtcFlag,
    byte? DatabusIdentifier,
    string? DatabusIdentifierHex,
    string? DatabusName,
    byte? EcuIdentifier,
    string? EcuIdentifierHex,
    bool? OdisIdentified,
    int? OdisEventCount);
