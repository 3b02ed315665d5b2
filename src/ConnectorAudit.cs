/// <summary>
/// Builds audit records that describe an adapter from three views: the connector's current
/// selection, an inventory candidate matched to that selection by instance id, and the native PDU
/// module that was actually opened. Every free-text value passes through Optional or Text, so blank
/// input becomes null or "unknown" and long input is capped. ObserveInventory replaces the single
/// stored candidate under a lock. Snapshot reads that candidate under the same lock and pairs it
/// with a fresh selection record and an optional opened-adapter record.
/// </summary>
sealed record ConnectorVciAuditOpenedAdapter(
    DateTimeOffset OpenedAt,
    string Source,
    string State,
    ConnectorVciAuditSelection SelectionAtOpen,
    string? RuntimeShortName,
    string? RuntimeFileVersion,
    string? RuntimeSupplier,
    string? RuntimeSource,
    uint ModuleTypeId,
    string? ModuleTypeName,
    uint ModuleHandle,
    string? VendorModuleName,
    string? VendorAdditionalInfo,
    string? SerialNumber,
    string SerialNumberProvenance);

sealed record PduModuleAuditIdentity(
    uint ModuleTypeId,
    string? ModuleTypeName,
    uint ModuleHandle,
    string? VendorModuleName,
    string? VendorAdditionalInfo);

sealed class ConnectorVciAuditState
{
    readonly object gate = new();
    ConnectorVciAuditCandidate? observedCandidate;

    internal void ObserveInventory(
        ActiveVciSelectionStatus candidate,
        IReadOnlyList<InterfaceDetail> interfaces,
        DateTimeOffset observedAt)
    {
        // Taking two matches is enough to tell one match from an ambiguous result. A blank
        // candidate instance id matches nothing.
        var instanceMatches = interfaces
            .Where(item => !string.IsNullOrWhiteSpace(candidate.InstanceId) &&
                string.Equals(item.InstanceId, candidate.InstanceId, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        // Zero or two matches both leave no inventory item, so an ambiguous instance id is treated
        // like an unknown one.
        var inventoryItem = instanceMatches.Length == 1 ? instanceMatches[0] : null;
        // The inventory serial wins. The selection's own serial is used only when the status is
        // "auto_device".
        var serial = Optional(inventoryItem?.SerialNumber ??
            (candidate.Status == "auto_device" ? candidate.SerialNumber : null));
        var model = Optional(inventoryItem?.Model);
        // Display name and instance id are kept only when the device was resolved through
        // inventory or auto-detection.
        var resolved = inventoryItem is not null || candidate.Status == "auto_device";
        // An "auto" or "missing" status stores null, which clears any earlier observed candidate
        // rather than leaving it in place.
        var value = candidate.Status is "auto" or "missing"
            ? null
            : new ConnectorVciAuditCandidate(
                observedAt,
                "windows-pnp-network-inventory",
                Text(candidate.Mode),
                Text(candidate.Status),
                resolved ? Optional(candidate.DisplayName) : null,
                model,
                model is null ? "unavailable" : "windows-pnp-derived",
                serial,
                serial is null ? "unavailable" : "windows-pnp-instance-id-suffix",
                resolved ? Optional(candidate.InstanceId) : null,
                Optional(inventoryItem?.Manufacturer),
                Optional(inventoryItem?.DriverName),
                inventoryItem is null ? null : Optional(candidate.IpAddress));
        // The lock pairs with the one in Snapshot, so a snapshot never sees a half-published
        // candidate.
        lock (gate)
            observedCandidate = value;
    }

    internal ConnectorVciAuditSnapshot Snapshot(
        ActiveVciSelectionStatus selection,
        ConnectorVciAuditOpenedAdapter? openedAdapter,
        DateTimeOffset observedAt)
    {
        // The leading 1 is passed as the snapshot's first field on every call.
        lock (gate)
            return new ConnectorVciAuditSnapshot(1, observedAt, Selection(selection),
                observedCandidate, openedAdapter);
    }

    internal static ConnectorVciAuditSelection Selection(ActiveVciSelectionStatus selection)
    {
        // A serial from the selection is labelled as the user's claim, not as a hardware-derived
        // value.
        var serial = Optional(selection.SerialNumber);
        return new ConnectorVciAuditSelection(
            "connector-selection", Text(selection.Mode), Optional(selection.SelectionId),
            Optional(selection.DisplayName), serial,
            serial is null ? "unavailable" : "user-selection-claim",
            Optional(selection.InstanceId), Optional(selection.IpAddress),
            Text(selection.Status), selection.UpdatedAt);
    }

    /// <summary>
    /// No serial source exists for an opened module, so the serial is always null and marked
    /// "unavailable".
    /// </summary>
    internal static ConnectorVciAuditOpenedAdapter Opened(
        PduRuntime runtime,
        ActiveVciSelectionStatus selection,
        PduModuleAuditIdentity module,
        DateTimeOffset openedAt) => new(
            openedAt,
            "opened-native-pdu-module",
            "open",
            Selection(selection),
            Optional(runtime.ShortName),
            Optional(runtime.FileVersion),
            Optional(runtime.Supplier),
            Optional(runtime.Source),
            module.ModuleTypeId,
            Optional(module.ModuleTypeName),
            module.ModuleHandle,
            Optional(module.VendorModuleName),
            Optional(module.VendorAdditionalInfo),
            SerialNumber: null,
            "unavailable");

    static string Text(string? value) => Optional(value) ?? "unknown";
    /// <summary>
    /// Blank input returns null. Input longer than 256 characters keeps 244 characters (256 minus
    /// the 12-character suffix), turns control characters into spaces, trims, and appends "
    /// [truncated]", giving at most 256 characters. For example, 300 characters of text become 244
    /// characters plus the suffix. If the truncated text trims to nothing, the result is
    /// "[truncated]". The length check uses the raw string before trimming.
    /// </summary>
    static string? Optional(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var suffix = " [truncated]";
        var truncated = value.Length > 256;
        var safe = new string(value.Take(truncated ? 256 - suffix.Length : 256)
                .Select(character => char.IsControl(character) ? ' ' : character).ToArray())
            .Trim();
        return truncated ? safe.Length == 0 ? suffix.TrimStart() : safe + suffix :
            safe.Length == 0 ? null : safe;
    }
}
