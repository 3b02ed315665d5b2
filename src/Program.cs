/*
 * Hosts the local connector web service. It resolves listen URLs from the environment and
 * configures JSON output, a CORS policy and a singleton inventory. It also loads the installation
 * identity and creates the relay. Endpoints are mapped on the group the relay returns. After the
 * host starts, the relay is started on the first bound URL, and Main waits for shutdown. It then
 * disconnects the relay before stopping the host.
 */
#nullable disable
using System.Text.Json.Serialization;

internal class Program
{
    static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Runs against the builder's configuration before the host is built.
        ConnectorHostBoundary.RejectEndpointOverrides(builder.Configuration);
        // The second variable is read only when the first is unset; an empty value in the first is
        // still passed on.
        var listenUrls = ConnectorListenUrls.Resolve(
            Environment.GetEnvironmentVariable("OBDETRA_CONNECTOR_URLS")
            ?? Environment.GetEnvironmentVariable("VDCORE_CONNECTOR_URLS"));
        builder.WebHost.UseUrls(listenUrls);
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // Null-valued properties are left out of every JSON response.
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            options.SerializerOptions.WriteIndented = true;
        });
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("ObdeTraLocal", policy => policy
                .SetIsOriginAllowed(ConnectorHostBoundary.IsAllowedOrigin)
                .AllowAnyHeader()
                .AllowAnyMethod());
        });
        builder.Services.AddSingleton<ConnectorInventory>();

        await using var app = builder.Build();
        var installationIdentity = ConnectorInstallationIdentity.LoadDefault();
        var identityIssue = installationIdentity.Issue;
        // A missing identity only logs a warning; startup continues, and the relay still receives
        // the Issue.
        if (identityIssue is not null)
        {
            app.Logger.LogWarning(
                "Anonymous installation identity unavailable: {Issue}",
                identityIssue);
        }
        await using var relay = new ConnectorRelay(installationIdentity.InstallationId, installationIdentity.Issue);
        // Registered before CORS, so the boundary check sees each request first.
        app.Use(ConnectorHostBoundary.ValidateRequestAsync);
        app.UseCors("ObdeTraLocal");
        // All routes below hang off the value Map returns, not off app directly.
        var connector = relay.Map(app);
        connector.MapGet("/", () => Results.Redirect("/api/v1/hello"));
        connector.MapGet("/api/v1/hello", () => ConnectorMetadata.Hello(
            ThisAssembly.Version,
            installationIdentity));
        connector.MapGet("/api/v1/status", async (ConnectorInventory inventory) =>
            await inventory.BuildStatusAsync(false));
        connector.MapGet("/api/v1/vci/audit", (ConnectorInventory inventory) =>
            inventory.BuildVciAuditSnapshot());
        connector.MapGet("/api/v1/vci/monitor", async (ConnectorInventory inventory) =>
            await inventory.BuildStatusAsync(true));
        connector.MapGet("/api/v1/vci/selection", (ConnectorInventory inventory) =>
            new { ok = true, selection = inventory.CurrentActiveVci() });
        connector.MapPost("/api/v1/vci/selection", (
            ConnectorInventory inventory,
            ActiveVciSelectionRequest request) =>
            new { ok = true, selection = inventory.SelectActiveVci(request) });
        // This route always answers 410 with a fixed error body.
        connector.MapPost("/api/v1/session/execute", () => Results.Json(
            new
            {
                error = "Legacy diagnostic bundles run on the server. Use the exact module transport endpoints.",
                code = "legacy-workflow-unavailable",
            },
            statusCode: StatusCodes.Status410Gone));
        using var trayIcon = ConnectorTrayIcon.Start(app.Lifetime, listenUrls);
        ModuleConnectionEndpoints.Map(connector, app.Lifetime);

        // Asynchronous continuations keep Main from resuming inside the ApplicationStopping
        // callback.
        var stopping = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stopRegistration = app.Lifetime.ApplicationStopping.Register(
            () => stopping.TrySetResult());
        try
        {
            await app.StartAsync();
            // Started only after StartAsync, so app.Urls holds the actually bound addresses.
            relay.Start(app.Urls.First());
            await stopping.Task;
        }
        finally
        {
            // The finally block also runs if StartAsync throws; a false result only logs, and the
            // host still stops.
            if (!await relay.DisconnectAsync())
            {
                app.Logger.LogWarning("Connector relay cleanup remains pending.");
            }
            await app.StopAsync();
        }
    }
}
