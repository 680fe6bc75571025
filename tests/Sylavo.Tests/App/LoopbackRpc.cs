using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Sylavo.Tests.App;

/// <summary>A JSON-RPC endpoint on 127.0.0.1 that answers each call through <c>answer(method, params)</c>.</summary>
internal sealed class LoopbackRpc : IDisposable
{
    private readonly HttpListener listener = new();

    public LoopbackRpc(Func<string, JsonArray, JsonNode?> answer)
    {
        // Port 0 lets the OS pick a free port; the probe is released so HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // Requests are served on a background task; the constructor returns once the listener is
        // listening.
        _ = Task.Run(() => Serve(answer));
    }

    public string Url { get; }

    public void Dispose() => listener.Close();

    private async Task Serve(Func<string, JsonArray, JsonNode?> answer)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var request = JsonNode.Parse(await reader.ReadToEndAsync())!;
            // Every reply echoes the request id, as JSON-RPC clients match replies by it.
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]!.DeepClone() };
            try
            {
                // A call without params gets an empty array, so the answer function never sees
                // null.
                reply["result"] = answer(request["method"]!.GetValue<string>(), request["params"]?.AsArray() ?? []);
            }
            catch (InvalidOperationException ex)
            {
                // Answer functions throw InvalidOperationException for methods they do not know;
                // that becomes the JSON-RPC "method not found" error.
                reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = ex.Message };
            }
            var body = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }
}
