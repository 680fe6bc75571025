using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;
using Sylavo.Core.Signing;
using Xunit;

namespace Sylavo.Tests.App;

internal static class MelratixLoopback
{
    /// <summary>
    /// MelratixEnv reads its base URL once per process, so it is pointed at a free loopback port
    /// before any test can touch it; no test then reaches the default host.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAtLoopback()
    {
        // An address already set in the environment is kept, so a run can aim these tests at a
        // chosen server.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SYLAVO_MELRATIX_API_BASE_URL")))
        {
            return;
        }

        // One port per process: every Server binds this same port, and xUnit runs the tests of one
        // class one after another, so only one holds it at a time.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("SYLAVO_MELRATIX_API_BASE_URL", $"http://127.0.0.1:{port}/api");
    }
}

public class MelratixClientTests
{
    private const string Key = "0xac0974bec39a17e36ba4a6b4d238ff944bacb478cbed5efcae784d7bf4f2ff80";
    private const string Wallet = "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266";
    private const string Challenge = "Sign in to MELRATIX: nonce-7";

    private sealed record Seen(string Method, string Path, string? Auth, JsonNode? Body);

    /// <summary>A MELRATIX stand-in on the port MelratixEnv points at; route gets (method, path after /api, body).</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly Func<string, string, JsonNode?, (int Status, string Body)> route;
        public ConcurrentQueue<Seen> Requests { get; } = new();

        public Server(Func<string, string, JsonNode?, (int, string)> route)
        {
            this.route = route;
            // The prefix is the port's root, so request paths still start with /api and are cut
            // down below.
            listener.Prefixes.Add($"http://127.0.0.1:{new Uri(MelratixEnv.ApiBaseUrl).Port}/");
            listener.Start();
            _ = Task.Run(LoopAsync);
        }

        private async Task LoopAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                var text = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // Requests without a body, such as GETs, are recorded with a null body.
                var body = text.Length > 0 ? JsonNode.Parse(text) : null;
                // Path and query after the base path, e.g. "/api/portal/me?x=1" becomes
                // "/portal/me?x=1".
                var path = ctx.Request.Url!.PathAndQuery["/api".Length..];
                // Every request is recorded before routing, so counts include ones that get error
                // replies.
                Requests.Enqueue(new Seen(ctx.Request.HttpMethod, path, ctx.Request.Headers["Authorization"], body));
                var (status, reply) = route(ctx.Request.HttpMethod, path, body);
                var bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    private static MelratixClient NewClient()
    {
        // A fresh path per client keeps tests from sharing stored wallets or sessions.
        var storage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-test-" + Guid.NewGuid().ToString("N")));
        var account = new WalletAccount { PublicKey = Wallet, PrivateKey = Key, Type = "EVM", AccountName = "Main" };
        // The signing wallet is stored as the active EVM account for the client to find.
        storage.Secure.SetJson(AppStorage.WalletsKey, new WalletStore { Evm = [account], Active = account }.ToJson());
        return new MelratixClient(storage);
    }

    /// <summary>Challenge, then connect only with the wallet's own signature over it.</summary>
    private static (int, string)? SignIn(string path, JsonNode? body, string token = "tok-1")
    {
        // Returns null for paths it does not serve, so a route can chain its own answers with ??.
        if (path == "/portal/auth/challenge")
            return (200, new JsonObject { ["message"] = Challenge }.ToJsonString());
        if (path != "/portal/auth/connect")
            return null;
        // Connect succeeds only with the exact signature the wallet key gives over the challenge
        // and the same address string.
        var expected = Ethereum.SignMessage(Challenge, Hex.Decode0x(Key));
        return body?["signature"]?.GetValue<string>() == expected && body["wallet_address"]?.GetValue<string>() == Wallet
            ? (200, new JsonObject { ["session_token"] = token, ["user"] = new JsonObject { ["agent_name"] = "neo" }, ["has_positions"] = true }.ToJsonString())
            : (401, """{"detail":"Bad signature"}""");
    }

    [Fact]
    public async Task SignsInWithTheWalletKeyAndUsesThatWalletsSessionUntilCleared()
    {
        using var server = new Server((method, path, body) => SignIn(path, body) ?? (path == "/portal/me"
            ? (200, $$"""{"wallet_address":"{{Wallet}}","agent_name":"neo"}""")
            : (404, """{"detail":"Not found"}""")));
        var client = NewClient();
        Assert.False(client.IsAuthenticated(Wallet));

        var first = await client.EnsureSessionAsync(Wallet, Key);
        Assert.Equal("neo", first.ConnectResult?["user"]?["agent_name"]?.GetValue<string>());
        Assert.Equal(Wallet, first.Profile?["wallet_address"]?.GetValue<string>());
        // Sessions are found whatever the address's letter case.
        Assert.True(client.IsAuthenticated(Wallet.ToLowerInvariant()));
        Assert.Equal("neo", client.GetAgentName(Wallet));

        // A held session that the server still accepts is reused without signing again.
        var second = await client.EnsureSessionAsync(Wallet, Key);
        // No connect result means no new signature was made; the session was reused.
        Assert.Null(second.ConnectResult);
        Assert.Single(server.Requests, r => r.Path == "/portal/auth/connect");

        var me = await client.PortalGetAsync("/me");
        Assert.Equal(Wallet, me?["wallet_address"]?.GetValue<string>());
        // Later portal calls carry the session token from connect as a bearer token.
        Assert.Equal("Bearer tok-1", server.Requests.Last().Auth);

        client.ClearSession(Wallet);
        // With the session cleared, portal calls raise the whitelist exception and the profile
        // comes back null.
        await Assert.ThrowsAsync<MelratixWhitelistException>(() => client.FetchAnnouncementsAsync());
        Assert.Null(await client.GetValidatedProfileAsync(Wallet));
    }

    [Fact]
    public async Task NonSuccessRepliesCarryTheServersMessageAndStatus()
    {
        using var server = new Server((method, path, body) => SignIn(path, body) ?? path switch
        {
            "/portal/deposits" => (400, """{"detail":"Deposit pending confirmation"}"""),
            "/portal/reposition/availability" => (502, "<html>Bad Gateway</html>"),
            "/portal/me" => (200, "{}"),
            _ => (403, """{"detail":"Forbidden"}"""),
        });
        var client = NewClient();
        await client.EnsureSessionAsync(Wallet, Key);

        // A JSON error keeps its status and uses "detail" as the message.
        var pending = await Assert.ThrowsAsync<MelratixApiException>(() => client.CreateDepositAsync(new JsonObject { ["tx_hash"] = "0x1" }));
        Assert.Equal(400, pending.Status);
        Assert.Equal("Deposit pending confirmation", pending.Message);

        // A non-JSON error page gives a short generic message with the status.
        var gateway = await Assert.ThrowsAsync<MelratixApiException>(() => client.FetchRepositionAvailabilityAsync());
        Assert.Equal(502, gateway.Status);

        // A 403 that does not name the whitelist stays an API error.
        var forbidden = await Assert.ThrowsAsync<MelratixApiException>(() => client.ExplorerGetAsync("/overview"));
        Assert.Equal(403, forbidden.Status);
        Assert.Equal("Forbidden", forbidden.Message);
    }

    [Fact]
    public async Task WalletOutsideTheWhitelistGetsTheWhitelistException()
    {
        // Connect refused with a detail naming the whitelist gives the whitelist exception, and no
        // session is left behind.
        using var server = new Server((method, path, body) => path == "/portal/auth/connect"
            ? (403, """{"detail":"Wallet is not whitelisted"}""")
            : SignIn(path, body) ?? (404, "{}"));
        var client = NewClient();

        var e = await Assert.ThrowsAsync<MelratixWhitelistException>(() => client.EnsureSessionAsync(Wallet, Key));
        Assert.Equal("Wallet is not whitelisted", e.Message);
        Assert.False(client.IsAuthenticated(Wallet));
    }

    [Fact]
    public async Task ExplorerScopesByTheViewedWalletAndConfigGoesWithoutSession()
    {
        using var server = new Server((method, path, body) => SignIn(path, body) ?? (200, """{"ok":true}"""));
        var client = NewClient();
        await client.EnsureSessionAsync(Wallet, Key);

        // The third argument sends the request without the session token, as the null Auth below
        // shows.
        await client.ExplorerGetAsync("/config", null, true);
        await client.ExplorerGetAsync("/positions?vault_id=v1", "0xabc");

        var requests = server.Requests.Where(r => r.Path.StartsWith("/explorer")).ToList();
        Assert.Equal("/explorer/config", requests[0].Path);
        Assert.Null(requests[0].Auth);
        // The viewed wallet is appended with "&" because the path already has a query.
        Assert.Equal("/explorer/positions?vault_id=v1&wallet=0xabc", requests[1].Path);
        Assert.Equal("Bearer tok-1", requests[1].Auth);
    }

    [Fact]
    public async Task LiveFeeSettingsAreReadFromTextAndSavedAsAnObject()
    {
        using var server = new Server((method, path, body) => SignIn(path, body) ?? path switch
        {
            "/portal/me" => (200, """{"agent_name":"neo","settings_json":"{\"live_fee_counter_enabled\":false,\"theme\":\"dark\"}"}"""),
            "/portal/me/settings" => (200, new JsonObject { ["settings_json"] = body?["settings_json"]?.DeepClone() }.ToJsonString()),
            _ => (404, "{}"),
        });
        var client = NewClient();
        await client.EnsureSessionAsync(Wallet, Key);

        var profile = await client.GetValidatedProfileAsync(Wallet);
        var settings = MelratixClient.ParsePortalSettings(profile?["settings_json"]);
        Assert.False(settings["live_fee_counter_enabled"]!.GetValue<bool>());
        // Unparsable settings text gives an empty object rather than throwing.
        Assert.Empty(MelratixClient.ParsePortalSettings(JsonValue.Create("not json")));

        settings["live_fee_counter_enabled"] = true;
        var saved = await client.UpdateProfileSettingsAsync(settings);
        Assert.True(saved?["settings_json"]?["live_fee_counter_enabled"]?.GetValue<bool>());
        // The save sends settings_json as an object, and keys the test did not touch, like theme,
        // go with it.
        Assert.Equal("dark", server.Requests.Last().Body?["settings_json"]?["theme"]?.GetValue<string>());
    }

    [Fact]
    public async Task SharedGetIsReusedUntilARefreshIsAsked()
    {
        using var server = new Server((method, path, body) => SignIn(path, body) ?? (200, "[]"));
        var client = NewClient();
        await client.EnsureSessionAsync(Wallet, Key);
        const string path = "/positions?status=active&page=1&per_page=50";

        var a = client.PortalGetSharedAsync(path, false);
        var b = client.PortalGetSharedAsync(path, false);
        // Two calls before the first finishes share one Task, so only one request goes out.
        Assert.Same(a, b);
        await a;
        await client.PortalGetSharedAsync(path, false);
        await client.PortalGetSharedAsync(path, true);

        // Two requests: the shared fetch, reused by the later non-refresh call, plus the one
        // refresh.
        Assert.Equal(2, server.Requests.Count(r => r.Path == "/portal" + path));
    }

    [Fact]
    public async Task IlScanStreamHandsOverTheResultsEventOrTheServersError()
    {
        // Replies are server-sent events: "data: " lines with a blank line after each event.
        using var server = new Server((method, path, body) => body?["address"]?.GetValue<string>() == "0xbad"
            ? (200, "data: {\"type\":\"error\",\"message\":\"Unsupported chain\"}\n\n")
            : (200, "data: {\"type\":\"progress\",\"pct\":40}\n\n"
                + "data: {\"type\":\"results\",\"results\":{\"estimated_il_loss_usd\":12.5,\"total_positions_analyzed\":3}}\n\n"));
        var client = NewClient();

        JsonNode? results = null;
        var errors = new List<string>();
        // Progress events are skipped; only the results event reaches the callback.
        await client.StreamIlScanAsync("0xabc", "evm", r => results = r, errors.Add, CancellationToken.None);
        Assert.Equal(12.5, results?["estimated_il_loss_usd"]?.GetValue<double>());
        Assert.Empty(errors);
        // The scan needs no sign-in: the only request is the scan itself, carrying the wallet
        // type.
        Assert.Equal("evm", server.Requests.Single().Body?["wallet_type"]?.GetValue<string>());

        await client.StreamIlScanAsync("0xbad", "evm", _ => Assert.Fail("no results expected"), errors.Add, CancellationToken.None);
        // An error event passes its message on, and the results callback is never called.
        Assert.Equal(new[] { "Unsupported chain" }, errors);
    }
}
