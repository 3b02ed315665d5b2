/*
 * Validates and normalizes module connection requests for their diagnostic transport, and builds
 * expected-response filters and readable names for D-PDU API codes. It probes module resources by
 * marshalling pin and resource structures into unmanaged memory. It also manages the shared module
 * adapter and its session leases, and runs a one-off vehicle voltage and ignition probe. Shared
 * adapter state lives in sharedModuleAdapter and is read or changed only while holding
 * AdapterGate. An adapter session is opened by adding a lease, starting the adapter and awaiting
 * Ready. Closing asks the lease's connections to close, waits for them, drops the lease and
 * retires the adapter once nothing uses it.
 */
using System.Runtime.InteropServices;

internal static partial class PduApiSessionProbe
{
    /// <summary>
    /// Checks run in a fixed order: connection ID, transport profile, timeout and ComParameter
    /// bounds, agreement between flat and nested CAN IDs, then route checks for the resolved
    /// transport. Malformed input raises ArgumentException. A transport or DoIP address that cannot
    /// be resolved raises ModuleConnectionOpenException tagged "route-unavailable". On success the
    /// request is returned with its flat IDs and nested target in agreement.
    /// </summary>
    private static ModuleConnectionOpenRequest NormalizeModuleConnectionRequest(
        ModuleConnectionOpenRequest request,
        out PduTransportProfile profile)
    {
        // The "N" format accepts only 32 hex digits with no hyphens or braces, so a hyphenated
        // GUID string is rejected here.
        if (!Guid.TryParseExact(request.ConnectionId, "N", out _))
        {
            throw new ArgumentException("A module connection requires a unique N-format GUID.");
        }
        // This call assigns the out profile used by the transport branches below; a null reason
        // falls back to a generic message.
        if (!PduApiTransportProfiles.TryResolve(
            request.Transport,
            out profile,
            out var unavailableReason))
        {
            throw new ModuleConnectionOpenException(
                unavailableReason ?? "Unsupported diagnostic transport.",
                "route-unavailable");
        }
        // The timeout range is inclusive, so 250 and 30000 pass while 249 and 30001 fail. A null
        // ComParameters list passes both list checks because the null-propagated comparisons are
        // false. Each listed parameter needs either an Id or a non-blank Name.
        if ((request.StartCommunicationTimeoutMs is < 250 or > 30_000)
            || request.ComParameters?.Count > 128
            || request.ComParameters?.Any(item => item.Id is null && string.IsNullOrWhiteSpace(item.Name)) == true)
        {
            // The native startup timeout and ComParameter set are mandatory
            // preconditions for every protocol, including KWP and CAN. Silent
            // native defaults are neither auditable nor portable across tools.
            throw new ArgumentException(
                "Supply a bounded native startup timeout and named or numbered native communication parameters.");
        }
        // A flat ID of 0 counts as unset and never conflicts. For example, nested 0x7E0 with flat
        // 0 passes, while nested 0x7E0 with flat 0x7E1 throws.
        if (request.Target?.RequestCanId is { } nestedRequestId &&
            request.RequestCanId != 0 &&
            nestedRequestId != request.RequestCanId)
        {
            throw new ArgumentException(
                "Flat and nested physical CAN route IDs disagree.");
        }
        if (request.Target?.ResponseCanId is { } nestedResponseId &&
            request.ResponseCanId != 0 &&
            nestedResponseId != request.ResponseCanId)
        {
            throw new ArgumentException(
                "Flat and nested physical CAN route IDs disagree.");
        }
        // A nested ID takes precedence, and the flat value is used only when the target has none.
        var requestCanId = request.Target?.RequestCanId is { } nestedRequest
            ? nestedRequest
            : request.RequestCanId;
        var responseCanId = request.Target?.ResponseCanId is { } nestedResponse
            ? nestedResponse
            : request.ResponseCanId;
        // Without a target, one is synthesized from the connection ID and the resolved IDs, with
        // the response ID shown as uppercase hex (0x7E8 becomes "7E8").
        var target = request.Target ?? new VdcoreInstructionTarget(
            request.ConnectionId, null, responseCanId.ToString("X"), "Module",
            requestCanId, responseCanId, null, null, null, null, null, null, null,
            null, null, null, null, null);
        // The copy overwrites both IDs, so a supplied target that carried only flat IDs now holds
        // the same values as the request.
        var normalized = target with
        {
            RequestCanId = requestCanId,
            ResponseCanId = responseCanId,
        };
        // Built for every transport; only the DoIP and KWP branches below inspect it.
        var pduTarget = BuildVdcorePduTarget(normalized);
        if (PduApiTransportProfiles.IsCan(profile)
            || PduApiTransportProfiles.IsObdCan(profile))
        {
            // The outer ID width is part of the native CAN connection. A standard
            // 11-bit CAN identifier must remain an 11-bit identifier; promoting
            // either side would open the wrong bus or an out-of-range extended
            // identifier while still presenting one physical flow pair.
            var requestIdInRange = requestCanId <= PduMax29BitCanId
                && requestCanId != 0;
            var responseIdInRange = responseCanId <= PduMax29BitCanId
                && responseCanId != 0;
            if (!requestIdInRange
                || !responseIdInRange
                || requestCanId == responseCanId
                || (requestCanId <= 0x7FF) != (responseCanId <= 0x7FF))
            {
                throw new ArgumentException(
                    "CAN links require an explicit matching-format physical request/response pair.");
            }
        }
        else if (PduApiTransportProfiles.IsDoIp(profile))
        {
            // The numeric field wins; the hex text is parsed only when that field is null.
            var logicalEcuAddress = normalized.LogicalEcuAddress
                ?? FlexibleUInt16(normalized.LogicalEcuAddressHex);
            if (logicalEcuAddress is null)
            {
                throw new ModuleConnectionOpenException(
                    "DoIP requires an explicit native ECU logical address; the display address is not a transport fallback.",
                    "route-unavailable");
            }
            // ECU, tester and gateway addresses are mandatory and must fit in 16 bits. The
            // functional address may be absent, but if present it must fit too.
            if (pduTarget.LogicalEcuAddress is null or > ushort.MaxValue ||
                pduTarget.LogicalTesterAddress is null or > ushort.MaxValue ||
                pduTarget.LogicalGatewayAddress is null or > ushort.MaxValue ||
                pduTarget.LogicalFunctionalAddress is > ushort.MaxValue)
            {
                throw new ArgumentException(
                    "DoIP links require native ECU, tester and gateway logical addresses.");
            }
        }
        else if (pduTarget.TargetAddress is null or > byte.MaxValue ||
                 pduTarget.TesterAddress is > byte.MaxValue)
        {
            throw new ArgumentException(
                "KWP links require a native one-byte target address and bounded tester address.");
        }
        // Only the two flat IDs and the target change; every other field of the request is carried
        // over unchanged.
        return request with
        {
            RequestCanId = requestCanId,
            ResponseCanId = responseCanId,
            Target = normalized,
        };
    }

    /// <summary>
    /// The first byte of request must exist whenever the filter path is taken. With an exact
    /// prefix, two specs are produced: one matching the prefix with an all-0xFF mask, and one
    /// matching 0x7F followed by the request's first byte, the standard negative-response shape.
    /// Without a prefix, the filter is left to BuildExpectedResponses.
    /// </summary>
    private static IReadOnlyList<PduExpectedResponseSpec> ModuleExpectedResponses(
        byte[] request,
        byte[]? expectedPrefix,
        bool legacy)
    {
        // Legacy adapter callers omitted this mandatory field. Keep their two
        // native ISO diagnostic families adapter-owned rather than guessing
        // every SID; all new UDS callers must supply the exact derived prefix.
        var exactPrefix = expectedPrefix
            ?? (legacy && (request[0] == 0x18
                || request is [0x3E])
                    ? new[] { (byte)(request[0] + 0x40) }
                    : null);
        return exactPrefix is null
            ? BuildExpectedResponses(request)
            : new[]
            {
                new PduExpectedResponseSpec(
                    0,
                    1,
                    Enumerable.Repeat((byte)0xFF, exactPrefix.Length).ToArray(),
                    exactPrefix),
                new PduExpectedResponseSpec(1, 2, [0xFF, 0xFF], [0x7F, request[0]]),
            };
    }

    /// <summary>
    /// Any code outside the table maps to the fixed name "PDU_ERR_UNKNOWN" without the number,
    /// unlike the other name lookups here.
    /// </summary>
    private static string PduErrorName(uint code)
    {
        return code switch
        {
            0x00 => "PDU_STATUS_NOERROR",
            0x01 => "PDU_ERR_FCT_FAILED",
            0x10 => "PDU_ERR_RESERVED_1",
            0x11 => "PDU_ERR_COMM_PC_TO_VCI_FAILED",
            0x20 => "PDU_ERR_PDUAPI_NOT_CONSTRUCTED",
            0x21 => "PDU_ERR_SHARING_VIOLATION",
            0x30 => "PDU_ERR_RESOURCE_BUSY",
            0x31 => "PDU_ERR_RESOURCE_TABLE_CHANGED",
            0x32 => "PDU_ERR_RESOURCE_ERROR",
            0x40 => "PDU_ERR_CLL_NOT_CONNECTED",
            0x41 => "PDU_ERR_CLL_NOT_STARTED",
            0x50 => "PDU_ERR_INVALID_PARAMETERS",
            0x60 => "PDU_ERR_INVALID_HANDLE",
            0x61 => "PDU_ERR_VALUE_NOT_SUPPORTED",
            0x62 => "PDU_ERR_ID_NOT_SUPPORTED",
            0x63 => "PDU_ERR_COMPARAM_NOT_SUPPORTED",
            0x64 => "PDU_ERR_COMPARAM_LOCKED",
            0x70 => "PDU_ERR_TX_QUEUE_FULL",
            0x71 => "PDU_ERR_EVENT_QUEUE_EMPTY",
            0x80 => "PDU_ERR_VOLTAGE_NOT_SUPPORTED",
            0x81 => "PDU_ERR_MUX_RSC_NOT_SUPPORTED",
            0x82 => "PDU_ERR_CABLE_UNKNOWN",
            0x83 => "PDU_ERR_NO_CABLE_DETECTED",
            0x84 => "PDU_ERR_CLL_CONNECTED",
            0x90 => "PDU_ERR_TEMPPARAM_NOT_ALLOWED",
            0xA0 => "PDU_ERR_RSC_LOCKED",
            0xA1 => "PDU_ERR_RSC_LOCKED_BY_OTHER_CLL",
            0xA2 => "PDU_ERR_RSC_NOT_LOCKED",
            0xA3 => "PDU_ERR_MODULE_NOT_CONNECTED",
            0xA4 => "PDU_ERR_API_SW_OUT_OF_DATE",
            0xA5 => "PDU_ERR_MODULE_FW_OUT_OF_DATE",
            0xA6 => "PDU_ERR_PIN_NOT_CONNECTED",
            _ => "PDU_ERR_UNKNOWN",
        };
    }

    /// <summary>
    /// Unlisted codes keep their value, formatted as eight hex digits; for example, 1 becomes
    /// "UNKNOWN_0x00000001".
    /// </summary>
    private static string PduStatusName(uint code)
    {
        return code switch
        {
            0x8010 => "PDU_COPST_IDLE",
            0x8011 => "PDU_COPST_EXECUTING",
            0x8012 => "PDU_COPST_FINISHED",
            0x8013 => "PDU_COPST_CANCELLED",
            0x8014 => "PDU_COPST_WAITING",
            0x8050 => "PDU_CLLST_OFFLINE",
            0x8051 => "PDU_CLLST_ONLINE",
            0x8052 => "PDU_CLLST_COMM_STARTED",
            0x8060 => "PDU_MODST_READY",
            0x8061 => "PDU_MODST_NOT_READY",
            0x8062 => "PDU_MODST_NOT_AVAIL",
            0x8063 => "PDU_MODST_AVAIL",
            _ => $"UNKNOWN_0x{code:X8}",
        };
    }

    /// <summary>
    /// Unlisted item types keep their value in eight-digit hex, so the caller can still log the raw
    /// type.
    /// </summary>
    private static string PduItemTypeName(uint code)
    {
        return code switch
        {
            0x1300 => "PDU_IT_RESULT",
            0x1301 => "PDU_IT_STATUS",
            0x1302 => "PDU_IT_ERROR",
            0x1303 => "PDU_IT_INFO",
            0x1000 => "PDU_IT_IO_UNUM32",
            0x1001 => "PDU_IT_IO_PROG_VOLTAGE",
            0x1002 => "PDU_IT_IO_BYTEARRAY",
            0x1003 => "PDU_IT_IO_FILTER",
            0x1004 => "PDU_IT_IO_EVENT_QUEUE_PROPERTY",
            0x1100 => "PDU_IT_RSC_STATUS",
            0x1200 => "PDU_IT_PARAM",
            0x1400 => "PDU_IT_RSC_ID",
            0x1500 => "PDU_IT_RSC_CONFLICT",
            0x1600 => "PDU_IT_MODULE_ID",
            0x1700 => "PDU_IT_UNIQUE_RESP_ID_TABLE",
            _ => $"PDU_IT_UNKNOWN_0x{code:X8}",
        };
    }

    /// <summary>
    /// Two different codes, 0x103 and 0x8105, both map to the RX timeout name, so the name alone
    /// cannot tell them apart.
    /// </summary>
    private static string PduEventErrorName(uint code)
    {
        return code switch
        {
            0x00000103 => "PDU_ERR_EVT_RX_TIMEOUT",
            0x00000108 => "PDU_ERR_EVT_INIT_ERROR",
            0x00008100 => "PDU_ERR_EVT_NOERROR",
            0x00008101 => "PDU_ERR_EVT_ERROR",
            0x00008102 => "PDU_ERR_EVT_TIMEOUT",
            0x00008103 => "PDU_ERR_EVT_TX_ERROR",
            0x00008104 => "PDU_ERR_EVT_RX_ERROR",
            0x00008105 => "PDU_ERR_EVT_RX_TIMEOUT",
            0x00008106 => "PDU_ERR_EVT_RX_OVERFLOW",
            _ => $"PDU_ERR_EVT_UNKNOWN_0x{code:X8}",
        };
    }

    /// <summary>
    /// Because this is an iterator, no native call happens until the caller enumerates. Each
    /// resource is probed as it is reached, and enumerating twice probes every template again.
    /// </summary>
    private static IEnumerable<PduResourceProbe> ProbeModuleResources(
        PduApiDelegates api,
        MdfCatalog catalog,
        PduModuleDataNative module)
    {
        var templates = catalog.GetProbeResources(module.ModuleTypeId).ToArray();
        foreach (var template in templates)
        {
            yield return ProbeResource(api, catalog, module.ModuleHandle, template);
        }
    }

    /// <summary>
    /// A failure in one template becomes a probe carrying a VDCORE_RESOURCE_EXCEPTION result and no
    /// matches, so enumeration of the remaining templates continues. The finally block frees what
    /// was allocated on both paths.
    /// </summary>
    private static PduResourceProbe ProbeResource(
        PduApiDelegates api,
        MdfCatalog catalog,
        uint moduleHandle,
        MdfResourceTemplate template)
    {
        // Starting at zero lets the finally block free only the buffers that were actually
        // allocated before any failure.
        var pinsPointer = IntPtr.Zero;
        var resourcePointer = IntPtr.Zero;
        var resourceList = IntPtr.Zero;
        try
        {
            var pinSize = Marshal.SizeOf<PduPinDataNative>();
            // Pins are laid out as a contiguous native array, with pin i at offset i times the
            // struct size, which is the layout the resource struct's pointer refers to.
            pinsPointer = Marshal.AllocHGlobal(pinSize * template.Pins.Count);
            for (var index = 0; index < template.Pins.Count; index++)
            {
                var pin = template.Pins[index];
                // fDeleteOld is false because the freshly allocated memory holds no earlier
                // structure to release.
                Marshal.StructureToPtr(
                    new PduPinDataNative(pin.PinNumber, pin.PinTypeId),
                    IntPtr.Add(pinsPointer, index * pinSize),
                    false);
            }

            var resource = new PduResourceDataNative(
                template.BusTypeId,
                template.ProtocolId,
                (uint)template.Pins.Count,
                pinsPointer);
            resourcePointer = Marshal.AllocHGlobal(Marshal.SizeOf<PduResourceDataNative>());
            Marshal.StructureToPtr(resource, resourcePointer, false);

            // resourceList is allocated by the native API, so it is released with DestroyItem, not
            // FreeHGlobal.
            var call = ToCallResult(api.GetResourceIds(moduleHandle, resourcePointer, out resourceList));
            // A failed call or a null list still yields a probe that records the call result, just
            // with no matches.
            var matches = call.Succeeded && resourceList != IntPtr.Zero
                ? ReadResourceMatches(resourceList, catalog)
                : Array.Empty<PduResourceMatch>();

            return new PduResourceProbe(
                template.ResourceId,
                template.ShortName,
                template.Description,
                template.BusTypeName,
                template.ProtocolName,
                template.Pins,
                call,
                matches);
        }
        catch (Exception ex)
        {
            return new PduResourceProbe(
                template.ResourceId,
                template.ShortName,
                template.Description,
                template.BusTypeName,
                template.ProtocolName,
                template.Pins,
                ToCallResult(PduHandleUndefined, "VDCORE_RESOURCE_EXCEPTION", ex.Message),
                Array.Empty<PduResourceMatch>());
        }
        finally
        {
            // Cleanup releases the native result first, then the resource struct, then the pin
            // array it points into.
            if (resourceList != IntPtr.Zero)
            {
                api.DestroyItem(resourceList);
            }
            if (resourcePointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(resourcePointer);
            }
            if (pinsPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pinsPointer);
            }
        }
    }

    /// <summary>
    /// Walks a two-level native list: NumModules module entries, each holding NumIds 32-bit
    /// resource IDs. For example, modules with 3 and 1 IDs yield 4 matches. IDs missing from the
    /// catalog are still kept, with a null short name and description.
    /// </summary>
    private static IReadOnlyList<PduResourceMatch> ReadResourceMatches(
        IntPtr resourceListPointer,
        MdfCatalog catalog)
    {
        var list = Marshal.PtrToStructure<PduResourceIdItemNative>(resourceListPointer);
        var entrySize = Marshal.SizeOf<PduResourceIdItemDataNative>();
        var matches = new List<PduResourceMatch>();
        for (var moduleIndex = 0; moduleIndex < list.NumModules; moduleIndex++)
        {
            var moduleData = Marshal.PtrToStructure<PduResourceIdItemDataNative>(
                IntPtr.Add(list.ResourceIdDataArray, moduleIndex * entrySize));
            for (var idIndex = 0; idIndex < moduleData.NumIds; idIndex++)
            {
                var raw = Marshal.ReadInt32(IntPtr.Add(moduleData.ResourceIdArray, idIndex * 4));
                // The signed read is reinterpreted bit for bit, so -1 becomes 0xFFFFFFFF rather
                // than throwing.
                var resourceId = unchecked((uint)raw);
                var template = catalog.GetResource(resourceId);
                matches.Add(new PduResourceMatch(
                    moduleData.ModuleHandle,
                    resourceId,
                    template?.ShortName,
                    template?.Description));
            }
        }
        return matches;
    }

    internal static ConnectorVciAuditOpenedAdapter? CurrentOpenedAdapterAudit()
    {
        // Returns null when no shared adapter exists.
        lock (AdapterGate) return sharedModuleAdapter?.CurrentAuditIdentity;
    }

    internal static bool HasAdapterSession(string id)
    {
        // A lease that is in the middle of closing still counts as open until
        // CloseAdapterSessionAsync removes it.
        lock (AdapterGate) return sharedModuleAdapter?.Leases.Contains(id) == true;
    }

    /// <summary>
    /// Runtimes are de-duplicated by library path, ignoring case and keeping the first of each.
    /// Those whose short name contains "_OS" are preferred, then the highest FileVersion. Finding
    /// none throws, whereas the same ordering in ProbeVehicleMonitorAsync reports a status instead.
    /// </summary>
    private static PduRuntime SelectModuleRuntime(IEnumerable<PduRuntime> runtimes)
        => runtimes.Where(item => item.Exists)
            .GroupBy(item => item.LibraryPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(item => item.ShortName.Contains("_OS", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(item => item.FileVersion)
            .FirstOrDefault()
        ?? throw new InvalidOperationException("No available D-PDU runtime was found.");

    /// <summary>
    /// Reads and assigns sharedModuleAdapter, so callers hold AdapterGate. An existing adapter is
    /// reused only for the same runtime and selection; a mismatch throws instead of replacing it.
    /// </summary>
    private static SharedModuleAdapter GetSharedAdapter(
        PduRuntime runtime,
        ActiveVciSelectionStatus selection)
    {
        if (sharedModuleAdapter is { } existing)
        {
            if (!existing.Matches(runtime, selection))
            {
                throw new InvalidOperationException(
                    "Close the active module connections before selecting a different adapter or runtime.");
            }
            return existing;
        }
        return sharedModuleAdapter = new(runtime, selection);
    }

    /// <summary>
    /// The lease is added and the adapter started under the lock, but Ready is awaited outside it.
    /// A duplicate ID throws before Start. On timeout, cancellation or a faulted Ready, the lease
    /// is removed and the adapter retired if unused, then the exception is rethrown.
    /// </summary>
    internal static async Task<SharedSessionTransportResolution> OpenAdapterSessionAsync(
        IEnumerable<PduRuntime> runtimes,
        string id,
        ActiveVciSelectionStatus selection,
        CancellationToken token)
    {
        if (!Guid.TryParseExact(id, "N", out _))
        {
            throw new ArgumentException("An adapter session requires a unique N-format GUID.");
        }
        SharedModuleAdapter adapter;
        lock (AdapterGate)
        {
            adapter = GetSharedAdapter(SelectModuleRuntime(runtimes), selection);
            if (!adapter.Leases.Add(id)) throw new InvalidOperationException("The adapter session is already open.");
            adapter.Start();
        }
        try
        {
            // The linked source lets either the caller's token or the 30-second limit end the
            // wait.
            using var opening = CancellationTokenSource.CreateLinkedTokenSource(token);
            opening.CancelAfter(TimeSpan.FromSeconds(30));
            await adapter.Ready.Task.WaitAsync(opening.Token);
            return adapter.TransportResolution;
        }
        catch
        {
            lock (AdapterGate)
            {
                adapter.Leases.Remove(id);
                adapter.RetireIfUnused();
            }
            throw;
        }
    }

    internal static async Task<AdapterSessionCloseResponse> CloseAdapterSessionAsync(string id)
    {
        ModuleConnectionSession[] sessions;
        bool adapterInUse;
        SharedModuleAdapter adapter;
        lock (AdapterGate)
        {
            adapter = sharedModuleAdapter
                ?? throw new InvalidOperationException("The adapter session has closed.");
            if (!adapter.Leases.Contains(id))
            {
                throw new InvalidOperationException("The adapter session has closed or was not opened.");
            }
            // ClosingLeases makes a second concurrent close of the same ID fail instead of waiting
            // twice.
            if (!adapter.ClosingLeases.Add(id))
            {
                throw new InvalidOperationException("The adapter session is already closing.");
            }
            // The connection snapshot is taken and close requested under the lock. The wait for
            // completion happens after the lock is released, so the gate is not held across the
            // await.
            sessions = adapter.Connections.Values
                .Where(item => item.Request.AdapterSessionId == id)
                .Select(item => item.Session)
                .ToArray();
            foreach (var item in sessions) item.RequestClose();
        }

        await Task.WhenAll(sessions.Select(session => session.Closed.Task));
        lock (AdapterGate)
        {
            adapter.Leases.Remove(id);
            adapter.ClosingLeases.Remove(id);
            // RetireIfUnused returning true means the adapter was retired. Its final close
            // response is then awaited and stamped with this session ID; otherwise a response is
            // built immediately.
            adapterInUse = !adapter.RetireIfUnused();
        }
        return adapterInUse
            ? new AdapterSessionCloseResponse(id, true, true, null, null, null)
            : (await adapter.Closed.Task) with { AdapterSessionId = id };
    }

    /// <summary>
    /// Drops every lease and asks each connection to close without waiting, then retires the
    /// adapter only if nothing still uses it.
    /// </summary>
    internal static void CloseSharedAdapter()
    {
        lock (AdapterGate)
        {
            var adapter = sharedModuleAdapter;
            if (adapter is null) return;
            adapter.Leases.Clear();
            foreach (var link in adapter.Connections.Values) link.Session.RequestClose();
            adapter.RetireIfUnused();
        }
    }

    public static async Task<VehicleMonitor> ProbeVehicleMonitorAsync(
        IEnumerable<PduRuntime> runtimes,
        ActiveVciSelectionStatus? activeVci = null)
    {
        // This uses the same selection order as SelectModuleRuntime, but a missing runtime becomes
        // a "pdu_runtime_unavailable" monitor instead of an exception.
        var runtime = runtimes
            .Where(item => item.Exists)
            .GroupBy(item => item.LibraryPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(item => item.ShortName.Contains("_OS", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(item => item.FileVersion)
            .FirstOrDefault();
        if (runtime is null)
        {
            return BuildVehicleMonitor("pdu_runtime_unavailable", "D-PDU runtime discovery", null, null, null,
                "No available D-PDU runtime was found for vehicle voltage monitoring.");
        }

        // SessionLock serializes probes. The blocking native work runs on the thread pool, and the
        // lock is released even if the probe throws.
        await SessionLock.WaitAsync();
        try
        {
            return await Task.Run(() => ProbeVehicleMonitorRuntime(runtime, activeVci));
        }
        finally
        {
            SessionLock.Release();
        }
    }

    /// <summary>
    /// Every outcome, including exceptions, is returned as a monitor with a status string. The
    /// boolean flags record which steps succeeded, so the finally block undoes only those, in
    /// reverse order: disconnect, destruct, free the library, reset the DLL directory.
    /// </summary>
    private static VehicleMonitor ProbeVehicleMonitorRuntime(
        PduRuntime runtime,
        ActiveVciSelectionStatus? activeVci)
    {
        var library = IntPtr.Zero;
        var dllDirectorySet = false;
        var apiConstructed = false;
        PduApiDelegates? api = null;
        var moduleConnected = false;
        uint moduleHandle = 0;

        try
        {
            var directory = Path.GetDirectoryName(runtime.LibraryPath);
            // On Windows the runtime's folder is added to the DLL search path, so libraries beside
            // the runtime can load; the flag restores it afterwards.
            if (OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(directory))
            {
                dllDirectorySet = SetDllDirectory(directory);
            }

            library = NativeLibrary.Load(runtime.LibraryPath);
            api = PduApiDelegates.Create(library);
            var catalog = MdfCatalog.Load(runtime.ModuleDescriptionPath);

            var construct = ToCallResult(api.Construct(IntPtr.Zero, IntPtr.Zero));
            // A sharing violation triggers exactly one Destruct and retry; any second failure is
            // reported as pdu_construct_failed.
            if (construct.Code == PduErrSharingViolation)
            {
                // Native diagnostic VCIs may leave one process-wide D-PDU API
                // construction behind. Clearing it and retrying once lets this
                // probe construct the API again.
                api.Destruct();
                construct = ToCallResult(api.Construct(IntPtr.Zero, IntPtr.Zero));
            }
            if (!construct.Succeeded)
            {
                return BuildVehicleMonitor("pdu_construct_failed", runtime.ShortName, null, null, null,
                    "PDUConstruct failed: " + construct.Name + ".");
            }
            apiConstructed = true;

            // getModuleIds separates "no module matched the selection" from "module enumeration
            // itself failed" in the message.
            var selected = FindFirstVas6154Module(api, catalog, activeVci, out var getModuleIds);
            if (selected is null)
            {
                return BuildVehicleMonitor("vci_module_unavailable", runtime.ShortName, null, null, null,
                    getModuleIds.Succeeded
                        ? "No VAS6154/VNCI module matched the active VCI selection."
                        : "PDUGetModuleIds failed: " + getModuleIds.Name + ".");
            }
            moduleHandle = selected.Value.ModuleHandle;

            var connect = ToCallResult(api.ModuleConnect(moduleHandle));
            if (!connect.Succeeded)
            {
                return BuildVehicleMonitor("pdu_module_connect_failed", runtime.ShortName, null, null, null,
                    "PDUModuleConnect failed: " + connect.Name + ".");
            }
            moduleConnected = true;

            var status = ProbeModuleStatus(api, moduleHandle);
            var pduStatus = BuildVehiclePduStatus(status);
            // The battery-voltage IOCTL is preferred. The voltage from module status is used only
            // when the IOCTL yields null, and each source label names the call that produced the
            // value.
            var voltage = ReadBatteryVoltage(api, moduleHandle, runtime.ShortName + " PDUIoCtl(PDU_IOCTL_READ_VBATT)")
                ?? BuildVehicleVoltage(status, runtime.ShortName + " PDUGetStatus(module after connect)");
            var ignition = ReadIgnitionSenseState(
                api,
                moduleHandle,
                runtime.ShortName + " PDUIoCtl(PDU_IOCTL_READ_IGNITION_SENSE_STATE)");
            // Precedence is voltage_present, then ignition_status_present, then
            // vehicle_monitor_unavailable. The explanatory message is set only when both voltage
            // and ignition are missing.
            return BuildVehicleMonitor(
                voltage is not null ? "voltage_present" : ignition is not null ? "ignition_status_present" : "vehicle_monitor_unavailable",
                voltage?.Source ?? runtime.ShortName + " PDUGetStatus(module after connect)",
                pduStatus,
                voltage,
                ignition,
                voltage is null && ignition is null
                    ? $"D-PDU voltage and ignition IOCTLs plus module status did not report vehicle monitor data. Module status extraInfo={status.ExtraInfo}."
                    : null);
        }
        catch (Exception ex)
        {
            // Load, catalog and marshalling failures also end here, as vehicle_monitor_failed with
            // the exception message.
            return BuildVehicleMonitor("vehicle_monitor_failed", runtime.ShortName, null, null, null, ex.Message);
        }
        finally
        {
            if (moduleConnected && api is not null)
            {
                api.ModuleDisconnect(moduleHandle);
            }
            if (apiConstructed && api is not null)
            {
                api.Destruct();
            }
            if (library != IntPtr.Zero)
            {
                NativeLibrary.Free(library);
            }
            if (dllDirectorySet)
            {
                SetDllDirectory(null);
            }
        }
    }
}
