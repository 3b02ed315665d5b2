/*
 * Drives a running connector through its HTTP API to check the PDU runtime inventory, the vehicle
 * monitor, adapter selection and the audit view, and also calls ConnectorInventory directly for
 * module description files and root files. Most tests share one connector, so the selection state
 * carries over from one test to the next. For that reason every test that sets a manual selection
 * puts it back to automatic in a finally block. Tests that need different settings or environment
 * start their own connector with ConnectorProcess.StartAsync and dispose it with await using.
 */
using System.Net;
using System.Text.Json;

/// <summary>
/// Every class in the "connector" collection uses the same SharedConnector instance, so these tests
/// see each other's adapter sessions and selection changes.
/// </summary>
[Collection("connector")]
public sealed class InventoryTests(SharedConnector shared)
{
    private readonly ConnectorProcess connector = shared.Connector;

    [Fact]
    public async Task StatusListsTheStandInRuntimeWithoutTouchingTheAdapter()
    {
        var (status, body) = await connector.GetAsync("/api/v1/status");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(connector.Url, body.GetProperty("listenUrl").GetString());
        // Assert.Single fails unless the configured root file lists exactly one runtime.
        var runtime = Assert.Single(body.GetProperty("pduRuntimes").EnumerateArray());
        Assert.True(runtime.GetProperty("exists").GetBoolean());
        // The library path is checked against the built file under stubs/build in the checkout, so
        // these tests need that build output to exist.
        Assert.Equal(Path.Combine(ConnectorProcess.Checkout, "stubs", "build", "libpdu_stand_in.so"), runtime.GetProperty("libraryPath").GetString());
        Assert.Equal("VAS6154_STAND_IN", runtime.GetProperty("module").GetProperty("moduleTypes")[0].GetString());
        Assert.Equal(7, runtime.GetProperty("module").GetProperty("resourceCount").GetInt32());
        Assert.True(runtime.GetProperty("loadProbe").GetProperty("loaded").GetBoolean());
        Assert.Equal(20, runtime.GetProperty("loadProbe").GetProperty("exportsFound").GetArrayLength());
        var capabilities = body.GetProperty("capabilities");
        Assert.True(capabilities.GetProperty("uds").GetBoolean());
        Assert.True(capabilities.GetProperty("doIp").GetBoolean());
        Assert.False(capabilities.GetProperty("canFd").GetBoolean());
        Assert.False(capabilities.GetProperty("vnciManager").GetBoolean());
        // The status call reports the vehicle monitor as "not_read". This is how the test shows
        // that listing status does not query the adapter.
        Assert.Equal("not_read", body.GetProperty("vehicleMonitor").GetProperty("status").GetString());
    }

    [Fact]
    public async Task AMissingRootFileIsANoteNotAFailure()
    {
        // A separate connector gets a root setting that points to a file that does not exist, so
        // the shared connector's configuration is not changed.
        await using var missing = await ConnectorProcess.StartAsync(new Dictionary<string, string?>
        {
            [ConnectorInventory.PduRootSetting] = "/nonexistent/pdu-root.xml",
        });
        var (status, body) = await missing.GetAsync("/api/v1/status");
        Assert.Equal(HttpStatusCode.OK, status);
        // A missing root file still gives HTTP 200 with an empty runtime list. The problem is
        // reported as a note that names the path.
        Assert.Equal(0, body.GetProperty("pduRuntimes").GetArrayLength());
        Assert.Contains(body.GetProperty("notes").EnumerateArray(), note => note.GetString()!.Contains("/nonexistent/pdu-root.xml"));
        var (_, monitor) = await missing.GetAsync("/api/v1/vci/monitor");
        // With no runtime loaded, the monitor endpoint reports "pdu_runtime_unavailable" instead
        // of failing.
        Assert.Equal("pdu_runtime_unavailable", monitor.GetProperty("vehicleMonitor").GetProperty("status").GetString());
    }

    [Fact]
    public async Task TheMonitorReadsTheVoltageAndIgnitionTheVciReports()
    {
        // These environment variables set what the runtime library reports. A battery value of
        // 13800 mV should come back as the decimal 13.8, and ignition "0" should come back as
        // "off".
        await using var vehicle = await ConnectorProcess.StartAsync(new Dictionary<string, string?>
        {
            ["PDU_STAND_IN_VBATT_MV"] = "13800",
            ["PDU_STAND_IN_IGNITION"] = "0",
        });
        var (_, body) = await vehicle.GetAsync("/api/v1/vci/monitor");
        var monitor = body.GetProperty("vehicleMonitor");
        Assert.Equal("voltage_present", monitor.GetProperty("status").GetString());
        Assert.Equal(13.8m, monitor.GetProperty("voltage").GetProperty("value").GetDecimal());
        Assert.Equal("off", monitor.GetProperty("ignition").GetProperty("state").GetString());
    }

    [Fact]
    public async Task SelectionIsAutomaticThenManualThenAutomaticAgain()
    {
        // This assumes the selection starts in "auto", which only holds because every other test
        // resets the selection before it finishes.
        var (_, first) = await connector.GetAsync("/api/v1/vci/selection");
        Assert.Equal("auto", first.GetProperty("selection").GetProperty("mode").GetString());
        Assert.Equal("auto", first.GetProperty("selection").GetProperty("status").GetString());
        // The leading and trailing spaces around the serial are trimmed before it is stored, as
        // the next assertion on "6154STANDIN01" shows.
        var (_, manual) = await connector.PostAsync("/api/v1/vci/selection", new { serialNumber = " 6154STANDIN01 " });
        Assert.Equal("manual", manual.GetProperty("selection").GetProperty("mode").GetString());
        Assert.Equal("6154STANDIN01", manual.GetProperty("selection").GetProperty("serialNumber").GetString());
        Assert.Equal("missing", manual.GetProperty("selection").GetProperty("status").GetString());
        var (_, read) = await connector.GetAsync("/api/v1/vci/selection");
        Assert.Equal("manual", read.GetProperty("selection").GetProperty("mode").GetString());
        // A displayName made only of spaces counts as no choice at all, so the selection goes back
        // to "auto".
        var (_, back) = await connector.PostAsync("/api/v1/vci/selection", new { displayName = "  " });
        Assert.Equal("auto", back.GetProperty("selection").GetProperty("mode").GetString());
    }

    [Fact]
    public async Task TheAuditShowsTheSelectionAndTheOpenedAdapter()
    {
        await connector.PostAsync("/api/v1/vci/selection", new { serialNumber = "6154STANDIN01" });
        var adapter = ConnectorProcess.NewId();
        try
        {
            // Opening the adapter while the manual selection is active is what makes the audit
            // record selectionAtOpen and the vendor module name that contains the serial.
            Assert.Equal(HttpStatusCode.OK, (await connector.PostAsync($"/api/v1/adapter-sessions/{adapter}")).Status);
            var (_, audit) = await connector.GetAsync("/api/v1/vci/audit");
            Assert.Equal("manual", audit.GetProperty("selection").GetProperty("mode").GetString());
            var opened = audit.GetProperty("openedAdapter");
            Assert.Equal("VAS6154 stand-in SN 6154STANDIN01", opened.GetProperty("vendorModuleName").GetString());
            Assert.Equal("PDU_STAND_IN", opened.GetProperty("runtimeShortName").GetString());
            Assert.Equal("6154STANDIN01", opened.GetProperty("selectionAtOpen").GetProperty("serialNumber").GetString());
        }
        finally
        {
            // The cleanup order matters: the adapter is deleted first, then an empty selection
            // body restores auto mode. This way later tests on the shared connector start from a
            // clean state even if an assertion above failed.
            await connector.SendAsync(HttpMethod.Delete, $"/api/v1/adapter-sessions/{adapter}");
            await connector.PostAsync("/api/v1/vci/selection", new { });
        }
        var (_, closed) = await connector.GetAsync("/api/v1/vci/audit");
        // Once the adapter is closed, the audit leaves out the openedAdapter property altogether
        // instead of setting it to null.
        Assert.False(closed.TryGetProperty("openedAdapter", out _));
    }

    [Fact]
    public async Task AManualSelectionThatMatchesNoModuleFailsTheAdapterOpen()
    {
        // A serial that no module reports does not fail when it is selected. The failure only
        // shows up later, as a 400 with a fixed message when the adapter is opened.
        await connector.PostAsync("/api/v1/vci/selection", new { serialNumber = "NOT-ON-THIS-BUS" });
        try
        {
            var (status, body) = await connector.PostAsync($"/api/v1/adapter-sessions/{ConnectorProcess.NewId()}");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("No matching D-PDU adapter was found.", body.GetProperty("error").GetString());
        }
        finally
        {
            await connector.PostAsync("/api/v1/vci/selection", new { });
        }
    }

    [Fact]
    public void ModuleDescriptionsGiveTheirFlagsAndABadFileAParseError()
    {
        // ReadModuleDescription is called directly on the checked-in MDF file, without a running
        // connector.
        var module = ConnectorInventory.ReadModuleDescription(Path.Combine(ConnectorProcess.Checkout, "stubs", "pdu_stand_in.mdf.xml"));
        Assert.Null(module.ParseError);
        Assert.Equal("ObdeTra stand-in (no hardware)", module.Supplier);
        Assert.True(module.HasUds && module.HasDoIp);
        Assert.False(module.HasCanFd || module.HasJ2534);

        // Both truncated XML and a path that does not exist come back as a description with
        // ParseError set, not as an exception.
        var bad = Path.GetTempFileName();
        File.WriteAllText(bad, "<MVCI_MODULE_DESCRIPTION><RESOURCE>");
        Assert.NotNull(ConnectorInventory.ReadModuleDescription(bad).ParseError);
        Assert.NotNull(ConnectorInventory.ReadModuleDescription(bad + ".missing").ParseError);
    }

    [Fact]
    public void RootFileUrisAreReadFromItsOwnFolder()
    {
        var folder = Directory.CreateTempSubdirectory("pdu-root-").FullName;
        var root = Path.Combine(folder, "root.xml");
        // The first runtime entry has a relative URI and the second an absolute file URI. The
        // absolute one points at root.xml itself only because that file is known to exist.
        File.WriteAllText(root, $"""
            <MVCI_PDU_API_ROOT>
              <MVCI_PDU_API><SHORT_NAME>RELATIVE</SHORT_NAME><LIBRARY_FILE URI="lib/missing.so"/></MVCI_PDU_API>
              <MVCI_PDU_API><SHORT_NAME>ABSOLUTE</SHORT_NAME><LIBRARY_FILE URI="{new Uri(root).AbsoluteUri}"/></MVCI_PDU_API>
            </MVCI_PDU_API_ROOT>
            """);
        // DiscoverRuntimes reads the root path from the process environment, so the previous value
        // is saved and restored in the finally block.
        var previous = Environment.GetEnvironmentVariable(ConnectorInventory.PduRootSetting);
        Environment.SetEnvironmentVariable(ConnectorInventory.PduRootSetting, root);
        try
        {
            var notes = new List<string>();
            var runtimes = ConnectorInventory.DiscoverRuntimes(notes, out var used);
            Assert.Equal(root, used);
            // The relative URI "lib/missing.so" is resolved against the root file's own folder,
            // not against the working directory.
            Assert.Equal(Path.Combine(folder, "lib", "missing.so"), runtimes[0].LibraryPath);
            Assert.False(runtimes[0].Exists);
            Assert.False(runtimes[0].LoadProbe.FileExists);
            Assert.Equal(root, runtimes[1].LibraryPath);
            // A library that is missing is still listed, with Exists false, and it also adds a
            // note naming the runtime's short name.
            Assert.Contains(notes, note => note.Contains("RELATIVE") && note.Contains("does not exist"));
        }
        finally
        {
            // Restoring a previous value of null removes the variable again.
            Environment.SetEnvironmentVariable(ConnectorInventory.PduRootSetting, previous);
        }
    }
}
