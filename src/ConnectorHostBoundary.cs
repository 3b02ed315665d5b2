/*
 * Lets a local HTTP service answer only requests that come from a loopback peer with a loopback
 * Host header. It also checks any browser Origin against two fixed HTTPS origins or against
 * loopback http/https origins. ValidateRequestAsync works as middleware: it sets its headers,
 * answers failures with a 403 JSON body, and otherwise calls the next delegate. IsLoopbackHost is
 * also used to validate listener URLs, and RejectEndpointOverrides fails startup when endpoints
 * are configured through the Kestrel section.
 */
using System.Net;

static class ConnectorHostBoundary
{
    internal static void RejectEndpointOverrides(
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        if (configuration.GetSection("Kestrel:Endpoints").GetChildren().Any())
        {
            throw new InvalidOperationException(
                "Kestrel endpoint overrides are not supported by the local Connector. Use OBDETRA_CONNECTOR_URLS with loopback HTTP listeners instead.");
        }
    }
    internal static bool IsLoopbackHost(string host)
    {
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // An IPv6 literal taken from a URI or Host header arrives bracketed, so "[::1]" becomes
        // "::1" before parsing.
        var normalized = host.StartsWith('[') && host.EndsWith(']')
            ? host[1..^1]
            : host;
        return IPAddress.TryParse(normalized, out var address)
            && IPAddress.IsLoopback(address)
            && normalized.Equals(address.ToString(), StringComparison.OrdinalIgnoreCase);
    }
    internal static bool IsAllowedOrigin(string origin)
    {
        if (string.IsNullOrEmpty(origin))
        {
            return false;
        }
        if (origin.Equals("https://tellavan.com", StringComparison.OrdinalIgnoreCase) ||
            origin.Equals("https://www.tellavan.com", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && IsLoopbackHost(uri.Host)
            && uri.UserInfo.Length == 0
            && origin.Equals(uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
    }
    internal static async Task ValidateRequestAsync(HttpContext context, RequestDelegate next)
    {
        // These headers are set before any check, so rejection responses carry them too.
        context.Response.Headers.XContentTypeOptions = "nosniff";
        context.Response.Headers.CacheControl = "no-store";
        var peer = context.Connection.RemoteIpAddress;
        if (peer?.IsIPv4MappedToIPv6 == true)
        {
            peer = peer.MapToIPv4();
        }
        if (peer is null ||
            !IPAddress.IsLoopback(peer) ||
            !IsLoopbackHost(context.Request.Host.Host))
        {
            await RejectAsync(context, "Connector requires a loopback peer and Host.");
            return;
        }
        var origin = context.Request.Headers.Origin.ToString();
        if (origin.Length != 0 && !IsAllowedOrigin(origin))
        {
            await RejectAsync(context, "This browser origin is not allowed to use Connector.");
            return;
        }
        // A request with neither an Origin nor a cross-site fetch marker, such as one from a
        // non-browser client, still passes.
        if (origin.Length == 0 &&
            context.Request.Headers["Sec-Fetch-Site"] == "cross-site")
        {
            await RejectAsync(context, "Cross-site browser requests require an allowed origin.");
            return;
        }
        // IsAllowedOrigin returns false for an empty origin, so the private-network grant is only
        // sent for a named, allowed origin.
        if (IsAllowedOrigin(origin) &&
            context.Request.Headers["Access-Control-Request-Private-Network"] == "true")
        {
            // Chromium's Local Network Access preflight must receive a
            // positive grant even when Kestrel has no matching CORS policy
            // for an OPTIONS route.
            context.Response.Headers["Access-Control-Allow-Private-Network"] =
                "true";
        }
        await next(context);
    }
    private static Task RejectAsync(HttpContext context, string error)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return context.Response.WriteAsJsonAsync(
            new { error });
    }
}
