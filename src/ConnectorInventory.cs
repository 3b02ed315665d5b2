/*
 * Finds the diagnostic adapter software and hardware on this machine and assembles the Connector's
 * status from it. DiscoverRuntimes reads the D-PDU root description file and turns each listed
 * runtime into a PduRuntime by parsing its module and cable description files and test-loading its
 * library. FindRockway scans the Program Files folders, and ReadInterfaces filters the operating
 * system's network interfaces by VCI terms. The active VCI is a manual selection held under a
 * lock, or else the first reported interface. The session-opening methods rediscover runtimes on
 * each call and hand them, with the current active VCI, to PduApiSessionProbe.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

/// <summary>
/// What the Connector finds on this machine: the installed D-PDU runtimes, a Rockway
/// VNCI manager, the VCI interfaces the operating system reports, and the active VCI.
/// </summary>
internal sealed class ConnectorInventory
{
    /// <summary>Off Windows, names the ISO 22900-2 root description file (on Windows the registry does).</summary>
    internal const string PduRootSetting = "OBDETRA_CONNECTOR_PDU_ROOT";

    /// <summary>
    /// ProbeLoad looks up each of these entry points by name and reports the ones the library
    /// exports; a library that loads but lacks some of them still counts as loaded.
    /// </summary>
    private static readonly string[] PduExports =
    [
        "PDUConstruct", "PDUDestruct", "PDUGetModuleIds", "PDUGetResourceIds", "PDUDestroyItem",
        "PDUModuleConnect", "PDUModuleDisconnect", "PDUGetStatus", "PDUCreateComLogicalLink",
        "PDUDestroyComLogicalLink", "PDUConnect", "PDUDisconnect", "PDUStartComPrimitive",
        "PDUCancelComPrimitive", "PDUIoCtl", "PDUGetEventItem", "PDUGetComParam", "PDUSetComParam",
        "PDUGetUniqueRespIdTable", "PDUSetUniqueRespIdTable",
    ];

    /// <summary>
    /// Matched case-insensitively as substrings of an interface's name or description, and one hit
    /// is enough; the spaced form is listed separately because the match is literal.
    /// </summary>
    private static readonly string[] VciTerms = ["VCI", "VNCI", "VAS6154", "VAS 6154"];

    private readonly IServer server;
    /// <summary>
    /// Fed by BuildStatusAsync through ObserveInventory and read by BuildVciAuditSnapshot.
    /// </summary>
    private readonly ConnectorVciAuditState audit = new();
    /// <summary>
    /// Guards manual and updatedAt together, so a reader never pairs one selection with the
    /// timestamp of another.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Null means automatic selection.
    /// </summary>
    private ActiveVciSelectionRequest? manual;
    /// <summary>
    /// Starts at construction time and changes only in SelectActiveVci, including when a selection
    /// is cleared.
    /// </summary>
    private DateTimeOffset updatedAt = DateTimeOffset.Now;

    public ConnectorInventory(IServer server) => this.server = server;

    /// <summary>
    /// Reads the interface list once and reuses it for the active VCI, the audit and the device
    /// candidates, so all three agree. When monitor is false the adapter is not touched and a
    /// placeholder reading is returned instead.
    /// </summary>
    internal async Task<ConnectorStatus> BuildStatusAsync(bool monitor)
    {
        var notes = new List<string>();
        var runtimes = DiscoverRuntimes(notes, out var rootFile);
        var rockway = FindRockway(rootFile);
        if (!rockway.Present)
            notes.Add("No Rockway VNCI manager installation was found.");
        var interfaces = ReadInterfaces();
        if (interfaces.Count == 0)
            notes.Add("The operating system reports no VCI network interface.");
        var active = CurrentActiveVci(interfaces);
        audit.ObserveInventory(active, interfaces, DateTimeOffset.UtcNow);
        var vehicle = monitor
            ? await PduApiSessionProbe.ProbeVehicleMonitorAsync(runtimes, active)
            : new VehicleMonitor(DateTimeOffset.Now, "not_read", "connector status", null, null, null, null,
                "The status does not touch the adapter; GET /api/v1/vci/monitor reads battery voltage and ignition.");
        return new ConnectorStatus(
            "ObdeTra Connector",
            ThisAssembly.Version,
            DateTimeOffset.Now,
            Environment.MachineName,
            RuntimeInformation.ProcessArchitecture.ToString(),
            RuntimeInformation.OSDescription,
            server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "",
            rockway,
            runtimes,
            interfaces,
            interfaces.Select(item => new DeviceCandidate(item.DisplayName, item.NetworkAdapters[0].Name,
                item.Manufacturer, item.Status, item.ClassName, item.InstanceId, item.DriverName)).ToArray(),
            new CapabilitySummary(
                runtimes.Any(item => item.Module.HasUds),
                runtimes.Any(item => item.Module.HasDoIp),
                runtimes.Any(item => item.Module.HasCanFd),
                runtimes.Any(item => item.Module.HasJ2534),
                rockway.Present),
            active,
            vehicle,
            notes);
    }

    /// <summary>
    /// Reads the interfaces anew, so the snapshot can differ from the last status.
    /// </summary>
    internal ConnectorVciAuditSnapshot BuildVciAuditSnapshot() =>
        audit.Snapshot(CurrentActiveVci(), PduApiSessionProbe.CurrentOpenedAdapterAudit(), DateTimeOffset.UtcNow);

    internal ActiveVciSelectionStatus CurrentActiveVci() => CurrentActiveVci(ReadInterfaces());

    /// <summary>
    /// Blank or whitespace fields become null and the rest are trimmed. For example, a request with
    /// DisplayName "  VAS6154  " and every other field "" stores a selection holding only
    /// "VAS6154". The returned status is computed after the lock is released, from a fresh
    /// interface read.
    /// </summary>
    internal ActiveVciSelectionStatus SelectActiveVci(ActiveVciSelectionRequest request)
    {
        static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        var chosen = new ActiveVciSelectionRequest(Clean(request.SelectionId), Clean(request.DisplayName),
            Clean(request.SerialNumber), Clean(request.InstanceId), Clean(request.IpAddress));
        lock (gate)
        {
            // A request that names no VCI returns to automatic selection.
            manual = chosen is (null, null, null, null, null) ? null : chosen;
            updatedAt = DateTimeOffset.Now;
        }
        return CurrentActiveVci();
    }

    /// <summary>
    /// Runtimes are rediscovered with a throwaway notes list, so a changed root file takes effect
    /// on the next call and discovery notes are dropped.
    /// </summary>
    internal Task<SharedSessionTransportResolution> OpenAdapterSessionAsync(string id, CancellationToken token) =>
        PduApiSessionProbe.OpenAdapterSessionAsync(DiscoverRuntimes([], out _), id, CurrentActiveVci(), token);

    internal Task<ModuleConnectionSession> OpenModuleConnectionAsync(ModuleConnectionOpenRequest request, CancellationToken token) =>
        PduApiSessionProbe.OpenModuleConnectionAsync(DiscoverRuntimes([], out _), request, CurrentActiveVci(), token);

    /// <summary>
    /// A manual selection always wins, even when no reported interface matches it; its status is
    /// then "missing". Without one, the first interface supplies the details, including its first
    /// IPv4 address or null. With no interface at all, the status is "auto" and carries no device
    /// details.
    /// </summary>
    private ActiveVciSelectionStatus CurrentActiveVci(IReadOnlyList<InterfaceDetail> interfaces)
    {
        lock (gate)
        {
            if (manual is { } chosen)
            {
                var found = interfaces.Any(item => Matches(item, chosen));
                return new ActiveVciSelectionStatus("manual", chosen.SelectionId, chosen.DisplayName,
                    chosen.SerialNumber, chosen.InstanceId, chosen.IpAddress, found ? "selected" : "missing",
                    found
                        ? "The operating system reports the selected VCI."
                        : "The operating system does not report the selected VCI; D-PDU modules are matched against the selection.",
                    updatedAt);
            }
            var first = interfaces.FirstOrDefault();
            return first is null
                ? new ActiveVciSelectionStatus("auto", null, null, null, null, null, "auto",
                    "Automatic selection: the first VAS6154 module of the D-PDU runtime.", updatedAt)
                : new ActiveVciSelectionStatus("auto", null, first.DisplayName, first.SerialNumber, first.InstanceId,
                    first.NetworkAdapters.SelectMany(item => item.Ipv4Addresses).FirstOrDefault(), "auto_device",
                    "Automatic selection: the first VCI the operating system reports.", updatedAt);
        }
    }

    /// <summary>
    /// Any single matching field is enough. Same requires a non-null left value, and a null right
    /// value never equals it, so fields absent on either side never match. The IP comparison is
    /// textual and case-insensitive.
    /// </summary>
    private static bool Matches(InterfaceDetail item, ActiveVciSelectionRequest chosen) =>
        Same(item.InstanceId, chosen.InstanceId) || Same(item.SerialNumber, chosen.SerialNumber) ||
        Same(item.DisplayName, chosen.DisplayName) ||
        item.NetworkAdapters.Any(adapter => adapter.Ipv4Addresses.Concat(adapter.Ipv6Addresses)
            .Any(address => Same(address, chosen.IpAddress)));

    private static bool Same(string? left, string? right) =>
        left is not null && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an empty list and adds a note when no root file is named or it cannot be read. A
    /// blank name sets rootFile to null, while an unreadable file keeps its path in rootFile.
    /// </summary>
    internal static IReadOnlyList<PduRuntime> DiscoverRuntimes(List<string> notes, out string? rootFile)
    {
        string source;
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\D-PDU API");
            rootFile = key?.GetValue("Root File") as string;
            source = @"registry HKLM\SOFTWARE\D-PDU API";
        }
        else
        {
            rootFile = Environment.GetEnvironmentVariable(PduRootSetting);
            source = "setting " + PduRootSetting;
        }
        if (string.IsNullOrWhiteSpace(rootFile))
        {
            notes.Add($"No D-PDU root description file is named ({source}).");
            rootFile = null;
            return [];
        }
        XDocument root;
        try
        {
            root = XDocument.Load(rootFile);
        }
        catch (Exception error) when (error is IOException or XmlException or UnauthorizedAccessException)
        {
            notes.Add($"The D-PDU root description file {rootFile} ({source}) could not be read: {error.Message}");
            return [];
        }
        // Relative URIs in the root file resolve against its directory. GetFullPath comes first so
        // that a bare relative file name still yields a directory.
        var folder = Path.GetDirectoryName(Path.GetFullPath(rootFile))!;
        var origin = $"{source}: {rootFile}";
        // Every element whose local name is MVCI_PDU_API counts, at any depth and in any
        // namespace.
        var runtimes = root.Descendants()
            .Where(item => item.Name.LocalName == "MVCI_PDU_API")
            .Select(item => ReadRuntime(item, folder, origin))
            .ToArray();
        if (runtimes.Length == 0)
            notes.Add($"The D-PDU root description file {rootFile} lists no D-PDU API.");
        // A missing library only adds a note; the runtime is still returned with Exists false.
        foreach (var runtime in runtimes.Where(item => !item.Exists))
            notes.Add($"D-PDU runtime {runtime.ShortName}: library {runtime.LibraryPath} does not exist.");
        return runtimes;
    }

    private static PduRuntime ReadRuntime(XElement api, string folder, string source)
    {
        XElement? Child(string name) => api.Elements().FirstOrDefault(item => item.Name.LocalName == name);
        string Text(string name) => Child(name)?.Value.Trim() ?? "";
        string FilePath(string name) => Child(name)?.Attribute("URI")?.Value is { Length: > 0 } uri
            ? Uri.TryCreate(uri, UriKind.Absolute, out var absolute) && absolute.IsFile
                ? absolute.LocalPath
                : Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri)))
            : "";
        var library = FilePath("LIBRARY_FILE");
        var module = FilePath("MODULE_DESCRIPTION_FILE");
        var cable = FilePath("CABLE_DESCRIPTION_FILE");
        // An empty library path fails File.Exists, which leaves the version empty and makes
        // ProbeLoad report a missing file.
        var exists = File.Exists(library);
        return new PduRuntime(
            Text("SHORT_NAME"),
            Text("DESCRIPTION"),
            Text("SUPPLIER_NAME"),
            library,
            module,
            cable,
            exists,
            exists ? FileVersionInfo.GetVersionInfo(library).FileVersion ?? "" : "",
            source,
            ReadModuleDescription(module),
            ReadCableDescription(cable),
            ProbeLoad(library));
    }

    /// <summary>
    /// An empty or bad path makes XDocument.Load throw, and the catch then returns an empty
    /// description that carries the error message. The capability flags come only from the
    /// normalized text of BUSTYPE, PROTOCOL and RESOURCE elements directly under the root. The
    /// lowercase terms are searched ordinally, so they hit only in the form Normalize produces.
    /// </summary>
    internal static ModuleDescription ReadModuleDescription(string path)
    {
        try
        {
            var document = XDocument.Load(path);
            // What the module's buses, protocols and resources name, not its parameter names.
            var text = PduApiTransportProfiles.Normalize(string.Concat(document.Root?.Elements()
                .Where(item => item.Name.LocalName is "BUSTYPE" or "PROTOCOL" or "RESOURCE")
                .Select(item => item.Value) ?? []));
            return new ModuleDescription(
                Value(document, "FILE_VERSION"),
                Value(document, "MVCI_STANDARD_VERSION"),
                Value(document, "SUPPLIER_NAME"),
                document.Descendants("MODULETYPE").Select(item => item.Element("SHORT_NAME")?.Value.Trim())
                    .OfType<string>().ToArray(),
                document.Root?.Elements("RESOURCE").Count() ?? 0,
                text.Contains("uds", StringComparison.Ordinal) || text.Contains("iso14229", StringComparison.Ordinal),
                PduApiTransportProfiles.MentionsDoIp(text),
                text.Contains("canfd", StringComparison.Ordinal),
                text.Contains("j2534", StringComparison.Ordinal));
        }
        catch (Exception error) when (error is IOException or XmlException or UnauthorizedAccessException or ArgumentException)
        {
            return new ModuleDescription("", "", "", [], 0, false, false, false, false, error.Message);
        }
    }

    private static CableDescription ReadCableDescription(string path)
    {
        try
        {
            var document = XDocument.Load(path);
            // All text under the root is normalized. The DoIP activation flag needs "doip" plus
            // "enable" or "activation" anywhere in it, not necessarily near each other.
            var text = PduApiTransportProfiles.Normalize(document.Root?.Value);
            return new CableDescription(
                Value(document, "FILE_VERSION"),
                Value(document, "MVCI_STANDARD_VERSION"),
                Value(document, "SUPPLIER_NAME"),
                document.Descendants("CABLE").Select(item => item.Element("SHORT_NAME")?.Value.Trim())
                    .OfType<string>().ToArray(),
                text.Contains("doip", StringComparison.Ordinal) &&
                (text.Contains("enable", StringComparison.Ordinal) || text.Contains("activation", StringComparison.Ordinal)));
        }
        catch (Exception error) when (error is IOException or XmlException or UnauthorizedAccessException or ArgumentException)
        {
            return new CableDescription("", "", "", [], false, error.Message);
        }
    }

    /// <summary>
    /// Reads a direct child of the root, trimmed, or "" when it is absent.
    /// </summary>
    private static string Value(XDocument document, string name) =>
        document.Root?.Element(name)?.Value.Trim() ?? "";

    /// <summary>
    /// Loads the library into this process only long enough to check its exports. The first flag
    /// says the file exists and the second that it loaded. Free runs in finally, so the handle is
    /// released even if an export lookup throws.
    /// </summary>
    private static PduLoadProbe ProbeLoad(string library)
    {
        if (!File.Exists(library))
            return new PduLoadProbe(false, false, [], "The D-PDU library file does not exist.");
        try
        {
            var handle = NativeLibrary.Load(library);
            try
            {
                return new PduLoadProbe(true, true,
                    PduExports.Where(name => NativeLibrary.TryGetExport(handle, name, out _)).ToArray(), null);
            }
            finally
            {
                NativeLibrary.Free(handle);
            }
        }
        catch (Exception error) when (error is DllNotFoundException or BadImageFormatException)
        {
            return new PduLoadProbe(true, false, [], error.Message);
        }
    }

    /// <summary>
    /// Both Program Files paths can be the same folder, which Distinct collapses. A path that does
    /// not exist, including an empty one, is filtered out. Only top-level folder names are searched
    /// for "Rockway". The first such folder decides the result, and it counts as present even when
    /// it holds no executable whose name contains "Manager".
    /// </summary>
    private static RockwayInstall FindRockway(string? rootFile)
    {
        var folders = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(Directory.EnumerateDirectories)
            .Where(folder => Path.GetFileName(folder).Contains("Rockway", StringComparison.OrdinalIgnoreCase));
        foreach (var folder in folders)
        {
            var manager = Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories)
                .FirstOrDefault(file => Path.GetFileName(file).Contains("Manager", StringComparison.OrdinalIgnoreCase));
            return new RockwayInstall(true, folder, manager,
                manager is null ? null : FileVersionInfo.GetVersionInfo(manager).FileVersion, rootFile);
        }
        return new RockwayInstall(false, null, null, null, null);
    }

    /// <summary>
    /// Each matching interface becomes an InterfaceDetail with exactly one adapter, class "Net" and
    /// the interface Id as its instance id. The serial number stays null, so Matches can hit these
    /// entries only by instance id, description or address. A negative speed is reported as null.
    /// </summary>
    private static IReadOnlyList<InterfaceDetail> ReadInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => VciTerms.Any(term =>
                item.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                item.Description.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .Select(item =>
            {
                var addresses = item.GetIPProperties().UnicastAddresses.Select(unicast => unicast.Address).ToArray();
                var adapter = new NetworkAdapterDetail(
                    item.Name,
                    item.Description,
                    item.OperationalStatus.ToString(),
                    item.GetPhysicalAddress().ToString(),
                    item.Speed >= 0 ? item.Speed : null,
                    addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(address => address.ToString()).ToArray(),
                    addresses.Where(address => address.AddressFamily == AddressFamily.InterNetworkV6)
                        .Select(address => address.ToString()).ToArray());
                return new InterfaceDetail(item.Description, null, null, null, null, null,
                    item.OperationalStatus.ToString(), "Net", item.Id, null, [adapter]);
            })
            .ToArray();
}
