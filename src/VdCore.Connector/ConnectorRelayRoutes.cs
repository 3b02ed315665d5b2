/*
 * Defines the fixed table of relay routes and the checks on their ids, keys and open bodies.
 * TryResolve accepts a method and path only when they match one listed endpoint, returning its
 * action and, for keyed or id-bearing paths, that segment as the resource id. IsId and IsKey
 * validate those segments, and TryGetOpenIds validates the JSON body of an open request.
 */
using System.Text.Json;

namespace VdCore.Connector;

internal enum ConnectorRelayAction
{
    Passive,
    Selection,
    Execute,
    AdapterOpen,
    AdapterClose,
    Context,
    ModuleExchange,
    ModuleClose,
    ModuleOpen
}

internal readonly record struct ConnectorRelayRoute(
    string Method,
    string Path,
    ConnectorRelayAction Action,
    string? ResourceId)
{
    /// <summary>
    /// Only the adapter and module close actions count as cleanup.
    /// </summary>
    internal bool IsCleanup => Action is ConnectorRelayAction.AdapterClose
        or ConnectorRelayAction.ModuleClose;
}

internal static class ConnectorRelayRoutes
{
    internal static bool TryResolve(
        string? method,
        string? path,
        out ConnectorRelayRoute route)
    {
        route = default;
        // Paths over 160 characters, or holding non-ASCII characters, '?', '%', '\' or '#', are
        // rejected before matching, so each route is compared as plain text with no query, escapes
        // or fragment.
        if (method is null
            || path is null
            || path.Length > 160
            || path.Any(c => c > 127 || c is '?' or '%' or '\\' or '#'))
        {
            return false;
        }
        // Four fixed paths are read-only and map to Passive with no resource id.
        if (method == "GET" && path is "/api/v1/hello" or "/api/v1/status"
                or "/api/v1/vci/selection" or "/api/v1/vci/audit")
        {
            route = new ConnectorRelayRoute(
                method, path, ConnectorRelayAction.Passive, null);
            return true;
        }
        if (method == "POST" && path == "/api/v1/vci/selection")
        {
            route = new ConnectorRelayRoute(
                method, path, ConnectorRelayAction.Selection, null);
            return true;
        }
        if (method == "POST" && path == "/api/v1/session/execute")
        {
            route = new ConnectorRelayRoute(
                method, path, ConnectorRelayAction.Execute, null);
            return true;
        }
        if (method == "POST" && path == "/api/v1/module/open")
        {
            route = new ConnectorRelayRoute(
                method, path, ConnectorRelayAction.ModuleOpen, null);
            return true;
        }
        // Splitting "/api/v1/relay/context/theme" gives "", "api", "v1", "relay", "context" and
        // "theme", six segments, so the key lands in segments[5].
        var segments = path.Split('/');
        if (segments.Length == 6
            && segments[1] == "api"
            && segments[2] == "v1"
            && segments[3] == "relay"
            && segments[4] == "context"
            && IsKey(segments[5])
            && method is "GET" or "PUT")
        {
            route = new ConnectorRelayRoute(
                method,
                path,
                ConnectorRelayAction.Context,
                segments[5]);
            return true;
        }
        // An adapter session path ends in a 32-character id; POST maps to AdapterOpen and DELETE
        // to AdapterClose.
        if (segments.Length == 5
            && segments[1] == "api"
            && segments[2] == "v1"
            && segments[3] == "adapter-sessions"
            && IsId(segments[4])
            && method is "POST" or "DELETE")
        {
            route = new ConnectorRelayRoute(
                method,
                path,
                method == "POST"
                    ? ConnectorRelayAction.AdapterOpen
                    : ConnectorRelayAction.AdapterClose,
                segments[4]);
            return true;
        }
        // Module paths carry the id in segments[4] and end in exchange or close, and accept only
        // POST.
        if (segments.Length == 6
            && segments[1] == "api"
            && segments[2] == "v1"
            && segments[3] == "module"
            && IsId(segments[4])
            && method == "POST"
            && segments[5] is "exchange" or "close")
        {
            route = new ConnectorRelayRoute(
                method,
                path,
                segments[5] == "close"
                    ? ConnectorRelayAction.ModuleClose
                    : ConnectorRelayAction.ModuleExchange,
                segments[4]);
            return true;
        }
        return false;
    }

    internal static bool IsId(string? value)
    {
        // An id is a 32-digit GUID in "N" form written in lowercase hex:
        // "0123456789abcdef0123456789abcdef" passes, and the same with uppercase letters fails.
        return value?.Length == 32
               && Guid.TryParseExact(value, "N", out _)
               && value.All(c => c is >= 'a' and <= 'f'
                    || c is >= '0' and <= '9');
    }

    internal static bool IsKey(string? value)
    {
        // A key is 1 to 64 ASCII letters, digits, hyphens or underscores, so "user_prefs-2" passes
        // while "a.b" or an empty string fails.
        return value is { Length: > 0 and <= 64 }
               && value.All(c => c is >= 'A' and <= 'Z'
                    or >= 'a' and <= 'z'
                    or >= '0' and <= '9'
                    or '-'
                    or '_');
    }

    internal static bool TryGetOpenIds(
        byte[] body,
        out string? connectionId,
        out string? adapterId)
    {
        connectionId = adapterId = null;
        try
        {
            // Nesting deeper than 32 levels or malformed JSON raises JsonException, which is
            // caught below and returned as false.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions
            {
                MaxDepth = 32
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("connectionId", out var connection)
                || connection.ValueKind != JsonValueKind.String
                || !IsId(connectionId = connection.GetString()))
            {
                return false;
            }
            // adapterSessionId may be absent or null, leaving adapterId null; any other value must
            // be a valid id string, so {"connectionId": id, "adapterSessionId": 5} fails.
            if (root.TryGetProperty("adapterSessionId", out var id)
                && id.ValueKind is not JsonValueKind.Null
                && (id.ValueKind != JsonValueKind.String
                    || !IsId(adapterId = id.GetString())))
            {
                return false;
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
