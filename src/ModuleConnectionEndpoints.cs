/*
 * Maps the HTTP endpoints that open and close adapter sessions and module connections. Each
 * handler hands the work to ConnectorInventory, PduApiSessionProbe or the static
 * ModuleConnectionSession.Sessions registry. Expected exception types are turned into 400
 * responses instead of reaching the framework. When the application begins stopping, every
 * registered session is asked to close and the shared adapter is closed.
 */
using static Microsoft.AspNetCore.Http.Results;

static class ModuleConnectionEndpoints
{
    internal static void Map(RouteGroupBuilder app, IHostApplicationLifetime lifetime)
    {
        app.MapPost("/api/v1/adapter-sessions/{id}", async Task<IResult> (string id, ConnectorInventory inventory, CancellationToken token) =>
        {
            try
            {
                var resolution = await inventory.OpenAdapterSessionAsync(id, token);
                return Json(new { connectionId = id, available = true, contractSchema = 2, moduleSpecSchema = 1, resolutionSource = "current-opened-shared-native-module", resolutionAuthority = "current-connector-catalog-resolver", byFamily = resolution.ByFamily });
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OperationCanceledException)
            {
                // errorKind comes from the exception when it is a ModuleConnectionOpenException
                // and is otherwise "transport".
                return BadRequest(new { error = exception.Message, errorKind = (exception as ModuleConnectionOpenException)?.ErrorKind ?? "transport" });
            }
        });
        app.MapDelete("/api/v1/adapter-sessions/{id}", async Task<IResult> (string id) =>
        {
            try { return Json(await PduApiSessionProbe.CloseAdapterSessionAsync(id)); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OperationCanceledException)
            { return BadRequest(new { error = exception.Message }); }
        });
        app.MapPost("/api/v1/module/open", async Task<IResult> (ConnectorInventory inventory, ModuleConnectionOpenRequest request, CancellationToken token) =>
        {
            try
            {
                var session = await inventory.OpenModuleConnectionAsync(request, token);
                return Json(new { connectionId = session.Id, available = true, capabilities = session.Capabilities });
            }
            catch (ModuleConnectionOpenException exception)
            {
                return Json(new { connectionId = request.ConnectionId, available = false, error = exception.Message, errorKind = exception.ErrorKind });
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OperationCanceledException)
            {
                return BadRequest(new { error = exception.Message });
            }
        });
        app.MapPost("/api/v1/module/{id}/exchange", async Task<IResult> (string id, ModuleConnectionExchangeRequest request, CancellationToken token) =>
        {
            // Sessions are looked up only in the in-memory registry, so an id that was closed or
            // never opened gets 404.
            if (!ModuleConnectionSession.Sessions.TryGetValue(id, out var session))
                return NotFound(new { error = "The module connection has closed or expired." });
            try { return Json(await session.ExchangeAsync(request, token)); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException or OperationCanceledException)
            { return BadRequest(new { error = exception.Message }); }
        });
        app.MapPost("/api/v1/module/{id}/close", async Task<IResult> (string id) =>
        {
            if (!ModuleConnectionSession.Sessions.TryGetValue(id, out var session))
                return NotFound(new { error = "The module connection has closed or expired; cleanup evidence is unavailable." });
            // Closing is requested first, then the handler waits on the session's Closed task,
            // which supplies the cleanup result returned to the caller.
            session.RequestClose();
            try { return Json(await session.Closed.Task); }
            finally { ModuleConnectionSession.Sessions.TryRemove(id, out _); }
        });
        lifetime.ApplicationStopping.Register(() =>
        {
            // Shutdown only requests closes and does not wait for them.
            foreach (var session in ModuleConnectionSession.Sessions.Values) session.RequestClose();
            PduApiSessionProbe.CloseSharedAdapter();
        });
    }
}
