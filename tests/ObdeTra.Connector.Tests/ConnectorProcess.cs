using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

/// <summary>
/// The Connector started as the README says (its own Main, the D-PDU stand-in from stubs/),
/// on a free loopback port, with its own data folder.
/// </summary>
public sealed class ConnectorProcess : IAsyncDisposable
{
    internal static readonly string Checkout = FindCheckout();
    internal static readonly string StandInRoot = Path.Combine(Checkout, "stubs", "pdu_stand_in.root.xml");
    private readonly Process process;
    private readonly StringBuilder output = new();

    private ConnectorProcess(Process process, string url)
    {
        this.process = process;
        Url = url;
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
        {
            BaseAddress = new Uri(url),
            Timeout = TimeSpan.FromSeconds(60),
        };
        process.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    internal string Url { get; }
    internal HttpClient Http { get; }
    internal string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Starts the Connector; settings with a null value are removed.</summary>
    internal static async Task<ConnectorProcess> StartAsync(IReadOnlyDictionary<string, string?>? settings = null)
    {
        var url = settings?.GetValueOrDefault("OBDETRA_CONNECTOR_URLS") ?? $"http://127.0.0.1:{FreePort()}";
        var connector = new ConnectorProcess(Launch(url, settings), url);
        for (var attempt = 0; attempt < 300 && !connector.process.HasExited; attempt++)
        {
            try
            {
                using var reply = await connector.Http.GetAsync("/api/v1/hello");
                if (reply.IsSuccessStatusCode) return connector;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(100);
        }
        await connector.DisposeAsync();
        throw new InvalidOperationException("The Connector did not start:\n" + connector.Output);
    }

    /// <summary>Runs the Connector until it exits by itself, for starts it must refuse.</summary>
    internal static async Task<(int ExitCode, string Output)> RunToExitAsync(IReadOnlyDictionary<string, string?> settings)
    {
        var connector = new ConnectorProcess(Launch(settings["OBDETRA_CONNECTOR_URLS"]!, settings), "http://127.0.0.1/");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await connector.process.WaitForExitAsync(timeout.Token);
        return (connector.process.ExitCode, connector.Output);
    }

    private static Process Launch(string url, IReadOnlyDictionary<string, string?>? settings)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ObdeTra.Connector.dll"));
        start.Environment["OBDETRA_CONNECTOR_URLS"] = url;
        start.Environment["VDCORE_CONNECTOR_URLS"] = null;
        start.Environment[ConnectorInventory.PduRootSetting] = StandInRoot;
        start.Environment["XDG_DATA_HOME"] = Directory.CreateTempSubdirectory("connector-data-").FullName;
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        foreach (var (name, value) in settings ?? new Dictionary<string, string?>())
            start.Environment[name] = value;
        return Process.Start(start)!;
    }

    /// <summary>Ctrl+C: SIGINT, then the exit code.</summary>
    internal async Task<int> InterruptAsync()
    {
        using (var signal = Process.Start("kill", ["-INT", process.Id.ToString()]))
            await signal.WaitForExitAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return process.ExitCode;
    }

    internal async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(
        HttpMethod method, string path, object? body = null, IReadOnlyDictionary<string, string>? headers = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        using var reply = await Http.SendAsync(request);
        var text = await reply.Content.ReadAsStringAsync();
        return (reply.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    internal Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(string path) => SendAsync(HttpMethod.Get, path);

    internal Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string path, object? body = null) =>
        SendAsync(HttpMethod.Post, path, body ?? new { });

    public async ValueTask DisposeAsync()
    {
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        Http.Dispose();
        process.Dispose();
    }

    internal static string NewId() => Guid.NewGuid().ToString("N");

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindCheckout()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            folder = folder.Parent;
        return folder?.FullName ?? throw new InvalidOperationException("The checkout with stubs/ was not found.");
    }
}

/// <summary>One Connector shared by the tests of the "connector" collection, which run one at a time.</summary>
public sealed class SharedConnector : IAsyncLifetime
{
    internal ConnectorProcess Connector { get; private set; } = null!;

    public async Task InitializeAsync() => Connector = await ConnectorProcess.StartAsync();

    public async Task DisposeAsync() => await Connector.DisposeAsync();
}

[CollectionDefinition("connector")]
public sealed class ConnectorCollection : ICollectionFixture<SharedConnector>
{
}
