/// <summary>
/// Carries the outcome of executing a session as an overall flag, status and message, plus per-step
/// results and optional gateway, trace and error data; each step pairs its request hex with
/// response hex strings and parsed fields.
/// </summary>
internal sealed record VdcoreSessionExecuteResponse(
    bool Ok,
    string Status,
    string Message,
    string? SessionId,
    string? BundleId,
    string? RuntimeShortName,
    string? LogicalLink,
    IReadOnlyList<VdcoreInstructionStepExecutionResult> Steps,
    PduGatewayInstallationListProbe? GatewayInstallationList,
    VdcorePduExecutionTrace? Trace,
    string? Error)
{
    /// <summary>
    /// Builds a failed response with no steps, null link/probe/trace fields, and the message
    /// repeated as Error.
    /// </summary>
    public static VdcoreSessionExecuteResponse Rejected(string status, string message, string? sessionId = null, string? bundleId = null)
        => new(false, status, message, sessionId, bundleId, null, null, Array.Empty<VdcoreInstructionStepExecutionResult>(), null, null, message);
}

/// <summary>
/// ResponseHex is a list, so one step can record several response strings.
/// </summary>
internal sealed record VdcoreInstructionStepExecutionResult(
    string? Id,
    string? Description,
    VdcoreInstructionTarget? Target,
    string RequestHex,
    bool ResponseReceived,
    IReadOnlyList<string> ResponseHex,
    IReadOnlyDictionary<string, string> Parsed,
    PduVehicleIdentityReadProbe? Read,
    string? Error);
