/*
 * Immutable records that carry a module connection's open settings, one hex-encoded request
 * exchange, and its hex responses with optional error text.
 */
namespace ObdeTra.Connector;

/// <summary>
/// Omitted CAN IDs default to 0, and the start-communication timeout defaults to 5000 ms.
/// </summary>
internal sealed record ModuleConnectionOpenRequest(
    string ConnectionId,
    uint RequestCanId = 0,
    uint ResponseCanId = 0,
    uint? P2Max = null,
    uint? P2Star = null,
    string? AdapterSessionId = null,
    VdcoreInstructionTransport? Transport = null,
    VdcoreInstructionTarget? Target = null,
    IReadOnlyList<ModuleComParameter>? ComParameters = null,
    int StartCommunicationTimeoutMs = 5000);

internal sealed record ModuleComParameter(
    uint? Id,
    string Name,
    uint Value);

/// <summary>
/// Without an explicit value, the exchange timeout is 30000 ms.
/// </summary>
internal sealed record ModuleConnectionExchangeRequest(
    long Sequence,
    string RequestHex,
    int TimeoutMs = 30_000,
    string? ExpectedPositivePrefixHex = null);

/// <summary>
/// ResponseHex is a list, so one request can carry several responses.
/// </summary>
internal sealed record ModuleConnectionExchangeResponse(
    string ConnectionId,
    long Sequence,
    string RequestHex,
    IReadOnlyList<string> ResponseHex,
    string? Error,
    string? ErrorKind = null);
