using System.Net;

public sealed class ConnectorStartTests
{
    [Fact]
    public async Task StartsOnTheConfiguredLoopbackUrlAndStopsOnCtrlC()
    {
        await using var connector = await ConnectorProcess.StartAsync();
        var (status, hello) = await connector.GetAsync("/api/v1/hello");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("online", hello.GetProperty("status").GetString());
        Assert.Equal(0, await connector.InterruptAsync());
    }

    [Fact]
    public async Task RefusesANonLoopbackUrlAndKestrelEndpointOverrides()
    {
        var remote = await ConnectorProcess.RunToExitAsync(new Dictionary<string, string?>
        {
            ["OBDETRA_CONNECTOR_URLS"] = "http://0.0.0.0:55999",
        });
        Assert.NotEqual(0, remote.ExitCode);
        Assert.Contains("Connector listeners must use loopback HTTP URLs", remote.Output);

        var kestrel = await ConnectorProcess.RunToExitAsync(new Dictionary<string, string?>
        {
            ["OBDETRA_CONNECTOR_URLS"] = "http://127.0.0.1:55998",
            ["Kestrel__Endpoints__Public__Url"] = "http://0.0.0.0:55997",
        });
        Assert.NotEqual(0, kestrel.ExitCode);
        Assert.Contains("Kestrel endpoint overrides are not supported", kestrel.Output);
    }

    [Fact]
    public async Task HelloReportsTheInstallationIdentityThatSurvivesARestart()
    {
        var data = Directory.CreateTempSubdirectory("connector-identity-").FullName;
        var settings = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = data };
        string? first;
        await using (var connector = await ConnectorProcess.StartAsync(settings))
        {
            using var root = await connector.Http.GetAsync("/");
            Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
            Assert.Equal("/api/v1/hello", root.Headers.Location?.OriginalString);
            var (_, hello) = await connector.GetAsync("/api/v1/hello");
            Assert.Equal("ObdeTra Connector", hello.GetProperty("name").GetString());
            Assert.Equal("0.1.2", hello.GetProperty("version").GetString());
            Assert.Contains(hello.GetProperty("endpoints").EnumerateArray(), item => item.GetString() == "/api/v1/module/open");
            first = hello.GetProperty("installationId").GetString();
            Assert.Matches("^[0-9a-f]{32}$", first);
        }
        await using (var restarted = await ConnectorProcess.StartAsync(settings))
        {
            var (_, hello) = await restarted.GetAsync("/api/v1/hello");
            Assert.Equal(first, hello.GetProperty("installationId").GetString());
        }
    }

    [Fact]
    public void TheTrayStaysOffOutsideWindows()
    {
        Assert.False(OperatingSystem.IsWindows());
        Assert.Null(ConnectorTrayIcon.Start(null!, "http://127.0.0.1:55154"));
    }

    [Theory]
    [InlineData(null, "http://127.0.0.1:55154")]
    [InlineData(" http://localhost:5000 ; http://[::1]:5001 ", "http://localhost:5000;http://[::1]:5001")]
    public void ListenUrlsDefaultAndTrim(string? configured, string expected) =>
        Assert.Equal(expected, ConnectorListenUrls.Resolve(configured));

    [Theory]
    [InlineData("https://127.0.0.1:5000")]
    [InlineData("http://192.168.1.2:5000")]
    [InlineData("http://127.0.0.1:5000/path")]
    [InlineData("http://user:secret@127.0.0.1:5000")]
    [InlineData("http://127.0.0.1:5000/?query=1")]
    [InlineData("http://127.0.0.1:5000;http://example.com")]
    [InlineData(";")]
    public void ListenUrlsRefuseAnythingButPlainLoopbackHttp(string configured) =>
        Assert.Throws<InvalidOperationException>(() => ConnectorListenUrls.Resolve(configured));
}
