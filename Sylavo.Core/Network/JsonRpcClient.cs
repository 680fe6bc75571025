using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sylavo.Core.Network;

/// <summary>Failure of a JSON-RPC request.</summary>
public sealed class RpcException : Exception
{
    /// <summary>HTTP status code, when the failure was Http.</summary>
    public int? HttpStatus { get; }

    /// <summary>JSON-RPC error code, when the node returned one.</summary>
    public int? RpcCode { get; }

    RpcException(string message, int? httpStatus = null, int? rpcCode = null) : base(message)
    {
        HttpStatus = httpStatus;
        RpcCode = rpcCode;
    }

    /// <summary>A non-2xx HTTP reply.</summary>
    public static RpcException Http(int status, string body) =>
        new($"HTTP {status}: {(body.Length > 200 ? body[..200] : body)}", status);

    /// <summary>The node replied with a JSON-RPC error object.</summary>
    public static RpcException Rpc(int code, string message) => new($"RPC error {code}: {message}", null, code);

    /// <summary>The body did not have the expected shape.</summary>
    public static RpcException BadResponse(string detail) => new("Unexpected response: " + detail);
}

/// <summary>Minimal JSON-RPC client over HTTP.</summary>
public sealed class JsonRpcClient
{
    /// <summary>
    /// This single process-wide client is used whenever the caller passes none, so that sockets are
    /// reused across instances.
    /// </summary>
    internal static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    readonly HttpClient http;
    int lastId;

    /// <summary>Gets the endpoint URL.</summary>
    public Uri Url { get; }

    /// <summary>Creates a client for an endpoint.</summary>
    public JsonRpcClient(Uri url, HttpClient? http = null)
    {
        Url = url;
        this.http = http ?? SharedHttp;
    }

    /// <summary>Performs a request with positional parameters and returns its <c>result</c>.</summary>
    public Task<JsonNode?> CallAsync(string method, JsonArray? parameters, CancellationToken cancellationToken = default) =>
        CallAsync(method, (JsonNode?)parameters, cancellationToken);

    /// <summary>Performs a request and returns its <c>result</c>.</summary>
    /// <exception cref="RpcException">The node replied with an error or a bad shape.</exception>
    /// <exception cref="TaskCanceledException">Timeout or cancellation.</exception>
    public async Task<JsonNode?> CallAsync(string method, JsonNode? parameters = null, CancellationToken cancellationToken = default)
    {
        JsonObject request = new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = Interlocked.Increment(ref lastId),
            ["method"] = method,
            ["params"] = parameters ?? new JsonArray(),
        };
        using StringContent content = new(request.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.PostAsync(Url, content, cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an HTTP error can carry the node's
        // reply text.
        if (!response.IsSuccessStatusCode) throw RpcException.Http((int)response.StatusCode, body);
        JsonObject envelope;
        // Valid JSON that is not an object, such as an array or a scalar, is reported the same way
        // as unparsable text.
        try { envelope = JsonNode.Parse(body) as JsonObject ?? throw RpcException.BadResponse("not a JSON object"); }
        catch (JsonException) { throw RpcException.BadResponse("not a JSON object"); }
        if (envelope["error"] is JsonObject error)
            throw RpcException.Rpc(error["code"] is JsonValue code && code.TryGetValue<int>(out int value) ? value : 0, error["message"]?.GetValue<string>() ?? "");
        // A "result" that is present but null is a valid answer and returns null; only an absent
        // key is an error.
        if (!envelope.TryGetPropertyValue("result", out JsonNode? result)) throw RpcException.BadResponse("no result");
        // The clone detaches the node from the parsed envelope so the caller gets a standalone
        // tree.
        return result?.DeepClone();
    }
}
