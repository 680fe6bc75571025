using System;

namespace Sylavo.App.Services;

/// <summary>
/// Resolve the MELRATIX web API origin for this build. Defaults to the production hub;
/// <c>SYLAVO_MELRATIX_API_BASE_URL</c> or <c>VITE_MELRATIX_API_BASE_URL</c> override it.
/// </summary>
public static class MelratixEnv
{
    private const string DefaultApiBaseUrl = "https://hub.example/api";

    /// <summary>Origin including path, e.g. <c>http://127.0.0.1:43112/api</c>.</summary>
    public static string ApiBaseUrl { get; } = ResolveApiBaseUrl();

    /// <summary>Origin without trailing <c>/api</c>.</summary>
    public static string BaseUrl { get; } = StripTrailingApi(ApiBaseUrl);

    /// <summary>
    /// An override that normalizes to the default address also counts as production, because this
    /// compares only the final string.
    /// </summary>
    public static bool IsProduction => ApiBaseUrl == DefaultApiBaseUrl;

    private static string ResolveApiBaseUrl()
    {
        var explicitUrl = Environment.GetEnvironmentVariable("SYLAVO_MELRATIX_API_BASE_URL");
        // An empty value counts as unset and falls through.
        if (!string.IsNullOrEmpty(explicitUrl))
            return NormalizeApiBaseUrl(explicitUrl);

        var viteUrl = Environment.GetEnvironmentVariable("VITE_MELRATIX_API_BASE_URL");
        if (!string.IsNullOrEmpty(viteUrl))
            return NormalizeApiBaseUrl(viteUrl);

        return NormalizeApiBaseUrl(DefaultApiBaseUrl);
    }

    private static string NormalizeApiBaseUrl(string url)
    {
        return url.TrimEnd('/');
    }

    private static string StripTrailingApi(string apiBaseUrl)
    {
        const string suffix = "/api";
        // Ordinal and case-sensitive, so "/API" is left in place.
        return apiBaseUrl.EndsWith(suffix, StringComparison.Ordinal)
            ? apiBaseUrl[..^suffix.Length]
            : apiBaseUrl;
    }
}
