/*
 * Holds, as one immutable record, the outcome of each step of a module and logical-link lifecycle
 * for JSON output under the camelCase names set by JsonPropertyName. The properties follow this
 * step order: module connect, link create, link connect, link disconnect, link destroy and module
 * disconnect, with a status read after most steps.
 */
using System.Text.Json.Serialization;

/// <summary>
/// Only SelectedResourceId, LogicalLinkHandle and Error are nullable; every other property is
/// declared as a non-nullable record, one for each step.
/// </summary>
internal sealed record PduLogicalLinkLifecycleProbe(
    [property: JsonPropertyName("resource")] PduResourceProbe Resource,
    [property: JsonPropertyName("selectedResourceId")] uint? SelectedResourceId,
    [property: JsonPropertyName("moduleConnect")] PduApiCallResult ModuleConnect,
    [property: JsonPropertyName("moduleStatusAfterConnect")] PduStatusProbe ModuleStatusAfterConnect,
    [property: JsonPropertyName("createComLogicalLink")] PduApiCallResult CreateComLogicalLink,
    [property: JsonPropertyName("logicalLinkHandle")] uint? LogicalLinkHandle,
    [property: JsonPropertyName("linkStatusAfterCreate")] PduStatusProbe LinkStatusAfterCreate,
    [property: JsonPropertyName("linkConnect")] PduApiCallResult LinkConnect,
    [property: JsonPropertyName("linkStatusAfterConnect")] PduStatusProbe LinkStatusAfterConnect,
    [property: JsonPropertyName("linkDisconnect")] PduApiCallResult LinkDisconnect,
    [property: JsonPropertyName("linkStatusAfterDisconnect")] PduStatusProbe LinkStatusAfterDisconnect,
    [property: JsonPropertyName("destroyComLogicalLink")] PduApiCallResult DestroyComLogicalLink,
    [property: JsonPropertyName("moduleDisconnect")] PduApiCallResult ModuleDisconnect,
    [property: JsonPropertyName("moduleStatusAfterDisconnect")] PduStatusProbe ModuleStatusAfterDisconnect,
    [property: JsonPropertyName("error")] string? Error);
