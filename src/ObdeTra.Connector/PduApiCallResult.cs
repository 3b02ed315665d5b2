using System.Net.Http.Json;
using System.Text.Json;

namespace ObdeTra.Connector;

internal sealed record PduApiCallResult(
    uint Code,
    string Hex,
    string Name,
    bool Succeeded,
    string? Detail = null);
