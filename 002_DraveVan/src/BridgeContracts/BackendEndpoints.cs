namespace DraveVan.BridgeContracts;

/// <summary>
/// The backend URL setting: when DRAVEVAN_BACKEND_URL is set, a backend URL's origin (scheme, host,
/// port) is replaced by it, path and query kept; unset, the URL stands.
/// </summary>
internal static class BackendEndpoints
{
    public const string Variable = "DRAVEVAN_BACKEND_URL";

    public static string Resolve(string url)
    {
        string? target = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(target)) return url;
        int scheme = url.IndexOf("://", StringComparison.Ordinal);
        int pathStart = scheme < 0 ? -1 : url.IndexOfAny(['/', '?', '#'], scheme + 3);
        return target.Trim().TrimEnd('/') + (pathStart < 0 ? "" : url[pathStart..]);
    }
}
