/// <summary>
/// Immutable records hold the data gathered about a runtime: a flag summary, a module description,
/// a cable description and a PduRuntime that combines paths, existence, version and source with
/// both descriptions and a PduLoadProbe.
/// </summary>
sealed record CapabilitySummary(bool Uds, bool DoIp, bool CanFd, bool J2534, bool VnciManager);
/// <summary>
/// ParseError is optional and defaults to null, so constructors may leave it out.
/// </summary>
sealed record ModuleDescription(
    string FileVersion,
    string StandardVersion,
    string Supplier,
    IReadOnlyList<string> ModuleTypes,
    int ResourceCount,
    bool HasUds,
    bool HasDoIp,
    bool HasCanFd,
    bool HasJ2534,
    string? ParseError = null);
sealed record CableDescription(
    string FileVersion,
    string StandardVersion,
    string Supplier,
    IReadOnlyList<string> Cables,
    bool MentionsDoIpEnablePin,
    string? ParseError = null);
/// <summary>
/// Module and Cable are non-nullable, so a runtime record needs both descriptions at construction.
/// </summary>
sealed record PduRuntime(
    string ShortName,
    string Description,
    string Supplier,
    string LibraryPath,
    string ModuleDescriptionPath,
    string CableDescriptionPath,
    bool Exists,
    string FileVersion,
    string Source,
    ModuleDescription Module,
    CableDescription Cable,
    PduLoadProbe LoadProbe);
