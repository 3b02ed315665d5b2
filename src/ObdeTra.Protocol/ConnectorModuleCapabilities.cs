/*
 * Checks which diagnostic services and PDU size limits an opened module supports. Current builds
 * the expected contract: the baseline service list, joined with
 * ConnectorModuleUdsContract.Services when not legacy, then sorted. Legacy is the version 1
 * fallback for replies that carry no capabilities object. ReadOpenReply returns that fallback when
 * the object is absent. When it is present, every field must match Current exactly and the
 * services must be a duplicate-free subset of it, otherwise it throws InvalidDataException.
 */
using System.Text.Json;

namespace ObdeTra.Protocol;

/// <summary>
/// Immutable transport contract negotiated for one opened module.
/// </summary>
public sealed class ConnectorModuleCapabilities
{
    public const int CurrentVersion = 2;
    /// <summary>
    /// Never handed out directly; Services copies it on each read so callers cannot change the
    /// stored list.
    /// </summary>
    private readonly byte[] services;

    private ConnectorModuleCapabilities(
        int version,
        bool advertised,
        bool legacy,
        byte[] services)
    {
        ContractVersion = version;
        Advertised = advertised;
        // ReadOpenReply compares the advertised protocolFamily string against this value, so "kwp"
        // or "uds" must match the caller's legacy flag.
        ProtocolFamily = legacy ? "kwp" : "uds";
        this.services = services;
    }

    public int ContractVersion { get; }
    public bool Advertised { get; }
    public string ProtocolFamily { get; }
    public int MaximumRequestBytes => ConnectorModuleExactContract.MaximumPduBytes;
    public int MaximumResponseBytes => ConnectorModuleExactContract.MaximumPduBytes;
    /// <summary>
    /// Each access copies the array and wraps the copy, so a caller casting the wrapper back gains
    /// no write access to the stored services.
    /// </summary>
    public IReadOnlyList<byte> Services => Array.AsReadOnly(services.ToArray());

    public bool Supports(byte service) => services.Contains(service);

    public static ConnectorModuleCapabilities Current(bool legacy)
    {
        // Legacy modules get only the baseline; others also get the UDS contract services, sorted
        // ascending.
        return new ConnectorModuleCapabilities(
            CurrentVersion, true, legacy,
            Baseline(legacy)
                .Concat(legacy ? Array.Empty<byte>() : ConnectorModuleUdsContract.Services)
                .Order().ToArray());
    }

    /// <summary>
    /// Version 1 with Advertised false marks a module whose open reply had no capabilities object.
    /// </summary>
    public static ConnectorModuleCapabilities Legacy(bool legacy) =>
        new(1, false, legacy, Baseline(legacy));

    private static byte[] Baseline(bool legacy)
    {
        return legacy
            ? [
                0x10,
                0x14,
                0x18,
                0x19,
                0x1A,
                0x21,
                0x22,
                0x27,
                0x2E,
                0x31,
                0x3E,
            ]
            : [
                0x10,
                0x14,
                0x19,
                0x22,
                0x27,
                0x2E,
                0x31,
                0x3E,
            ];
    }

    public static ConnectorModuleCapabilities ReadOpenReply(
        JsonElement reply, bool legacy)
    {
        // A missing property is treated as an older connector, not as an error.
        if (!reply.TryGetProperty("capabilities", out var element))
            return Legacy(legacy);
        var expected = Current(legacy);
        // Any deviation from the current contract rejects the whole reply; for example,
        // contractVersion 1 or maximumRequestBytes 2048 throws. The 256 cap matches the most
        // distinct byte values a duplicate-free list can hold.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("contractVersion", out var version) ||
            version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var parsedVersion) ||
            parsedVersion != expected.ContractVersion ||
            !element.TryGetProperty("protocolFamily", out var family) ||
            family.ValueKind != JsonValueKind.String ||
            family.GetString() != expected.ProtocolFamily ||
            !element.TryGetProperty("maximumRequestBytes", out var request) ||
            request.ValueKind != JsonValueKind.Number ||
            !request.TryGetInt32(out var requestLimit) ||
            requestLimit != ConnectorModuleExactContract.MaximumPduBytes ||
            !element.TryGetProperty("maximumResponseBytes", out var response) ||
            response.ValueKind != JsonValueKind.Number ||
            !response.TryGetInt32(out var responseLimit) ||
            responseLimit != ConnectorModuleExactContract.MaximumPduBytes ||
            !element.TryGetProperty("services", out var services) ||
            services.ValueKind != JsonValueKind.Array ||
            services.GetArrayLength() > 256)
            throw new InvalidDataException("The connector advertised an unsupported or malformed module capability contract.");
        var parsed = new List<byte>();
        foreach (var item in services.EnumerateArray())
        {
            // TryGetByte fails for values outside 0–255 and for non-integers; a repeat such as
            // [0x22, 0x22] throws on the second entry.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetByte(out var payload) || !expected.Supports(payload) ||
                parsed.Contains(payload))
                throw new InvalidDataException("The connector advertised an unknown or duplicate diagnostic service.");
            parsed.Add(payload);
        }
        // Unlike Current, the result keeps the services in the order the module advertised them.
        return new ConnectorModuleCapabilities(
            CurrentVersion, true, legacy, parsed.ToArray());
    }
}
