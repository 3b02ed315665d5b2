/*
 * Completes native D-PDU communication primitives on shared module links and tears those links
 * down, recording each native call outcome into an execution trace. FinishPrimitive judges a
 * pending primitive from its collected events. For the start primitive it either opens the session
 * or closes the link; for an exchange it resolves the exchange's result task. CloseLink runs
 * CleanupLink to cancel, disconnect and destroy, then completes the session's close result at once
 * or queues the link in finalLinks when the adapter retires. PduApiDelegates binds the library's
 * exports to typed delegates, and the trailing structs mirror native layouts.
 */
using System.Runtime.InteropServices;

internal static partial class PduApiSessionProbe
{
    private sealed partial class SharedModuleAdapter
    {
        private void FinishPrimitive(SharedModuleLink link, SharedPrimitive pending)
        {
            // cancel stays null when the primitive already finished, so the recorded outcome
            // carries no cancel attempt.
            PduApiCallResult? cancel = null;
            if (!PrimitiveFinished(pending.Events, pending.Handle))
            {
                cancel = CancelPendingPrimitive(link, pending);
                // After a cancel, the events are checked again. If the cancel succeeded but still
                // no terminal event arrived, the error is the deadline error. A failed cancel
                // instead yields a message with the cancel call's name, or "terminal event
                // unavailable" when no cancel result exists.
                if (!PrimitiveFinished(pending.Events, pending.Handle))
                    pending.Error ??= cancel?.Succeeded == true
                        ? NativePrimitiveDeadlineError
                        : "Native primitive cancellation failed: "
                          + (cancel?.Name ?? "terminal event unavailable") + ".";
            }
            // Every error assignment uses ??=, so the first cause found wins: the unfinished or
            // cancel failure, then the first event with a nonzero error code, then a cancelled
            // status on this handle. Events with ErrorCode null or 0 are ignored.
            var failure = pending.Events.FirstOrDefault(item => item.ErrorCode is not null
                and not 0);
            if (failure is not null)
                pending.Error ??= failure.ErrorName ?? $"Native event error {failure.ErrorCode}.";
            if (pending.Events.Any(item =>
                    item.ComPrimitiveHandle == pending.Handle
                    && item.StatusCode == PduCopStatusCancelled))
                pending.Error ??= "The native primitive was canceled.";
            // Pending is cleared before branching, so a CloseLink below reaches CleanupLink with
            // nothing pending and does not cancel this primitive a second time.
            link.Pending = null;
            // A null Request marks the communication-start primitive rather than a module
            // exchange.
            if (pending.Request is null)
            {
                link.StartEvents = pending.Events;
                link.CancelStart = cancel;
                if (pending.Error is not null)
                {
                    link.Error = pending.Error;
                    // The start outcome is wrapped in a result record so the exchange classifier
                    // can be reused. Only "no-answer" is remapped, to "route-unavailable"; any
                    // other kind leaves ErrorKind unchanged.
                    if (ModuleExchangeErrorKind(new(
                            "Communication startup", "", pending.Start,
                            pending.Handle, null, pending.Events, false, [],
                            null, cancel, pending.Error), pending.Error) == "no-answer")
                        link.ErrorKind = "route-unavailable";
                    CloseLink(link);
                    return;
                }
                BeginSession(link);
                return;
            }
            // Only result items for this primitive's handle with non-blank hex data count as
            // responses; status items and other handles' events are dropped.
            var responses = pending.Events
                .Where(item => item.ComPrimitiveHandle == pending.Handle
                               && item.ItemTypeCode == PduItemResult
                               && !string.IsNullOrWhiteSpace(item.DataHex))
                .Select(item => item.DataHex!)
                .ToArray();
            // TrySetResult leaves a task that cleanup already faulted untouched. The seventh
            // argument is true whenever at least one response was collected, independently of
            // whether Error is set.
            pending.Result.TrySetResult(new(
                "Module exchange", ToHex(pending.Request), pending.Start, pending.Handle, null,
                pending.Events, responses.Length > 0, responses, null, cancel, pending.Error));
        }

        private void CleanupLink(SharedModuleLink link)
        {
            // The Cleaned flag makes cleanup run once per link; later calls return without
            // touching native state.
            if (link.Cleaned)
                return;
            link.Cleaned = true;
            if (link.Pending is { } pending)
            {
                // A primitive still pending is canceled and its awaiter faulted with link.Error or
                // a generic message. For the start primitive the cancel outcome is stored in
                // CancelStart for the trace.
                var cancel = CancelPendingPrimitive(link, pending);
                if (pending.Request is null)
                    link.CancelStart = cancel;
                pending.Result?.TrySetException(
                    new InvalidOperationException(link.Error ?? "The module connection closed."));
                link.Pending = null;
            }
            // Disconnect runs before destroy. Each is attempted only if that step had happened,
            // and Cleanup captures its outcome for the trace.
            if (link.Connected)
                link.Disconnect = Cleanup(() => api.Disconnect(module, link.Handle));
            if (link.Created)
                link.Destroy = Cleanup(() => api.DestroyComLogicalLink(module, link.Handle));
        }

        private void CloseLink(SharedModuleLink link)
        {
            CleanupLink(link);
            // An adapter-level error overrides any kind set earlier, including route-unavailable.
            if (adapterError is not null)
                link.ErrorKind = "transport";
            links.Remove(link);
            link.Session.RequestClose();
            // TrySetException only faults Opened for a session that has not opened yet; an
            // already-opened session is unaffected.
            link.Session.Opened.TrySetException(new ModuleConnectionOpenException(
                link.Error ?? "The module connection closed before opening.", link.ErrorKind));
            var retained = false;
            lock (AdapterGate)
            {
                Connections.Remove(link.Session.Id);
                // The connection is removed before RetireIfUnused is asked, both under
                // AdapterGate. If it returns false, the adapter stays and the link completes now.
                // Otherwise the link is queued in finalLinks and not completed here.
                retained = !RetireIfUnused();
            }
            if (retained)
                CompleteClosed(link, retained: true);
            else
                finalLinks.Add(link);
        }

        private void CompleteClosed(SharedModuleLink link, bool retained)
        {
            var error = link.Error ?? adapterError;
            // A performed step counts as cleaned only with a recorded successful outcome. For
            // example, Connected true with Disconnect still null gives false.
            var cleaned = (!link.Connected || link.Disconnect?.Succeeded is true)
                          && (!link.Created || link.Destroy?.Succeeded is true);
            // && binds tighter than ||, so a retained adapter always counts as finally cleaned.
            // Otherwise both moduleDisconnect and destruct must have succeeded.
            var finalCleaned = retained || moduleDisconnect?.Succeeded == true
                               && destruct?.Succeeded is true;
            var succeeded = error is null && cleaned && finalCleaned;
            // Module-level disconnect and destruct outcomes appear in the trace only when the
            // adapter was not retained, since they were not part of this link's close.
            var trace = new VdcorePduExecutionTrace(
                link.Started, DateTimeOffset.Now, runtime.ShortName, runtime.LibraryPath,
                library != 0, construct, getModuleIds, moduleType,
                moduleConnected ? module : null, link.Profile,
                link.Template?.ShortName, link.Resource, moduleConnect,
                null, link.Create, link.Created ? link.Handle : null,
                null, link.Parameters, link.ResponseTable, link.Connect,
                null, link.Start, link.StartHandle, link.StartEvents,
                null, link.CancelStart, link.Disconnect,
                null, link.Destroy, retained ? null : moduleDisconnect,
                null, retained ? null : destruct, retained);
            // On failure the message and error fields fall back to a generic cleanup text when
            // neither the link nor the adapter recorded an error.
            link.Session.Closed.TrySetResult(new(
                succeeded,
                succeeded ? "executed" : "execution_failed",
                succeeded
                    ? retained ? "Module link closed; the shared adapter remains in use." : "Module connection closed through D-PDU."
                    : error ?? "Native cleanup did not complete successfully.",
                link.Session.Id, link.Session.Id, runtime.ShortName, null, [],
                null, trace,
                succeeded ? null : error ?? "Native cleanup did not complete successfully."));
            // The closed session stays in the Sessions registry for two minutes after completion
            // and is then removed by a background continuation.
            _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ =>
                ModuleConnectionSession.Sessions.TryRemove(link.Session.Id, out var _),
                TaskScheduler.Default);
        }

        /// <summary>
        /// Resolves a profile from the protocol plus optional physical layer and standard. It
        /// throws when TryResolve fails, using its error text or a fallback naming the protocol.
        /// </summary>
        internal static PduTransportProfile ResolveBuiltInProfile(string protocol, string? physicalLayer = null,
            string? physicalStandard = null) =>
            PduApiTransportProfiles.TryResolve(new(
                protocol, null, physicalLayer, null, physicalStandard),
                out var profile, out var error)
                ? profile
                : throw new InvalidOperationException(
                    error ?? $"The built-in {protocol} transport profile is invalid.");
    }

    /// <summary>
    /// Holds one typed delegate per D-PDU export, fixed after construction.
    /// </summary>
    private sealed class PduApiDelegates
    {
        private PduApiDelegates(
            PduConstructDelegate construct,
            PduDestructDelegate destruct,
            PduGetModuleIdsDelegate getModuleIds,
            PduGetResourceIdsDelegate getResourceIds,
            PduDestroyItemDelegate destroyItem,
            PduModuleConnectDelegate moduleConnect,
            PduModuleDisconnectDelegate moduleDisconnect,
            PduGetStatusDelegate getStatus,
            PduCreateComLogicalLinkDelegate createComLogicalLink,
            PduDestroyComLogicalLinkDelegate destroyComLogicalLink,
            PduConnectDelegate connect,
            PduDisconnectDelegate disconnect,
            PduStartComPrimitiveDelegate startComPrimitive,
            PduCancelComPrimitiveDelegate cancelComPrimitive,
            PduIoCtlDelegate ioCtl,
            PduGetEventItemDelegate getEventItem,
            PduGetComParamDelegate getComParam,
            PduSetComParamDelegate setComParam,
            PduGetUniqueRespIdTableDelegate getUniqueRespIdTable,
            PduSetUniqueRespIdTableDelegate setUniqueRespIdTable)
        {
            Construct = construct;
            Destruct = destruct;
            GetModuleIds = getModuleIds;
            GetResourceIds = getResourceIds;
            DestroyItem = destroyItem;
            ModuleConnect = moduleConnect;
            ModuleDisconnect = moduleDisconnect;
            GetStatus = getStatus;
            CreateComLogicalLink = createComLogicalLink;
            DestroyComLogicalLink = destroyComLogicalLink;
            Connect = connect;
            Disconnect = disconnect;
            StartComPrimitive = startComPrimitive;
            CancelComPrimitive = cancelComPrimitive;
            IoCtl = ioCtl;
            GetEventItem = getEventItem;
            GetComParam = getComParam;
            SetComParam = setComParam;
            GetUniqueRespIdTable = getUniqueRespIdTable;
            SetUniqueRespIdTable = setUniqueRespIdTable;
        }

        public PduConstructDelegate Construct { get; }

        public PduDestructDelegate Destruct { get; }

        public PduGetModuleIdsDelegate GetModuleIds { get; }

        public PduGetResourceIdsDelegate GetResourceIds { get; }

        public PduDestroyItemDelegate DestroyItem { get; }

        public PduModuleConnectDelegate ModuleConnect { get; }

        public PduModuleDisconnectDelegate ModuleDisconnect { get; }

        public PduGetStatusDelegate GetStatus { get; }

        public PduCreateComLogicalLinkDelegate CreateComLogicalLink { get; }

        public PduDestroyComLogicalLinkDelegate DestroyComLogicalLink { get; }

        public PduConnectDelegate Connect { get; }

        public PduDisconnectDelegate Disconnect { get; }

        public PduStartComPrimitiveDelegate StartComPrimitive { get; }

        public PduCancelComPrimitiveDelegate CancelComPrimitive { get; }

        public PduIoCtlDelegate IoCtl { get; }

        public PduGetEventItemDelegate GetEventItem { get; }

        public PduGetComParamDelegate GetComParam { get; }

        public PduSetComParamDelegate SetComParam { get; }

        public PduGetUniqueRespIdTableDelegate GetUniqueRespIdTable { get; }

        public PduSetUniqueRespIdTableDelegate SetUniqueRespIdTable { get; }

        /// <summary>
        /// All twenty exports are resolved eagerly. NativeLibrary.GetExport throws when a name is
        /// absent, so a library missing any of them fails here rather than at first use.
        /// </summary>
        public static PduApiDelegates Create(nint libraryHandle) =>
            new(
                Get<PduConstructDelegate>(libraryHandle, "PDUConstruct"),
                Get<PduDestructDelegate>(libraryHandle, "PDUDestruct"),
                Get<PduGetModuleIdsDelegate>(libraryHandle, "PDUGetModuleIds"),
                Get<PduGetResourceIdsDelegate>(libraryHandle, "PDUGetResourceIds"),
                Get<PduDestroyItemDelegate>(libraryHandle, "PDUDestroyItem"),
                Get<PduModuleConnectDelegate>(libraryHandle, "PDUModuleConnect"),
                Get<PduModuleDisconnectDelegate>(libraryHandle, "PDUModuleDisconnect"),
                Get<PduGetStatusDelegate>(libraryHandle, "PDUGetStatus"),
                Get<PduCreateComLogicalLinkDelegate>(libraryHandle, "PDUCreateComLogicalLink"),
                Get<PduDestroyComLogicalLinkDelegate>(libraryHandle, "PDUDestroyComLogicalLink"),
                Get<PduConnectDelegate>(libraryHandle, "PDUConnect"),
                Get<PduDisconnectDelegate>(libraryHandle, "PDUDisconnect"),
                Get<PduStartComPrimitiveDelegate>(libraryHandle, "PDUStartComPrimitive"),
                Get<PduCancelComPrimitiveDelegate>(libraryHandle, "PDUCancelComPrimitive"),
                Get<PduIoCtlDelegate>(libraryHandle, "PDUIoCtl"),
                Get<PduGetEventItemDelegate>(libraryHandle, "PDUGetEventItem"),
                Get<PduGetComParamDelegate>(libraryHandle, "PDUGetComParam"),
                Get<PduSetComParamDelegate>(libraryHandle, "PDUSetComParam"),
                Get<PduGetUniqueRespIdTableDelegate>(libraryHandle, "PDUGetUniqueRespIdTable"),
                Get<PduSetUniqueRespIdTableDelegate>(libraryHandle, "PDUSetUniqueRespIdTable"));

        private static TDelegate Get<TDelegate>(nint libraryHandle, string exportName)
            where TDelegate : Delegate
        {
            // The raw export pointer is wrapped as a callable delegate; marshalling follows the
            // declaration of the delegate type.
            return Marshal.GetDelegateForFunctionPointer<TDelegate>(
                NativeLibrary.GetExport(libraryHandle, exportName));
        }
    }

    /// <summary>
    /// Sequential layout keeps the declared field order when these structs are marshalled to native
    /// code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PduPinDataNative(uint DlcPinNumber, uint DlcPinTypeId);

    /// <summary>
    /// Pin data is carried as a raw native pointer beside a count field, not as a managed array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PduResourceDataNative(
        uint BusTypeId,
        uint ProtocolId,
        uint NumPinData,
        nint DlcPinData);

    /// <summary>
    /// The flag bytes are likewise a raw pointer with a separate byte count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PduFlagDataNative(uint NumFlagBytes, nint FlagData);

    /// <summary>
    /// Unlike the structs above, the mask and pattern are held as managed byte lists rather than
    /// native pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PduExpectedResponseSpec(
        uint ResponseType,
        uint AcceptanceId,
        IReadOnlyList<byte> Mask,
        IReadOnlyList<byte> Pattern);
}
