namespace ObdeTra.Vdcore.Instructions;

/// <summary>
/// Diagnostic transport named by a VDCore instruction or module connection request.
/// </summary>
internal sealed record VdcoreInstructionTransport(
    string? Protocol,
    string? Resource,
    string? PhysicalLayer,
    string? DiagnosticStandard,
    string? PhysicalStandard);

/// <summary>
/// Raw P2 timing that a route configures on its logical link.
/// </summary>
internal sealed record VdcoreInstructionTiming(uint? P2Max, uint? P2Star);

/// <summary>
/// A VDCore-generated instruction bundle.
/// </summary>
internal sealed record VdcoreInstructionBundle(
    string BundleId,
    IReadOnlyList<VdcoreInstructionStep> Steps);
