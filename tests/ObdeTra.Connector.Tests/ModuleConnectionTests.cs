/*
 * Checks adapter sessions and module connections against the shared connector over HTTP. An
 * adapter session is opened with POST and closed with DELETE on /api/v1/adapter-sessions/{id}. A
 * module connection is opened with /api/v1/module/open and then used with numbered /exchange calls
 * until /close. Every test uses a fresh id from ConnectorProcess.NewId and closes what it opened
 * in a finally block, so the shared connector is left without open connections. The final test
 * starts its own connector with a trace file to check the order of native teardown calls when the
 * process is interrupted.
 */
using System.Net;
using System.Text.Json;
using ObdeTra.Protocol;

[Collection("connector")]
public sealed class ModuleConnectionTests(SharedConnector shared)
{
    private readonly ConnectorProcess connector = shared.Connector;

    /// <summary>
    /// Builds the open body for UDS on CAN. When no adapter lease is passed, adapterSessionId is
    /// null, and the tests show the open then succeeds without a session. RelayCleanupTests reuses
    /// this helper for relay dispatches.
    /// </summary>
    internal static object UdsOnCan(string id, uint request, uint response, string? adapter = null) => new
    {
        connectionId = id,
        requestCanId = request,
        responseCanId = response,
        adapterSessionId = adapter,
        transport = new { protocol = "uds_can" },
    };

    /// <summary>
    /// Exchange replies list each PDU as space-separated hex bytes, for example "62 F1 90 41".
    /// Removing the spaces lets the tests compare against compact strings such as "62F19041". The
    /// index selects a later PDU when the ECU answered more than once.
    /// </summary>
    internal static string Hex(JsonElement exchange, int index = 0) =>
        exchange.GetProperty("responseHex")[index].GetString()!.Replace(" ", "");

    [Fact]
    public async Task AnAdapterSessionOpensOnceAndClosesWithItsNativeTeardown()
    {
        var id = ConnectorProcess.NewId();
        var (status, opened) = await connector.PostAsync($"/api/v1/adapter-sessions/{id}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(opened.GetProperty("available").GetBoolean());
        // The second argument to Assert.True is the failure message, so a failing row names the
        // family that was missing from byFamily.
        foreach (var family in new[] { "uds_can", "doip", "kwp2000_can_tp20", "kwp2000_kline" })
            Assert.True(opened.GetProperty("byFamily").GetProperty(family).GetBoolean(), family);
        // Opening the same session id a second time is refused with 400. It does not return the
        // existing session.
        var (twice, again) = await connector.PostAsync($"/api/v1/adapter-sessions/{id}");
        Assert.Equal(HttpStatusCode.BadRequest, twice);
        Assert.Equal("The adapter session is already open.", again.GetProperty("error").GetString());

        // Closing reports each native teardown step with its own succeeded flag, and
        // adapterRetained false shows the adapter was released.
        var (closedStatus, closed) = await connector.SendAsync(HttpMethod.Delete, $"/api/v1/adapter-sessions/{id}");
        Assert.Equal(HttpStatusCode.OK, closedStatus);
        Assert.True(closed.GetProperty("ok").GetBoolean());
        Assert.False(closed.GetProperty("adapterRetained").GetBoolean());
        Assert.True(closed.GetProperty("moduleDisconnect").GetProperty("succeeded").GetBoolean());
        Assert.True(closed.GetProperty("destruct").GetProperty("succeeded").GetBoolean());
        // A second DELETE on a closed id gives 400, the same as the literal id "not-a-lease".
        Assert.Equal(HttpStatusCode.BadRequest, (await connector.SendAsync(HttpMethod.Delete, $"/api/v1/adapter-sessions/{id}")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await connector.PostAsync("/api/v1/adapter-sessions/not-a-lease")).Status);
    }

    /// <summary>
    /// Each row gives a label, an open body without connectionId, whether the link is legacy
    /// KWP2000, and the request to send. For example, 2016 and 2024 are 0x7E0 and 0x7E8, the 11-bit
    /// pair. The 29-bit row uses identifiers above 0x7FF. The KWP rows send 1A90 and expect 5A90,
    /// while the UDS rows send 22F190 and expect 62F190.
    /// </summary>
    public static TheoryData<string, string, bool, string> Transports => new()
    {
        { "UDS on CAN, 11-bit", """{"requestCanId":2016,"responseCanId":2024,"transport":{"protocol":"uds_can"}}""", false, "22F190" },
        { "UDS on CAN, 29-bit", """{"requestCanId":416944369,"responseCanId":416940304,"transport":{"protocol":"uds_can"}}""", false, "22F190" },
        { "UDS on DoIP", """{"transport":{"protocol":"doip"},"target":{"targetId":"4010","diagnosticAddress":"4010","name":"Gateway","logicalEcuAddress":16400,"logicalTesterAddress":3712,"logicalGatewayAddress":4112}}""", false, "22F190" },
        { "KWP2000 on K-line", """{"transport":{"protocol":"kwp2000_kline"},"target":{"targetId":"01","diagnosticAddress":"01","name":"Engine","targetAddress":1,"testerAddress":241}}""", true, "1A90" },
        { "KWP2000 on TP2.0", """{"transport":{"protocol":"kwp2000_can_tp20"},"target":{"targetId":"01","diagnosticAddress":"01","name":"Engine","targetAddress":1}}""", true, "1A90" },
    };

    [Theory]
    [MemberData(nameof(Transports))]
    public async Task AModuleConnectionOpensOnEachTransportAndReadsTheVin(string transport, string request, bool legacy, string readVin)
    {
        var id = ConnectorProcess.NewId();
        // The JSON is loaded into a dictionary so that each run can add its own connectionId
        // without rewriting the raw text in the data rows.
        var body = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(request)!;
        body["connectionId"] = JsonSerializer.SerializeToElement(id);
        var (status, reply) = await connector.PostAsync("/api/v1/module/open", body);
        // The reply is put into the failure message, so a failing transport shows the connector's
        // error text.
        Assert.True(status == HttpStatusCode.OK && reply.GetProperty("available").GetBoolean(), $"{transport}: {reply}");
        try
        {
            // The legacy flag tells ReadOpenReply which capability contract to expect, and the
            // protocol family must match: kwp for legacy links and uds for the others.
            var capabilities = ConnectorModuleCapabilities.ReadOpenReply(reply, legacy);
            Assert.Equal(legacy ? "kwp" : "uds", capabilities.ProtocolFamily);
            Assert.True(capabilities.Advertised);
            var (_, exchange) = await connector.PostAsync($"/api/v1/module/{id}/exchange", new { sequence = 1, requestHex = readVin });
            // The expected answer is the positive response prefix followed by the uppercase hex of
            // the ASCII VIN bytes that Convert.ToHexString produces.
            Assert.Equal((legacy ? "5A90" : "62F190") + Convert.ToHexString("ZZZSTANDN61540001"u8), Hex(exchange));
        }
        finally
        {
            await connector.PostAsync($"/api/v1/module/{id}/close");
        }
    }

    [Fact]
    public async Task ExchangesCarryTheEcusAnswersAndRefuseBadRequests()
    {
        var id = ConnectorProcess.NewId();
        await connector.PostAsync("/api/v1/module/open", UdsOnCan(id, 0x7E0, 0x7E8));
        try
        {
            var path = $"/api/v1/module/{id}/exchange";
            // After the write to F198 is acknowledged with 6EF198, a read of the same identifier
            // must return the bytes that were just written.
            var (_, write) = await connector.PostAsync(path, new { sequence = 1, requestHex = "2EF198A1B2C3D4E5F6" });
            Assert.Equal("6EF198", Hex(write));
            var (_, read) = await connector.PostAsync(path, new { sequence = 2, requestHex = "22F198" });
            Assert.Equal("62F198A1B2C3D4E5F6", Hex(read));
            // A negative response such as 7F2231 is passed back as a normal response PDU, and the
            // reply has no "error" property.
            var (_, unknown) = await connector.PostAsync(path, new { sequence = 3, requestHex = "221234" });
            Assert.Equal("7F2231", Hex(unknown));
            Assert.False(unknown.TryGetProperty("error", out _));
            // The routine produces two PDUs: a 7F3178 response-pending first, then the final
            // 71010203. That is why index 1 is read.
            var (_, routine) = await connector.PostAsync(path, new { sequence = 4, requestHex = "31010203" });
            Assert.Equal("7F3178", Hex(routine));
            Assert.Equal("71010203", Hex(routine, 1));

            // Sequence 4 was already used, so the repeat is refused. The sequence must rise for
            // each exchange on a connection.
            var stale = await connector.PostAsync(path, new { sequence = 4, requestHex = "3E00" });
            Assert.Equal("Exchange sequence is stale, repeated, or out of order.", stale.Body.GetProperty("error").GetString());
            // "G" is not a hex digit, so the request is refused with 400 before it reaches the
            // adapter.
            Assert.Equal(HttpStatusCode.BadRequest, (await connector.PostAsync(path, new { sequence = 5, requestHex = "22F19G" })).Status);
            // Service AA is outside the admitted set. The refusal message says it is not a
            // supported bootstrap request.
            var outside = await connector.PostAsync(path, new { sequence = 5, requestHex = "AA01" });
            Assert.Equal(HttpStatusCode.BadRequest, outside.Status);
            Assert.Contains("supported bootstrap request", outside.Body.GetProperty("error").GetString());
        }
        finally
        {
            await connector.PostAsync($"/api/v1/module/{id}/close");
        }
    }

    [Fact]
    public async Task CloseReturnsTheExecutionTraceAndAClosedIdAnswers404()
    {
        var id = ConnectorProcess.NewId();
        await connector.PostAsync("/api/v1/module/open", UdsOnCan(id, 0x7E0, 0x7E8));
        var (status, closed) = await connector.PostAsync($"/api/v1/module/{id}/close");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("executed", closed.GetProperty("status").GetString());
        var trace = closed.GetProperty("trace");
        // The UDS on CAN open at 0x7E0/0x7E8 was bound to this resource, and the trace reports it
        // by name.
        Assert.Equal("VAS6154_UDS_CAN1_HS_OBD6_14", trace.GetProperty("resourceShortName").GetString());
        Assert.True(trace.GetProperty("linkDisconnect").GetProperty("succeeded").GetBoolean());
        Assert.True(trace.GetProperty("destroyComLogicalLink").GetProperty("succeeded").GetBoolean());
        Assert.True(trace.GetProperty("destruct").GetProperty("succeeded").GetBoolean());
        // After close the id is unknown, so both close and exchange answer 404, not 400.
        Assert.Equal(HttpStatusCode.NotFound, (await connector.PostAsync($"/api/v1/module/{id}/close")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await connector.PostAsync($"/api/v1/module/{id}/exchange", new { sequence = 1, requestHex = "3E00" })).Status);
    }

    [Fact]
    public async Task WrongOpenRequestsAreRefusedWithTheCodesMessage()
    {
        // The same identifier used for request and response is refused outright with 400.
        var same = await connector.PostAsync("/api/v1/module/open", UdsOnCan(ConnectorProcess.NewId(), 0x7E0, 0x7E0));
        Assert.Equal(HttpStatusCode.BadRequest, same.Status);
        Assert.Equal("CAN links require an explicit matching-format physical request/response pair.", same.Body.GetProperty("error").GetString());

        // This DoIP target has an empty diagnosticAddress and no logicalEcuAddress. The reply is a
        // body with available false and errorKind "route-unavailable", not a refused request. The
        // HTTP status is not checked here.
        var doip = await connector.PostAsync("/api/v1/module/open", new
        {
            connectionId = ConnectorProcess.NewId(),
            transport = new { protocol = "doip" },
            target = new { targetId = "4010", diagnosticAddress = "", name = "Gateway" },
        });
        Assert.False(doip.Body.GetProperty("available").GetBoolean());
        Assert.Equal("route-unavailable", doip.Body.GetProperty("errorKind").GetString());
        Assert.StartsWith("DoIP requires an explicit native ECU logical address", doip.Body.GetProperty("error").GetString());

        // Naming an adapter session id that was never opened makes the module open fail with 400.
        var lease = await connector.PostAsync("/api/v1/module/open", UdsOnCan(ConnectorProcess.NewId(), 0x7E0, 0x7E8, ConnectorProcess.NewId()));
        Assert.Equal(HttpStatusCode.BadRequest, lease.Status);
        Assert.Equal("The adapter session has closed or was not opened.", lease.Body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task StoppingTheConnectorClosesItsModuleConnectionsAndTheAdapter()
    {
        // The PDU_STAND_IN_TRACE variable tells the runtime library of this separate connector to
        // write each native call and its result to the temp file.
        var trace = Path.GetTempFileName();
        await using var stopping = await ConnectorProcess.StartAsync(new Dictionary<string, string?> { ["PDU_STAND_IN_TRACE"] = trace });
        var adapter = ConnectorProcess.NewId();
        await stopping.PostAsync($"/api/v1/adapter-sessions/{adapter}");
        var (_, opened) = await stopping.PostAsync("/api/v1/module/open", UdsOnCan(ConnectorProcess.NewId(), 0x7E0, 0x7E8, adapter));
        Assert.True(opened.GetProperty("available").GetBoolean());
        // Interrupting the process must end with exit code 0 after it closes the module connection
        // and the adapter by itself.
        Assert.Equal(0, await stopping.InterruptAsync());
        // Teardown runs in the reverse order of setup: the link is disconnected and destroyed
        // first, then the module is disconnected, and the whole API is destructed last.
        Assert.Equal(
            ["PDUConstruct 0x0", "PDUModuleConnect 0x0", "PDUConnect 0x0", "PDUDisconnect 0x0", "PDUDestroyComLogicalLink 0x0", "PDUModuleDisconnect 0x0", "PDUDestruct 0x0"],
            File.ReadAllLines(trace));
    }
}
