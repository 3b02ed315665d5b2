/*
 * Checks relay cleanup against a connector in the "relay" collection. OpenThroughRelayAsync pairs
 * a relay and, through relay dispatches, opens an adapter lease and a module connection on it. The
 * tests then cancel a running dispatch, disconnect the relay while a slow exchange is in flight,
 * and let a separate connector time out a relay that stops sending its pulse.
 */
using System.Diagnostics;
using System.Net;

[Collection("relay")]
public sealed class RelayCleanupTests(SharedConnector shared)
{
    private readonly ConnectorProcess connector = shared.Connector;

    /// <summary>Opens an adapter lease and a module connection on it through the relay.</summary>
    internal static async Task<(Dictionary<string, string> Key, string Adapter, string Module)> OpenThroughRelayAsync(ConnectorProcess connector)
    {
        // The pairing returns the headers every later relay call must carry. Each dispatch gets
        // its own fresh request id, separate from the resource ids.
        var key = await RelayTests.PairAsync(connector);
        var adapter = ConnectorProcess.NewId();
        var module = ConnectorProcess.NewId();
        var lease = await RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", $"/api/v1/adapter-sessions/{adapter}");
        Assert.Equal(200, lease.Frame.GetProperty("status").GetInt32());
        var open = await RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", "/api/v1/module/open",
            ModuleConnectionTests.UdsOnCan(module, 0x7E0, 0x7E8, adapter));
        Assert.True(open.Body.GetProperty("available").GetBoolean(), open.Body.ToString());
        return (key, adapter, module);
    }

    [Fact]
    public async Task CancelStopsARunningDispatch()
    {
        var (key, adapter, module) = await OpenThroughRelayAsync(connector);
        var id = ConnectorProcess.NewId();
        // This exchange is started without being awaited, so it keeps running while cancel targets
        // its dispatch id. The 400 ms wait gives it time to begin.
        var running = RelayTests.DispatchAsync(connector, key, id, "POST", $"/api/v1/module/{module}/exchange", new { sequence = 1, requestHex = "31010203" });
        await Task.Delay(400);
        var (_, cancel) = await connector.SendAsync(HttpMethod.Post, $"/api/v1/relay/cancel/{id}", headers: key);
        Assert.True(cancel.GetProperty("canceled").GetBoolean());
        await running;
        var after = await RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", $"/api/v1/module/{module}/exchange", new { sequence = 2, requestHex = "3E00" });
        // After the cancel, the next exchange on this module connection is refused with 400.
        Assert.Equal(400, after.Frame.GetProperty("status").GetInt32());
        // Canceling an id that matches no dispatch returns canceled false, not an error status.
        var (_, unknown) = await connector.SendAsync(HttpMethod.Post, $"/api/v1/relay/cancel/{ConnectorProcess.NewId()}", headers: key);
        Assert.False(unknown.GetProperty("canceled").GetBoolean());

        // The module and adapter are closed explicitly because this relay stays paired on the
        // shared connector.
        await RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", $"/api/v1/module/{module}/close");
        var close = await RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "DELETE", $"/api/v1/adapter-sessions/{adapter}");
        Assert.True(close.Body.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task DisconnectClosesWhatTheRelayOpenedAndHoldsNewDispatchesMeanwhile()
    {
        var (key, adapter, module) = await OpenThroughRelayAsync(connector);
        var slow = RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "POST", $"/api/v1/module/{module}/exchange", new { sequence = 1, requestHex = "31010203" });
        await Task.Delay(500);
        // The disconnect is started while the slow exchange is still running and is awaited only
        // later. The 200 ms wait lets it begin before the next dispatch tries to get in.
        var disconnect = connector.SendAsync(HttpMethod.Post, "/api/v1/relay/disconnect", headers: key);
        await Task.Delay(200);
        var held = await RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "GET", "/api/v1/hello");
        // During cleanup, new dispatches are held off with 409 and this message in "code".
        Assert.Equal(409, held.Frame.GetProperty("status").GetInt32());
        Assert.Equal("Connector is finishing relay cleanup.", held.Body.GetProperty("code").GetString());

        var (status, closed) = await disconnect;
        await slow;
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("closed", closed.GetProperty("status").GetString());
        Assert.Equal(0, closed.GetProperty("activeModules").GetInt32());
        Assert.Equal(0, closed.GetProperty("activeAdapters").GetInt32());
        var receipts = closed.GetProperty("cleanupReceipts").EnumerateArray().ToArray();
        // The receipts show the module connection closed with POST before the adapter lease was
        // deleted, each with status 200.
        Assert.Equal([(module, "POST", 200), (adapter, "DELETE", 200)],
            receipts.Select(item => (item.GetProperty("resourceId").GetString(), item.GetProperty("method").GetString(), item.GetProperty("status").GetInt32())));
        // Once cleanup is finished, the same key can dispatch again.
        var hello = await RelayTests.DispatchAsync(connector, key, ConnectorProcess.NewId(), "GET", "/api/v1/hello");
        Assert.Equal(200, hello.Frame.GetProperty("status").GetInt32());
    }
}

public sealed class RelayLeaseTests
{
    [Fact]
    public async Task ARelayThatStopsPulsingForAMinuteIsDisconnected()
    {
        // This test uses its own connector, and the test itself sends no pulse after the opens.
        await using var connector = await ConnectorProcess.StartAsync();
        var clock = Stopwatch.StartNew();
        await RelayCleanupTests.OpenThroughRelayAsync(connector);
        var (_, audit) = await connector.GetAsync("/api/v1/vci/audit");
        Assert.True(audit.TryGetProperty("openedAdapter", out _));
        // Polls the audit once a second for up to 100 seconds, until the adapter opened through
        // the relay disappears.
        while (audit.TryGetProperty("openedAdapter", out _) && clock.Elapsed < TimeSpan.FromSeconds(100))
        {
            await Task.Delay(1000);
            (_, audit) = await connector.GetAsync("/api/v1/vci/audit");
        }
        Assert.False(audit.TryGetProperty("openedAdapter", out _));
        // The adapter must close no earlier than 55 seconds and within the 100-second limit, which
        // brackets a one-minute pulse timeout.
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(55), TimeSpan.FromSeconds(100));
    }
}
