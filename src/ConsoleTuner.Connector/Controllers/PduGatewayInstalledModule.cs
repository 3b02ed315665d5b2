using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace ConsoleTuner.Connector.Controllers;

internal sealed record PduGatewayInstalledModule(
    string DiagnosticAddress,
    string Name,
    bool Present,
    bool Additional,
    bool SleepIndication,
    bool DtcFlag,
    byte? DatabusIdentifier,
    string? DatabusIdentifierHex,
    string? DatabusName,
    byte? EcuIdentifier,
    string? EcuIdentifierHex,
    bool? OdisIdentified,
    int? OdisEventCount);
