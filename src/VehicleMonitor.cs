/// <summary>
/// Positional record with value equality; its sub-readings, Vin and Error are nullable, so one
/// snapshot may hold any subset.
/// </summary>
internal sealed record VehicleMonitor(
	DateTimeOffset Timestamp,
	string Status,
	string Source,
	VehiclePduStatus? PduStatus,
	VehicleVoltage? Voltage,
	VehicleIgnition? Ignition,
	string? Vin,
	string? Error);

internal sealed record VehiclePduStatus(
	string CallName,
	uint StatusCode,
	string StatusName,
	uint Timestamp,
	uint ExtraInfo);

/// <summary>
/// Value carries no unit of its own; Unit names it.
/// </summary>
internal sealed record VehicleVoltage(
	decimal Value,
	string Unit,
	uint RawExtraInfo,
	string Source,
	string StatusName,
	uint? Timestamp);

/// <summary>
/// On may be null while State and RawState stay set.
/// </summary>
internal sealed record VehicleIgnition(
	bool? On,
	string State,
	uint RawState,
	string Source,
	string StatusName,
	uint? Timestamp);

internal sealed record RockwayInstall(bool Present, string Path, string ManagerExe, string ManagerVersion, string DpduRegistryXml);
