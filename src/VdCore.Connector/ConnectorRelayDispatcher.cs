/*
 * Sends relay requests to the connector's own loopback listener and lets the receiving pipeline
 * recognise them. DispatchAsync checks the route against ConnectorRelayRoutes, stores a random key
 * with the caller's cancellation token in a shared dictionary, and sends the key in the dispatch
 * header. In the receiving pipeline, ApplyCancellationAsync matches the key and swaps the
 * request's abort token for the stored one, and PreserveTerminalResponseAsync restores the
 * original after the endpoint runs. SetEndpoint must run before DispatchAsync.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace VdCore.Connector;

internal sealed class ConnectorRelayDispatcher : IDisposable
{
    internal const string DispatchHeader = "X-VDCore-Relay-Dispatch";
    private static readonly object ReaderTokenKey = new();
    private readonly HttpClient http;
    private Uri? endpoint;
    private readonly int maximumBodyBytes;
    /// <summary>
    /// Maps each in-flight dispatch key to its caller's token; a key exists only from its add in
    /// DispatchAsync until that call's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationToken> tokens = new(StringComparer.Ordinal);

    internal ConnectorRelayDispatcher(int maximumBodyBytes)
    {
        this.maximumBodyBytes = maximumBodyBytes;
        // Redirects and proxies are off so each request goes straight to the listener; with no
        // client timeout and sends using CancellationToken.None, a send ends only when the
        // listener answers or the connection fails.
        http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    internal void SetEndpoint(string url)
    {
        var canonical = ConnectorListenUrls.Resolve(url);
        if (canonical.Contains(';'))
        {
            throw new InvalidOperationException("Relay requires one owned loopback listener.");
        }
        // All trailing slashes are trimmed and exactly one is added back.
        endpoint = new Uri(canonical.TrimEnd('/') + "/", UriKind.Absolute);
    }

    internal async Task ApplyCancellationAsync(HttpContext context, RequestDelegate next)
    {
        if (context.Request.Headers.TryGetValue(DispatchHeader, out var keys))
        {
            // A header with several values or an unregistered key is answered with 403 and never
            // reaches next; requests without the header pass through unchanged.
            if (keys.Count != 1 || !tokens.TryGetValue(keys.ToString(), out var token))
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsJsonAsync(new
                {
                    code = "Unknown relay dispatch."
                });
                return;
            }
            // The connection's own abort token is saved first, so the endpoint observes the
            // dispatcher caller's cancellation instead.
            context.Items[ReaderTokenKey] = context.RequestAborted;
            context.RequestAborted = token;
        }
        await next(context);
    }

    internal static async ValueTask<object?> PreserveTerminalResponseAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        try
        {
            return await next(context);
        }
        finally
        {
            // Restores the saved connection token whether the endpoint returns or throws.
            if (context.HttpContext.Items.TryGetValue(ReaderTokenKey, out var token))
            {
                context.HttpContext.RequestAborted = (CancellationToken)token!;
            }
        }
    }

    internal bool IsInternalDispatch(HttpContext context)
    {
        return context.Request.Headers.TryGetValue(DispatchHeader, out var keys)
               && keys.Count == 1
               && tokens.ContainsKey(keys.ToString());
    }

    internal async Task<ConnectorRelayReply> DispatchAsync(
        ConnectorRelayRoute route,
        byte[] body,
        CancellationToken token)
    {
        // The route must re-resolve to an equal value, including action and resource id, so a
        // route built by hand with a mismatched action or id is refused.
        if (!ConnectorRelayRoutes.TryResolve(route.Method, route.Path, out var exact)
            || exact != route
            || body.Length > maximumBodyBytes)
        {
            throw new InvalidOperationException("Relay transport request is outside the contract.");
        }
        var origin = endpoint ?? throw new InvalidOperationException("Connector has not started.");
        // 32 random bytes give a 64-character hex key.
        var dispatchKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        if (!tokens.TryAdd(dispatchKey, token))
        {
            throw new InvalidOperationException("Relay dispatch collision.");
        }
        try
        {
            using var request = new HttpRequestMessage(
                new HttpMethod(route.Method), new Uri(origin, route.Path));
            request.Headers.Add(DispatchHeader, dispatchKey);
            if (route.Method is "POST" or "PUT")
            {
                // POST and PUT always carry a JSON body, with an empty body sent as {}; other
                // methods send no content.
                request.Content = new ByteArrayContent(body.Length == 0
                    ? "{}"u8.ToArray()
                    : body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                CancellationToken.None);
            // Buffering is limited to maximumBodyBytes, so a larger response fails here instead of
            // being read in full.
            await response.Content.LoadIntoBufferAsync(
                maximumBodyBytes,
                CancellationToken.None);
            var bytes = await response.Content.ReadAsByteArrayAsync(CancellationToken.None);
            return new ConnectorRelayReply(
                (int)response.StatusCode,
                response.Content.Headers.ContentType?.ToString()
                    ?? "application/json",
                bytes);
        }
        finally
        {
            // Removal happens even when sending fails, so the key never outlives its dispatch.
            tokens.TryRemove(dispatchKey, out _);
        }
    }

    public void Dispose()
    {
        http.Dispose();
    }
}

internal sealed record ConnectorRelayReply(
    int Status,
    string ContentType,
    byte[] Body)
{
    /// <summary>
    /// Builds a JSON reply whose body is {"code": code}.
    /// </summary>
    internal static ConnectorRelayReply Error(int status, string code)
    {
        return new ConnectorRelayReply(status, "application/json",
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { code }));
    }
}
