using System.Net.Http;

namespace Sylavo.App.Services;

/// <summary>The process-wide HTTP client every service and view shares (one connection pool).</summary>
public static class Http
{
    /// <summary>Requests give up after 30 s unless the caller cancels sooner.</summary>
    public static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };
}
