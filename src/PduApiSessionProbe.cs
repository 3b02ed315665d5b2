/*
 * Drives a native diagnostic PDU API through a delegate table. It picks a module from the
 * enumerated module list by transport profile and an optional manual VCI selection, reads battery
 * voltage and ignition sense through IoCtl, probes module and logical-link status, and creates
 * communication logical links. Each native return code becomes a PduApiCallResult through
 * ToCallResult, where code zero means success. Buffers the API hands back are released with
 * DestroyItem in finally blocks, and buffers allocated here are freed with FreeHGlobal.
 * SharedModuleAdapter keeps connection and lease bookkeeping, and Post hands queued opens to a
 * background Run loop that Start launches once.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

internal static partial class PduApiSessionProbe
{
    private static readonly object AdapterGate = new();
    /// <summary>
    /// Initial and maximum count of one, so at most one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim SessionLock = new(1, 1);

    /// <summary>
    /// Stamps the monitor with local time through DateTimeOffset.Now; the seventh constructor
    /// argument is always null here.
    /// </summary>
    private static VehicleMonitor BuildVehicleMonitor(
        string status,
        string source,
        VehiclePduStatus pduStatus,
        VehicleVoltage voltage,
        VehicleIgnition ignition,
        string error)
    {
        return new VehicleMonitor(
            DateTimeOffset.Now,
            status,
            source,
            pduStatus,
            voltage,
            ignition,
            null,
            error);
    }

    /// <summary>
    /// Keeps only the call's name, not the whole call result, next to the raw status fields.
    /// </summary>
    private static VehiclePduStatus BuildVehiclePduStatus(PduStatusProbe statusProbe)
    {
        return new VehiclePduStatus(
            statusProbe.Call.Name,
            statusProbe.StatusCode,
            statusProbe.StatusName,
            statusProbe.Timestamp,
            statusProbe.ExtraInfo);
    }

    /// <summary>
    /// Returns null rather than throwing when the call fails, no output comes back, the item is not
    /// a UNUM32 with a data pointer, or the raw value fits no voltage scale. The finally block
    /// still releases any output item the API produced.
    /// </summary>
    private static VehicleVoltage? ReadBatteryVoltage(PduApiDelegates api, uint moduleHandle, string source)
    {
        var dataPtr = IntPtr.Zero;
        try
        {
            // dataPtr is filled through the out argument, so the finally block sees it even when
            // the call reports failure.
            var call = ToCallResult(api.IoCtl(moduleHandle, PduHandleUndefined, PduIoCtlReadVbatt, IntPtr.Zero, out dataPtr));
            if (!call.Succeeded || dataPtr == IntPtr.Zero)
            {
                return null;
            }

            var item = Marshal.PtrToStructure<PduDataItemNative>(dataPtr);
            if (item.ItemType != PduItemIoUnum32 || item.Data == 0)
            {
                return null;
            }

            // unchecked reinterprets the signed read as unsigned; for example -1 becomes
            // 4294967295, which NormalizeVoltageExtraInfo rejects.
            var raw = unchecked((uint)Marshal.ReadInt32(item.Data));
            var normalized = NormalizeVoltageExtraInfo(raw);
            if (normalized is null)
            {
                return null;
            }

            return new VehicleVoltage(normalized.Value, "V", raw, source, call.Name, null);
        }
        finally
        {
            if (dataPtr != IntPtr.Zero)
            {
                api.DestroyItem(dataPtr);
            }
        }
    }

    /// <summary>
    /// Unlike the voltage read, this always returns a record. Failures give an "unknown" state
    /// whose status name says why: the call's error name, PDU_IOCTL_NO_OUTPUT, or the unexpected
    /// item type.
    /// </summary>
    private static VehicleIgnition ReadIgnitionSenseState(PduApiDelegates api, uint moduleHandle, string source)
    {
        var inputDataPtr = IntPtr.Zero;
        var outputDataPtr = IntPtr.Zero;
        var dataPtr = IntPtr.Zero;
        try
        {
            // A zeroed four-byte buffer is handed to the native call as the UNUM32 input payload.
            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<uint>());
            Marshal.WriteInt32(dataPtr, 0);
            inputDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PduDataItemNative>());
            // fDeleteOld is false because inputDataPtr is freshly allocated and holds no earlier
            // structure to release.
            Marshal.StructureToPtr(new PduDataItemNative(PduItemIoUnum32, dataPtr), inputDataPtr, false);

            var call = ToCallResult(api.IoCtl(moduleHandle, PduHandleUndefined, PduIoCtlReadIgnitionSenseState, inputDataPtr, out outputDataPtr));
            if (!call.Succeeded)
            {
                return UnknownIgnition(source, call.Name);
            }

            if (outputDataPtr == IntPtr.Zero)
            {
                return UnknownIgnition(source, "PDU_IOCTL_NO_OUTPUT");
            }

            var item = Marshal.PtrToStructure<PduDataItemNative>(outputDataPtr);
            if (item.ItemType != PduItemIoUnum32 || item.Data == 0)
            {
                return UnknownIgnition(source, $"PDU_IOCTL_UNEXPECTED_ITEM_{item.ItemType}");
            }

            var raw = unchecked((uint)Marshal.ReadInt32(item.Data));
            // Only 0 and 1 are mapped. Raw 2, for example, gives isOn null and state "unknown",
            // but the raw 2 is still kept in the record.
            var isOn = raw switch
            {
                0 => (bool?)false,
                1 => true,
                _ => null,
            };
            var state = raw switch
            {
                0 => "off",
                1 => "on",
                _ => "unknown",
            };
            return new VehicleIgnition(isOn, state, raw, source, call.Name, null);
        }
        finally
        {
            // The output item belongs to the API and goes back through DestroyItem, while the
            // input structure and the payload it points to were allocated here and are freed with
            // FreeHGlobal.
            if (outputDataPtr != IntPtr.Zero)
            {
                api.DestroyItem(outputDataPtr);
            }

            if (inputDataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inputDataPtr);
            }

            if (dataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(dataPtr);
            }
        }
    }

    /// <summary>
    /// PduHandleUndefined fills the raw slot as a marker, because no value was read.
    /// </summary>
    private static VehicleIgnition UnknownIgnition(string source, string statusName)
    {
        return new VehicleIgnition(null, "unknown", PduHandleUndefined, source, statusName, null);
    }

    /// <summary>
    /// Reads the voltage out of a status probe's extra info, and unlike ReadBatteryVoltage it
    /// carries the probe's timestamp.
    /// </summary>
    private static VehicleVoltage? BuildVehicleVoltage(PduStatusProbe statusProbe, string source)
    {
        var normalized = NormalizeVoltageExtraInfo(statusProbe.ExtraInfo);
        if (normalized is null)
        {
            return null;
        }

        return new VehicleVoltage(
            normalized.Value,
            "V",
            statusProbe.ExtraInfo,
            source,
            statusProbe.StatusName,
            statusProbe.Timestamp);
    }

    /// <summary>
    /// Accepts a value in any of four scales, each covering 5 to 30 volts, and returns volts to one
    /// decimal. 12600 gives 12.6, and so do 1260 and 126, while 12 gives 12. Values in the gaps,
    /// such as 4999, 301 or 31, and anything below 5 or above 30000 give null. Math.Round on
    /// decimal rounds half to even, so 12650 gives 12.6.
    /// </summary>
    private static decimal? NormalizeVoltageExtraInfo(uint raw)
    {
        if (raw is >= 5000 and <= 30000)
        {
            return Math.Round(raw / 1000m, 1);
        }

        if (raw is >= 500 and <= 3000)
        {
            return Math.Round(raw / 100m, 1);
        }

        if (raw is >= 50 and <= 300)
        {
            return Math.Round(raw / 10m, 1);
        }

        if (raw is >= 5 and <= 30)
        {
            return raw;
        }

        return null;
    }

    /// <summary>
    /// Support depends on the profile. With no profile, the module needs probe resources and must
    /// either be a VAS6154 or come under a manual selection. With DoIP, catalog transport support
    /// alone counts. Any other profile needs both VAS6154 and transport support. Without a manual
    /// selection the first supported module wins. With one, only a supported module that matches
    /// the active VCI is returned, else null.
    /// </summary>
    private static PduModuleDataNative? FindFirstModuleForTransport(
        PduApiDelegates api,
        MdfCatalog catalog,
        PduTransportProfile transportProfile,
        ActiveVciSelectionStatus activeVci,
        out PduApiCallResult getModuleIds,
        Action<PduModuleAuditIdentity>? observeSelection = null)
    {
        // Reports the chosen module to the optional observer, reading its vendor strings while the
        // module list is still alive.
        PduModuleDataNative Selected(PduModuleDataNative item)
        {
        observeSelection?.Invoke(new PduModuleAuditIdentity(
            item.ModuleTypeId,
            catalog.GetModuleTypeName(item.ModuleTypeId),
            item.ModuleHandle,
            ReadAnsi(item.VendorModuleName),
            ReadAnsi(item.VendorAdditionalInfo)));
            return item;
        }
        var idsPtr = IntPtr.Zero;
        // getModuleIds is assigned before any early return, so callers always receive the
        // enumeration result.
        getModuleIds = ToCallResult(api.GetModuleIds(out idsPtr));
        if (!getModuleIds.Succeeded || idsPtr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var ids = Marshal.PtrToStructure<PduModuleItemNative>(idsPtr);
            var moduleSize = Marshal.SizeOf<PduModuleDataNative>();
            PduModuleDataNative? firstVci = null;
            var manualSelection = HasManualVciSelection(activeVci);
            // Entries are read by stride: entry index sits index times the marshalled structure
            // size past ModuleData.
            for (var index = 0; index < (int)ids.NumEntries; index++)
            {
                var current = Marshal.PtrToStructure<PduModuleDataNative>(
                    IntPtr.Add(ids.ModuleData, index * moduleSize));

                var typeName = catalog.GetModuleTypeName(current.ModuleTypeId);
                bool supported;
                if (transportProfile is null)
                {
                    supported = catalog.GetProbeResources(current.ModuleTypeId).Count > 0 &&
                                (IsVas6154Module(typeName) ||
                                manualSelection);
                }
                else if (PduApiTransportProfiles.IsDoIp(transportProfile))
                {
                    supported = catalog.ModuleSupportsTransport(current.ModuleTypeId, transportProfile);
                }
                else
                {
                    supported = IsVas6154Module(typeName) &&
                                catalog.ModuleSupportsTransport(current.ModuleTypeId, transportProfile);
                }

                if (!supported)
                {
                    continue;
                }

                if (!manualSelection)
                {
                    return Selected(current);
                }

                if (ModuleMatchesActiveVci(current, typeName, activeVci))
                {
                    return Selected(current);
                }

                firstVci ??= current;
            }

            return manualSelection ? null : firstVci;
        }
        finally
        {
            // Releases the whole module list once the loop ends, whether it returned a match or
            // ran out.
            api.DestroyItem(idsPtr);
        }
    }

    /// <summary>
    /// Uses the default high-speed CAN profile and passes no selection observer.
    /// </summary>
    private static PduModuleDataNative? FindFirstVas6154Module(
        PduApiDelegates api,
        MdfCatalog catalog,
        ActiveVciSelectionStatus activeVci,
        out PduApiCallResult getModuleIds)
    {
        return FindFirstModuleForTransport(
            api,
            catalog,
            PduApiTransportProfiles.DefaultHighSpeedCan(),
            activeVci,
            out getModuleIds);
    }

    /// <summary>
    /// A null or blank name is never a VAS6154; otherwise it is a case-insensitive substring test.
    /// </summary>
    private static bool IsVas6154Module(string? moduleTypeName)
    {
        return !string.IsNullOrWhiteSpace(moduleTypeName) &&
               moduleTypeName.Contains("VAS6154", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passing undefined link and primitive handles asks for module-level status.
    /// </summary>
    private static PduStatusProbe ProbeModuleStatus(PduApiDelegates api, uint moduleHandle)
    {
        var call = ToCallResult(api.GetStatus(
            moduleHandle,
            PduHandleUndefined,
            PduHandleUndefined,
            out var statusCode,
            out var timestamp,
            out var extraInfo));

        return new PduStatusProbe(
            call,
            statusCode,
            PduStatusName(statusCode),
            timestamp,
            extraInfo);
    }

    /// <summary>
    /// Same status call as ProbeModuleStatus, narrowed to one logical link by its handle.
    /// </summary>
    private static PduStatusProbe ProbeLogicalLinkStatus(PduApiDelegates api, uint moduleHandle, uint logicalLinkHandle)
    {
        var call = ToCallResult(api.GetStatus(
            moduleHandle,
            logicalLinkHandle,
            PduHandleUndefined,
            out var statusCode,
            out var timestamp,
            out var extraInfo));

        return new PduStatusProbe(
            call,
            statusCode,
            PduStatusName(statusCode),
            timestamp,
            extraInfo);
    }

    /// <summary>
    /// Builds a flag-data structure over a four-byte, all-zero flag buffer and passes it as the
    /// last argument. The handle is preset to 0 so it has a defined value if an allocation throws
    /// before the native call.
    /// </summary>
    private static PduApiCallResult CreateComLogicalLink(
        PduApiDelegates api,
        uint moduleHandle,
        MdfResourceTemplate template,
        uint resourceId,
        out uint logicalLinkHandle)
    {
        var clPhysFlagsPtr = IntPtr.Zero;
        var inputDataPtr = IntPtr.Zero;
        logicalLinkHandle = 0;

        try
        {
            clPhysFlagsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<uint>());
            // Writes each of the four bytes, so the whole uint-sized buffer starts at zero.
            for (var index = 0; index < 4; index++)
            {
                Marshal.WriteByte(clPhysFlagsPtr, index, 0x00);
            }

            // The declared length equals the buffer size, four bytes.
            var flagData = new PduFlagDataNative((uint)Marshal.SizeOf<uint>(), clPhysFlagsPtr);
            inputDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PduFlagDataNative>());
            Marshal.StructureToPtr(flagData, inputDataPtr, false);

            return ToCallResult(api.CreateComLogicalLink(
                moduleHandle,
                IntPtr.Zero,
                resourceId,
                IntPtr.Zero,
                out logicalLinkHandle,
                inputDataPtr));
        }
        finally
        {
            // Both buffers are freed after the call, in reverse order of allocation.
            if (inputDataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inputDataPtr);
            }

            if (clPhysFlagsPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(clPhysFlagsPtr);
            }
        }
    }

    /// <summary>
    /// Code zero alone counts as success. The code is shown as eight-digit hex, so 0x30 becomes
    /// "0x00000030". forcedName replaces the error-name lookup, as the construct field's
    /// "VDCORE_NOT_STARTED" does.
    /// </summary>
    private static PduApiCallResult ToCallResult(uint code, string? forcedName = null, string? detail = null)
    {
        return new PduApiCallResult(
            code,
            $"0x{code:X8}",
            forcedName ?? PduErrorName(code),
            code == 0,
            detail);
    }

    /// <summary>
    /// Without a manual selection every module matches. Otherwise the type name and vendor strings
    /// are joined, with blanks skipped, and searched case-insensitively for the serial, the IP
    /// address, the serial inside a "serial:" selection id, or the display name.
    /// </summary>
    private static bool ModuleMatchesActiveVci(
        PduModuleDataNative moduleData,
        string typeName,
        ActiveVciSelectionStatus activeVci)
    {
        if (!HasManualVciSelection(activeVci))
        {
            return true;
        }

        var haystack = string.Join(
            " ",
            new[]
            {
                typeName,
                ReadAnsi(moduleData.VendorModuleName),
                ReadAnsi(moduleData.VendorAdditionalInfo),
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // && binds tighter than ||, so only the display-name test is gated by
        // SelectionHasOnlyDisplay, and only when serial, IP and instance are all blank.
        return ContainsSelectionValue(haystack, activeVci.SerialNumber) ||
               ContainsSelectionValue(haystack, activeVci.IpAddress) ||
               ContainsSelectionValue(haystack, SerialFromSelectionId(activeVci.SelectionId)) ||
               SelectionHasOnlyDisplay(activeVci) && ContainsSelectionValue(haystack, activeVci.DisplayName);
    }

    /// <summary>
    /// A null selection or mode gives false; "Manual" matches as well as "manual".
    /// </summary>
    private static bool HasManualVciSelection(ActiveVciSelectionStatus? activeVci)
    {
        return string.Equals(activeVci?.Mode, "manual", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank value never matches, which keeps an empty field from matching every module; only the
    /// value is trimmed.
    /// </summary>
    private static bool ContainsSelectionValue(string haystack, string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               haystack.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool SelectionHasOnlyDisplay(ActiveVciSelectionStatus activeVci)
    {
        return string.IsNullOrWhiteSpace(activeVci.SerialNumber) &&
               string.IsNullOrWhiteSpace(activeVci.IpAddress) &&
               string.IsNullOrWhiteSpace(activeVci.InstanceId);
    }

    /// <summary>
    /// The prefix is matched case-insensitively and the rest is kept as-is, so "SERIAL:x" yields
    /// "x" and "serial:" yields an empty string, which ContainsSelectionValue treats as no match.
    /// </summary>
    private static string? SerialFromSelectionId(string? selectionId)
    {
        return selectionId?.StartsWith("serial:", StringComparison.OrdinalIgnoreCase) == true
            ? selectionId["serial:".Length..]
            : null;
    }

    private static string? ReadAnsi(IntPtr pointer)
    {
        return pointer == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(pointer);
    }

    private sealed partial class SharedModuleAdapter
    {
        /// <summary>
        /// Commands can be enqueued from any thread; Post signals wake after each one.
        /// </summary>
        private readonly ConcurrentQueue<Action> commands = [];
        /// <summary>
        /// Filled only by actions sent through Post, so it changes on the thread that drains
        /// commands, not on AddConnection's caller.
        /// </summary>
        private readonly Queue<SharedModuleLink> pendingOpens = [];
        private readonly List<SharedModuleLink> links = [];
        private readonly List<SharedModuleLink> finalLinks = [];
        /// <summary>
        /// Auto-reset: one Set wakes one wait and then clears, so several Posts before a wait
        /// collapse into one wake.
        /// </summary>
        private readonly AutoResetEvent wake = new(false);
        private bool started;
        /// <summary>
        /// Set by RetireIfUnused and read by CurrentAuditIdentity.
        /// </summary>
        private volatile bool stopping;
        private PduRuntime runtime;
        private ActiveVciSelectionStatus selection;
        private PduApiDelegates? api;
        private nint library;
        private bool directorySet;
        private bool constructed;
        private bool moduleConnected;
        private uint module;
        private MdfCatalog? catalog;
        private uint moduleTypeId;
        private string? moduleType;
        /// <summary>
        /// Carries the forced name VDCORE_NOT_STARTED until a construct call replaces it.
        /// </summary>
        private PduApiCallResult construct = ToCallResult(PduHandleUndefined, "VDCORE_NOT_STARTED");
        private PduApiCallResult getModuleIds;
        private PduApiCallResult moduleConnect;
        private PduApiCallResult moduleDisconnect;
        private PduApiCallResult destruct;
        private string? adapterError;

        /// <summary>
        /// Leases, closing leases and connections all use ordinal keys, so ids differing only in
        /// case count as distinct.
        /// </summary>
        internal readonly HashSet<string> Leases =
            new(StringComparer.Ordinal);

        internal readonly HashSet<string> ClosingLeases =
            new(StringComparer.Ordinal);

        internal readonly Dictionary<string, SharedModuleLink> Connections =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Continuations run asynchronously, so code completing these sources does not run awaiting
        /// callers inline.
        /// </summary>
        internal readonly TaskCompletionSource Ready =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal readonly TaskCompletionSource<AdapterSessionCloseResponse> Closed =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal SharedSessionTransportResolution TransportResolution { get; private set; } =
            SharedSessionTransportResolution.Unknown;

        internal ConnectorVciAuditOpenedAdapter? OpenedAuditIdentity { get; private set; }

        /// <summary>
        /// Null while stopping, and also before Ready completes or when it faults or is cancelled.
        /// </summary>
        internal ConnectorVciAuditOpenedAdapter? CurrentAuditIdentity =>
            stopping || !Ready.Task.IsCompletedSuccessfully ? null : OpenedAuditIdentity;

        /// <summary>
        /// Returns on success; otherwise it throws, tagging the listed native codes as
        /// "route-unavailable" and every other failure as "transport".
        /// </summary>
        private static void RequireNativeOpenCall(PduApiCallResult call, string operation)
        {
            if (call.Succeeded)
            {
                return;
            }

            var routeFailure = call.Code is 0x00000030 or 0x00000031 or
                0x00000032 or 0x00000050 or 0x00000061 or 0x00000062 or
                0x00000063 or 0x00000064 or 0x00000080 or 0x00000081 or
                             0x000000A0 or 0x000000A1 or 0x000000A6;
            throw new ModuleConnectionOpenException(
                $"{operation} failed: {call.Name}.",
                routeFailure ? "route-unavailable" : "transport");
        }

        /// <summary>
        /// Caller-supplied parameters go in first, keyed by native id; each must exist in the
        /// catalog as PDU_PT_UNUM32, and a second different value for the same id throws. Then
        /// TP2.0 and K-Line profiles add address parameters, while CAN and DoIP only check that
        /// supplied values agree with the target. Timing and CAN FD rules follow.
        /// </summary>
        private IReadOnlyList<(MdfComParameter Parameter, uint Value)> ResolveModuleSettings(
            SharedModuleLink link,
            PduVehicleIdentityTarget target)
        {
            var resolved = new Dictionary<uint, (MdfComParameter Parameter, uint Value)>();

            // Null when the name is unknown to the catalog or no value was supplied for it yet.
            uint? Value(string name) =>
                catalog.GetComParameterId(name) is { } id && resolved.TryGetValue(id, out var found)
                    ? found.Value
                    : null;

            // Adds nothing: it passes when the parameter is absent and throws only on a different
            // value. A supplied CP_CanPhysReqId of 0x7E0 against a RequestCanId of 0x7E1 throws.
            void Check(string name, uint value)
            {
                if (Value(name) is { } existing && existing != value)
                {
                    throw new ModuleConnectionOpenException(
                        $"{name} conflicts with the supplied route or timing.",
                        "route-unavailable");
                }
            }

            void AddNamed(string name, uint value)
            {
                if (catalog.GetComParameterId(name) is not { } id)
                {
                    throw new ModuleConnectionOpenException(
                        $"The runtime MDF does not expose {name}.",
                        "route-unavailable");
                }

                Add(id, value);
            }

            // Supplying the same id twice with the same value is accepted.
            void Add(uint id, uint value)
            {
                var parameter = catalog.GetComParameter(id) ??
                    throw new ModuleConnectionOpenException(
                        $"Native communication parameter {id} is not in the runtime MDF.",
                        "route-unavailable");
                if (parameter.DataType != "PDU_PT_UNUM32")
                {
                    throw new ModuleConnectionOpenException(
                        $"{parameter.Name} is {parameter.DataType}; this route requires a scalar UNUM32 setting.",
                        "route-unavailable");
                }

                if (resolved.TryGetValue(id, out var existing) && existing.Value != value)
                {
                    throw new ModuleConnectionOpenException(
                        $"Conflicting values were supplied for {parameter.Name}.",
                        "route-unavailable");
                }

                resolved[id] = (parameter, value);
            }

            foreach (var item in link.Request.ComParameters ?? [])
            {
                var found = string.IsNullOrWhiteSpace(item.Name)
                    ? null
                    : catalog.GetComParameterId(item.Name);
                // A named item must resolve in the catalog and, if it also gives an id, the ids
                // must agree; a blank but non-null name always fails here.
                if (item.Name is not null &&
                    (found is null || item.Id is not null && item.Id != found))
                {
                    throw new ModuleConnectionOpenException(
                        $"The native MDF does not define the requested parameter {item.Name} with that ID.",
                        "route-unavailable");
                }

                // An item with neither name nor id throws here.
                Add(item.Id ?? found ?? throw new ModuleConnectionOpenException(
                    "The native parameter could not be resolved.",
                    "route-unavailable"), item.Value);
            }

            if (PduApiTransportProfiles.IsTp20(link.Profile))
            {
                // Assumes the target carries an address for this profile; AddNamed throws if the
                // caller supplied a different destination address.
                AddNamed("CPM_VWTP_DestAddr", target.TargetAddress!.Value);
                if (target.TesterAddress is { } testerAddress)
                {
                    AddNamed("CPM_VWTP_TesterAddr", testerAddress);
                }
            }
            else if (PduApiTransportProfiles.IsKwpKLine(link.Profile) ||
                     PduApiTransportProfiles.IsObdKLine(link.Profile))
            {
                AddNamed("CP_PhysReqTargetAddr", target.TargetAddress!.Value);
                // The response source defaults to the target address only when the caller did not
                // supply one, so target 0x01 alone sets both to 0x01.
                if (Value("CP_EcuRespSourceAddress") is null)
                {
                    AddNamed("CP_EcuRespSourceAddress", target.TargetAddress.Value);
                }

                if (target.TesterAddress is { } testerAddress)
                {
                    AddNamed("CP_TesterSourceAddress", testerAddress);
                }
            }
            else if (PduApiTransportProfiles.IsCan(link.Profile) ||
                     PduApiTransportProfiles.IsObdCan(link.Profile))
            {
                Check("CP_CanPhysReqId", target.RequestCanId);
                Check("CP_CanRespUSDTId", target.ResponseCanId);
            }
            else if (PduApiTransportProfiles.IsDoIp(link.Profile))
            {
                Check("CP_DoIPLogicalEcuAddress", target.LogicalEcuAddress!.Value);
                Check("CP_DoIPLogicalGatewayAddress", target.LogicalGatewayAddress!.Value);
                Check("CP_DoIPLogicalTesterAddress", target.LogicalTesterAddress!.Value);
            }

            if (link.Request.P2Max is { } p2Max)
            {
                // A P2Max requires a P2Star too, and any supplied CP_ModifyTiming must be 1.
                Check("CP_ModifyTiming", 0x01);
                Check("CP_P2Max", p2Max);
                Check("CP_P2Star", link.Request.P2Star!.Value);
            }

            // Triggered by the profile flag or any positive FD value supplied. A missing value
            // fails `is not > 0`, and `not > 0 or > 15` rejects a transmit length outside 1 to 15,
            // so 16 throws.
            if (link.Profile.IsCanFd || Value("CP_CANFDBaudrate") is > 0 ||
                Value("CP_CANFDTxMaxDataLength") is > 0)
            {
                if (Value("CP_CANFDBaudrate") is not > 0 || Value("CP_CANFDTxMaxDataLength") is not > 0 or > 15 ||
                    Value("CP_Baudrate") is not > 0)
                {
                    throw new ModuleConnectionOpenException(
                        "CAN FD requires the native nominal/data baudrates and transmit data length; Classic CAN defaults cannot be substituted.",
                        "route-unavailable");
                }
            }

            return [.. resolved.Values];
        }

        /// <summary>
        /// Only stores the runtime and selection; nothing starts until Start.
        /// </summary>
        public SharedModuleAdapter(
            PduRuntime runtime,
            ActiveVciSelectionStatus selection) =>
            (this.runtime, this.selection) = (runtime, selection);

        /// <summary>
        /// The library path is compared case-insensitively and the selection fields exactly; the
        /// display name is not compared.
        /// </summary>
        internal bool Matches(
            PduRuntime candidate,
            ActiveVciSelectionStatus active) =>
            string.Equals(
                runtime.LibraryPath,
                candidate.LibraryPath,
                StringComparison.OrdinalIgnoreCase) &&
            selection.Mode == active.Mode &&
            selection.SelectionId == active.SelectionId &&
            selection.SerialNumber == active.SerialNumber &&
            selection.InstanceId == active.InstanceId &&
            selection.IpAddress == active.IpAddress;

        /// <summary>
        /// Runs at most once per instance; Run goes to the thread pool and its task is discarded.
        /// </summary>
        internal void Start()
        {
            if (started)
            {
                return;
            }

            started = true;
            _ = Task.Run(Run);
        }

        /// <summary>
        /// Rejects a closing lease and any route for which SameModuleRoute holds against an
        /// existing connection. The link is recorded synchronously but queued for opening through
        /// Post. Dictionary.Add throws on a duplicate session id before Submitted is set.
        /// </summary>
        internal void AddConnection(
            ModuleConnectionSession session,
            ModuleConnectionOpenRequest request)
        {
            var adapterSession = request.AdapterSessionId;
            if (adapterSession is not null && ClosingLeases.Contains(adapterSession))
            {
                throw new InvalidOperationException("The adapter session is closing.");
            }

            if (Connections.Values.Any(item => SameModuleRoute(item.Request, request)))
            {
                throw new InvalidOperationException(
                    "This physical module route already has an open connection.");
            }

            var link = new SharedModuleLink(session, request);
            Connections.Add(session.Id, link);
            session.Submitted = true;
            Post(() => pendingOpens.Enqueue(link));
        }

        /// <summary>
        /// Retires only with no connections and no leases. It then marks stopping, clears the
        /// shared reference if it still points here, and wakes the loop so it can see the flag.
        /// </summary>
        internal bool RetireIfUnused()
        {
            if (Connections.Count != 0 || Leases.Count != 0)
            {
                return false;
            }

            stopping = true;
            if (ReferenceEquals(sharedModuleAdapter, this))
            {
                sharedModuleAdapter = null;
            }

            wake.Set();
            return true;
        }

        /// <summary>
        /// Enqueues before signalling, so the woken loop finds the action already queued.
        /// </summary>
        private void Post(Action action)
        {
            commands.Enqueue(action);
            wake.Set();
        }
    }
}
