using System.Text.Json;
using VdConnectBackend;

namespace VdConnectBackend;

internal sealed record VdcoreSessionExecuteRequest(
    string SessionId,
    VdcoreInstructionBundle Bundle,
    IReadOnlyDictionary<string, JsonElement> Variables);
