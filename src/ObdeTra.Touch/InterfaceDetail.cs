
/*
 * Immutable records describe a device by its identity, status and driver fields, plus a list of
 * network adapters, each with MAC, status, optional link speed and separate IPv4 and IPv6 address
 * lists; DeviceCandidate holds a smaller device field set without adapters.
 */
namespace ObdeTra.Touch;

internal sealed record InterfaceDetail(
    string DisplayName,
    string Model,
    string HostName,
    string HostNameSource,
    string SerialNumber,
    string Manufacturer,
    string Status,
    string ClassName,
    string InstanceId,
    string DriverName,
    IReadOnlyList<NetworkAdapterDetail> NetworkAdapters
);

internal sealed record NetworkAdapterDetail(
    string Name,
    string Description,
    string Status,
    string MacAddress,
    long? LinkSpeedBitsPerSecond,
    IReadOnlyList<string> Ipv4Addresses,
    IReadOnlyList<string> Ipv6Addresses
);

internal sealed record DeviceCandidate(
    string Description,
    string FriendlyName,
    string Manufacturer,
    string Status,
    string ClassName,
    string InstanceId,
    string DriverName
);
