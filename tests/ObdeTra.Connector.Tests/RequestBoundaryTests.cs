/*
 * Checks the connector's request boundary both over HTTP and through ConnectorHostBoundary's
 * static predicates. A non-loopback Host, a disallowed Origin or Sec-Fetch-Site of cross-site each
 * get 403. An allowed origin gets a CORS preflight answer that includes the private-network grant.
 * The theories fix exactly which host and origin strings pass.
 */
using System.Net;

[Collection("connector")]
public sealed class RequestBoundaryTests(SharedConnector shared)
{
    private readonly ConnectorProcess connector = shared.Connector;

    [Fact]
    public async Task RefusesForeignHostsOriginsAndCrossSiteRequests()
    {
        var host = await connector.SendAsync(HttpMethod.Get, "/api/v1/hello", headers: new Dictionary<string, string> { ["Host"] = "connector.example" });
        Assert.Equal(HttpStatusCode.Forbidden, host.Status);
        // The message names both the peer and the Host, though only the Host header differs here.
        Assert.Equal("Connector requires a loopback peer and Host.", host.Body.GetProperty("error").GetString());
        var origin = await connector.SendAsync(HttpMethod.Get, "/api/v1/hello", headers: new Dictionary<string, string> { ["Origin"] = "https://tellavan.com.example" });
        Assert.Equal(HttpStatusCode.Forbidden, origin.Status);
        var crossSite = await connector.SendAsync(HttpMethod.Get, "/api/v1/hello", headers: new Dictionary<string, string> { ["Sec-Fetch-Site"] = "cross-site" });
        Assert.Equal(HttpStatusCode.Forbidden, crossSite.Status);
    }

    [Fact]
    public async Task AnAllowedOriginGetsCorsAndThePrivateNetworkGrant()
    {
        // A preflight asking for private-network access must echo the exact origin and answer
        // "true" for the private-network header.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/v1/vci/selection");
        preflight.Headers.Add("Origin", "https://tellavan.com");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        preflight.Headers.Add("Access-Control-Request-Private-Network", "true");
        using var reply = await connector.Http.SendAsync(preflight);
        Assert.Equal("https://tellavan.com", reply.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", reply.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

        // A localhost origin with a port passes on an ordinary request.
        var local = await connector.SendAsync(HttpMethod.Get, "/api/v1/hello", headers: new Dictionary<string, string> { ["Origin"] = "http://localhost:3000" });
        Assert.Equal(HttpStatusCode.OK, local.Status);
    }

    [Fact]
    public async Task LegacyBundleExecutionIsGone()
    {
        // The old execute route answers 410 Gone with a code, not 404.
        var (status, body) = await connector.PostAsync("/api/v1/session/execute");
        Assert.Equal(HttpStatusCode.Gone, status);
        Assert.Equal("legacy-workflow-unavailable", body.GetProperty("code").GetString());
    }

    [Theory]
    [InlineData("localhost", true)]
    [InlineData("127.0.0.2", true)]
    [InlineData("[::1]", true)]
    [InlineData("127.1", false)]
    [InlineData("0.0.0.0", false)]
    [InlineData("tellavan.com", false)]
    public void LoopbackHosts(string host, bool loopback) =>
        Assert.Equal(loopback, ConnectorHostBoundary.IsLoopbackHost(host));

    /// <summary>
    /// Host comparison ignores case. The public domain must use https, while a loopback IP may use
    /// http with a port. A trailing slash, userinfo, the file scheme and the empty string all fail.
    /// </summary>
    [Theory]
    [InlineData("https://tellavan.com", true)]
    [InlineData("https://WWW.tellavan.com", true)]
    [InlineData("http://127.0.0.1:8080", true)]
    [InlineData("http://tellavan.com", false)]
    [InlineData("http://127.0.0.1:8080/", false)]
    [InlineData("http://user@localhost", false)]
    [InlineData("file://localhost", false)]
    [InlineData("", false)]
    public void AllowedOrigins(string origin, bool allowed) =>
        Assert.Equal(allowed, ConnectorHostBoundary.IsAllowedOrigin(origin));
}
