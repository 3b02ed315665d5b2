/*
 * Unit tests that call the connector's rule code directly, without HTTP.
 * PduApiTransportProfiles.TryResolve turns instruction transports into a transport family and
 * physical-layer standard, and MdfCatalog picks the logical-link resource for that family. The UDS
 * and exact-prefix contracts check request layouts and positive responses byte by byte.
 * ModuleConnectionSession.ValidateRequest admits exchanges according to whether the link is
 * legacy. PduApiSessionProbe judges a whole recorded wire exchange and sorts its errors into
 * kinds. ConnectorModuleCapabilities.ReadOpenReply reads the capability contract from a module
 * open reply and rejects unknown versions and malformed fields.
 */
using System.Text.Json;
using ObdeTra.Connector;
using ObdeTra.Connector.Services;
using ObdeTra.Protocol;
using ObdeTra_Connector.Services;
using ObdeTra.Vdcore.Instructions;

public sealed class ModuleRuleTests
{
    [Theory]
    [InlineData("uds_can", null, null, "can", "ISO 11898-2")]
    [InlineData("uds_can", "low-speed fault-tolerant CAN", "ISO 11898-3", "can", "ISO 11898-3")]
    [InlineData("doip", null, null, "doip", "ISO 13400")]
    [InlineData("kwp2000_can_tp20", null, null, "vw_tp20", "VW TP2.0 over ISO 11898-2")]
    [InlineData("kwp2000_kline", null, null, "kwp2000_kline", "ISO 9141-2")]
    [InlineData("obd", "K-line", null, "obd_kline", "ISO 9141-2")]
    [InlineData(null, null, null, "can", "ISO 11898-2")]
    public void TransportProfilesResolve(string? protocol, string? layer, string? standard, string family, string physical)
    {
        // The five constructor arguments are protocol, a second value left null, layer, a fourth
        // value, and standard. In the last row every value is null, and the transport still
        // resolves to CAN on ISO 11898-2.
        Assert.True(PduApiTransportProfiles.TryResolve(new VdcoreInstructionTransport(protocol, null, layer, null, standard), out var profile, out var error));
        Assert.Null(error);
        Assert.Equal((family, physical), (profile.TransportFamily, profile.PhysicalLayerStandard));
    }

    [Fact]
    public void ABareObdDiagnosticStandardResolvesToObdCan()
    {
        // With only the fourth argument set to "OBD", the transport resolves to "obd_can". The CAN
        // family is used when nothing names K-line.
        Assert.True(PduApiTransportProfiles.TryResolve(new VdcoreInstructionTransport(null, null, null, "OBD", null), out var profile, out _));
        Assert.Equal("obd_can", profile.TransportFamily);
    }

    [Theory]
    [InlineData("uds_can", "DoIP", null, "conflicts")]
    [InlineData("doip", null, "ISO 9141-2", "conflicts")]
    [InlineData("j2534", null, null, "supports read-only UDS")]
    [InlineData(null, "J2534 passthru", null, "J1850 and J2534")]
    public void ContradictoryOrUnsupportedTransportsAreRefused(string? protocol, string? layer, string? standard, string message)
    {
        // TryResolve returns false with a message instead of throwing. The message says
        // "conflicts" when layer or standard contradicts the protocol, and names the unsupported
        // J1850/J2534 family in the other rows.
        Assert.False(PduApiTransportProfiles.TryResolve(new VdcoreInstructionTransport(protocol, null, layer, null, standard), out _, out var error));
        Assert.Contains(message, error);
    }

    [Theory]
    [InlineData("uds_can", null, "VAS6154_UDS_CAN1_HS_OBD6_14")]
    [InlineData("uds_can", "ISO 11898-3", "VAS6154_UDS_CAN2_LS_OBD1_9")]
    [InlineData("obd_can", null, "VAS6154_OBD_CAN1_HS_OBD6_14")]
    [InlineData("obd_kline", null, "VAS6154_OBD_KLINE1_OBD7_15")]
    [InlineData("kwp2000_kline", null, "VAS6154_KWP2000_KLINE1_OBD7")]
    [InlineData("kwp2000_can_tp20", null, "VAS6154_TP20_CAN1_HS_OBD6_14")]
    [InlineData("doip", null, "VAS6154_ISO_13400_ETH1_OBD3_11_12_13")]
    public void TheCatalogGivesEachTransportItsOwnResource(string protocol, string? standard, string resource)
    {
        // The catalog comes from the same MDF file the connector runtime uses, so resource names
        // match the close trace in ModuleConnectionTests.
        var catalog = MdfCatalog.Load(Path.Combine(ConnectorProcess.Checkout, "stubs", "pdu_stand_in.mdf.xml"));
        Assert.True(PduApiTransportProfiles.TryResolve(new VdcoreInstructionTransport(protocol, null, null, null, standard), out var profile, out _));
        Assert.Equal(resource, catalog.GetLogicalLinkResource(61540, profile)?.ShortName);
        // Module id 1 has no resources in this catalog, and a catalog loaded from a missing file
        // returns null instead of throwing.
        Assert.Null(catalog.GetLogicalLinkResource(1, profile));
        Assert.Null(MdfCatalog.Load("/nonexistent.xml").GetLogicalLinkResource(61540, profile));
    }

    [Theory]
    [InlineData("1101", null, true)]
    [InlineData("1106", null, false)]
    [InlineData("2812", null, false)]
    [InlineData("2312000004", null, true)]
    [InlineData("231200000400", null, false)]
    [InlineData("3D12000001AA", null, true)]
    [InlineData("3D12000002AA", null, false)]
    [InlineData("1101", "5101", true)]
    [InlineData("1101", "5102", false)]
    [InlineData("1101", "51", false)]
    public void UdsRequestsAreValidatedAgainstTheirServiceLayoutAndExpectedPrefix(string request, string? prefix, bool valid)
    {
        // Record.Exception captures any throw from ValidateRequest, so "valid" simply means
        // nothing was thrown.
        var bytes = Convert.FromHexString(request);
        var error = Record.Exception(() =>
        {
            // With the 0x12 format byte, 2312000004 reads a 2-byte address 0000 with size 04, and
            // one more byte makes it too long. 3D12000001AA declares one data byte and carries AA,
            // while size 02 with the same single byte fails. When a prefix is passed, 5101 matches
            // 1101, but 5102 and the 1-byte 51 do not.
            if (prefix is null) ConnectorModuleUdsContract.ValidateRequest(bytes);
            else ConnectorModuleUdsContract.ValidateRequest(bytes, Convert.FromHexString(prefix));
        });
        Assert.Equal(valid, error is null);
    }

    [Theory]
    [InlineData("1104", "510405", true)]
    [InlineData("1101", "510105", false)]
    [InlineData("2312000004", "6301020304", true)]
    [InlineData("2312000004", "63010203", false)]
    [InlineData("34001100FF", "742000FF", true)]
    [InlineData("34001100FF", "74200002", false)]
    public void UdsPositiveResponsesMatchTheirRequest(string request, string response, bool valid) =>
        Assert.Equal(valid, ConnectorModuleUdsContract.ValidatePositiveResponse(Convert.FromHexString(request), Convert.FromHexString(response)) is null);

    [Fact]
    public void ExactContractsBoundTheRequestAndMatchThePrefix()
    {
        // The response must start with the expected prefix. A 2-byte answer that diverges at its
        // second byte fails, and so does an empty request.
        Assert.Null(ConnectorModuleExactContract.ValidatePositiveResponse([0x22, 0xF1, 0x90], [0x62, 0xF1, 0x90, 0x41], [0x62, 0xF1]));
        Assert.NotNull(ConnectorModuleExactContract.ValidatePositiveResponse([0x22, 0xF1, 0x90], [0x62, 0xF2], [0x62, 0xF1]));
        Assert.NotNull(ConnectorModuleExactContract.ValidatePositiveResponse([], [0x62], [0x62]));
        // A request of 4097 bytes throws, one byte past the 4096 that the capability replies below
        // use as maximumRequestBytes.
        Assert.Throws<ArgumentException>(() => ConnectorModuleExactContract.ValidateRequest(new byte[4097], [0x62]));
    }

    [Theory]
    [InlineData("22F190", false, null)]
    [InlineData("22F19", false, "ArgumentException")]
    [InlineData("1A9B", false, "NotSupportedException")]
    [InlineData("1A9B", true, null)]
    [InlineData("18020000", true, null)]
    [InlineData("3E", false, "NotSupportedException")]
    [InlineData("3E", true, null)]
    [InlineData("1004", false, "NotSupportedException")]
    [InlineData("1106", false, "ArgumentException")]
    public void ExchangeAdmissionFollowsTheProtocolFamily(string hex, bool legacy, string? refusal)
    {
        // Only the exception's type name is compared. ArgumentException marks a malformed request,
        // such as an odd hex length or a bad sub-function. NotSupportedException marks a service
        // that is not admitted for that family, such as 1A9B, 3E or 1004 on UDS. A null result
        // means the request was accepted.
        var error = Record.Exception(() => ModuleConnectionSession.ValidateRequest(new ModuleConnectionExchangeRequest(1, hex), legacy));
        Assert.Equal(refusal, error?.GetType().Name);
    }

    /// <summary>
    /// Builds a PDU_IT_STATUS event for a handle with the given status value. All other event
    /// fields stay null.
    /// </summary>
    private static PduEventProbe Status(uint handle, uint status) =>
        new(0x1301, "PDU_IT_STATUS", handle, 0, status, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// The probe always uses handle 7, which matches the handle passed to Status. It is marked as
    /// having responses only when at least one response string is given.
    /// </summary>
    private static PduVehicleIdentityReadProbe Read(IReadOnlyList<PduEventProbe> events, params string[] responses) =>
        new("Module exchange", "", new PduApiCallResult(0, "0x00000000", "PDU_STATUS_NOERROR", true), 7, null,
            events, responses.Length > 0, responses, null, null, null);

    [Fact]
    public void ExchangesAreJudgedOnTheWholeWireExchange()
    {
        byte[] request = [0x22, 0xF1, 0x90];
        var finished = new[] { Status(7, 0x8012) };
        // Each case below varies only the response list or the event list: a pending response
        // followed by a negative answer is accepted, a pending response alone is not, a PDU after
        // the terminal answer is refused, and an empty event list counts as missing the deadline.
        Assert.Null(PduApiSessionProbe.ModuleExchangeError(request, Read(finished, "62 F1 90 41")));
        Assert.Null(PduApiSessionProbe.ModuleExchangeError(request, Read(finished, "7F 22 78", "7F 22 31")));
        Assert.Equal("The exchange ended with response-pending and no terminal response.",
            PduApiSessionProbe.ModuleExchangeError(request, Read(finished, "7F 22 78")));
        Assert.Equal("The positive response does not match this request.",
            PduApiSessionProbe.ModuleExchangeError(request, Read(finished, "62 F1 91 41")));
        Assert.Equal("A PDU followed the terminal diagnostic response.",
            PduApiSessionProbe.ModuleExchangeError(request, Read(finished, "62 F1 90 41", "62 F1 90 42")));
        Assert.Equal("The native primitive did not finish before its deadline.",
            PduApiSessionProbe.ModuleExchangeError(request, Read([], "62 F1 90 41")));
        // With expectedPrefix set, the answer is also checked against that exact prefix. "62 F1 90
        // 41" fails when F191 is expected.
        Assert.Equal("The positive response does not match the exact native response prefix and PDU bounds.",
            PduApiSessionProbe.ModuleExchangeError(request, Read(finished, "62 F1 90 41"), expectedPrefix: [0x62, 0xF1, 0x91]));
    }

    [Fact]
    public void ExchangeErrorsAreSortedIntoKinds()
    {
        var finished = new[] { Status(7, 0x8012) };
        Assert.Null(PduApiSessionProbe.ModuleExchangeErrorKind(Read(finished, "62 F1 90"), null));
        Assert.Equal("response", PduApiSessionProbe.ModuleExchangeErrorKind(Read(finished, "62 F1 91"), "The positive response does not match this request."));
        // An exchange with no events at all is a "transport" problem. An RX-timeout error event
        // placed before the finished status makes it "no-answer" instead.
        Assert.Equal("transport", PduApiSessionProbe.ModuleExchangeErrorKind(Read([]), "The native primitive did not finish before its deadline."));
        var timeout = new PduEventProbe(0x1302, "PDU_IT_ERROR", 7, 0, null, null, 0x0103, "PDU_ERR_EVT_RX_TIMEOUT", 0, null, null, null, null, null, null, null, null, null, null, null);
        Assert.Equal("no-answer", PduApiSessionProbe.ModuleExchangeErrorKind(Read([timeout, .. finished]), "D-PDU receive error: PDU_ERR_EVT_RX_TIMEOUT."));
    }

    [Fact]
    public void AClientReadsOnlyTheAdvertisedModuleContract()
    {
        // JsonSerializerOptions.Web writes camelCase names, which is the form ReadOpenReply
        // expects. A reply without capabilities reads as contract version 1 only when the link is
        // legacy, and the current UDS contract read as legacy is rejected.
        var current = JsonSerializer.SerializeToElement(new { capabilities = ConnectorModuleCapabilities.Current(false) }, JsonSerializerOptions.Web);
        Assert.Equal(ConnectorModuleCapabilities.Current(false).Services, ConnectorModuleCapabilities.ReadOpenReply(current, false).Services);
        Assert.Equal(1, ConnectorModuleCapabilities.ReadOpenReply(JsonSerializer.SerializeToElement(new { available = true }), true).ContractVersion);
        Assert.Throws<InvalidDataException>(() => ConnectorModuleCapabilities.ReadOpenReply(current, true));

        // Builds a UDS capability block with the version and services under test, keeping the
        // other fields at values that are accepted.
        JsonElement Reply(int version, params int[] services) => JsonSerializer.SerializeToElement(new
        {
            capabilities = new { contractVersion = version, protocolFamily = "uds", maximumRequestBytes = 4096, maximumResponseBytes = 4096, services },
        });
        // Version 2 with service 0x22 is accepted. Version 3, a duplicate 0x22, and 0x1A, which is
        // not admitted for UDS, each throw InvalidDataException.
        Assert.Equal([0x22], ConnectorModuleCapabilities.ReadOpenReply(Reply(2, 0x22), false).Services);
        Assert.Throws<InvalidDataException>(() => ConnectorModuleCapabilities.ReadOpenReply(Reply(3, 0x22), false));
        Assert.Throws<InvalidDataException>(() => ConnectorModuleCapabilities.ReadOpenReply(Reply(2, 0x22, 0x22), false));
        Assert.Throws<InvalidDataException>(() => ConnectorModuleCapabilities.ReadOpenReply(Reply(2, 0x1A), false));
        // A string version, a number as protocolFamily and an object as protocolFamily all surface
        // as InvalidDataException. In the $$ raw string, {{ and }} mark the hole for the malformed
        // text.
        foreach (var malformed in new[] { """{"contractVersion":"2"}""", """{"contractVersion":2,"protocolFamily":2}""", """{"contractVersion":2,"protocolFamily":{}}""" })
            Assert.Throws<InvalidDataException>(() => ConnectorModuleCapabilities.ReadOpenReply(JsonDocument.Parse($$"""{"capabilities":{{malformed}}}""").RootElement, false));
    }
}
