/*
 * Turns native D-PDU event items into managed PduEventProbe records, builds positive and negative
 * response filters for a diagnostic request, opens module connections on a shared adapter, and
 * judges finished exchanges. OpenModuleConnectionAsync registers a session in
 * ModuleConnectionSession.Sessions and, while holding AdapterGate, attaches it to the shared
 * adapter before waiting for it to open. The event records feed PrimitiveFinished and
 * CancellationSettledByCompletion. ModuleExchangeError uses them to decide whether an exchange is
 * valid. ModuleExchangeErrorKind sorts an error string, such as the NativePrimitiveDeadlineError
 * that ModuleExchangeError returns, into "no-answer", "response" or "transport".
 */
using System.Runtime.InteropServices;
using System.Buffers;

internal static partial class PduApiSessionProbe
{
    /// <summary>
    /// Reads the native event header, then fills only the fields that belong to its item type. An
    /// unrecognised item type, or a null Data pointer, leaves every payload field null.
    /// </summary>
    private static PduEventProbe ReadEventItem(IntPtr eventPointer)
    {
        var item = Marshal.PtrToStructure<PduEventItemNative>(eventPointer);
        uint? statusCode = null;
        string? statusName = null;
        uint? errorCode = null;
        string? errorName = null;
        uint? extraErrorInfo = null;
        uint? infoCode = null;
        uint? infoData = null;
        uint? uniqueResponseId = null;
        uint? acceptanceId = null;
        uint? txTimestamp = null;
        uint? rxTimestamp = null;
        string? rxFlags = null;
        string? timestampFlags = null;
        string? diagnosticPdu = null;
        string? headerBytes = null;
        string? footerBytes = null;

        switch (item.ItemType)
        {
            case PduItemStatus:
                if (item.Data != IntPtr.Zero)
                {
                    // The status is read as a signed 32-bit value and cast, so its bit pattern is
                    // kept unchanged as a uint.
                    var status = Marshal.ReadInt32(item.Data);
                    statusCode = (uint)status;
                    statusName = PduStatusName(statusCode.Value);
                }
                break;

            case PduItemError:
                if (item.Data != IntPtr.Zero)
                {
                    var error = Marshal.PtrToStructure<PduErrorDataNative>(item.Data);
                    errorCode = error.ErrorCodeId;
                    errorName = PduEventErrorName(error.ErrorCodeId);
                    extraErrorInfo = error.ExtraErrorInfoId;
                }
                break;

            case PduItemInfo:
                if (item.Data != IntPtr.Zero)
                {
                    var info = Marshal.PtrToStructure<PduInfoDataNative>(item.Data);
                    infoCode = info.InfoCode;
                    infoData = info.ExtraInfoData;
                }
                break;

            case PduItemResult:
                if (item.Data != IntPtr.Zero)
                {
                    var result = Marshal.PtrToStructure<PduResultDataNative>(item.Data);
                    uniqueResponseId = result.UniqueRespIdentifier;
                    acceptanceId = result.AcceptanceId;
                    txTimestamp = result.TxMsgDoneTimestamp;
                    rxTimestamp = result.StartMsgTimestamp;
                    rxFlags = ReadFlagHex(result.RxFlag);
                    timestampFlags = ReadFlagHex(result.TimestampFlags);
                    // ReadHex copies at most MaximumPduBytes bytes, so a longer PDU keeps only its
                    // prefix. The check below records that cut as an event error.
                    diagnosticPdu = ReadHex(result.DataBytes, result.NumDataBytes);
                    if (result.NumDataBytes > ObdeTra.Protocol.ConnectorModuleExactContract.MaximumPduBytes)
                    {
                        errorCode = PduHandleUndefined;
                        errorName = "Native PDU exceeded 4096 bytes; raw prefix retained";
                    }
                    // ExtraInfo is optional, and when it is null the header and footer stay null
                    // rather than empty.
                    if (result.ExtraInfo != IntPtr.Zero)
                    {
                        var extraInfo = Marshal.PtrToStructure<PduExtraInfoNative>(result.ExtraInfo);
                        headerBytes = ReadHex(extraInfo.HeaderBytes, extraInfo.NumHeaderBytes);
                        footerBytes = ReadHex(extraInfo.FooterBytes, extraInfo.NumFooterBytes);
                    }
                }
                break;
        }

        // A handle equal to PduHandleUndefined becomes null, so handle comparisons such as
        // PrimitiveFinished never match it.
        return new PduEventProbe(
            item.ItemType,
            PduItemTypeName(item.ItemType),
            item.ComPrimitiveHandle == PduHandleUndefined ? null : item.ComPrimitiveHandle,
            item.Timestamp,
            statusCode,
            statusName,
            errorCode,
            errorName,
            extraErrorInfo,
            infoCode,
            infoData,
            uniqueResponseId,
            acceptanceId,
            txTimestamp,
            rxTimestamp,
            rxFlags,
            timestampFlags,
            headerBytes,
            diagnosticPdu,
            footerBytes);
    }


    /// <summary>
    /// Returns true once any event for this handle reports Finished or Cancelled. Events for other
    /// handles are ignored, and an empty sequence gives false.
    /// </summary>
    private static bool PrimitiveFinished(
        IEnumerable<PduEventProbe> events,
        uint comPrimitiveHandle)
    {
        return events.Any(item =>
            item.ComPrimitiveHandle == comPrimitiveHandle
            && item.StatusCode is PduCopStatusFinished or PduCopStatusCancelled);
    }

    /// <summary>
    /// Returns IntPtr.Zero for an empty list without allocating. Otherwise the caller owns the
    /// AllocHGlobal buffer and must release it with Marshal.FreeHGlobal.
    /// </summary>
    private static IntPtr AllocBytes(IReadOnlyList<byte> bytes)
    {
        if (bytes.Count == 0)
        {
            return IntPtr.Zero;
        }

        var pointer = Marshal.AllocHGlobal(bytes.Count);
        for (var i = 0; i < bytes.Count; i++)
        {
            Marshal.WriteByte(pointer, i, bytes[i]);
        }

        return pointer;
    }

    private static string? ReadFlagHex(PduFlagDataNative flag)
    {
        return ReadHex(flag.FlagData, flag.NumFlagBytes);
    }

    /// <summary>
    /// Returns null, not an empty string, for a null pointer or zero length. For example, length 3
    /// over the bytes 0x62 0xF1 0x90 gives "62 F1 90".
    /// </summary>
    private static string? ReadHex(IntPtr pointer, uint length)
    {
        if (pointer == IntPtr.Zero || length == 0)
        {
            return null;
        }

        // The length is capped before the checked cast, so the count given to Marshal.Copy never
        // exceeds MaximumPduBytes.
        var count = checked((int)Math.Min(length, ObdeTra.Protocol.ConnectorModuleExactContract.MaximumPduBytes));
        var bytes = new byte[count];
        Marshal.Copy(pointer, bytes, 0, count);
        return ToHex(bytes);
    }

    /// <summary>
    /// Each result pairs a positive filter (type 0, acceptance 1) with a negative filter (type 1,
    /// acceptance 2), and every mask byte is 0xFF, so each pattern must match exactly. The branches
    /// are tried in order and the first match wins. An empty request, or a service byte above 0x3F,
    /// gets no filters.
    /// </summary>
    private static IReadOnlyList<PduExpectedResponseSpec> BuildExpectedResponses(
        IReadOnlyList<byte> requestBytes)
    {
        if (requestBytes.Count > 0 && requestBytes[0] is 0x10 or 0x14 or 0x27 or 0x2E or 0x31)
        {
            // Sets how many request bytes the positive reply echoes. For example, request 31 01 FF
            // 00 gives pattern 71 01 FF 00 with four 0xFF mask bytes, and the negative pattern is
            // 7F 31.
            var prefixLength = requestBytes[0] switch
            {
                0x14 => 1,
                0x2E => 3,
                0x31 => 4,
                _ => 2
            };
            // A request too short for its prefix gets no filters instead of a partial pattern.
            if (requestBytes.Count < prefixLength)
            {
                return Array.Empty<PduExpectedResponseSpec>();
            }

            // ToArray makes a copy, so adding 0x40 to the first byte leaves the caller's request
            // bytes untouched.
            var positivePrefix = requestBytes.Take(prefixLength).ToArray();
            positivePrefix[0] += 0x40;
            return
            [
                new PduExpectedResponseSpec(
                    ResponseType: 0,
                    AcceptanceId: 1,
                    Mask: Enumerable.Repeat((byte)0xFF, prefixLength).ToArray(),
                    Pattern: positivePrefix),
                new PduExpectedResponseSpec(
                    ResponseType: 1,
                    AcceptanceId: 2,
                    Mask: [0xFF, 0xFF],
                    Pattern: [0x7F, requestBytes[0]])
            ];
        }

        // Read-by-identifier echoes the two identifier bytes, so 22 F1 90 expects 62 F1 90.
        // Shorter 0x22 requests fall through to the generic branch below.
        if (requestBytes.Count >= 3 && requestBytes[0] == 0x22)
        {
            return
            [
                new PduExpectedResponseSpec(
                    ResponseType: 0,
                    AcceptanceId: 1,
                    Mask: [0xFF, 0xFF, 0xFF],
                    Pattern: [0x62, requestBytes[1], requestBytes[2]]),
                new PduExpectedResponseSpec(
                    ResponseType: 1,
                    AcceptanceId: 2,
                    Mask: [0xFF, 0xFF],
                    Pattern: [0x7F, 0x22])
            ];
        }

        if (requestBytes.Count == 2 && requestBytes[0] == 0x10 && requestBytes[1] == 0x03)
        {
            return
            [
                new PduExpectedResponseSpec(
                    ResponseType: 0,
                    AcceptanceId: 1,
                    Mask: [0xFF, 0xFF],
                    Pattern: [0x50, requestBytes[1]]),
                new PduExpectedResponseSpec(
                    ResponseType: 1,
                    AcceptanceId: 2,
                    Mask: [0xFF, 0xFF],
                    Pattern: [0x7F, 0x10])
            ];
        }

        // Echoes the subfunction, so 19 02 expects 59 02.
        if (requestBytes.Count >= 2 && requestBytes[0] == 0x19)
        {
            return
            [
                new PduExpectedResponseSpec(
                    ResponseType: 0,
                    AcceptanceId: 1,
                    Mask: [0xFF, 0xFF],
                    Pattern: [0x59, requestBytes[1]]),
                new PduExpectedResponseSpec(
                    ResponseType: 1,
                    AcceptanceId: 2,
                    Mask: [0xFF, 0xFF],
                    Pattern: [0x7F, 0x19])
            ];
        }

        // Generic services echo their second byte when they have one, so 3E 00 expects 7E 00. A
        // lone 3E expects only 7E.
        if (requestBytes.Count >= 1 && requestBytes[0] <= 0x3F)
        {
            var positive = (byte)(requestBytes[0] + 0x40);
            if (requestBytes.Count >= 2)
            {
                return
                [
                    new PduExpectedResponseSpec(
                        ResponseType: 0,
                        AcceptanceId: 1,
                        Mask: [0xFF, 0xFF],
                        Pattern: [positive, requestBytes[1]]),
                    new PduExpectedResponseSpec(
                        ResponseType: 1,
                        AcceptanceId: 2,
                        Mask: [0xFF, 0xFF],
                        Pattern: [0x7F, requestBytes[0]])
                ];
            }

            return
            [
                new PduExpectedResponseSpec(
                    ResponseType: 0,
                    AcceptanceId: 1,
                    Mask: [0xFF],
                    Pattern: [positive]),
                new PduExpectedResponseSpec(
                    ResponseType: 1,
                    AcceptanceId: 2,
                    Mask: [0xFF, 0xFF],
                    Pattern: [0x7F, requestBytes[0]])
            ];
        }

        return Array.Empty<PduExpectedResponseSpec>();
    }


    /// <summary>
    /// Gives uppercase two-digit pairs joined by single spaces, and an empty string for no bytes.
    /// </summary>
    private static string ToHex(IReadOnlyList<byte> bytes)
        => string.Join(" ", bytes.Select(value => value.ToString("X2")));

    /// <summary>
    /// Drops whitespace, '-' and ':', so "62-F1:90" and "62 F1 90" both give three bytes. Null,
    /// empty, odd-length or non-hex input gives an empty array instead of throwing.
    /// </summary>
    private static byte[] ParseHexBytes(string? hex)
    {
        var compact = new string((hex ?? string.Empty)
            .Where(value => !char.IsWhiteSpace(value)
                && value != '-'
                && value != ':')
            .ToArray());
        if (compact.Length == 0 || compact.Length % 2 != 0)
        {
            return Array.Empty<byte>();
        }

        var bytes = new List<byte>();
        for (var i = 0; i < compact.Length; i += 2)
        {
            if (!byte.TryParse(
                    compact.AsSpan(i, 2),
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var value))
            {
                return Array.Empty<byte>();
            }

            bytes.Add(value);
        }

        return bytes.ToArray();
    }


    /// <summary>
    /// Normalizes and checks the request first. It then registers the session, attaches it to the
    /// shared adapter under AdapterGate and starts the adapter. Finally it waits for Opened, up to
    /// 30 seconds or until the caller cancels.
    /// </summary>
    internal static async Task<ModuleConnectionSession> OpenModuleConnectionAsync(
        IEnumerable<PduRuntime> runtimes,
        ModuleConnectionOpenRequest request,
        ActiveVciSelectionStatus activeVci,
        CancellationToken token)
    {
        request = NormalizeModuleConnectionRequest(request, out var profile);
        // Both P2 timings must be given or both omitted. Each must lie in 1..30,000,000, with
        // P2Star at least P2Max. For example, 50,000 and 5,000,000 pass, while 0, or a P2Star
        // below P2Max, throws.
        if (request.P2Max.HasValue != request.P2Star.HasValue
            || request.P2Max is > 30_000_000 or 0
            || request.P2Star is > 30_000_000 or 0
            || request.P2Star < request.P2Max)
        {
            throw new ArgumentException(
                "Supply both bounded raw P2 timings, with P2Star at least P2Max, or omit both.");
        }

        // A lease must be a GUID in "N" format, that is 32 hex digits with no dashes.
        if (request.AdapterSessionId is not null
            && !Guid.TryParseExact(request.AdapterSessionId, "N", out _))
        {
            throw new ArgumentException("The adapter session ID must be a lease returned by the connector.");
        }

        var runtime = SelectModuleRuntime(runtimes);
        var addressed = PduApiTransportProfiles.IsLegacyAddressed(profile);
        var connection = new ModuleConnectionSession(request.ConnectionId, addressed);
        // Registration happens before any adapter work, so a duplicate ID fails without touching
        // hardware.
        if (!ModuleConnectionSession.Sessions.TryAdd(connection.Id, connection))
        {
            throw new InvalidOperationException("This connection ID has already been opened.");
        }

        // The linked source cancels when the caller's token fires or after 30 seconds, whichever
        // comes first.
        using var opening = CancellationTokenSource.CreateLinkedTokenSource(token);
        opening.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // The lease checks, the adapter choice and AddConnection run as one step with respect
            // to other code holding AdapterGate.
            lock (AdapterGate)
            {
                // A model-selected lease may be the only record of work still
                // running after a restart. Do not adopt whatever adapter is now
                // active solely because the old native adapter is gone.
                if (request.AdapterSessionId is not null
                    && (sharedModuleAdapter is null
                        || !sharedModuleAdapter.Leases.Contains(request.AdapterSessionId)))
                {
                    throw new InvalidOperationException(
                        "The adapter session has closed or was not opened.");
                }

                var adapter = GetSharedAdapter(runtime, activeVci);
                // The lease is checked again against the adapter GetSharedAdapter actually
                // returned, so the lease must be held by the adapter in use.
                if (request.AdapterSessionId is not null
                    && !adapter.Leases.Contains(request.AdapterSessionId))
                {
                    throw new InvalidOperationException(
                        "The adapter session has closed or was not opened.");
                }

                adapter.AddConnection(connection, request);
                adapter.Start();
            }

            // WaitAsync throws on timeout or cancellation, and rethrows any fault set on Opened,
            // which sends control to the catch block.
            await connection.Opened.Task.WaitAsync(opening.Token);
            return connection;
        }
        catch (Exception exception)
        {
            // Timeout/cancellation may have published a session after the
            // response was abandoned. Leave any published session reachable so
            // the caller can request CLOSE instead of orphaning hardware.
            connection.RequestClose();
            // Opened is faulted only if it is still pending, so a result that is already set is
            // kept.
            if (!connection.Opened.Task.IsCompleted)
            {
                connection.Opened.TrySetException(exception);
            }

            // Only a session that was never submitted to the adapter is unregistered and has
            // Closed faulted. A submitted one stays in Sessions. The bare throw keeps the original
            // stack trace.
            if (!connection.Submitted)
            {
                ModuleConnectionSession.Sessions.TryRemove(connection.Id, out _);
                connection.Closed.TrySetException(exception);
            }

            throw;
        }
    }

    /// <summary>
    /// Returns null when there is no error. Otherwise it tries three proofs in turn, and anything
    /// that proves neither a clean deadline nor a settled reply is reported as "transport".
    /// </summary>
    internal static string? ModuleExchangeErrorKind(
        PduVehicleIdentityReadProbe read,
        string? error,
        bool canceled = false)
    {
        if (error is null)
        {
            return null;
        }

        // A deadline counts as "no-answer" only under all of these conditions: the primitive
        // started; there are no response bytes; the cancel succeeded; the status query did not
        // fail and did not report Finished or Cancelled; and no event carries a result, an error
        // code, a cancel or a different handle.
        if (!canceled
            && string.Equals(error, NativePrimitiveDeadlineError, StringComparison.Ordinal)
            && read.StartComPrimitive?.Succeeded == true
            && read.ComPrimitiveHandle is { } deadlineHandle
            && read.ResponseReceived == false
            && read.ResponseHex.Count == 0
            && read.CancelComPrimitive?.Succeeded == true
            && read.ComPrimitiveStatusAfterEvents?.Call?.Succeeded != false
            && read.ComPrimitiveStatusAfterEvents is not
                { StatusCode: PduCopStatusFinished or PduCopStatusCancelled }
            && !read.Events.Any(item =>
                item.ItemTypeCode == PduItemResult
                || item.ErrorCode is not (null or 0)
                || item.StatusCode == PduCopStatusCancelled
                || item.ComPrimitiveHandle is { } otherHandle && otherHandle != deadlineHandle))
        {
            return "no-answer";
        }

        // A received reply still counts as "response" when three things hold. The error must be
        // blank or exactly match a native no-answer event's text. The primitive must have finished
        // on its own handle. No event may show a cancel, a foreign handle or any other error. A
        // failed status query is tolerated only with code 0x0060.
        if (!canceled
            && read.StartComPrimitive?.Succeeded == true
            && read.ComPrimitiveHandle is { } completedHandle
            && CancellationSettledByCompletion(read, completedHandle)
            && read.ResponseReceived
            && read.ResponseHex.Count != 0
            && (string.IsNullOrWhiteSpace(read.Error)
                || read.Events.Any(item =>
                    IsNativeNoAnswer(item)
                    && string.Equals(
                        read.Error,
                        item.ErrorName ?? $"Native event error {item.ErrorCode}.",
                        StringComparison.Ordinal)))
            && !(read.ComPrimitiveStatusAfterEvents is { Call.Succeeded: false, Call.Code: not 0x0060 })
            && read.Events.Any(item => item.ComPrimitiveHandle == completedHandle
                                       && item.StatusCode == PduCopStatusFinished)
            && !read.Events.Any(item =>
                item.StatusCode == PduCopStatusCancelled
                || item.ComPrimitiveHandle is { } foreignHandle && foreignHandle != completedHandle
                || item.ErrorCode is not (null or 0)
                    && !IsNativeNoAnswer(item)))
        {
            return "response";
        }

        // Any missing condition here means "transport". Because that branch returns whenever the
        // pattern fails, handle is definitely assigned for the code below.
        if (!(!canceled
            && read.StartComPrimitive?.Succeeded == true
            && read.ComPrimitiveHandle is { } handle
            && read.ResponseReceived == false
            && read.ResponseHex.Count == 0
            && CancellationSettledByCompletion(read, handle)
            && !(read.ComPrimitiveStatusAfterEvents is { Call.Succeeded: false, Call.Code: not 0x0060 })
            && !(read.ComPrimitiveStatusAfterEvents is { Call.Succeeded: true } emptyStatus
                    && (emptyStatus.StatusCode != PduCopStatusFinished))
            && read.Events.Any(item => item.ComPrimitiveHandle == handle
                                       && item.StatusCode == PduCopStatusFinished)
            && !read.Events.Any(item =>
                  (item.StatusCode == PduCopStatusCancelled
                      || item.ComPrimitiveHandle == handle
                      && item.ItemTypeCode == PduItemResult))))
        {
            return "transport";
        }

        // What remains is an exchange with no response that settled by completion. The collected
        // error events must all be native no-answer codes on this handle to count as "no-answer".
        var nativeItems = read.Events
            .Where(item => item.ErrorCode is not (null or 0))
            .ToArray();
        if (nativeItems.Length == 0
            || nativeItems.Any(item =>
                !IsNativeNoAnswer(item)
                || item.ComPrimitiveHandle != handle))
        {
            // A response call without a matching primitive/error-code proof is
            // not a protocol negative.
            return "transport";
        }

        // The first error event's text, or the same numeric fallback used above, must equal any
        // non-blank read error.
        var description = nativeItems[0].ErrorName
                          ?? $"Native event error {nativeItems[0].ErrorCode}.";
        if (!string.IsNullOrWhiteSpace(read.Error)
            && !string.Equals(read.Error, description, StringComparison.Ordinal))
        {
            return "transport";
        }

        return "no-answer";
    }

    /// <summary>
    /// Treats codes 0x0103 and 0x8105 as no-answer, and 0x0108 only when its extra info equals
    /// 6000.
    /// </summary>
    private static bool IsNativeNoAnswer(PduEventProbe item)
    {
        return item.ErrorCode is 0x0103 or 0x8105
               || item is { ErrorCode: 0x0108, ExtraErrorInfoId: 6000 };
    }

    /// <summary>
    /// True when no cancel was attempted. Otherwise the cancel must have returned code 0x0060 and
    /// the handle must have reported Finished, because &amp;&amp; binds before ||.
    /// </summary>
    private static bool CancellationSettledByCompletion(
        PduVehicleIdentityReadProbe read,
        uint handle)
    {
        return read.CancelComPrimitive is null
               || read.CancelComPrimitive.Code == 0x0060
                  && read.Events.Any(item =>
                      item.ComPrimitiveHandle == handle
                      && item.StatusCode == PduCopStatusFinished);
    }

    /// <summary>
    /// Validates the complete wire exchange, not merely the D-PDU call result.
    /// Empty, truncated, oversized, malformed, unexpected, or pending-only responses fail.
    /// </summary>
    internal static string? ModuleExchangeError(
        byte[] request,
        PduVehicleIdentityReadProbe read,
        bool legacy = false,
        byte[]? expectedPrefix = null)
    {
        // Returns null for a valid exchange. The checks run in order and the first failure's
        // message is returned.
        if (!string.IsNullOrWhiteSpace(read.Error))
        {
            return read.Error;
        }

        if (read.StartComPrimitive?.Succeeded != true)
        {
            return "The native send/receive primitive did not start.";
        }

        // The first event with a non-zero error code decides the message, falling back to the
        // numeric code when it has no name.
        var nativeError = read.Events.FirstOrDefault(item =>
            item.ErrorCode is not (null or 0));
        if (nativeError is not null)
        {
            return "D-PDU receive error: "
                   + (nativeError.ErrorName ?? nativeError.ErrorCode.ToString())
                   + ".";
        }

        // A failed cancel is accepted only if the primitive had already finished, as
        // CancellationSettledByCompletion checks.
        if (read.CancelComPrimitive?.Succeeded == false
            && (read.ComPrimitiveHandle is not { } cancelHandle
                || !CancellationSettledByCompletion(read, cancelHandle)))
        {
            // A still-running primitive likely owns the adapter.  Do not allow
            // a fresh model session to race stale bytes or a second request.
            return "The unfinished native primitive could not be canceled.";
        }

        // This same text is what ModuleExchangeErrorKind tests to detect a primitive that never
        // reached a final status.
        if (read.ComPrimitiveHandle is not { } handle
            || !PrimitiveFinished(read.Events, handle))
        {
            return NativePrimitiveDeadlineError;
        }

        // PrimitiveFinished also accepts Cancelled, so a cancelled primitive must be told apart
        // here.
        if (read.Events.Any(item =>
                item.ComPrimitiveHandle == handle
                && item.StatusCode == PduCopStatusCancelled))
        {
            return "The native primitive was canceled.";
        }

        if (read.ResponseHex.Count is < 1 or > 64)
        {
            return "The exchange returned no PDUs or exceeded the 64-PDU limit.";
        }

        // Only a 7F xx 78 negative (response pending) leaves terminalResponse false. So 7F 22 78
        // followed by 62 F1 90 passes, while 62 F1 90 followed by anything fails.
        var terminalResponse = false;
        foreach (var responseHex in read.ResponseHex)
        {
            if (terminalResponse)
            {
                return "A PDU followed the terminal diagnostic response.";
            }

            // An unparsable hex string becomes an empty array, which the length check then
            // rejects.
            var response = ParseHexBytes(responseHex);
            if (response.Length is < 1 or > 4096)
            {
                return "A diagnostic PDU exceeded the response bounds.";
            }

            if (response[0] == 0x7F)
            {
                // A negative reply must be exactly three bytes, and its second byte must echo the
                // request's service byte. This relies on request holding at least one byte.
                if (response.Length != 3 || response[1] != request[0])
                {
                    return "Malformed or mismatched negative response.";
                }

                terminalResponse = response[2] != 0x78;
                continue;
            }

            // An explicit expected prefix takes precedence over the UDS contract and the legacy
            // length table.
            if (expectedPrefix is not null)
            {
                var exactError = ObdeTra.Protocol.ConnectorModuleExactContract.ValidatePositiveResponse(
                    request,
                    response,
                    expectedPrefix);
                if (exactError is not null)
                {
                    return exactError;
                }

                terminalResponse = true;
                continue;
            }

            if (!legacy && ObdeTra.Protocol.ConnectorModuleUdsContract.Handles(request[0]))
            {
                var diagnosticError = ObdeTra.Protocol.ConnectorModuleUdsContract
                    .ValidatePositiveResponse(request, response);
                if (diagnosticError is not null)
                {
                    return diagnosticError;
                }

                terminalResponse = true;
                continue;
            }

            // Sets how many leading bytes of the positive reply must match the request. For
            // example, 22 F1 90 gives 3, so the reply must start 62 F1 90. A legacy single-byte 3E
            // gives 1.
            var positiveLength = request[0] switch
            {
                0x22 or 0x2E => 3,
                0x31 => 4,
                0x1A or 0x21 when legacy => 2,
                0x3E when !legacy || request.Length != 1 => 2,
                0x10 or 0x19 or 0x27 => 2,
                _ => 1
            };
            // The service byte is compared as an int sum, so request 0x2E needs 0x6E. For 0x14,
            // 0x2E and 0x3E the reply must be exactly positiveLength bytes long, so 2E F1 90
            // accepts only 6E F1 90.
            if (response.Length < positiveLength
                || response[0] != request[0] + 0x40
                || (request[0] is 0x14 or 0x2E or 0x3E && response.Length != positiveLength))
            {
                return "The positive response does not match this request.";
            }

            // Compares the echoed bytes after the service byte. When positiveLength is 1 both
            // spans are empty and match.
            if (!response.AsSpan(1, positiveLength - 1)
                    .SequenceEqual(request.AsSpan(1, positiveLength - 1)))
            {
                return "The positive response does not match this request.";
            }

            terminalResponse = true;
        }

        // A loop that saw only response-pending negatives ends without a terminal reply, which is
        // an error.
        return terminalResponse
            ? null
            : "The exchange ended with response-pending and no terminal response.";
    }

}
