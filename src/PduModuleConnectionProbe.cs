/*
 * Records a module connect and disconnect, each followed by a status read, and defines the status
 * record that the logical-link probe also uses, with JSON names from JsonPropertyName.
 */
using System.Text.Json.Serialization;

internal sealed record PduModuleConnectionProbe(
    [property: JsonPropertyName("connect")] PduApiCallResult Connect,
    [property: JsonPropertyName("statusAfterConnect")] PduStatusProbe StatusAfterConnect,
    [property: JsonPropertyName("disconnect")] PduApiCallResult Disconnect,
    [property: JsonPropertyName("statusAfterDisconnect")] PduStatusProbe StatusAfterDisconnect);

/// <summary>
/// Keeps the numeric status code beside its name.
/// </summary>
internal sealed record PduStatusProbe(
    [property: JsonPropertyName("call")] PduApiCallResult Call,
    [property: JsonPropertyName("statusCode")] uint StatusCode,
    [property: JsonPropertyName("statusName")] string StatusName,
    [property: JsonPropertyName("timestamp")] uint Timestamp,
    [property: JsonPropertyName("extraInfo")] uint ExtraInfo);
