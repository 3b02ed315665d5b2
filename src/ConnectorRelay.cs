/*
 * Exposes a paired HTTP relay that accepts transport requests from a remote holder and runs them
 * through a local dispatcher. The GET descriptor publishes a random 32-byte key, and the other
 * relay routes require that key in a header; the context routes also accept internal dispatches.
 * Each dispatch frame is validated, fingerprinted with SHA-256 and deduplicated by ID, so a repeat
 * joins the running work or gets its stored receipt. Accepted work claims adapter or module
 * ownership before dispatch and reconciles it afterward. When pulses lapse or disconnect is
 * called, running work is canceled and owned modules, then adapters, are closed; one lock object,
 * gate, guards all shared state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed class ConnectorRelay : IAsyncDisposable
{
    private string? installationId;
    private string? installationIdentityIssue;
    /// <summary>
    /// Caps decoded dispatch bodies, context PUT bodies, and the total base64 length kept in
    /// cleanup receipts.
    /// </summary>
    internal const int MaximumBodyBytes = 4 * 1024 * 1024;
    /// <summary>
    /// A frame carries its body as base64 plus JSON fields, and 4 MiB encodes to about 5.33 MiB, so
    /// the frame limit sits above the body limit.
    /// </summary>
    private const int MaximumFrameBytes = 6 * 1024 * 1024;

    private readonly ConnectorRelayDispatcher dispatcher;
    private readonly ConnectorRelayContextStore contexts;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    /// <summary>
    /// Pairing secret made fresh for each instance; callers echo it in the X-VDCore-Connector-Key
    /// header.
    /// </summary>
    private readonly byte[] keyBytes;
    private readonly string connectionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Relay IDs still executing; an entry leaves only when RunRequestAsync records its reply.
    /// </summary>
    private readonly Dictionary<string, Work> running = new(StringComparer.Ordinal);
    /// <summary>
    /// Fingerprint for each accepted relay ID, kept in arrival order by seenOrder and capped at
    /// 65536 entries.
    /// </summary>
    private readonly Dictionary<string, byte[]> seen = new(StringComparer.Ordinal);
    private readonly Queue<string> seenOrder = [];
    /// <summary>
    /// Terminal replies kept for replay, trimmed to the newest 128 or 16 MiB of bodies, whichever
    /// is hit first.
    /// </summary>
    private readonly Dictionary<string, ConnectorRelayReply> receipts = new(StringComparer.Ordinal);
    private readonly Queue<string> receiptOrder = [];
    /// <summary>
    /// Results of the latest cleanup pass, cleared when a new pass starts.
    /// </summary>
    private readonly Queue<CleanupReceipt> cleanupReceipts = [];
    /// <summary>
    /// Allows 16 concurrent transport dispatches, while running admits up to 64, so the rest wait
    /// for a slot.
    /// </summary>
    private readonly SemaphoreSlim dispatchLimit = new(16, 16);
    /// <summary>
    /// Adapters this relay owns; modules maps each owned module ID to the adapter named when it was
    /// opened.
    /// </summary>
    private readonly HashSet<string> adapters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> modules = new(StringComparer.Ordinal);
    private DateTimeOffset lastPulse;
    private bool leased;
    /// <summary>
    /// Set by DisconnectAsync and cleared only once cleanup leaves nothing owned; while set, new
    /// relay IDs are refused and pulses report cleanup-pending.
    /// </summary>
    private bool closing;
    private Task? watcher;
    /// <summary>
    /// The cleanup pass in progress, shared by concurrent disconnects and reset to null when it
    /// ends, so a later disconnect starts a fresh pass.
    /// </summary>
    private Task? cleanup;
    private string? cleanupError;
    private string? endpoint;
    private int receiptBytes;
    private int cleanupReceiptBytes;

    public ConnectorRelay(string? installationId = null, string? installationIdentityIssue = null)
    {
        this.installationId = installationId;
        this.installationIdentityIssue = installationIdentityIssue;
        dispatcher = new ConnectorRelayDispatcher(MaximumBodyBytes);
        contexts = new ConnectorRelayContextStore();
        // Published by the descriptor route as unpadded base64url, 43 characters for 32 bytes.
        keyBytes = RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>
    /// Until this runs, no lease watcher exists and the descriptor reports a null endpoint.
    /// </summary>
    internal void Start(string url)
    {
        dispatcher.SetEndpoint(url);
        endpoint = url;
        watcher = WatchLeaseAsync();
    }

    internal RouteGroupBuilder Map(WebApplication host)
    {
        // Added to the host pipeline, so it runs for every request, not only the relay routes.
        host.Use(dispatcher.ApplyCancellationAsync);
        var group = host.MapGroup("");
        group.AddEndpointFilter(ConnectorRelayDispatcher.PreserveTerminalResponseAsync);
        // Unauthenticated descriptor; reading the key here is how a holder pairs. The key swaps
        // '+' and '/' for '-' and '_' and drops '=' padding, which Authorized reverses.
        group.MapGet("/api/v1/relay", () => Results.Json(new
        {
            schemaVersion = "vdcore.connector-relay/1",
            connectionId,
            installationId,
            installationIdentityIssue,
            key = Convert.ToBase64String(keyBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            endpoint,
            holderSeconds = 60
        }));
        // Renews the lease even while closing, and reports whether cleanup is still pending.
        group.MapPost("/api/v1/relay/pulse", (HttpContext context) =>
        {
            if (!Authorized(context))
            {
                return Denied();
            }

            lock (gate)
            {
                lastPulse = DateTimeOffset.UtcNow;
                leased = true;
                return Results.Json(new { status = closing ? "cleanup-pending" : "ready", holderSeconds = 60 });
            }
        });
        group.MapPost("/api/v1/relay/dispatch", (Func<HttpContext, Task<IResult>>)DispatchHttpAsync);
        // Only signals the token; the work stays in running until RunRequestAsync records its
        // receipt. An unknown or finished ID returns canceled false rather than an error.
        group.MapPost("/api/v1/relay/cancel/{id}", (string id, HttpContext context) =>
        {
            if (!Authorized(context))
            {
                return Denied();
            }

            if (!ConnectorRelayRoutes.IsKey(id))
            {
                return Results.BadRequest(new { message = "Invalid relay request ID." });
            }

            var canceled = false;
            lock (gate)
            {
                if (running.TryGetValue(id, out var work))
                {
                    work.Cancellation.Cancel();
                    canceled = true;
                }
            }

            return Results.Json(new { canceled });
        });
        // Waits up to 45 seconds for cleanup; returns 200 when nothing remains owned, otherwise
        // 202 with counts, the error and the receipts of the last pass.
        group.MapPost("/api/v1/relay/disconnect", async (HttpContext context) =>
        {
            if (!Authorized(context))
            {
                return Denied();
            }

            var closed = await DisconnectAsync();
            lock (gate)
            {
                return Results.Json(
                    new
                    {
                        status = closed ? "closed" : "cleanup-pending",
                        capacity = running.Count,
                        activeModules = modules.Count,
                        activeAdapters = adapters.Count,
                        error = cleanupError,
                        cleanupReceipts = cleanupReceipts.ToArray()
                    },
                    statusCode: closed ? StatusCodes.Status200OK : StatusCodes.Status202Accepted);
            }
        });
        // Requests sent by the dispatcher itself may read and write context without the pairing
        // header.
        group.MapGet("/api/v1/relay/context/{key}", (string key, HttpContext context) =>
        {
            if (!Authorized(context) && !dispatcher.IsInternalDispatch(context))
            {
                return Denied();
            }

            if (!ConnectorRelayRoutes.IsKey(key))
            {
                return Results.BadRequest(new { message = "Invalid public session key." });
            }

            var (revision, data) = contexts.Read(key);
            return Results.Json(new { revision, data });
        });
        group.MapPut("/api/v1/relay/context/{key}", async (string key, HttpContext context) =>
        {
            if (!Authorized(context) && !dispatcher.IsInternalDispatch(context))
            {
                return Denied();
            }

            if (!ConnectorRelayRoutes.IsKey(key))
            {
                return Results.BadRequest(new { message = "Invalid public session key." });
            }

            try
            {
                // An oversized body raises InvalidDataException, which the catch below turns into
                // a 400.
                using var document = JsonDocument.Parse(await ReadBodyAsync(context, MaximumBodyBytes));
                if (document.RootElement.ValueKind != JsonValueKind.Object
                    || !document.RootElement.TryGetProperty("value", out var value))
                {
                    return Results.BadRequest(new { message = "A public session value is required." });
                }

                return Results.Json(new { sequence = contexts.Put(key, value) });
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                return Results.BadRequest(new { message = exception.Message });
            }
        });
        return group;
    }

    /// <summary>
    /// Exactly one header value is accepted; a repeated header fails even if one copy is correct.
    /// </summary>
    private bool Authorized(HttpContext context)
    {
        var values = context.Request.Headers["X-VDCore-Connector-Key"];
        if (values.Count != 1)
        {
            return false;
        }

        try
        {
            var candidate = values.ToString().Replace('-', '+').Replace('_', '/');
            // Restores base64 padding, for example a 43-character key becomes ceil(43 / 4) * 4 =
            // 44 characters with one '='.
            candidate = candidate.PadRight((int)(Math.Ceiling(candidate.Length / 4.0) * 4), '=');
            // Decoded bytes of the wrong length compare unequal and never throw here.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(candidate), keyBytes);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IResult Denied()
    {
        return Results.Json(new { message = "Connector relay pairing is required." }, statusCode: 403);
    }

    /// <summary>
    /// A declared Content-Length rejects early; otherwise bytes are counted as read, so a 4 MiB
    /// limit fails on the chunk that would pass 4 MiB.
    /// </summary>
    private static async Task<byte[]> ReadBodyAsync(HttpContext context, int maximum)
    {
        if (context.Request.ContentLength > maximum)
        {
            throw new InvalidDataException("Relay body exceeds its size limit.");
        }

        await using var body = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) != 0)
        {
            if (body.Length + read > maximum)
            {
                throw new InvalidDataException("Relay body exceeds its size limit.");
            }

            body.Write(buffer, 0, read);
        }

        return body.ToArray();
    }

    private async Task WatchLeaseAsync()
    {
        try
        {
            // Checked every 10 seconds, so a lapsed lease is noticed 60 to 70 seconds after the
            // last pulse or dispatch.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            while (await timer.WaitForNextTickAsync(lifetime.Token))
            {
                bool expired;
                lock (gate)
                {
                    // DisconnectAsync clears leased, so one lapse triggers one disconnect instead
                    // of one per tick.
                    expired = leased && DateTimeOffset.UtcNow - lastPulse >= TimeSpan.FromSeconds(60);
                }

                if (expired)
                {
                    await DisconnectAsync();
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Cancels every running request under the lock, then starts cleanup or joins the pass already
    /// running through ??=.
    /// </summary>
    internal async Task<bool> DisconnectAsync()
    {
        Task cleanupTask;
        lock (gate)
        {
            leased = false;
            closing = true;
            foreach (var work in running.Values)
            {
                work.Cancellation.Cancel();
            }

            cleanupTask = cleanup ??= CleanupAsync();
        }

        try
        {
            // The timeout stops only this wait; cleanup keeps running and a later call joins it.
            await cleanupTask.WaitAsync(TimeSpan.FromSeconds(45));
            lock (gate)
            {
                // True only when the finished pass released every module and adapter.
                return !closing;
            }
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops the watcher first so it cannot start its own disconnect, then runs a final cleanup
    /// before disposing the dispatcher it uses.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        if (watcher is not null)
        {
            await watcher;
        }

        await DisconnectAsync();
        dispatcher.Dispose();
        lifetime.Dispose();
    }

    private async Task<IResult> DispatchHttpAsync(HttpContext context)
    {
        if (!Authorized(context))
        {
            return Denied();
        }

        RelayRequest? request;
        byte[] body;
        ConnectorRelayRoute route;
        try
        {
            // Web defaults make property names camelCase and case-insensitive; nesting beyond 32
            // levels throws JsonException.
            request = JsonSerializer.Deserialize<RelayRequest>(
                await ReadBodyAsync(context, MaximumFrameBytes),
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { MaxDepth = 32 });
            // A literal JSON null deserializes to null and fails the Kind check, giving 400.
            if (request?.Kind != "request"
                || !ConnectorRelayRoutes.IsKey(request.Id)
                || !ConnectorRelayRoutes.TryResolve(request.Method, request.Path, out route))
            {
                return Results.BadRequest(new { message = "Relay request is outside the transport contract." });
            }

            // A missing or empty bodyBase64 means an empty body.
            body = string.IsNullOrEmpty(request.BodyBase64)
                ? []
                : Convert.FromBase64String(request.BodyBase64);
            // Checked after decoding, since the frame limit alone would allow a body of about 4.5
            // MiB.
            if (body.Length > MaximumBodyBytes)
            {
                throw new InvalidDataException("Relay transport body exceeds 4 MiB.");
            }
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidDataException)
        {
            return Results.BadRequest(new { message = exception.Message });
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Newline separators keep method, path and body apart, so an ID is bound to one exact
        // request.
        hash.AppendData(Encoding.UTF8.GetBytes($"{route.Method}\n{route.Path}\n"));
        hash.AppendData(body);
        var fingerprint = hash.GetHashAndReset();
        var id = request.Id;
        Task<ConnectorRelayReply> reply;
        Work? started = null;
        lock (gate)
        {
            // A known ID with the same fingerprint gets its stored receipt or joins the running
            // task; if both are gone the receipt was evicted, and the request is refused rather
            // than run twice.
            if (seen.TryGetValue(id, out var previous))
            {
                if (!CryptographicOperations.FixedTimeEquals(fingerprint, previous))
                {
                    return Frame(id, ConnectorRelayReply.Error(409, "A relay ID cannot identify two transport requests."));
                }

                if (receipts.TryGetValue(id, out var terminal))
                {
                    return Frame(id, terminal);
                }

                if (!running.TryGetValue(id, out var active))
                {
                    return Frame(id, ConnectorRelayReply.Error(409, "The terminal receipt expired; the transport request will not be repeated."));
                }

                reply = active.Completion.Task;
            }
            else
            {
                // Only new IDs are refused during cleanup; replays of known IDs are still
                // answered.
                if (closing)
                {
                    return Frame(id, ConnectorRelayReply.Error(409, "Connector is finishing relay cleanup."));
                }

                // Evicts oldest IDs only while they are finished; a running ID at the head stops
                // eviction, so the 65536 cap can hold.
                while (seen.Count >= 65536 && seenOrder.TryPeek(out var oldest) && !running.ContainsKey(oldest))
                {
                    seen.Remove(seenOrder.Dequeue());
                }

                // Still full after eviction, or 64 requests already running, gives 429.
                if (seen.Count >= 65536 || running.Count >= 64)
                {
                    return Frame(id, ConnectorRelayReply.Error(429, "Connector relay request capacity has been reached."));
                }

                seen.Add(id, fingerprint);
                seenOrder.Enqueue(id);
                started = new Work(route, body);
                running.Add(id, started);
                // An accepted dispatch renews the lease just as a pulse does.
                leased = true;
                lastPulse = DateTimeOffset.UtcNow;
                reply = started.Completion.Task;
            }
        }

        if (started is not null)
        {
            // Not awaited; this handler waits on the Work's completion source, which
            // RunRequestAsync sets.
            _ = RunRequestAsync(id, started);
        }

        return Frame(id, await reply);
    }

    private async Task RunRequestAsync(string id, Work work)
    {
        var acquired = false;
        var reserved = false;
        var dispatched = false;
        ConnectorRelayReply reply;
        try
        {
            // Cancellation while waiting for a slot yields the "before transport dispatch" 499,
            // with nothing reserved.
            await dispatchLimit.WaitAsync(work.Cancellation.Token);
            acquired = true;
            // A conflict message means ownership rules refuse the request, answered with 409
            // without dispatch.
            var conflict = ReserveResource(work.Route, work.Body);
            if (conflict is not null)
            {
                reply = ConnectorRelayReply.Error(409, conflict);
            }
            else
            {
                reserved = true;
                // A cancel arriving after reservation still leaves reserved true, so
                // CompleteResource releases the claim.
                work.Cancellation.Token.ThrowIfCancellationRequested();
                dispatched = true;
                // Cleanup routes ignore the token, so a close already under way is not cut short
                // when DisconnectAsync cancels running work.
                reply = await dispatcher.DispatchAsync(
                    work.Route,
                    work.Body,
                    work.Route.IsCleanup ? CancellationToken.None : work.Cancellation.Token);
            }
        }
        catch (OperationCanceledException)
        {
            reply = ConnectorRelayReply.Error(
                499,
                dispatched
                    ? "The transport request was canceled."
                    : "The relay request was canceled before transport dispatch.");
        }
        catch (Exception exception)
        {
            // Any other failure becomes 502 carrying the exception message.
            reply = ConnectorRelayReply.Error(502, exception.Message);
        }
        finally
        {
            if (acquired)
            {
                dispatchLimit.Release();
            }
        }

        // Ownership is reconciled after the slot is released and before the receipt is published.
        if (reserved)
        {
            CompleteResource(work.Route, work.Body, reply);
        }

        // Storing the receipt and removing the running entry under one lock means a replay finds
        // one or the other, unless the receipt is later evicted.
        lock (gate)
        {
            receipts[id] = reply;
            receiptOrder.Enqueue(id);
            receiptBytes += reply.Body.Length;
            while (receiptOrder.Count > 128 || receiptBytes > 16 * 1024 * 1024)
            {
                var old = receiptOrder.Dequeue();
                if (receipts.Remove(old, out var removed))
                {
                    receiptBytes -= removed.Body.Length;
                }
            }

            running.Remove(id);
            work.Completion.TrySetResult(reply);
            work.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// The HTTP status is 200 for every frame; the transport status travels inside the JSON.
    /// </summary>
    private static IResult Frame(string id, ConnectorRelayReply reply)
    {
        return Results.Json(new
        {
            kind = "response",
            id,
            status = reply.Status,
            contentType = reply.ContentType,
            bodyBase64 = Convert.ToBase64String(reply.Body)
        });
    }

    /// <summary>
    /// Claims ownership before dispatch, checking both this relay's records and the live session
    /// state; returns a refusal message or null.
    /// </summary>
    private string? ReserveResource(ConnectorRelayRoute route, byte[] body)
    {
        lock (gate)
        {
            switch (route.Action)
            {
                case ConnectorRelayAction.AdapterOpen:
                    // Refused if a live session already exists for the ID, 16 adapters are owned,
                    // or this ID is already claimed.
                    if (PduApiSessionProbe.HasAdapterSession(route.ResourceId) || adapters.Count >= 16 || !adapters.Add(route.ResourceId))
                    {
                        return "The adapter lease is already open or ownership capacity was reached.";
                    }

                    break;
                case ConnectorRelayAction.ModuleOpen:
                    // Module and adapter IDs come from the request body, not the route.
                    if (!ConnectorRelayRoutes.TryGetOpenIds(body, out var moduleId, out var adapterId))
                    {
                        return "The module request has no exact transport identifiers.";
                    }

                    // A named adapter must be owned by this relay.
                    if (adapterId is not null && !adapters.Contains(adapterId))
                    {
                        return "The adapter lease belongs to another transport owner.";
                    }

                    if (modules.Count >= 64 || modules.ContainsKey(moduleId) || ModuleConnectionSession.Sessions.ContainsKey(moduleId))
                    {
                        return "The module connection is already open or ownership capacity was reached.";
                    }

                    // Remembering the adapter lets AdapterClose refuse while modules still depend
                    // on it.
                    modules.Add(moduleId, adapterId!);
                    break;
                case ConnectorRelayAction.AdapterClose:
                    if (!adapters.Contains(route.ResourceId))
                    {
                        return "The adapter lease belongs to another transport owner.";
                    }

                    // Refused while any owned module still maps to this adapter.
                    if (modules.Values.Contains(route.ResourceId))
                    {
                        return "Close this relay's module connections before its adapter lease.";
                    }

                    break;
                case ConnectorRelayAction.ModuleExchange:
                case ConnectorRelayAction.ModuleClose:
                    // Exchange and close need a module this relay opened.
                    if (!modules.ContainsKey(route.ResourceId))
                    {
                        return "The module connection belongs to another transport owner.";
                    }

                    break;
            }

            return null;
        }
    }

    /// <summary>
    /// After dispatch, drops claims whose live session does not exist, whatever the reply status: a
    /// failed AdapterOpen with no session is released, while a ModuleClose whose session survives
    /// stays owned.
    /// </summary>
    private void CompleteResource(ConnectorRelayRoute route, byte[] body, ConnectorRelayReply reply)
    {
        lock (gate)
        {
            if (route.Action is ConnectorRelayAction.AdapterOpen or ConnectorRelayAction.ModuleOpen)
            {
                if (route.Action == ConnectorRelayAction.AdapterOpen
                    && !PduApiSessionProbe.HasAdapterSession(route.ResourceId))
                {
                    adapters.Remove(route.ResourceId);
                }

                if (route.Action == ConnectorRelayAction.ModuleOpen
                    && ConnectorRelayRoutes.TryGetOpenIds(body, out var moduleId, out _)
                    && !ModuleConnectionSession.Sessions.ContainsKey(moduleId))
                {
                    modules.Remove(moduleId);
                }
            }

            if (route.Action == ConnectorRelayAction.ModuleClose
                && !ModuleConnectionSession.Sessions.ContainsKey(route.ResourceId))
            {
                modules.Remove(route.ResourceId);
            }

            if (route.Action == ConnectorRelayAction.AdapterClose
                && !PduApiSessionProbe.HasAdapterSession(route.ResourceId))
            {
                adapters.Remove(route.ResourceId);
            }
        }
    }

    private async Task CleanupAsync()
    {
        // The caller can mark cleanup as the started-cell drain task before this
        // asynchronous method has run. Reset the cancellation error only after
        // leaving that caller frame, preventing the background continuation from
        // erasing a terminal cancel failure nondeterministically.
        await Task.Yield();
        lock (gate)
        {
            cleanupError = null;
            cleanupReceipts.Clear();
            cleanupReceiptBytes = 0;
        }

        try
        {
            Task[] pending;
            lock (gate)
            {
                // Running work was already canceled by DisconnectAsync; this snapshot waits for
                // each to record its receipt.
                pending = running.Values.Select(work => work.Completion.Task).ToArray();
            }

            await Task.WhenAll(pending);

            string[] moduleIds;
            string[] adapterIds;
            lock (gate)
            {
                // Snapshots taken after the wait, so claims made by requests that just finished
                // are included.
                moduleIds = modules.Keys.ToArray();
                adapterIds = adapters.ToArray();
            }

            // Modules close before adapters, matching the order ReserveResource enforces for
            // relay-issued closes.
            foreach (var moduleId in moduleIds)
            {
                // Built directly rather than resolved from a frame, so no ownership reservation
                // applies.
                var route = new ConnectorRelayRoute(
                    "POST",
                    "/api/v1/module/" + moduleId + "/close",
                    ConnectorRelayAction.ModuleClose,
                    moduleId);
                await CleanupResourceAsync(route);
            }

            foreach (var adapterId in adapterIds)
            {
                var route = new ConnectorRelayRoute(
                    "DELETE",
                    "/api/v1/adapter-sessions/" + adapterId,
                    ConnectorRelayAction.AdapterClose,
                    adapterId);
                await CleanupResourceAsync(route);
            }
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                cleanupError = exception.Message;
            }
        }
        finally
        {
            lock (gate)
            {
                // Stays true when anything is still owned, so the next disconnect reruns cleanup
                // and new IDs remain refused.
                closing = modules.Count != 0 || adapters.Count != 0;
                cleanup = null;
            }
        }
    }

    /// <summary>
    /// Sends one close with an empty body and no cancellation; a thrown exception is recorded as a
    /// 502 reply.
    /// </summary>
    private async Task CleanupResourceAsync(ConnectorRelayRoute route)
    {
        ConnectorRelayReply reply;
        try
        {
            reply = await dispatcher.DispatchAsync(route, [], CancellationToken.None);
        }
        catch (Exception exception)
        {
            reply = ConnectorRelayReply.Error(502, exception.Message);
        }

        // Releases ownership only if the live session is actually gone.
        CompleteResource(route, [], reply);
        lock (gate)
        {
            // Keeps the first failure; a later 5xx does not overwrite an earlier error.
            if (reply.Status >= 500 && cleanupError is null)
            {
                cleanupError = $"Transport cleanup returned HTTP {reply.Status}.";
            }

            var receipt = new CleanupReceipt(
                route.ResourceId,
                route.Method,
                reply.Status,
                reply.ContentType,
                Convert.ToBase64String(reply.Body));
            cleanupReceipts.Enqueue(receipt);
            cleanupReceiptBytes += receipt.BodyBase64.Length;
            // Drops oldest receipts first by base64 length; a single receipt larger than the limit
            // is dropped too, leaving the queue empty.
            while (cleanupReceiptBytes > MaximumBodyBytes && cleanupReceipts.Count > 0)
            {
                cleanupReceiptBytes -= cleanupReceipts.Dequeue().BodyBase64.Length;
            }
        }
    }

    /// <summary>
    /// Shape of an incoming dispatch frame; Kind must be "request".
    /// </summary>
    private sealed record RelayRequest(
        string Kind,
        string Id,
        string Method,
        string Path,
        string? BodyBase64);

    /// <summary>
    /// One accepted relay request: its resolved route, decoded body, cancel source and the
    /// completion every waiting handler shares.
    /// </summary>
    private sealed class Work
    {
        public Work(ConnectorRelayRoute route, byte[] body)
        {
            Route = route;
            Body = body;
            Cancellation = new CancellationTokenSource();
            // Continuations run asynchronously, so handlers awaiting the reply do not resume
            // inline while TrySetResult runs under the lock.
            Completion = new TaskCompletionSource<ConnectorRelayReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal ConnectorRelayRoute Route { get; }
        internal byte[] Body { get; }
        internal CancellationTokenSource Cancellation { get; }
        internal TaskCompletionSource<ConnectorRelayReply> Completion { get; }
    }

    /// <summary>
    /// One resource's close result from a cleanup pass, with the body kept as base64.
    /// </summary>
    private sealed record CleanupReceipt(
        string ResourceId,
        string Method,
        int Status,
        string ContentType,
        string BodyBase64);
}
