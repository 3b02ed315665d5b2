/// <summary>
/// Turns a configured listener list into a semicolon-joined string of loopback HTTP URLs, using a
/// fixed default when the setting is blank. Any entry that is not plain http on a loopback host
/// with an empty path fails startup. ConnectorMetadata builds the anonymous "hello" payload from a
/// version and an installation identity.
/// </summary>
static class ConnectorListenUrls
{
    internal const string Default = "http://127.0.0.1:55154";

    public static string Resolve(string? configured)
    {
        var value = string.IsNullOrWhiteSpace(configured) ? Default : configured.Trim();
        var urls = value.Split(
            ';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (urls.Length == 0)
        {
            throw new InvalidOperationException("At least one connector URL is required.");
        }
        foreach (var candidate in urls)
        {
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
                !ConnectorHostBoundary.IsLoopbackHost(uri.Host) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.UserInfo.Length != 0 ||
                uri.AbsolutePath != "/" ||
                uri.Query.Length != 0 ||
                uri.Fragment.Length != 0)
            {
                throw new InvalidOperationException(
                    "Connector listeners must use loopback HTTP URLs without credentials, paths, queries, or fragments.");
            }
        }
        return string.Join(';', urls);
    }
}

static class ConnectorMetadata
{
    /// <summary>
    /// startedAt is read in local time on each call, and exactly one of installationId or issue is
    /// non-null for identities that Load produces.
    /// </summary>
    internal static object Hello(
        string version,
        ConnectorInstallationIdentity identity) => new
    {
        name = "ObdeTra Connector",
        version,
        installationId = identity.InstallationId,
        issue = identity.Issue,
        status = "online",
        startedAt = DateTimeOffset.Now,
        endpoints = new[]
        {
            "/api/v1/status",
            "/api/v1/relay",
            "/api/v1/vci/selection",
            "/api/v1/vci/audit",
            "/api/v1/vci/monitor",
            "/api/v1/module/open",
            "/api/v1/module/{id}/exchange",
            "/api/v1/module/{id}/close",
            "/api/v1/adapter-sessions/{id}"
        }
    };
}
