using System.Runtime.InteropServices;

static partial class PduApiSessionProbe
{
    private sealed partial class SharedModuleAdapter
    {
        /// <summary>
        /// Worker loop that owns every native call for the shared adapter. It takes the session
        /// lock, then initializes. Each pass runs posted commands, admits queued opens and polls
        /// active links. The finally block tears down in a fixed order and completes every
        /// outstanding task.
        /// </summary>
        private void Run()
        {
            var lockAcquired = false;
            try
            {
                // Waits in 100 ms slices so a stop request is seen while another session holds the
                // lock.
                while (!(lockAcquired = SessionLock.Wait(100)))
                {
                    if (stopping) return;
                }
                // Stop can arrive just after the lock is taken; lockAcquired is already true, so
                // the finally block still releases it.
                if (stopping) return;
                Initialize();
                Ready.TrySetResult();

                while (!stopping)
                {
                    while (commands.TryDequeue(out var command)) command();
                    // A queued open is refused when two links are already active or it cannot
                    // share the bus with them. A closing session skips this check, because
                    // OpenLink closes it with a cancel error.
                    while (pendingOpens.TryDequeue(out var next))
                    {
                        if (!next.Session.IsClosing &&
                            (links.Count >= 2 || !CanOpenAlongside(next)))
                        {
                            next.Error =
                                "The adapter transport is occupied by an active or incompatible module connection. Close that connection before opening this route.";
                            next.ErrorKind = "route-unavailable";
                            CloseLink(next);
                            continue;
                        }
                        OpenLink(next);
                    }
                    // Polls a snapshot, so links added or removed during polling do not disturb
                    // the iteration.
                    foreach (var link in links.ToArray()) PollLink(link);
                    // Sleeps at most 2 ms unless woken, which bounds event polling latency.
                    if (!stopping) wake.WaitOne(2);
                }
            }
            catch (Exception error)
            {
                // Keeps the first error; later teardown failures do not overwrite it.
                adapterError ??= error.Message;
            }
            finally
            {
                // Set before taking AdapterGate. BeginSession checks it under the same lock, so no
                // command is posted to a loop that has stopped.
                stopping = true;
                SharedModuleLink[] activeLinks;
                lock (AdapterGate)
                {
                    // Clears the shared reference only if it still points at this instance.
                    if (ReferenceEquals(sharedModuleAdapter, this)) sharedModuleAdapter = null;
                    activeLinks = Connections.Values.ToArray();
                    Leases.Clear();
                }
                foreach (var link in activeLinks)
                {
                    // A link's own error wins, then the adapter error, then a generic message.
                    link.Error ??= adapterError ?? "The adapter session closed before this connection finished.";
                    link.Session.RequestClose();
                    link.Session.Opened.TrySetException(
                        new ModuleConnectionOpenException(link.Error, "transport"));
                    var primitive = link.Pending;
                    if (primitive != null) primitive.Result?.TrySetException(
                        new InvalidOperationException(link.Error));
                    CleanupLink(link);
                    // finalLinks holds each link once, so CompleteClosed runs once per link.
                    if (!finalLinks.Contains(link)) finalLinks.Add(link);
                }
                // Teardown order: disconnect the module, destruct, free the library whose exports
                // the delegates call, restore the DLL search path, then release the session lock
                // last.
                if (moduleConnected) moduleDisconnect = Cleanup(
                    () => api!.ModuleDisconnect(module));
                if (constructed) destruct = Cleanup(() => api!.Destruct());
                if (library != 0)
                {
                    try { NativeLibrary.Free(library); }
                    catch (Exception error) { adapterError ??= error.Message; }
                }
                if (directorySet) SetDllDirectory(null);
                if (lockAcquired) SessionLock.Release();
                // True only with no recorded error and with both disconnect and destruct having
                // run and succeeded. A step that never ran leaves its result null, which counts as
                // failure.
                var nativeClosed = adapterError == null &&
                    moduleDisconnect?.Succeeded == true && destruct?.Succeeded == true;
                // Has no effect when Ready already completed; otherwise waiters see why startup
                // failed.
                Ready.TrySetException(new InvalidOperationException(
                    adapterError ?? "The adapter session closed before opening."));
                foreach (var link in finalLinks) CompleteClosed(link, false);
                Closed.TrySetResult(new AdapterSessionCloseResponse(
                String.Empty,
                nativeClosed,
                false,
                moduleDisconnect,
                destruct,
                nativeClosed ? null : adapterError ??
                    "The adapter did not report successful native teardown."));
            }
        }

        /// <summary>
        /// Loads the native library and catalog, constructs the API, picks the first matching
        /// module and connects it. The constructed and moduleConnected flags are set only after
        /// success, so teardown undoes only what happened.
        /// </summary>
        private void Initialize()
        {
            var directory = Path.GetDirectoryName(runtime.LibraryPath);
            // On Windows the library's own directory is added to the DLL search path so its
            // dependencies resolve. directorySet tells teardown to reset it.
            if (OperatingSystem.IsWindows() && !String.IsNullOrWhiteSpace(directory))
                directorySet = SetDllDirectory(directory);
            library = NativeLibrary.Load(runtime.LibraryPath);
            api = PduApiDelegates.Create(library);
            catalog = MdfCatalog.Load(runtime.ModuleDescriptionPath);
            construct = ToCallResult(
                api.Construct(IntPtr.Zero, IntPtr.Zero));
            // On a sharing violation it destructs once and retries construct once; a second
            // failure throws.
            if (construct.Code == PduErrSharingViolation)
            {
                _ = api.Destruct();
                construct = ToCallResult(
                    api.Construct(IntPtr.Zero, IntPtr.Zero));
            }
            if (!construct.Succeeded)
                throw new InvalidOperationException(
                    $"PDUConstruct failed: {construct.Name}.");
            constructed = true;
            PduModuleAuditIdentity? selectedIdentity = null;
            var connection = FindFirstModuleForTransport(
                api, catalog, null, selection, out getModuleIds,
                identity => selectedIdentity = identity);
            // Throwing here still runs teardown, which destructs because constructed is already
            // true.
            if (connection == null) throw new InvalidOperationException(
                "No matching D-PDU adapter was found.");
            module = connection.Value.ModuleHandle;
            moduleTypeId = connection.Value.ModuleTypeId;
            moduleType = catalog.GetModuleTypeName(connection.Value.ModuleTypeId);
            moduleConnect = ToCallResult(api.ModuleConnect(module));
            if (!moduleConnect.Succeeded)
                throw new InvalidOperationException(
                    $"PDUModuleConnect failed: {moduleConnect.Name}.");
            moduleConnected = true;
            TransportResolution = ResolveTransportResolution(catalog, moduleTypeId);
            if (selectedIdentity != null) OpenedAuditIdentity =
                ConnectorVciAuditState.Opened(
                    runtime, selection, selectedIdentity, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Reports, per transport family, whether the connected module type can carry it according
        /// to the catalog.
        /// </summary>
        private static SharedSessionTransportResolution ResolveTransportResolution(
            MdfCatalog catalog,
            uint moduleTypeId)
        {
            // Tri-state result. It is true if any profile resolves as usable, false if some
            // resolve but none is usable, and null if the catalog resolves none. Example: unusable
            // high-speed plus usable low-speed gives true.
            bool? CanResolve(params PduTransportProfile[] profiles)
            {
                var resolved = false;
                foreach (var profile in profiles)
                {
                    if (!catalog.TryResolveModuleTransport(
                        moduleTypeId, profile, out var usable)) continue;
                    resolved = true;
                    if (usable) return true;
                }
                return resolved ? false : null;
            }

            return new SharedSessionTransportResolution(
                CanResolve(
                    ResolveBuiltInProfile("uds_can", null, null),
                    ResolveBuiltInProfile("uds_can", "low-speed fault-tolerant CAN", "ISO 11898-3")),
                CanResolve(ResolveBuiltInProfile("doip", null, null)),
                CanResolve(ResolveBuiltInProfile("kwp2000_can_tp20", null, null)),
                CanResolve(ResolveBuiltInProfile("kwp2000_kline", null, null)));
        }

        /// <summary>
        /// Decides whether two open requests address the same module route.
        /// </summary>
        private static bool SameModuleRoute(
            ModuleConnectionOpenRequest left,
            ModuleConnectionOpenRequest right)
        {
            // A failed resolve still outputs a default high-speed CAN profile, and that profile is
            // what gets compared.
            PduApiTransportProfiles.TryResolve(left.Transport, out var leftProfile, out _);
            PduApiTransportProfiles.TryResolve(right.Transport, out var rightProfile, out _);
            // Record equality, so a different resource hint or CAN FD flag makes the routes
            // differ.
            if (leftProfile != rightProfile) return false;
            // Routes that are neither CAN nor OBD CAN match on target and logical ECU address; CAN
            // routes match on the request/response CAN id pair.
            if (!PduApiTransportProfiles.IsCan(leftProfile) &&
                !PduApiTransportProfiles.IsObdCan(leftProfile))
                return left.Target?.TargetAddress == right.Target?.TargetAddress &&
                   left.Target?.LogicalEcuAddress == right.Target?.LogicalEcuAddress;
            return left.RequestCanId == right.RequestCanId &&
                   left.ResponseCanId == right.ResponseCanId;
        }

        /// <summary>
        /// Empty adapter: any route opens. Otherwise the new link and every existing link must be
        /// classic 500 kbit CAN with the same profile. They also need distinct response CAN ids and
        /// identical BUSTYPE settings.
        /// </summary>
        private bool CanOpenAlongside(SharedModuleLink next)
        {
            if (next.Session.IsClosing || links.Count == 0) return true;
            return IsParallelCan(next) && links.All(
                item => IsParallelCan(item) &&
                    item.Profile == next.Profile &&
                    item.Request.ResponseCanId != next.Request.ResponseCanId &&
                    BusSettings(item).SequenceEqual(BusSettings(next)));
        }

        /// <summary>
        /// BUSTYPE-class parameters given by id or by catalog name, sorted by id so request order
        /// does not matter. Names the catalog cannot resolve are dropped.
        /// </summary>
        private IEnumerable<(uint Id, uint Value)> BusSettings(
            SharedModuleLink link) => (link.Request.ComParameters ?? Array.Empty<ModuleComParameter>())
                .Select(item => (Parameter: item.Id == null
                    ? item.Name is { } name && catalog!.GetComParameterId(name) is { } resolved
                        ? catalog.GetComParameter(resolved)
                        : null
                    : catalog!.GetComParameter(item.Id.Value), item.Value))
                .Where(item => item.Parameter?.Class == "BUSTYPE")
                .Select(item => (item.Parameter!.Id, item.Value))
                .OrderBy(item => item.Id);

        /// <summary>
        /// Only the "can" family qualifies, so OBD CAN and TP2.0 do not. A link fails if it sets a
        /// nonzero CAN FD baud rate or FD data length, or a baud rate other than 500000. A link
        /// with no parameters qualifies.
        /// </summary>
        private bool IsParallelCan(SharedModuleLink link)
        {
            if (!PduApiTransportProfiles.IsCan(link.Profile) ||
                link.Profile.IsCanFd) return false;
            return link.Request.ComParameters?.Any(item =>
                    (item.Id ?? (item.Name is { } name
                        ? catalog!.GetComParameterId(name)
                        : null)) is { } id &&
                    ((id == catalog!.GetComParameterId("CP_CANFDBaudrate") &&
                        item.Value != 0) ||
                    (id == catalog.GetComParameterId("CP_CANFDTxMaxDataLength") &&
                        item.Value != 0) ||
                    (id == catalog.GetComParameterId("CP_Baudrate") &&
                        item.Value != 500000))) != true;
        }

        /// <summary>
        /// Never throws; the first failure goes to adapterError and an exception becomes a
        /// synthetic failed result.
        /// </summary>
        private PduApiCallResult Cleanup(Func<uint> call)
        {
            try
            {
                var result = ToCallResult(call());
                if (!result.Succeeded && adapterError == null)
                    adapterError = $"Native cleanup failed: {result.Name}.";
                return result;
            }
            catch (Exception error)
            {
                adapterError ??= error.Message;
                return new PduApiCallResult(
                    PduHandleUndefined, "FFFFFFFF", "cleanup_exception", false, error.Message);
            }
        }

        private void OpenLink(SharedModuleLink link)
        {
            if (link.Session.IsClosing)
            {
                link.Error = "The module connection was canceled before native opening.";
                CloseLink(link);
                return;
            }
            // Added before any native call, so the two-link limit and compatibility checks in Run
            // count it while it opens.
            links.Add(link);
            try
            {
                var request = link.Request;
                var target = BuildVdcorePduTarget(request.Target);
                link.Template = catalog!.GetLogicalLinkResource(
                    moduleTypeId, link.Profile) ?? throw new ModuleConnectionOpenException(
                    $"The connector's currently opened shared native-module session cannot resolve a {link.Profile.DisplayName} resource with its current catalog. This does not establish physical VCI capability or vehicle/module absence.",
                    "route-unavailable");
                var resources = ProbeResource(api!, catalog, module, link.Template);
                // Prefers the resource whose short name matches the template (case-insensitive),
                // else the first match.
                link.Resource =
                    resources.Matches.FirstOrDefault(item =>
                        String.Equals(
                            item.ShortName,
                            link.Template.ShortName,
                            StringComparison.OrdinalIgnoreCase))?.ResourceId ??
                    resources.Matches.FirstOrDefault()?.ResourceId;
                if (link.Resource == null)
                {
                    // A failed PDUGetResourceIds is reported ahead of the generic missing-resource
                    // error.
                    RequireNativeOpenCall(resources.Call, "PDUGetResourceIds");
                    throw new ModuleConnectionOpenException(
                        $"The runtime did not expose resource {link.Template.ShortName}.",
                        "route-unavailable");
                }
                link.Create = CreateComLogicalLink(
                    api!, module, link.Template, link.Resource.Value, out link.Handle);
                RequireNativeOpenCall(link.Create, "PDUCreateComLogicalLink");
                link.Created = true;
                var timing = request.P2Max is { } p2
                    ? new VdcoreInstructionTiming(p2, request.P2Star.Value)
                    : null;
                var requestedBus = ResolveModuleSettings(link, target);
                // Transport defaults are applied first, then requested bus parameters. UNIQUE_ID
                // parameters are kept out here and go into the response table instead.
                link.Parameters = ApplyTransportComParameters(
                    api!, module, link.Handle, target, link.Profile, timing)
                    .Concat(requestedBus
                        .Where(item => item.Parameter.Class != "UNIQUE_ID")
                        .Select(item => SetUnum32ComParam(
                            api!, module, link.Handle, item.Parameter.Id,
                            item.Parameter.Name, item.Value)))
                    .ToArray();
                // Native get/set failures are reported before parameter-level errors.
                foreach (var parameter in link.Parameters)
                {
                    if (parameter.Get is { Succeeded: false })
                        RequireNativeOpenCall(parameter.Get, parameter.ParamName);
                    if (parameter.Set is { Succeeded: false })
                        RequireNativeOpenCall(parameter.Set, parameter.ParamName);
                    if (!String.IsNullOrWhiteSpace(parameter.Error))
                        throw new ModuleConnectionOpenException(
                            $"{parameter.ParamName}: {parameter.Error}", "route-unavailable");
                }
                link.ResponseTable = ApplyUniqueRespIdTable(
                    api!, module, link.Handle, target, link.Profile,
                    requestedBus.Where(item => item.Parameter.Class == "UNIQUE_ID")
                        .ToDictionary(item => item.Parameter.Id, item => item.Value));
                // The table counts only when Set ran, succeeded and left no error; native failures
                // are reported first.
                if (link.ResponseTable.Set?.Succeeded != true ||
                    !String.IsNullOrWhiteSpace(link.ResponseTable.Error))
                {
                    if (link.ResponseTable.Get is { Succeeded: false })
                        RequireNativeOpenCall(link.ResponseTable.Get, "PDUGetUniqueRespIdTable");
                    if (link.ResponseTable.Set is { Succeeded: false })
                        RequireNativeOpenCall(link.ResponseTable.Set, "PDUSetUniqueRespIdTable");
                    throw new ModuleConnectionOpenException(
                        link.ResponseTable.Error ??
                        "The native response table could not be applied.",
                        "route-unavailable");
                }
                link.Connect = ToCallResult(api!.Connect(module, link.Handle));
                RequireNativeOpenCall(link.Connect, "PDUConnect");
                link.Connected = true;
                link.Start = StartComPrimitive(
                    api!, module, link.Handle,
                    PduComPrimitiveStartCommunication, Array.Empty<byte>(),
                    Array.Empty<PduExpectedResponseSpec>(), out var startHandle);
                RequireNativeOpenCall(link.Start, "PDUStartComPrimitive(STARTCOMM)");
                link.StartHandle = startHandle;
                // STARTCOMM is tracked as the pending primitive with its own timeout.
                // BeginExchange rejects exchanges until polling finishes it.
                link.Pending = new SharedPrimitive(
                    startHandle, link.Start, null, request.StartCommunicationTimeoutMs, null);
            }
            catch (Exception error)
            {
                link.Error = error.Message;
                // Failures that are not ModuleConnectionOpenException are classed as "transport".
                link.ErrorKind = (error as ModuleConnectionOpenException)?.ErrorKind ?? "transport";
                CloseLink(link);
            }
        }

        /// <summary>
        /// Runs the session on the thread pool. Each exchange is posted to the adapter thread and
        /// blocks the session thread until a reply arrives or the adapter closes.
        /// </summary>
        private void BeginSession(SharedModuleLink link)
        {
            if (link.Session.IsClosing)
            {
                CloseLink(link);
                return;
            }
            _ = Task.Run(() =>
            {
                try
                {
                    link.Session.Run((
                        bytes,
                        timeout,
                        expectedPrefix) =>
                        {
                            var reply = new TaskCompletionSource<PduVehicleIdentityReadProbe>(
                                TaskCreationOptions.RunContinuationsAsynchronously);
                            lock (AdapterGate)
                            {
                                // Checked under AdapterGate, the lock teardown takes after setting
                                // stopping, so no exchange is posted once teardown begins.
                                if (stopping) throw new InvalidOperationException(
                                    "The adapter session is closing.");
                                Post(() => BeginExchange(
                                    link, bytes, timeout, expectedPrefix, reply));
                            }
                            // Whichever completes first wins; if Closed does, the exchange fails
                            // instead of waiting forever.
                            if (!ReferenceEquals(Task.WhenAny(
                                reply.Task, Closed.Task).GetAwaiter().GetResult(), reply.Task))
                                throw new InvalidOperationException(
                                    "The shared adapter closed before this exchange completed.");
                            return reply.Task.GetAwaiter().GetResult();
                        });
                }
                finally
                {
                    lock (AdapterGate)
                    {
                        // When teardown is already running, its finally block closes the link
                        // instead.
                        if (!stopping) Post(() => CloseLink(link));
                    }
                }
            });
        }

        private void BeginExchange(
            SharedModuleLink link,
            byte[] bytes,
            int timeout,
            byte[] expectedPrefix,
            TaskCompletionSource<PduVehicleIdentityReadProbe> reply)
        {
            try
            {
                // One primitive per link at a time, including a STARTCOMM still pending.
                if (link.Cleaned || link.Session.IsClosing || link.Pending != null)
                    throw new InvalidOperationException(
                        "The native module link is closed or already has an active exchange.");
                var start = StartComPrimitive(
                    api!, module, link.Handle,
                    PduComPrimitiveSendReceive, bytes,
                    ModuleExpectedResponses(
                        bytes, expectedPrefix,
                        PduApiTransportProfiles.IsLegacyAddressed(link.Profile)),
                    out var handle);
                // A failed start becomes a failed probe result, not an exception.
                if (!start.Succeeded)
                {
                    reply.TrySetResult(new PduVehicleIdentityReadProbe("Module exchange", ToHex(bytes),
                        start, null, null, Array.Empty<PduEventProbe>(), false,
                        Array.Empty<string>(), null, null,
                        $"Native send/receive failed: {start.Name}."));
                    return;
                }
                link.Pending = new SharedPrimitive(handle, start, bytes, timeout, reply);
            }
            catch (Exception error) { reply.TrySetException(error); }
        }

        private void PollLink(SharedModuleLink link)
        {
            var pending = link.Pending;
            if (pending == null) return;
            var queueEmpty = DrainLinkEvents(link, pending);
            // Finishes on error, on timeout measured by the primitive's clock, or once the queue
            // is drained and the primitive is finished.
            if (pending.Error != null || pending.Clock.ElapsedMilliseconds >= pending.Timeout ||
                (queueEmpty && PrimitiveFinished(pending.Events, pending.Handle)))
                FinishPrimitive(link, pending);
        }

        /// <summary>
        /// Returns true only when the native queue reported empty.
        /// </summary>
        private bool DrainLinkEvents(SharedModuleLink link, SharedPrimitive pending)
        {
            var queueEmpty = false;
            try
            {
                while (true)
                {
                    var result = api!.GetEventItem(module, link.Handle, out var item);
                    if (result == PduErrEventQueueEmpty) { queueEmpty = true; break; }
                    if (result != 0)
                    {
                        pending.Error = $"PDUGetEventItem failed: {PduErrorName(result)}.";
                        break;
                    }
                    // A zero item ends the drain without marking the queue empty, so this pass
                    // cannot finish on completion.
                    if (item == 0) return queueEmpty;
                    PduEventProbe decoded;
                    try
                    {
                        decoded = ReadEventItem(item);
                    }
                    finally
                    {
                        // Each item is destroyed even when decoding throws. A destroy failure
                        // throws, and the catch turns it into pending.Error.
                        var destroyed = api.DestroyItem(item);
                        if (destroyed != 0)
                            throw new InvalidOperationException(
                                $"PDUDestroyItem failed: {PduErrorName(destroyed)}.");
                    }
                    pending.Events.Add(decoded);
                    // Caps per primitive: the 513th event overall or the 65th result for this
                    // handle stops draining, and the limit error is set below.
                    if (pending.Events.Count > 512) break;
                    if (decoded.ComPrimitiveHandle == pending.Handle &&
                        decoded.ItemTypeCode == PduItemResult &&
                        ++pending.ResponseCount > 64) break;
                }
                if (!queueEmpty && pending.Error == null)
                    pending.Error = "Native response/event limit exceeded.";
            }
            catch (Exception error) { pending.Error = error.Message; }
            return queueEmpty;
        }

        /// <summary>
        /// Cancels the pending primitive only if it is still active, draining events to decide.
        /// Errors are recorded as in Cleanup.
        /// </summary>
        private PduApiCallResult? CancelPendingPrimitive(
            SharedModuleLink link,
            SharedPrimitive pending)
        {
            try
            {
                var queueEmpty = false;
                var cancel = PduPrimitiveCancellation.CancelIfActive(
                    () => queueEmpty &&
                        PrimitiveFinished(pending.Events, pending.Handle),
                    () => queueEmpty = DrainLinkEvents(link, pending),
                    () => api!.CancelComPrimitive(module, link.Handle, pending.Handle),
                    failed => adapterError ??=
                        $"Native cleanup failed: {PduErrorName(failed)}.");
                return cancel == null ? null : ToCallResult(cancel.Value);
            }
            catch (Exception error)
            {
                adapterError ??= error.Message;
                return new PduApiCallResult(
                    PduHandleUndefined, "FFFFFFFF", "cleanup_exception", false, error.Message);
            }
        }
    }
}
