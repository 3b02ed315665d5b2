internal static partial class PduApiSessionProbe
{
    /// <summary>
    /// Message text kept with the other shared constants of this probe for a native primitive that
    /// overruns its deadline.
    /// </summary>
    private const string NativePrimitiveDeadlineError = "The native primitive did not finish before its deadline.";

    private static SharedModuleAdapter sharedModuleAdapter;

    /// <summary>
    /// The I/O control codes, item type and module pin below are D-PDU API values used by the
    /// probe's I/O control calls.
    /// </summary>
    private const uint PduIoCtlReadVbatt = 5;

    private const uint PduIoCtlReadIgnitionSenseState = 0x10;

    private const uint PduItemIoUnum32 = 4096;

    private const uint PduIgnitionSenseModulePin = 0;

    private const uint PduStatusNoError = 0;

    /// <summary>
    /// D-PDU status and error codes compared against raw return values of native calls;
    /// PduErrEventQueueEmpty is the one DrainComPrimitiveEvents treats as "nothing yet" rather than
    /// a failure.
    /// </summary>
    private const uint PduErrSharingViolation = 0x21;

    private const uint PduErrEventQueueEmpty = 113;

    /// <summary>
    /// Undefined-handle marker, reused as the error code of the synthetic response_limit event
    /// produced by DrainComPrimitiveEvents.
    /// </summary>
    private const uint PduHandleUndefined = 0xFFFFFFFF;

    private const uint PduComPrimitiveStartCommunication = 0x8001;

    private const uint PduComPrimitiveSendReceive = 0x8004;

    /// <summary>
    /// Largest identifier a 29-bit CAN route may carry; ApplyUniqueRespIdTable refuses to submit a
    /// table whose request or response ID is above it.
    /// </summary>
    private const uint PduMax29BitCanId = 0x1FFFFFFF;

    /// <summary>
    /// ComParam identifiers written into unique response tables or ComLogicalLink parameters;
    /// PduComParamName maps each of them to its CP_ name for reporting.
    /// </summary>
    private const uint PduComParamModifyTiming = 11;

    private const uint PduComParamP2Max = 12;

    private const uint PduComParamP2Star = 14;

    private const uint PduComParamCanPhysReqFormat = 60;

    private const uint PduComParamCanPhysReqId = 61;

    private const uint PduComParamCanRespUsdtFormat = 63;

    private const uint PduComParamCanRespUsdtId = 64;

    private const uint PduComParamDoIpLogicalGatewayAddress = 204;

    private const uint PduComParamDoIpLogicalTesterAddress = 205;

    private const uint PduComParamDoIpLogicalEcuAddress = 206;

    private const uint PduComParamDoIpSecondaryLogicalEcuResponseAddress = 207;

    private const uint PduComParamDoIpLogicalFunctionalAddress = 208;

    /// <summary>
    /// Values written into the CAN request and response format parameters; CanIdFormatForTarget
    /// picks the 29-bit one when either route ID exceeds 0x7FF.
    /// </summary>
    private const uint PduCanNormalSegmented11BitWithFlowControl = 5;

    private const uint PduCanNormalSegmented29BitWithFlowControl = 7;

    /// <summary>
    /// Item type codes read from event items; DrainComPrimitiveEvents counts result items for the
    /// response cap and stamps the error code on its synthetic limit event.
    /// </summary>
    private const uint PduItemResult = 0x1300;

    private const uint PduItemStatus = 0x1301;

    private const uint PduItemError = 0x1302;

    private const uint PduItemInfo = 0x1303;

    /// <summary>
    /// Terminal com primitive states; once an event for the tracked primitive reports either one,
    /// DrainComPrimitiveEvents stops at the next empty queue instead of waiting out the timeout.
    /// </summary>
    private const uint PduCopStatusFinished = 0x8012;

    private const uint PduCopStatusCancelled = 0x8013;
    
    /// <summary>
    /// Sleep between polls while the event queue is empty or hands back a null item, so a 1000 ms
    /// timeout allows roughly 100 empty polls.
    /// </summary>
    private const int EventDrainPollDelayMs = 10;

    /// <summary>
    /// Win32 call that changes the DLL search directory for later native library loads;
    /// SetLastError lets callers read the Win32 error after a false return.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// Turns an instruction target into a PduVehicleIdentityTarget, resolving every numeric address
    /// either from its numeric field or by parsing the matching hex string, and throwing when no
    /// diagnostic address can be derived at all.
    /// </summary>
    private static PduVehicleIdentityTarget BuildVdcorePduTarget(VdcoreInstructionTarget target)
    {
        // A non-blank DiagnosticAddress only affects the source label below; the address itself is
        // still re-derived through the fallback chain.
        bool routeIsRequired = !string.IsNullOrWhiteSpace(target.DiagnosticAddress);
        uint? targetAddress = target.TargetAddress ?? FlexibleUInt16(target.TargetAddressHex);
        uint? testerAddress = target.TesterAddress ?? FlexibleUInt16(target.TesterAddressHex);
        uint? logicalEcuAddress = target.LogicalEcuAddress ?? FlexibleUInt16(target.LogicalEcuAddressHex);
        // Fallback order: explicit diagnostic address, then a hex TargetId, then TargetAddress as
        // at least two hex digits, then LogicalEcuAddress as four digits, then the response CAN
        // ID. Example: no diagnostic address, TargetId "ECU" (not hex), TargetAddress 0x10 gives
        // "10"; with only ResponseCanId 0x7E8 it gives "7E8".
        string diagnosticAddress = NormalizeVdcoreDiagnosticAddress(target.DiagnosticAddress)
            ?? NormalizeVdcoreDiagnosticAddress(target.TargetId)
            ?? targetAddress?.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
            ?? logicalEcuAddress?.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)
            ?? RouteUniqueResponseIdentifier(target);
        // Only reached when every source above is missing or unparsable.
        if (diagnosticAddress == null)
        {
            throw new System.InvalidOperationException(
                $"Instruction target '{target.TargetId ?? target.BaseVariant ?? target.Name ?? "unknown"}' did not include a valid diagnostic address or route.");
        }

        string name = string.IsNullOrWhiteSpace(target.Name)
            ? $"Control module {target.TargetId ?? diagnosticAddress}"
            : target.Name.Trim();
        // Missing CAN IDs become 0; later checks treat 0 as an 11-bit route.
        uint requestCanId = target.RequestCanId ?? 0;
        uint responseCanId = target.ResponseCanId ?? 0;
        // The label records whether both CAN IDs were supplied and, if so, whether an explicit
        // diagnostic address was present too.
        string source = target.RequestCanId is not null && target.ResponseCanId is not null
            ? routeIsRequired ? "ObdeTra bundle target" : "ObdeTra route target"
            : "Explicit native address target";
        // TargetId falls back to the resolved diagnostic address, so the result always has an
        // identifier.
        string targetId = string.IsNullOrWhiteSpace(target.TargetId) ? diagnosticAddress : target.TargetId.Trim();
        string baseVariant = string.IsNullOrWhiteSpace(target.BaseVariant) ? null : target.BaseVariant.Trim();
        return new PduVehicleIdentityTarget(
            targetId,
            baseVariant,
            diagnosticAddress,
            name,
            requestCanId,
            responseCanId,
            source,
            targetAddress,
            testerAddress,
            logicalEcuAddress
                ?? FlexibleUInt16(target.DiagnosticAddress)
                ?? FlexibleUInt16(target.TargetId),
            target.LogicalTesterAddress ?? FlexibleUInt16(target.LogicalTesterAddressHex),
            target.LogicalGatewayAddress ?? FlexibleUInt16(target.LogicalGatewayAddressHex),
            target.LogicalFunctionalAddress ?? FlexibleUInt16(target.LogicalFunctionalAddressHex));
    }

    /// <summary>
    /// Uses the response CAN ID, or the request CAN ID when there is none, as unpadded uppercase
    /// hex, e.g. 0x18DAF110 becomes "18DAF110"; null when neither is set.
    /// </summary>
    private static string RouteUniqueResponseIdentifier(VdcoreInstructionTarget target)
        => (target.ResponseCanId ?? target.RequestCanId)?.ToString("X", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Canonicalises a hex address into two digits when it fits a byte and four digits otherwise,
    /// or null when blank, not hex, or above 0xFFFF.
    /// </summary>
    private static string NormalizeVdcoreDiagnosticAddress(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        // A 0x or 0X prefix is dropped before parsing.
        if (normalized.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
        }

        // A four-digit value with a 00 high byte is shortened, so "0x0017" becomes "17" and is
        // emitted as "17" rather than "0017".
        if (normalized.Length == 4 && normalized.StartsWith("00", System.StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        // NumberStyles.HexNumber accepts only hex digits (with surrounding whitespace), so "12345"
        // parses as 0x12345 but fails the 16-bit bound and returns null.
        if (!uint.TryParse(
                normalized,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed)
            || parsed > 0xFFFF)
        {
            return null;
        }

        // Example: "7E0" parses to 0x7E0, which is above 0xFF, so it comes back as "07E0".
        return parsed <= 0xFF
            ? parsed.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
            : parsed.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses a hex address string into a number using the same normalisation, e.g. "0x0017" gives
    /// 23 and "xyz" or blank gives null.
    /// </summary>
    private static uint? FlexibleUInt16(string value)
    {
        var normalized = NormalizeVdcoreDiagnosticAddress(value);
        if (normalized == null)
        {
            return null;
        }

        // The normalised text is already a valid hex value of at most 0xFFFF, so this parse only
        // converts it back to a number.
        return uint.TryParse(
                normalized,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed)
            && parsed <= 0xFFFF
            ? parsed
            : null;
    }

    /// <summary>
    /// Reads the link's unique response table, patches its parameter values in native memory for
    /// the target's route, and submits it only when every required parameter was found; the native
    /// item is destroyed in every case. Failures are reported in the returned probe, never thrown.
    /// </summary>
    private static PduUniqueRespTableProbe ApplyUniqueRespIdTable(
        PduApiDelegates api,
        uint moduleHandle,
        uint logicalLinkHandle,
        PduVehicleIdentityTarget target,
        PduTransportProfile transportProfile,
        System.Collections.Generic.IReadOnlyDictionary<uint, uint> nativeSettings = null)
    {
        // Zero means no native table was obtained, which the finally block uses to decide whether
        // DestroyItem is needed.
        nint uniqueRespTablePointer = 0;
        PduApiCallResult readResult = null;
        PduApiCallResult writeResult = null;
        var changes = new System.Collections.Generic.List<PduUniqueRespTableParamChange>();
        string error = null;
        uint? numEntries = null;
        // Tracks which caller-supplied overrides actually matched a parameter, so unmatched
        // overrides can block the write.
        var appliedNativeSettings = new System.Collections.Generic.HashSet<uint>();

        try
        {
            readResult = ToCallResult(api.GetUniqueRespIdTable(moduleHandle, logicalLinkHandle, out uniqueRespTablePointer));
            if (!readResult.Succeeded || uniqueRespTablePointer == 0)
            {
                error = "PDUGetUniqueRespIdTable did not return a table.";
            }
            else
            {
                // The table header is copied into a managed struct, but entries and parameters are
                // edited through their native pointers, so edits land in the buffer that
                // SetUniqueRespIdTable later receives.
                PduUniqueRespIdTableItemNative table = System.Runtime.InteropServices.Marshal.PtrToStructure<PduUniqueRespIdTableItemNative>(uniqueRespTablePointer);
                numEntries = table.NumEntries;

                if (table.UniqueData == 0 || table.NumEntries == 0)
                {
                    error = "Unique response table did not contain any ECU response entries.";
                }
                else
                {
                    int entrySize = System.Runtime.InteropServices.Marshal.SizeOf<PduEcuUniqueRespDataNative>();
                    int paramSize = System.Runtime.InteropServices.Marshal.SizeOf<PduParamItemNative>();
                    // Format and width are computed once from the route IDs and reused for every
                    // parameter.
                    uint canIdFormat = CanIdFormatForTarget(target);
                    bool uses29BitCanIds = RouteUses29BitCanIds(target);
                    bool isLegacyAddressed = PduApiTransportProfiles.IsLegacyAddressed(transportProfile);
                    bool foundRequestIdFormat = false;
                    bool foundRequestId = false;
                    bool foundResponseIdFormat = false;
                    bool foundResponseId = false;
                    bool foundDoIpEcuAddress = false;

                    // Each entry sits at a fixed stride from UniqueData, so entry n starts at
                    // UniqueData plus n times the marshalled entry size.
                    for (int entryIndex = 0; entryIndex < unchecked((int)table.NumEntries); entryIndex++)
                    {
                        var entryPointer = System.IntPtr.Add(table.UniqueData, entryIndex * entrySize);
                        var entry = System.Runtime.InteropServices.Marshal.PtrToStructure<PduEcuUniqueRespDataNative>(entryPointer);
                        // Only the first entry's leading 32-bit field is overwritten, with the
                        // identifier from UniqueResponseIdentifierForTarget; other entries keep
                        // their identifiers.
                        if (entryIndex == 0)
                        {
                            System.Runtime.InteropServices.Marshal.WriteInt32(
                                entryPointer,
                                unchecked((int)UniqueResponseIdentifierForTarget(target, transportProfile)));
                        }

                        for (int paramIndex = 0; paramIndex < unchecked((int)entry.NumParamItems); paramIndex++)
                        {
                            // Parameter items of an entry are laid out contiguously, addressed the
                            // same way as entries.
                            var paramPointer = System.IntPtr.Add(entry.Params, paramIndex * paramSize);
                            var param = System.Runtime.InteropServices.Marshal.PtrToStructure<PduParamItemNative>(paramPointer);
                            // Items without a data buffer are skipped, since there is nowhere to
                            // read or write a value.
                            if (param.ComParamData == 0)
                            {
                                continue;
                            }

                            // The current value is read before any change, so the probe can report
                            // old and new values.
                            uint previousValue = unchecked((uint)System.Runtime.InteropServices.Marshal.ReadInt32(param.ComParamData));
                            // For DoIP only CP_DoIPLogicalEcuAddress gets a value;
                            // legacy-addressed profiles get none; other CAN profiles get both
                            // format parameters plus request and response IDs.
                            uint? desired = PduApiTransportProfiles.IsDoIp(transportProfile)
                                ? DoIpUniqueResponseValue(param.ComParamId, target)
                                : isLegacyAddressed ? null : param.ComParamId switch
                                {
                                    PduComParamCanPhysReqFormat => canIdFormat,
                                    PduComParamCanPhysReqId => target.RequestCanId,
                                    PduComParamCanRespUsdtFormat => canIdFormat,
                                    PduComParamCanRespUsdtId => target.ResponseCanId,
                                    _ => null
                                };
                            // A caller override wins over the computed value for the same ComParam
                            // ID, on any transport profile.
                            if (nativeSettings is not null
                                && nativeSettings.TryGetValue(param.ComParamId, out uint nativeDesired))
                            {
                                desired = nativeDesired;
                                appliedNativeSettings.Add(param.ComParamId);
                            }

                            // Parameters with no desired value stay untouched and are not recorded
                            // as changes.
                            if (desired is not uint newValue)
                            {
                                continue;
                            }

                            // The new value is written as 32 bits directly into the native
                            // parameter buffer.
                            System.Runtime.InteropServices.Marshal.WriteInt32(param.ComParamData, unchecked((int)newValue));
                            // The found flags are set only for parameters that were actually
                            // written, which is what the validation below checks.
                            foundRequestIdFormat |= param.ComParamId == PduComParamCanPhysReqFormat;
                            foundRequestId |= param.ComParamId == PduComParamCanPhysReqId;
                            foundResponseIdFormat |= param.ComParamId == PduComParamCanRespUsdtFormat;
                            foundResponseId |= param.ComParamId == PduComParamCanRespUsdtId;
                            foundDoIpEcuAddress |= param.ComParamId == PduComParamDoIpLogicalEcuAddress;
                            changes.Add(new PduUniqueRespTableParamChange(
                                param.ComParamId,
                                PduComParamName(param.ComParamId),
                                param.ComParamDataType,
                                param.ComParamClass,
                                previousValue,
                                newValue,
                                $"0x{newValue:X}"));
                        }
                    }

                    // If any override ID was absent from the table, the patched table is discarded
                    // unsubmitted.
                    if (nativeSettings is not null && nativeSettings.Keys.Any(id => !appliedNativeSettings.Contains(id)))
                    {
                        error = "The native unique response table did not expose every requested route parameter.";
                    }
                    else if (PduApiTransportProfiles.IsDoIp(transportProfile))
                    {
                        // The target must carry a logical ECU address, and the table must have
                        // exposed the matching parameter, before a DoIP table is submitted.
                        uint? desiredDoIpEcuAddress = DoIpLogicalEcuAddress(target);
                        if (desiredDoIpEcuAddress is null)
                        {
                            error = "DoIP target did not include an ISO 13400 logical ECU address.";
                        }
                        else if (!foundDoIpEcuAddress)
                        {
                            error = "Unique response table did not expose CP_DoIPLogicalEcuAddress required for ISO 13400 DoIP routes.";
                        }
                        else
                        {
                            writeResult = ToCallResult(api.SetUniqueRespIdTable(moduleHandle, logicalLinkHandle, uniqueRespTablePointer));
                        }
                    }
                    else if (isLegacyAddressed)
                    {
                        // Legacy-addressed routes are submitted with only the first entry's
                        // identifier and any overrides changed.
                        writeResult = ToCallResult(api.SetUniqueRespIdTable(moduleHandle, logicalLinkHandle, uniqueRespTablePointer));
                    }
                    else if (target.RequestCanId > PduMax29BitCanId || target.ResponseCanId > PduMax29BitCanId)
                    {
                        error = $"CAN route IDs exceed the D-PDU 29-bit CAN identifier range: 0x{target.RequestCanId:X} -> 0x{target.ResponseCanId:X}.";
                    }
                    else if (!foundRequestId || !foundResponseId)
                    {
                        error = "Unique response table did not expose both CAN request and response ID parameters.";
                    }
                    else if (uses29BitCanIds && (!foundRequestIdFormat || !foundResponseIdFormat))
                    {
                        error = "Unique response table did not expose both CAN request and response format parameters required for 29-bit routes.";
                    }
                    else
                    {
                        // Reached only for CAN routes whose IDs and required formats were all
                        // written.
                        writeResult = ToCallResult(api.SetUniqueRespIdTable(moduleHandle, logicalLinkHandle, uniqueRespTablePointer));
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any exception, including a non-hex diagnostic address failing to parse inside
            // UniqueResponseIdentifierForTarget, is returned as the error text, with the read
            // result kept.
            error = ex.Message;
        }
        finally
        {
            if (uniqueRespTablePointer != 0)
            {
                // The table item is released whether it was submitted, rejected or abandoned by an
                // exception.
                api.DestroyItem(uniqueRespTablePointer);
            }
        }

        return new PduUniqueRespTableProbe(readResult, writeResult, numEntries, changes, error);
    }

    /// <summary>
    /// A route counts as 29-bit when either ID is above the 11-bit maximum: 0x7E0/0x7E8 stays
    /// 11-bit, while 0x18DA10F1 makes it 29-bit.
    /// </summary>
    private static bool RouteUses29BitCanIds(PduVehicleIdentityTarget target)
        => target.RequestCanId > 0x7FF || target.ResponseCanId > 0x7FF;

    /// <summary>
    /// DoIP prefers the logical ECU address and legacy addressing the target address; otherwise, or
    /// when those are null, the diagnostic address is parsed as hex, e.g. "1A" gives 26. A non-hex
    /// diagnostic address throws FormatException.
    /// </summary>
    private static uint UniqueResponseIdentifierForTarget(
        PduVehicleIdentityTarget target,
        PduTransportProfile transportProfile)
        => PduApiTransportProfiles.IsDoIp(transportProfile)
            ? target.LogicalEcuAddress ?? System.Convert.ToUInt32(target.DiagnosticAddress, 16)
            : PduApiTransportProfiles.IsLegacyAddressed(transportProfile)
                ? target.TargetAddress ?? System.Convert.ToUInt32(target.DiagnosticAddress, 16)
                : System.Convert.ToUInt32(target.DiagnosticAddress, 16);

    /// <summary>
    /// Writes the planned timing parameters and, for DoIP only, whichever logical gateway, tester
    /// and functional addresses the target carries; each write produces its own probe and a failed
    /// write does not stop the others.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<PduComParamSetProbe> ApplyTransportComParameters(
        PduApiDelegates api,
        uint moduleHandle,
        uint logicalLinkHandle,
        PduVehicleIdentityTarget target,
        PduTransportProfile transportProfile,
        VdcoreInstructionTiming timing = null)
    {
        var probes = new System.Collections.Generic.List<PduComParamSetProbe>();
        foreach (var setting in PlanTransportTimingParameters(transportProfile, timing))
        {
            probes.Add(SetUnum32ComParam(api, moduleHandle, logicalLinkHandle, setting.ParameterId, setting.ParameterName, setting.Value));
        }
        if (!PduApiTransportProfiles.IsDoIp(transportProfile))
        {
            return probes;
        }

        // ISO 13400 communicating and functional addresses live in ComLogicalLink
        // params. UniqueRespId's CP_DoIPLogicalEcuAddress remains the response
        // filter and is part of the same ECU entry.
        if (target.LogicalGatewayAddress is uint gatewayAddress)
            probes.Add(SetUnum32ComParam(api, moduleHandle, logicalLinkHandle, PduComParamDoIpLogicalGatewayAddress, PduComParamName(PduComParamDoIpLogicalGatewayAddress), gatewayAddress));
        // Absent addresses are skipped rather than written as zero.
        if (target.LogicalTesterAddress is uint testerAddress)
            probes.Add(SetUnum32ComParam(api, moduleHandle, logicalLinkHandle, PduComParamDoIpLogicalTesterAddress, PduComParamName(PduComParamDoIpLogicalTesterAddress), testerAddress));
        if (target.LogicalFunctionalAddress is uint functionalAddress)
            probes.Add(SetUnum32ComParam(api, moduleHandle, logicalLinkHandle, PduComParamDoIpLogicalFunctionalAddress, PduComParamName(PduComParamDoIpLogicalFunctionalAddress), functionalAddress));
        return probes;
    }

    /// <summary>
    /// Plans only the timing structures ObdeTra configured. Transport identifiers
    /// remain in their typed native route structures and are never emitted as
    /// generic ComParam values.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<(uint ParameterId, string ParameterName, uint Value)>
        PlanTransportTimingParameters(PduTransportProfile transportProfile, VdcoreInstructionTiming timing)
    {
        // A null profile throws, while a null timing simply yields no parameters.
        System.ArgumentNullException.ThrowIfNull(transportProfile);
        // Both P2Max and P2Star must be set; if either is missing no timing is written at all.
        if (timing?.P2Max is not uint p2Max || timing.P2Star is not uint p2Star)
        {
            return System.Array.Empty<(uint ParameterId, string ParameterName, uint Value)>();
        }

        // TP2.0 profiles get only P2Max and P2Star; every other profile first gets CP_ModifyTiming
        // set to 1. Example: P2Max 50 and P2Star 5000 on a non-TP2.0 profile plan (11, 1), (12,
        // 50), (14, 5000) in that order.
        return PduApiTransportProfiles.IsTp20(transportProfile)
            ? new (uint ParameterId, string ParameterName, uint Value)[]
            {
                (PduComParamP2Max, PduComParamName(PduComParamP2Max), p2Max),
                (PduComParamP2Star, PduComParamName(PduComParamP2Star), p2Star)
            }
            : new (uint ParameterId, string ParameterName, uint Value)[]
            {
                (PduComParamModifyTiming, PduComParamName(PduComParamModifyTiming), 1),
                (PduComParamP2Max, PduComParamName(PduComParamP2Max), p2Max),
                (PduComParamP2Star, PduComParamName(PduComParamP2Star), p2Star)
            };
    }

    /// <summary>
    /// Only LogicalEcuAddress is used here; its fallbacks are applied earlier in
    /// BuildVdcorePduTarget.
    /// </summary>
    private static uint? DoIpLogicalEcuAddress(PduVehicleIdentityTarget target)
        => target.LogicalEcuAddress;

    /// <summary>
    /// Only CP_DoIPLogicalEcuAddress gets a value from the target; every other ID yields null, so
    /// other DoIP parameters are changed only through overrides.
    /// </summary>
    private static uint? DoIpUniqueResponseValue(uint paramId, PduVehicleIdentityTarget target)
        => paramId switch
        {
            PduComParamDoIpLogicalEcuAddress => DoIpLogicalEcuAddress(target),
            _ => null
        };

    /// <summary>
    /// Width follows RouteUses29BitCanIds, so routes whose IDs default to 0 get the 11-bit format.
    /// </summary>
    private static uint CanIdFormatForTarget(PduVehicleIdentityTarget target)
        => RouteUses29BitCanIds(target) ? PduCanNormalSegmented29BitWithFlowControl : PduCanNormalSegmented11BitWithFlowControl;

    /// <summary>
    /// Performs a read-modify-write on one ComParam: fetch the native item, overwrite its value
    /// with 32 bits, submit it, and destroy the item, collecting every step's outcome into the
    /// returned probe instead of throwing.
    /// </summary>
    private static PduComParamSetProbe SetUnum32ComParam(
        PduApiDelegates api,
        uint moduleHandle,
        uint logicalLinkHandle,
        uint paramId,
        string paramName,
        uint value)
    {
        nint comParamPointer = 0;
        PduApiCallResult readResult = null;
        PduApiCallResult writeResult = null;
        uint? dataType = null;
        uint? paramClass = null;
        uint? previousValue = null;
        string error = null;

        try
        {
            readResult = ToCallResult(api.GetComParam(moduleHandle, logicalLinkHandle, paramId, out comParamPointer));
            if (!readResult.Succeeded || comParamPointer == 0)
            {
                error = "PDUGetComParam did not return a writable parameter item.";
            }
            else
            {
                // Data type and class are only recorded for the probe; the value is written as a
                // 32-bit integer regardless.
                PduParamItemNative param = System.Runtime.InteropServices.Marshal.PtrToStructure<PduParamItemNative>(comParamPointer);
                dataType = param.ComParamDataType;
                paramClass = param.ComParamClass;
                if (param.ComParamData == 0)
                {
                    error = "PDU_PARAM_ITEM did not contain a ComParam data pointer.";
                }
                else
                {
                    // The previous value is captured before the overwrite, so the probe can show
                    // the change.
                    previousValue = unchecked((uint)System.Runtime.InteropServices.Marshal.ReadInt32(param.ComParamData));
                    System.Runtime.InteropServices.Marshal.WriteInt32(param.ComParamData, unchecked((int)value));
                    writeResult = ToCallResult(api.SetComParam(moduleHandle, logicalLinkHandle, comParamPointer));
                }
            }
        }
        catch (System.Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            // The item from PDUGetComParam is released on every path once it was obtained.
            if (comParamPointer != 0)
            {
                api.DestroyItem(comParamPointer);
            }
        }

        return new PduComParamSetProbe(
            paramId,
            paramName,
            dataType,
            paramClass,
            previousValue,
            value,
            $"0x{value:X}",
            readResult,
            writeResult,
            error);
    }

    /// <summary>
    /// Unknown IDs fall back to the decimal ID, e.g. 99 becomes "CP_99".
    /// </summary>
    private static string PduComParamName(uint paramId)
        => paramId switch
        {
            PduComParamModifyTiming => "CP_ModifyTiming",
            PduComParamP2Max => "CP_P2Max",
            PduComParamP2Star => "CP_P2Star",
            PduComParamCanPhysReqFormat => "CP_CanPhysReqFormat",
            PduComParamCanPhysReqId => "CP_CanPhysReqId",
            PduComParamCanRespUsdtFormat => "CP_CanRespUSDTFormat",
            PduComParamCanRespUsdtId => "CP_CanRespUSDTId",
            PduComParamDoIpLogicalGatewayAddress => "CP_DoIPLogicalGatewayAddress",
            PduComParamDoIpLogicalTesterAddress => "CP_DoIPLogicalTesterAddress",
            PduComParamDoIpLogicalEcuAddress => "CP_DoIPLogicalEcuAddress",
            PduComParamDoIpSecondaryLogicalEcuResponseAddress => "CP_DoIPSecondaryLogicalECUResponseAddress",
            PduComParamDoIpLogicalFunctionalAddress => "CP_DoIPLogicalFunctionalAddress",
            _ => $"CP_{paramId}"
        };

    /// <summary>
    /// A single PDUGetStatus call for one com primitive; the status code is also translated to a
    /// readable name.
    /// </summary>
    private static PduStatusProbe ProbeComPrimitiveStatus(
        PduApiDelegates api,
        uint moduleHandle,
        uint logicalLinkHandle,
        uint comPrimitiveHandle)
    {
        PduApiCallResult result = ToCallResult(api.GetStatus(moduleHandle, logicalLinkHandle, comPrimitiveHandle, out uint comPrimitiveStatusCode, out uint timestamp, out uint extraInfo));
        return new PduStatusProbe(result, comPrimitiveStatusCode, PduStatusName(comPrimitiveStatusCode), timestamp, extraInfo);
    }

    /// <summary>
    /// Marshals the request bytes and expected response filters into unmanaged buffers, starts the
    /// com primitive, and frees every buffer in the finally block once the native call returns.
    /// </summary>
    private static PduApiCallResult StartComPrimitive(
        PduApiDelegates api,
        uint moduleHandle,
        uint logicalLinkHandle,
        uint comPrimitiveType,
        System.Collections.Generic.IReadOnlyList<byte> requestBytes,
        System.Collections.Generic.IReadOnlyList<PduExpectedResponseSpec> expectedResponses,
        out uint comPrimitiveHandle)
    {
        nint requestPointer = 0;
        nint copControlPointer = 0;
        nint flagDataPointer = 0;
        nint expectedItemsPointer = 0;
        // Every allocation is recorded here as soon as it is made, so the finally block frees it
        // even if a later allocation throws.
        var allocated = new System.Collections.Generic.List<nint>();
        // The handle stays 0 when an exception is thrown before the native call.
        comPrimitiveHandle = 0;

        try
        {
            // With no request bytes the request pointer stays 0 and the length passed is 0.
            if (requestBytes.Count > 0)
            {
                requestPointer = AllocBytes(requestBytes);
                allocated.Add(requestPointer);
            }

            // The control structure and its zeroed 4-byte flag buffer are built only when a
            // request or expected responses exist; with neither, a null control pointer is passed.
            if (expectedResponses.Count > 0 || requestBytes.Count > 0)
            {
                flagDataPointer = AllocBytes(new byte[] { 0, 0, 0, 0 });
                allocated.Add(flagDataPointer);
            }

            if (expectedResponses.Count > 0 || requestBytes.Count > 0)
            {
                if (expectedResponses.Count > 0)
                {
                    int expectedItemSize = System.Runtime.InteropServices.Marshal.SizeOf<PduExpectedResponseDataNative>();
                    // One contiguous array holds all expected response records, each written at
                    // index times the record size.
                    expectedItemsPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(expectedItemSize * expectedResponses.Count);
                    allocated.Add(expectedItemsPointer);

                    for (int index = 0; index < expectedResponses.Count; index++)
                    {
                        var response = expectedResponses[index];
                        // The mask length is passed as the shared length of mask and pattern.
                        var maskPointer = AllocBytes(response.Mask);
                        var patternPointer = AllocBytes(response.Pattern);
                        allocated.Add(maskPointer);
                        allocated.Add(patternPointer);
                        // The false argument skips freeing old contents, because the target memory
                        // was freshly allocated.
                        System.Runtime.InteropServices.Marshal.StructureToPtr(
                            new PduExpectedResponseDataNative(
                                response.ResponseType,
                                response.AcceptanceId,
                                unchecked((uint)response.Mask.Count),
                                maskPointer,
                                patternPointer,
                                0,
                                System.IntPtr.Zero),
                            System.IntPtr.Add(expectedItemsPointer, index * expectedItemSize),
                            false);
                    }
                }

                // The second and third values are 1 only when request bytes are sent; the expected
                // response count and array pointer match what was built above.
                var copControlData = new PduCopControlDataNative(
                    0,
                    requestBytes.Count > 0 ? 1 : 0,
                    requestBytes.Count > 0 ? 1 : 0,
                    0,
                    new PduFlagDataNative(4, flagDataPointer),
                    unchecked((uint)expectedResponses.Count),
                    expectedItemsPointer);

                copControlPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<PduCopControlDataNative>());
                allocated.Add(copControlPointer);
                System.Runtime.InteropServices.Marshal.StructureToPtr(copControlData, copControlPointer, false);
            }

            return ToCallResult(api.StartComPrimitive(
                moduleHandle,
                logicalLinkHandle,
                comPrimitiveType,
                unchecked((uint)requestBytes.Count),
                requestPointer,
                copControlPointer,
                System.IntPtr.Zero,
                out comPrimitiveHandle));
        }
        finally
        {
            // Zero pointers are skipped, so freeing stays correct whichever branches ran.
            foreach (var pointer in allocated)
            {
                if (pointer != 0)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer);
                }
            }
        }
    }

    /// <summary>
    /// Polls the link's event queue until the timeout, returning every event read, including other
    /// primitives' events; it ends early on an event API error, on hitting a limit, or on an empty
    /// queue after the tracked primitive reported finished or cancelled.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<PduEventProbe> DrainComPrimitiveEvents(
        PduApiDelegates api,
        uint moduleHandle,
        uint logicalLinkHandle,
        uint comPrimitiveHandle,
        int timeoutMs)
    {
        var events = new System.Collections.Generic.List<PduEventProbe>();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        bool sawTerminalStatus = false;
        int nativeResponseCount = 0;

        // The elapsed time is checked only at the top of each pass, so a timeout ends the loop
        // quietly without adding an event.
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            uint eventApiStatus = api.GetEventItem(moduleHandle, logicalLinkHandle, out nint eventItemPointer);
            if (eventApiStatus == PduErrEventQueueEmpty)
            {
                // Events left in the queue are still drained after the terminal status; only an
                // empty queue ends the loop early.
                if (sawTerminalStatus)
                {
                    break;
                }

                System.Threading.Thread.Sleep(EventDrainPollDelayMs);
                continue;
            }

            // Any other API status is recorded as a synthetic event carrying only that status and
            // its name, and ends draining.
            if (eventApiStatus != PduStatusNoError)
            {
                events.Add(new PduEventProbe(
                    0,
                    "PDUGetEventItem",
                    null,
                    0,
                    null,
                    null,
                    eventApiStatus,
                    PduErrorName(eventApiStatus),
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null));
                break;
            }

            // A success status with no item is treated like an empty queue, but does not end the
            // loop after a terminal status.
            if (eventItemPointer == 0)
            {
                System.Threading.Thread.Sleep(EventDrainPollDelayMs);
                continue;
            }

            try
            {
                var probe = ReadEventItem(eventItemPointer);
                // Caps: at most 512 events in total and 64 result items for the tracked primitive.
                // Thanks to short-circuiting, the counter advances only for this primitive's
                // result items while under 512, so the 65th such item fails the test.
                if (events.Count < 512 && (probe.ComPrimitiveHandle != comPrimitiveHandle || probe.ItemTypeCode != PduItemResult || ++nativeResponseCount <= 64))
                {
                    events.Add(probe);
                }
                else
                {
                    // The event over a limit is kept as an error-typed copy, with its payload
                    // cleared, and draining stops.
                    events.Add(probe with
                    {
                        ItemTypeCode = PduItemError,
                        ItemTypeName = "response_limit",
                        ErrorCode = PduHandleUndefined,
                        ErrorName = "Native response/event limit exceeded",
                        DataHex = null
                    });
                    break;
                }
                // Terminal status is recognised only for the tracked primitive and only on events
                // kept by the branch above.
                if (probe.ComPrimitiveHandle == comPrimitiveHandle
                    && probe.StatusCode is PduCopStatusFinished or PduCopStatusCancelled)
                {
                    sawTerminalStatus = true;
                }
            }
            finally
            {
                // Each event item is destroyed once read, even when reading it throws.
                api.DestroyItem(eventItemPointer);
            }
        }

        return events;
    }
}
