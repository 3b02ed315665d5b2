/// <summary>
/// Diagnostic target definition that can be referenced by VDCore-generated instructions.
/// </summary>
/// <param name="TargetId">Stable target identifier.</param>
/// <param name="BaseVariant">VDK base variant identifier.</param>
/// <param name="DiagnosticAddress">Diagnostic address identifier.</param>
/// <param name="Name">Target display name.</param>
/// <param name="RequestCanId">CAN request identifier.</param>
/// <param name="ResponseCanId">CAN response identifier.</param>
/// <param name="TargetAddress">Numeric target address override.</param>
/// <param name="TesterAddress">Numeric tester address override.</param>
/// <param name="LogicalEcuAddress">Numeric logical ECU address override.</param>
/// <param name="LogicalTesterAddress">Numeric logical tester address override.</param>
/// <param name="LogicalGatewayAddress">Numeric logical gateway address override.</param>
/// <param name="LogicalFunctionalAddress">Numeric logical functional address override.</param>
/// <param name="TargetAddressHex">Hexadecimal target address override.</param>
/// <param name="TesterAddressHex">Hexadecimal tester address override.</param>
/// <param name="LogicalEcuAddressHex">Hexadecimal logical ECU address override.</param>
/// <param name="LogicalTesterAddressHex">Hexadecimal logical tester address override.</param>
/// <param name="LogicalGatewayAddressHex">Hexadecimal logical gateway address override.</param>
/// <param name="LogicalFunctionalAddressHex">Hexadecimal logical functional address override.</param>
internal sealed record VdcoreInstructionTarget(
    string TargetId,
    string BaseVariant,
    string DiagnosticAddress,
    string Name,
    uint? RequestCanId,
    uint? ResponseCanId,
    uint? TargetAddress = null,
    uint? TesterAddress = null,
    uint? LogicalEcuAddress = null,
    uint? LogicalTesterAddress = null,
    uint? LogicalGatewayAddress = null,
    uint? LogicalFunctionalAddress = null,
    string? TargetAddressHex = null,
    string? TesterAddressHex = null,
    string? LogicalEcuAddressHex = null,
    string? LogicalTesterAddressHex = null,
    string? LogicalGatewayAddressHex = null,
    string? LogicalFunctionalAddressHex = null);

/// <summary>
/// One executable VDCore instruction step.
/// </summary>
/// <param name="Id">Step identifier.</param>
/// <param name="Description">Step description.</param>
/// <param name="Transport">Transport selected for execution.</param>
/// <param name="Resource">Transport resource name.</param>
/// <param name="Tx">Transmitted payload text or hexadecimal string.</param>
/// <param name="Expect">Expected normalized response value.</param>
/// <param name="TimeoutMs">Step timeout in milliseconds.</param>
/// <param name="Parse">Response parsing rules.</param>
internal sealed record VdcoreInstructionStep(
    string Id,
    string Description,
    string Transport,
    string? Resource,
    string Tx,
    string? Expect,
    int? TimeoutMs,
    IReadOnlyList<VdcoreInstructionParseSpec> Parse);

/// <summary>
/// Response parsing rule attached to an instruction step.
/// </summary>
/// <param name="Name">Parsed field name.</param>
/// <param name="Type">Conversion type.</param>
/// <param name="Offset">Zero-based response offset.</param>
/// <param name="Length">Field length in bytes or characters, depending on conversion.</param>
/// <param name="Trim">Whether surrounding whitespace should be removed.</param>
internal sealed record VdcoreInstructionParseSpec(
    string Name,
    string Type,
    int? Offset,
    int? Length,
    bool? Trim);
