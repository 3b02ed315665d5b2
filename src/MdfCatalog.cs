/*
 * Builds a read-only lookup of module types, their connection resources and communication
 * parameters from an XML catalog file, and picks resources that fit a requested transport. Load
 * parses the file once: it first maps every top-level element carrying an EID to its numeric ID
 * and short name, then uses that map to resolve the bus type, protocol and pin types of each
 * RESOURCE, and finally links each MODULETYPE to the resources it references. The query methods
 * only read the dictionaries built there. Transport matching and scoring delegate keyword tests to
 * PduApiTransportProfiles. GetLogicalLinkResource uses the scores to pick a winner, and the other
 * selectors fall back to it.
 */
using System.Xml.Linq;

internal sealed class MdfCatalog
{
    /// <summary>
    /// Module type ID to short name. A later MODULETYPE with the same ID overwrites an earlier one.
    /// </summary>
    private readonly IReadOnlyDictionary<uint, string> moduleTypeNames;
    /// <summary>
    /// Every successfully built resource, keyed by its numeric ResourceId rather than by its EID.
    /// </summary>
    private readonly IReadOnlyDictionary<uint, MdfResourceTemplate> resourcesById;
    /// <summary>
    /// Per module type, the resources it references, deduplicated by ResourceId and kept in
    /// document order. An entry may be an empty list when no reference resolves.
    /// </summary>
    private readonly IReadOnlyDictionary<uint, IReadOnlyList<MdfResourceTemplate>> resourcesByModuleTypeId;
    /// <summary>
    /// Not readonly so that Load's object initializer can replace it. Empty() keeps these initial
    /// empty, case-insensitive dictionaries.
    /// </summary>
    private IReadOnlyDictionary<string, uint> comParameterIds = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<uint, MdfComParameter> comParameters = new Dictionary<uint, MdfComParameter>();

    private MdfCatalog(
        IReadOnlyDictionary<uint, string> moduleTypeNames,
        IReadOnlyDictionary<uint, MdfResourceTemplate> resourcesById,
        IReadOnlyDictionary<uint, IReadOnlyList<MdfResourceTemplate>> resourcesByModuleTypeId)
    {
        this.moduleTypeNames = moduleTypeNames;
        this.resourcesById = resourcesById;
        this.resourcesByModuleTypeId = resourcesByModuleTypeId;
    }

    /// <summary>
    /// Returns an empty catalog instead of throwing when the path is blank, the file is missing, or
    /// anything fails while parsing or building. This includes duplicate keys passed to any
    /// ToDictionary call below.
    /// </summary>
    public static MdfCatalog Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Empty();
        }

        try
        {
            var document = XDocument.Load(path);
            // Maps each top-level element's EID (case-insensitive) to its ID and SHORT_NAME.
            // Elements without a parseable ID or a non-blank short name are dropped. Two kept
            // elements with the same EID throw, which ends in Empty().
            var idNames = document.Root?
                .Elements()
                .Where(element => element.Attribute("EID") is not null)
                .Select(element => new
                {
                    Eid = element.Attribute("EID")!.Value,
                    Id = UIntElementValue(element, "ID"),
                    ShortName = ElementValue(element, "SHORT_NAME")
                })
                .Where(item => item.Id.HasValue && !string.IsNullOrWhiteSpace(item.ShortName))
                .ToDictionary(item => item.Eid, item => (item.Id!.Value, item.ShortName!), StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, (uint Id, string ShortName)>(StringComparer.OrdinalIgnoreCase);

            // Resources are keyed by EID here because MODULETYPE entries refer to them by IDREF.
            // BuildResource returns null for incomplete entries, and those are filtered out.
            var resources = document.Root?
                .Elements("RESOURCE")
                .Select(resource => BuildResource(resource, idNames))
                .Where(resource => resource is not null)
                .Cast<MdfResourceTemplate>()
                .ToDictionary(resource => resource.Eid, resource => resource, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, MdfResourceTemplate>(StringComparer.OrdinalIgnoreCase);

            var moduleTypeNames = new Dictionary<uint, string>();
            var resourcesByModuleTypeId = new Dictionary<uint, IReadOnlyList<MdfResourceTemplate>>();
            // Descendants searches at any depth, unlike the top-level-only queries above. A module
            // type is skipped entirely if its ID or short name is missing.
            foreach (var moduleType in document.Descendants("MODULETYPE"))
            {
                var moduleTypeId = UIntElementValue(moduleType, "ID");
                var shortName = ElementValue(moduleType, "SHORT_NAME");
                if (!moduleTypeId.HasValue || string.IsNullOrWhiteSpace(shortName))
                {
                    continue;
                }

                moduleTypeNames[moduleTypeId.Value] = shortName;

                // Unresolved IDREFs are dropped. When two EIDs resolve to resources sharing a
                // ResourceId, only the first in document order is kept.
                var referencedResources = moduleType
                    .Descendants("RESOURCE")
                    .Select(element => element.Attribute("IDREF")?.Value)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(value => resources.TryGetValue(value!, out var resource) ? resource : null)
                    .Where(resource => resource is not null)
                    .GroupBy(resource => resource!.ResourceId)
                    .Select(group => group.First()!)
                    .ToArray();
                resourcesByModuleTypeId[moduleTypeId.Value] = referencedResources;
            }

            return new MdfCatalog(
                moduleTypeNames,
                resources.Values.ToDictionary(resource => resource.ResourceId),
                resourcesByModuleTypeId)
            {
                comParameterIds = document.Root?
                    .Elements("COMPARAM")
                    .Where(item => UIntElementValue(item, "ID").HasValue && !string.IsNullOrWhiteSpace(ElementValue(item, "SHORT_NAME")))
                    .ToDictionary(
                        item => ElementValue(item, "SHORT_NAME")!,
                        item => UIntElementValue(item, "ID")!.Value,
                        StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase),
                comParameters = document.Root?
                    .Elements("COMPARAM")
                    .Where(item => UIntElementValue(item, "ID").HasValue && !string.IsNullOrWhiteSpace(ElementValue(item, "SHORT_NAME")))
                    .Select(item => new MdfComParameter(
                        UIntElementValue(item, "ID")!.Value,
                        ElementValue(item, "SHORT_NAME") ?? "",
                        ElementValue(item, "DATA_TYPE") ?? "",
                        ElementValue(item, "CLASS") ?? ""))
                    .ToDictionary(item => item.Id)
                    ?? new Dictionary<uint, MdfComParameter>()
            };
        }
        catch
        {
            return Empty();
        }
    }

    /// <summary>
    /// Lookup is case-insensitive. The result is null for an unknown name.
    /// </summary>
    internal uint? GetComParameterId(string name)
    {
        return comParameterIds.TryGetValue(name, out var id) ? id : null;
    }

    internal MdfComParameter? GetComParameter(uint id)
    {
        return comParameters.TryGetValue(id, out var parameter) ? parameter : null;
    }

    public string? GetModuleTypeName(uint moduleTypeId)
    {
        return moduleTypeNames.TryGetValue(moduleTypeId, out var name) ? name : null;
    }

    public MdfResourceTemplate? GetResource(uint resourceId)
    {
        return resourcesById.TryGetValue(resourceId, out var resource) ? resource : null;
    }

    /// <summary>
    /// Returns at most 12 resources. It prefers those whose short name contains any
    /// PreferredResourceTerms entry, in stored order. For example, with 20 resources of which 3
    /// match, it returns those 3. With none matching, it returns the first 12.
    /// </summary>
    public IReadOnlyList<MdfResourceTemplate> GetProbeResources(uint moduleTypeId)
    {
        if (!resourcesByModuleTypeId.TryGetValue(moduleTypeId, out var resources) || resources.Count == 0)
        {
            return Array.Empty<MdfResourceTemplate>();
        }

        var preferred = resources
            .Where(resource => PreferredResourceTerms.Any(term => resource.ShortName.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .Take(12)
            .ToArray();
        return preferred.Length > 0 ? preferred : resources.Take(12).ToArray();
    }

    /// <summary>
    /// Uses the default high-speed CAN profile, so the result is the best-scoring high-speed
    /// resource, or null.
    /// </summary>
    public MdfResourceTemplate? GetPreferredLogicalLinkResource(uint moduleTypeId)
    {
        var profile = PduApiTransportProfiles.DefaultHighSpeedCan();
        return GetLogicalLinkResource(moduleTypeId, profile);
    }

    /// <summary>
    /// Keeps only resources that ResourceMatchesTransport accepts and picks the highest
    /// ResourceScore. Ties are broken by short name, alphabetically and case-insensitively. The
    /// result is null when the module type is unknown, has no resources, or none match.
    /// </summary>
    public MdfResourceTemplate? GetLogicalLinkResource(uint moduleTypeId, PduTransportProfile profile)
    {
        if (!resourcesByModuleTypeId.TryGetValue(moduleTypeId, out var resources) || resources.Count == 0)
        {
            return null;
        }

        return resources
            .Where(resource => ResourceMatchesTransport(resource, profile))
            .Select(resource => new
            {
                Resource = resource,
                Score = ResourceScore(resource, profile)
            })
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Resource.ShortName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()
            ?.Resource;
    }

    /// <summary>
    /// Tries four choices in order. First, a resource with this exact short name. Second, an
    /// OBD_CAN1 resource that has both pins 6 and 14. Third, a resource whose protocol and bus type
    /// names contain the two given standard strings. Finally, the default high-speed CAN pick,
    /// which may still be null.
    /// </summary>
    public MdfResourceTemplate? GetVehiclePresenceResource(uint moduleTypeId)
    {
        if (!resourcesByModuleTypeId.TryGetValue(moduleTypeId, out var resources) || resources.Count == 0)
        {
            return null;
        }

        return resources.FirstOrDefault(resource =>
                string.Equals(resource.ShortName, "VAS6154_OBD_CAN1_HS_OBD6_14", StringComparison.OrdinalIgnoreCase))
            ?? resources.FirstOrDefault(resource =>
                resource.ShortName.Contains("OBD_CAN1", StringComparison.OrdinalIgnoreCase) &&
                resource.Pins.Any(pin => pin.PinNumber == 6) &&
                resource.Pins.Any(pin => pin.PinNumber == 14))
            ?? resources.FirstOrDefault(resource =>
                resource.ProtocolName.Contains("ISO_15031", StringComparison.OrdinalIgnoreCase) &&
                resource.BusTypeName.Contains("ISO_11898_2", StringComparison.OrdinalIgnoreCase))
            ?? GetPreferredLogicalLinkResource(moduleTypeId);
    }

    public bool ModuleSupportsTransport(uint moduleTypeId, PduTransportProfile profile)
    {
        return GetLogicalLinkResource(moduleTypeId, profile) is not null;
    }

    /// <summary>
    /// The return value says whether the module type is known and has resources. The out value says
    /// whether any of them matches the profile. An unknown module gives false for both, while a
    /// null profile throws before any lookup.
    /// </summary>
    public bool TryResolveModuleTransport(uint moduleTypeId, PduTransportProfile profile, out bool resolvable)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!resourcesByModuleTypeId.TryGetValue(moduleTypeId, out var resources) || resources.Count == 0)
        {
            resolvable = false;
            return false;
        }

        resolvable = resources.Any(resource => ResourceMatchesTransport(resource, profile));
        return true;
    }

    private static MdfCatalog Empty()
    {
        return new MdfCatalog(
            new Dictionary<uint, string>(),
            new Dictionary<uint, MdfResourceTemplate>(),
            new Dictionary<uint, IReadOnlyList<MdfResourceTemplate>>());
    }

    /// <summary>
    /// Returns null unless the element has an EID, a numeric ID, a short name, and BUSTYPE and
    /// PROTOCOL references that resolve through idNames. The description may be null.
    /// </summary>
    private static MdfResourceTemplate? BuildResource(XElement resource, IReadOnlyDictionary<string, (uint Id, string ShortName)> idNames)
    {
        var eid = resource.Attribute("EID")?.Value;
        var id = UIntElementValue(resource, "ID");
        var shortName = ElementValue(resource, "SHORT_NAME");
        var busTypeRef = resource.Element("BUSTYPE")?.Attribute("IDREF")?.Value;
        var protocolRef = resource.Element("PROTOCOL")?.Attribute("IDREF")?.Value;
        if (string.IsNullOrWhiteSpace(eid) ||
            !id.HasValue ||
            string.IsNullOrWhiteSpace(shortName) ||
            string.IsNullOrWhiteSpace(busTypeRef) ||
            string.IsNullOrWhiteSpace(protocolRef) ||
            !idNames.TryGetValue(busTypeRef!, out var busType) ||
            !idNames.TryGetValue(protocolRef!, out var protocol))
        {
            return null;
        }

        // Each pin element needs a numeric nested PIN_ON_MODULE value and a resolvable PINTYPE
        // reference. Invalid pins are skipped, not fatal.
        var pins = resource
            .Elements("PIN_ON_MODULE")
            .Select(pinElement =>
            {
                var pinNumber = UIntElementValue(pinElement, "PIN_ON_MODULE");
                var pinTypeRef = pinElement.Element("PINTYPE")?.Attribute("IDREF")?.Value;
                if (!pinNumber.HasValue ||
                    string.IsNullOrWhiteSpace(pinTypeRef) ||
                    !idNames.TryGetValue(pinTypeRef!, out var pinType))
                {
                    return null;
                }

                return new MdfPinTemplate(pinNumber.Value, pinType.Id, pinType.ShortName);
            })
            .Where(pin => pin is not null)
            .Cast<MdfPinTemplate>()
            .ToArray();
        // A resource with no valid pin is rejected, so every stored resource has at least one pin.
        if (pins.Length == 0)
        {
            return null;
        }

        return new MdfResourceTemplate(
            eid!,
            id.Value,
            shortName!,
            ElementValue(resource, "DESCRIPTION"),
            busType.Id,
            busType.ShortName,
            protocol.Id,
            protocol.ShortName,
            pins);
    }

    private static string? ElementValue(XElement parent, string name)
    {
        // Returns the trimmed text of the first child with that name, or null when the child is
        // absent.
        return parent.Element(name)?.Value.Trim();
    }

    private static uint? UIntElementValue(XElement parent, string name)
    {
        // Returns null for a missing element, non-numeric text, a negative number or a value above
        // uint.MaxValue.
        return uint.TryParse(ElementValue(parent, name), out var value) ? value : null;
    }

    /// <summary>
    /// The profile kind is tested in a fixed order, and the first kind that applies decides. Any
    /// profile that is not DoIP, OBD CAN, TP20 or either K-Line kind is treated as UDS on CAN. It
    /// is low-speed when IsLowSpeed holds and high-speed otherwise.
    /// </summary>
    private static bool ResourceMatchesTransport(MdfResourceTemplate resource, PduTransportProfile profile)
    {
        if (PduApiTransportProfiles.IsDoIp(profile))
        {
            return ResourceIsDoIp(resource);
        }

        if (PduApiTransportProfiles.IsObdCan(profile))
        {
            return ResourceIsObdCan(resource);
        }

        if (PduApiTransportProfiles.IsTp20(profile))
        {
            return ResourceIsTp20(resource);
        }

        if (PduApiTransportProfiles.IsKwpKLine(profile))
        {
            return ResourceIsKwpKLine(resource);
        }

        if (PduApiTransportProfiles.IsObdKLine(profile))
        {
            return ResourceIsObdKLine(resource);
        }

        return ResourceIsUdsCan(resource) &&
            (PduApiTransportProfiles.IsLowSpeed(profile) ? ResourceIsLowSpeedCan(resource) : ResourceIsHighSpeedCan(resource));
    }

    /// <summary>
    /// Adds keyword bonuses for the profile's transport kind. A resource hint found in the
    /// normalized combined text adds 100. For example, a high-speed UDS profile without a hint, and
    /// a resource named with UDS_CAN and _HS_, with protocol text containing 14229 and 15765 and
    /// pins 6 and 14, scores 70+30+20+25+20 = 165.
    /// </summary>
    private static int ResourceScore(MdfResourceTemplate resource, PduTransportProfile profile)
    {
        var score = 0;
        var text = PduApiTransportProfiles.Normalize($"{resource.ShortName} {resource.Description} {resource.BusTypeName} {resource.ProtocolName}");
        var hint = PduApiTransportProfiles.Normalize(profile.ResourceHint);
        // Both sides go through Normalize before the ordinal comparison, so the hint is matched in
        // the same normalized form as the text.
        if (!string.IsNullOrWhiteSpace(hint) && text.Contains(hint, StringComparison.Ordinal))
        {
            score += 100;
        }

        if (PduApiTransportProfiles.IsDoIp(profile))
        {
            score += resource.ShortName.Contains("ISO_13400", StringComparison.OrdinalIgnoreCase) ? 80 : 0;
            score += resource.ProtocolName.Contains("ISO_13400", StringComparison.OrdinalIgnoreCase) ? 40 : 0;
            return score;
        }

        if (PduApiTransportProfiles.IsObdCan(profile))
        {
            score += resource.ShortName.Contains("OBD_CAN", StringComparison.OrdinalIgnoreCase) ? 90 : 0;
            score += resource.ProtocolName.Contains("15031", StringComparison.OrdinalIgnoreCase) ? 50 : 0;
            score += resource.ProtocolName.Contains("15765_4", StringComparison.OrdinalIgnoreCase) ? 40 : 0;
            score += HasPins(resource, 6, 14) ? 25 : 0;
            return score;
        }

        if (PduApiTransportProfiles.IsTp20(profile))
        {
            score += resource.ShortName.Contains("TP20", StringComparison.OrdinalIgnoreCase) ? 90 : 0;
            score += resource.ShortName.Contains("KWP2000_CAN", StringComparison.OrdinalIgnoreCase) ? 70 : 0;
            score += resource.ProtocolName.Contains("TP20", StringComparison.OrdinalIgnoreCase) ? 50 : 0;
            score += resource.ProtocolName.Contains("VW2000", StringComparison.OrdinalIgnoreCase) ? 35 : 0;
            score += HasPins(resource, 6, 14) ? 25 : 0;
            return score;
        }

        if (PduApiTransportProfiles.IsKwpKLine(profile))
        {
            score += resource.ShortName.Contains("KWP2000", StringComparison.OrdinalIgnoreCase) ? 70 : 0;
            score += resource.ShortName.Contains("KLINE", StringComparison.OrdinalIgnoreCase) ? 80 : 0;
            score += resource.ProtocolName.Contains("14230", StringComparison.OrdinalIgnoreCase) ? 45 : 0;
            score += HasPins(resource, 7) ? 25 : 0;
            // This bonus stacks with the one above, so a resource with both pins 7 and 15 gets 35
            // in total.
            score += HasPins(resource, 7, 15) ? 10 : 0;
            return score;
        }

        if (PduApiTransportProfiles.IsObdKLine(profile))
        {
            score += resource.ShortName.Contains("OBD_KLINE", StringComparison.OrdinalIgnoreCase) ? 90 : 0;
            score += resource.ShortName.Contains("KLINE", StringComparison.OrdinalIgnoreCase) ? 50 : 0;
            score += resource.ProtocolName.Contains("OBD", StringComparison.OrdinalIgnoreCase) ? 35 : 0;
            score += HasPins(resource, 7) ? 25 : 0;
            score += HasPins(resource, 7, 15) ? 10 : 0;
            return score;
        }

        score += resource.ShortName.Contains("UDS_CAN", StringComparison.OrdinalIgnoreCase) ? 70 : 0;
        score += resource.ProtocolName.Contains("14229", StringComparison.OrdinalIgnoreCase) ? 30 : 0;
        score += resource.ProtocolName.Contains("15765", StringComparison.OrdinalIgnoreCase) ? 20 : 0;
        // A UDS CAN profile that is neither high- nor low-speed gets only the protocol and name
        // bonuses.
        if (PduApiTransportProfiles.IsHighSpeed(profile))
        {
            score += HasPins(resource, 6, 14) ? 25 : 0;
            score += resource.ShortName.Contains("_HS_", StringComparison.OrdinalIgnoreCase) ? 20 : 0;
        }
        else if (PduApiTransportProfiles.IsLowSpeed(profile))
        {
            score += HasPins(resource, 8, 9) ? 25 : 0;
            score += resource.ShortName.Contains("_LS_", StringComparison.OrdinalIgnoreCase) ? 20 : 0;
        }

        return score;
    }

    /// <summary>
    /// Requires a UDS mention and at least one CAN speed mention. ResourceMatchesTransport then
    /// narrows this to the requested speed.
    /// </summary>
    private static bool ResourceIsUdsCan(MdfResourceTemplate resource)
    {
        return ResourceMentionsUds(resource) &&
            (ResourceIsHighSpeedCan(resource) || ResourceIsLowSpeedCan(resource));
    }

    private static bool ResourceMentionsUds(MdfResourceTemplate resource)
    {
        // The bus type name is left out here, unlike in the other checks.
        var protocol = $"{resource.ShortName} {resource.Description} {resource.ProtocolName}";
        return protocol.Contains("UDS", StringComparison.OrdinalIgnoreCase) ||
            protocol.Contains("14229", StringComparison.OrdinalIgnoreCase) ||
            protocol.Contains("15765_3", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ResourceIsHighSpeedCan(MdfResourceTemplate resource)
    {
        return PduApiTransportProfiles.MentionsHighSpeedCan(PduApiTransportProfiles.Normalize(
            $"{resource.ShortName} {resource.Description} {resource.BusTypeName}"));
    }

    private static bool ResourceIsLowSpeedCan(MdfResourceTemplate resource)
    {
        return PduApiTransportProfiles.MentionsLowSpeedCan(PduApiTransportProfiles.Normalize(
            $"{resource.ShortName} {resource.Description} {resource.BusTypeName}"));
    }

    private static bool ResourceIsDoIp(MdfResourceTemplate resource)
    {
        // A DoIP resource must also mention UDS, so a DoIP resource without any UDS marker never
        // matches.
        return PduApiTransportProfiles.MentionsDoIp(PduApiTransportProfiles.Normalize(
            $"{resource.ShortName} {resource.Description} {resource.BusTypeName} {resource.ProtocolName}"))
            && ResourceMentionsUds(resource);
    }

    private static bool ResourceIsObdCan(MdfResourceTemplate resource)
    {
        var text = PduApiTransportProfiles.Normalize($"{resource.ShortName} {resource.Description} {resource.BusTypeName} {resource.ProtocolName}");
        return PduApiTransportProfiles.MentionsObd(text) && ResourceIsHighSpeedCan(resource);
    }

    private static bool ResourceIsTp20(MdfResourceTemplate resource)
    {
        var text = PduApiTransportProfiles.Normalize($"{resource.ShortName} {resource.Description} {resource.BusTypeName} {resource.ProtocolName}");
        return PduApiTransportProfiles.MentionsTp20(text) && ResourceIsHighSpeedCan(resource);
    }

    private static bool ResourceIsKwpKLine(MdfResourceTemplate resource)
    {
        var text = PduApiTransportProfiles.Normalize($"{resource.ShortName} {resource.Description} {resource.BusTypeName} {resource.ProtocolName}");
        return PduApiTransportProfiles.MentionsKwp2000(text) && PduApiTransportProfiles.MentionsKLine(text);
    }

    private static bool ResourceIsObdKLine(MdfResourceTemplate resource)
    {
        var text = PduApiTransportProfiles.Normalize($"{resource.ShortName} {resource.Description} {resource.BusTypeName} {resource.ProtocolName}");
        return PduApiTransportProfiles.MentionsObd(text) && PduApiTransportProfiles.MentionsKLine(text);
    }

    /// <summary>
    /// True only if every listed pin number is present on the resource. For example, HasPins(r, 7,
    /// 15) fails when pin 15 is absent.
    /// </summary>
    private static bool HasPins(MdfResourceTemplate resource, params uint[] pins)
    {
        return pins.All(pin => resource.Pins.Any(item => item.PinNumber == pin));
    }

    /// <summary>
    /// The order affects only which terms are tested first. GetProbeResources keeps the resources'
    /// stored order whichever term matches.
    /// </summary>
    private static readonly string[] PreferredResourceTerms =
    [
        "UDS_CAN1",
        "RAWCAN_CAN1",
        "OBD_CAN1",
        "ISO_13400",
        "KWP2000_CAN1",
        "TP20_CAN1",
        "KLINE1"
    ];
}
