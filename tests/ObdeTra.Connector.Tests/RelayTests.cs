/*
 * Exercises the connector's relay against a shared running process. Pairing reads a key from the
 * relay descriptor, and that key header then authorizes pulses, dispatches and context-store
 * calls. DispatchAsync wraps an inner method, path and optional JSON body into a request frame,
 * posts it to the dispatch endpoint, and decodes the reply frame's base64 body so tests can check
 * both the inner status and the payload. Other tests call the route resolver, the open-id parser
 * and the context store directly. One test starts its own process so that flooding its seen
 * request ids leaves the shared process untouched.
 */
using System.Net;
using System.Text;
using System.Text.Json;

/// <summary>
/// Every class marked with the "relay" collection shares one SharedConnector instance, and xUnit
/// runs the tests in a collection one after another rather than in parallel.
/// </summary>
[CollectionDefinition("relay")]
public sealed class RelayCollection : ICollectionFixture<SharedConnector>
{
}

[Collection("relay")]
public sealed class RelayTests(SharedConnector shared)
{
    private readonly ConnectorProcess connector = shared.Connector;

    /// <summary>
    /// Pairing is only a read of the relay descriptor. The returned dictionary is passed as extra
    /// headers on later calls, and requests without it are refused with 403.
    /// </summary>
    internal static async Task<Dictionary<string, string>> PairAsync(ConnectorProcess connector)
    {
        var (_, relay) = await connector.GetAsync("/api/v1/relay");
        return new() { ["X-VDCore-Connector-Key"] = relay.GetProperty("key").GetString()! };
    }

    /// <summary>
    /// Returns the outer HTTP status, the reply frame and the decoded inner body. When the outer
    /// status is not 200, Frame holds the error JSON and Body is default, so callers check Status
    /// before reading Body. An empty inner body also yields default instead of a parse error. Clone
    /// keeps the element usable after the JsonDocument is gone.
    /// </summary>
    internal static async Task<(HttpStatusCode Status, JsonElement Frame, JsonElement Body)> DispatchAsync(
        ConnectorProcess connector, Dictionary<string, string> key, string id, string method, string path, object? body = null)
    {
        var frame = new
        {
            kind = "request",
            id,
            method,
            path,
            bodyBase64 = body is null ? null : Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(body)),
        };
        var (status, reply) = await connector.SendAsync(HttpMethod.Post, "/api/v1/relay/dispatch", frame, key);
        if (status != HttpStatusCode.OK)
            return (status, reply, default);
        var bytes = Convert.FromBase64String(reply.GetProperty("bodyBase64").GetString()!);
        return (status, reply, bytes.Length == 0 ? default : JsonDocument.Parse(bytes).RootElement.Clone());
    }

    [Fact]
    public async Task PairingGivesTheKeyThatPulsesAccept()
    {
        var (_, relay) = await connector.GetAsync("/api/v1/relay");
        Assert.Equal("vdcore.connector-relay/1", relay.GetProperty("schemaVersion").GetString());
        // Both ids are 32 lowercase hex characters, the same shape the route resolver demands for
        // module and adapter ids.
        Assert.Matches("^[0-9a-f]{32}$", relay.GetProperty("connectionId").GetString());
        Assert.Matches("^[0-9a-f]{32}$", relay.GetProperty("installationId").GetString());
        Assert.Equal(connector.Url, relay.GetProperty("endpoint").GetString());
        var key = new Dictionary<string, string> { ["X-VDCore-Connector-Key"] = relay.GetProperty("key").GetString()! };
        var pulse = await connector.SendAsync(HttpMethod.Post, "/api/v1/relay/pulse", headers: key);
        Assert.Equal("ready", pulse.Body.GetProperty("status").GetString());
        // Without the key header the pulse is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await connector.PostAsync("/api/v1/relay/pulse")).Status);
        // The wrong key keeps the length and every character after the fourth, so only a
        // comparison of the whole value rejects it.
        var wrong = new Dictionary<string, string> { ["X-VDCore-Connector-Key"] = "AAAA" + key["X-VDCore-Connector-Key"][4..] };
        Assert.Equal(HttpStatusCode.Forbidden, (await connector.SendAsync(HttpMethod.Post, "/api/v1/relay/pulse", headers: wrong)).Status);
    }

    [Fact]
    public async Task DispatchCarriesTheConnectorsOwnAnswerAndReplaysItsReceipt()
    {
        var key = await PairAsync(connector);
        var id = ConnectorProcess.NewId();
        var hello = await DispatchAsync(connector, key, id, "GET", "/api/v1/hello");
        Assert.Equal("response", hello.Frame.GetProperty("kind").GetString());
        Assert.Equal(200, hello.Frame.GetProperty("status").GetInt32());
        Assert.Equal("ObdeTra Connector", hello.Body.GetProperty("name").GetString());

        // Reusing a request id on the same route replays the stored reply body unchanged rather
        // than running the request again.
        var again = await DispatchAsync(connector, key, id, "GET", "/api/v1/hello");
        Assert.Equal(hello.Frame.GetProperty("bodyBase64").GetString(), again.Frame.GetProperty("bodyBase64").GetString());
        // The same id on a different path is a conflict, reported as inner status 409 inside an
        // outer 200.
        var other = await DispatchAsync(connector, key, id, "GET", "/api/v1/status");
        Assert.Equal(409, other.Frame.GetProperty("status").GetInt32());

        var selection = await DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", "/api/v1/vci/selection", new { });
        // An empty body still succeeds, and the selection reports mode "auto".
        Assert.Equal("auto", selection.Body.GetProperty("selection").GetProperty("mode").GetString());

        // A path outside the relay contract fails the whole dispatch with an outer 400, not an
        // inner status. The route theory below also rejects this monitor route.
        Assert.Equal(HttpStatusCode.BadRequest, (await DispatchAsync(connector, key, ConnectorProcess.NewId(), "GET", "/api/v1/vci/monitor")).Status);
        // Truncated JSON is sent straight through the HttpClient, with the key header added by
        // hand, and the dispatch must answer 400.
        using var malformed = new HttpRequestMessage(HttpMethod.Post, "/api/v1/relay/dispatch") { Content = new StringContent("{\"kind\":", Encoding.UTF8, "application/json") };
        malformed.Headers.Add("X-VDCore-Connector-Key", key["X-VDCore-Connector-Key"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await connector.Http.SendAsync(malformed)).StatusCode);
    }

    [Fact]
    public async Task ModuleAndAdapterRoutesAreReservedToTheirRelayOwner()
    {
        var key = await PairAsync(connector);
        // A freshly generated module id still gets 409, with a code saying the module belongs to
        // another transport owner.
        var exchange = await DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST",
            $"/api/v1/module/{ConnectorProcess.NewId()}/exchange", new { sequence = 1, requestHex = "22F190" });
        Assert.Equal(409, exchange.Frame.GetProperty("status").GetInt32());
        Assert.Equal("The module connection belongs to another transport owner.", exchange.Body.GetProperty("code").GetString());
        // Closing an adapter session the relay never opened is likewise 409.
        var close = await DispatchAsync(connector, key, ConnectorProcess.NewId(), "DELETE", $"/api/v1/adapter-sessions/{ConnectorProcess.NewId()}");
        Assert.Equal(409, close.Frame.GetProperty("status").GetInt32());

        var adapter = ConnectorProcess.NewId();
        // Two concurrent opens of the same adapter id race. Only one may win, so the sorted
        // statuses must be 200 then 409.
        var opens = await Task.WhenAll(
            DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", $"/api/v1/adapter-sessions/{adapter}"),
            DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", $"/api/v1/adapter-sessions/{adapter}"));
        Assert.Equal([200, 409], opens.Select(open => open.Frame.GetProperty("status").GetInt32()).Order());
        // The relay owns the session it opened, so it may close it.
        var owned = await DispatchAsync(connector, key, ConnectorProcess.NewId(), "DELETE", $"/api/v1/adapter-sessions/{adapter}");
        Assert.Equal(200, owned.Frame.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task SeenRequestIdsMakeRoomForNewOnes()
    {
        // A private process keeps this flood of ids out of the shared connector, and await using
        // disposes it at the end.
        await using var own = await ConnectorProcess.StartAsync();
        var key = await PairAsync(own);
        var module = ConnectorProcess.NewId();
        // 65536 / 256 gives 256 batches of 256 concurrent dispatches, so 65536 distinct request
        // ids in all. Inner statuses are not checked; the test only checks that a new id is still
        // accepted afterwards.
        for (var batch = 0; batch < 65536 / 256; batch++)
            await Task.WhenAll(Enumerable.Range(0, 256).Select(_ => DispatchAsync(own, key, ConnectorProcess.NewId(), "POST", $"/api/v1/module/{module}/close")));
        var hello = await DispatchAsync(own, key, ConnectorProcess.NewId(), "GET", "/api/v1/hello");
        Assert.Equal(200, hello.Frame.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task TheContextStoreCountsRevisionsDirectlyAndThroughDispatch()
    {
        var key = await PairAsync(connector);
        // The direct PUT and the dispatched PUT share one counter: sequence goes 1 then 2. Both
        // the dispatched and the direct GET then report revision 2 with the last value. The first
        // sequence of 1 assumes page-1 was not written earlier in this process.
        var first = await connector.SendAsync(HttpMethod.Put, "/api/v1/relay/context/page-1", new { value = new { step = 1 } }, key);
        Assert.Equal(1, first.Body.GetProperty("sequence").GetInt64());
        var second = await DispatchAsync(connector, key, ConnectorProcess.NewId(), "PUT", "/api/v1/relay/context/page-1", new { value = new { step = 2 } });
        Assert.Equal(2, second.Body.GetProperty("sequence").GetInt64());
        var read = await DispatchAsync(connector, key, ConnectorProcess.NewId(), "GET", "/api/v1/relay/context/page-1");
        Assert.Equal(2, read.Body.GetProperty("revision").GetInt64());
        Assert.Equal(2, read.Body.GetProperty("data").GetProperty("step").GetInt32());
        var (_, direct) = await connector.SendAsync(HttpMethod.Get, "/api/v1/relay/context/page-1", headers: key);
        Assert.Equal(2, direct.GetProperty("revision").GetInt64());

        // A key containing a dot is refused, while hyphen and underscore are accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await connector.SendAsync(HttpMethod.Put, "/api/v1/relay/context/page.1", new { value = 1 }, key)).Status);
        // The body needs a value property; a body with only another property is 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await connector.SendAsync(HttpMethod.Put, "/api/v1/relay/context/page-1", new { other = 1 }, key)).Status);
        // Context reads require the key as well.
        Assert.Equal(HttpStatusCode.Forbidden, (await connector.SendAsync(HttpMethod.Get, "/api/v1/relay/context/page-1")).Status);
    }

    [Fact]
    public void TheContextStoreHoldsItsLimits()
    {
        // Tests the store in-process, without HTTP.
        var store = new VdCore.Connector.ConnectorRelayContextStore();
        // Builds a JSON string of the given number of 'x' characters; its serialized form adds two
        // quote bytes.
        JsonElement Value(int bytes) => JsonDocument.Parse(JsonSerializer.Serialize(new string('x', bytes))).RootElement;
        // 2 * 1024 * 1024 = 2,097,152 characters plus quotes exceeds the limit for a single item.
        Assert.Throws<InvalidDataException>(() => store.Put("big", Value(2 * 1024 * 1024)));
        // Four items of 2,097,136 characters each are accepted, after which even a 64-character
        // fifth item is refused for lack of room.
        for (var index = 0; index < 4; index++)
            store.Put($"item-{index}", Value(2 * 1024 * 1024 - 16));
        Assert.Throws<InvalidDataException>(() => store.Put("item-4", Value(64)));
        // Overwriting item-0 with a tiny value returns revision 2 and frees its space. The loop
        // then fills keys up to item-31, 32 keys in all, and a 33rd key is refused.
        Assert.Equal(2, store.Put("item-0", Value(8)));
        for (var index = 4; index < 32; index++)
            store.Put($"item-{index}", Value(8));
        Assert.Throws<InvalidDataException>(() => store.Put("item-32", Value(8)));
    }

    /// <summary>
    /// Each case maps a method and path to an action name. Routes with an id in the path capture
    /// that id; fixed routes have a null resource.
    /// </summary>
    [Theory]
    [InlineData("GET", "/api/v1/status", "Passive", null)]
    [InlineData("POST", "/api/v1/vci/selection", "Selection", null)]
    [InlineData("POST", "/api/v1/module/open", "ModuleOpen", null)]
    [InlineData("POST", "/api/v1/module/0123456789abcdef0123456789abcdef/exchange", "ModuleExchange", "0123456789abcdef0123456789abcdef")]
    [InlineData("POST", "/api/v1/module/0123456789abcdef0123456789abcdef/close", "ModuleClose", "0123456789abcdef0123456789abcdef")]
    [InlineData("DELETE", "/api/v1/adapter-sessions/0123456789abcdef0123456789abcdef", "AdapterClose", "0123456789abcdef0123456789abcdef")]
    [InlineData("PUT", "/api/v1/relay/context/page_1", "Context", "page_1")]
    public void RoutesInTheContractResolve(string method, string path, string action, string? resource)
    {
        Assert.True(VdCore.Connector.ConnectorRelayRoutes.TryResolve(method, path, out var route));
        Assert.Equal(action, route.Action.ToString());
        Assert.Equal(resource, route.ResourceId);
    }

    /// <summary>
    /// Rejected in turn: the wrong method for a known path, a route outside the contract, uppercase
    /// hex ids, any query string, a percent-encoded dot (matching does not decode it), and PATCH.
    /// </summary>
    [Theory]
    [InlineData("POST", "/api/v1/status")]
    [InlineData("GET", "/api/v1/vci/monitor")]
    [InlineData("POST", "/api/v1/module/0123456789ABCDEF0123456789ABCDEF/exchange")]
    [InlineData("POST", "/api/v1/module/0123456789abcdef0123456789abcdef/exchange?x=1")]
    [InlineData("GET", "/api/v1/relay/context/page%2e1")]
    [InlineData("PATCH", "/api/v1/adapter-sessions/0123456789abcdef0123456789abcdef")]
    public void RoutesOutsideTheContractDoNot(string method, string path) =>
        Assert.False(VdCore.Connector.ConnectorRelayRoutes.TryResolve(method, path, out _));

    /// <summary>
    /// connectionId must be a 32-character lowercase hex string. adapterSessionId is optional, but
    /// if present it must be such a string, not a number. A top-level array fails.
    /// </summary>
    [Theory]
    [InlineData("{\"connectionId\":\"0123456789abcdef0123456789abcdef\"}", true, null)]
    [InlineData("{\"connectionId\":\"0123456789abcdef0123456789abcdef\",\"adapterSessionId\":\"fedcba9876543210fedcba9876543210\"}", true, "fedcba9876543210fedcba9876543210")]
    [InlineData("{\"connectionId\":\"0123456789abcdef0123456789abcdef\",\"adapterSessionId\":7}", false, null)]
    [InlineData("{\"connectionId\":\"not-an-id\"}", false, null)]
    [InlineData("[]", false, null)]
    public void OpenIdsAreExactTransportIdentifiers(string body, bool valid, string? adapter)
    {
        Assert.Equal(valid, VdCore.Connector.ConnectorRelayRoutes.TryGetOpenIds(Encoding.UTF8.GetBytes(body), out _, out var adapterId));
        // The adapter id is compared only when parsing succeeded.
        if (valid)
            Assert.Equal(adapter, adapterId);
    }
}
