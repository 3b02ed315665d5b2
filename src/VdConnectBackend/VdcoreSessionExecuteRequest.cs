/*
 * Carries a session id, an instruction bundle and named JSON variables.
 */
using System.Text.Json;

namespace VdConnectBackend;

internal sealed record VdcoreSessionExecuteRequest(
    string SessionId,
    VdcoreInstructionBundle Bundle,
    IReadOnlyDictionary<string, JsonElement> Variables);
