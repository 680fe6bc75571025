using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.Core.Codecs;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>
/// MELRATIX portal and explorer client over <see cref="MelratixEnv.ApiBaseUrl"/>. Each EVM wallet
/// signs in once (EIP-191 over a server challenge) and keeps its session token in its own
/// in-memory slot; calls without a wallet argument use the slot of the stored active EVM account.
/// </summary>
public sealed class MelratixClient
{
    private static readonly string PortalBase = MelratixEnv.ApiBaseUrl + "/portal";
    private static readonly string ExplorerBase = MelratixEnv.ApiBaseUrl + "/explorer";

    /// <summary>How long a finished shared GET is handed to later callers of the same path.</summary>
    private static readonly TimeSpan SharedFor = TimeSpan.FromSeconds(15);

    /// <summary>Origin that relative portal asset paths (announcement images) resolve against.</summary>
    public static string PortalOrigin => MelratixEnv.BaseUrl;

    private readonly AppStorage storage;

    /// <summary>Session token per wallet; addresses match in any casing.</summary>
    private readonly ConcurrentDictionary<string, string> tokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> agentNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (Task<JsonNode?> Task, DateTime StartedAt)> shared = new();

    public MelratixClient(AppStorage storage)
    {
        this.storage = storage;
    }

    /// <summary>
    /// ConnectResult is the sign-in reply, null when a held session was still valid; Profile is
    /// the wallet's <c>/me</c>.
    /// </summary>
    public sealed record SessionResult(JsonNode? ConnectResult, JsonNode? Profile);

    // ------------------------------------------------------------------ session

    public bool IsAuthenticated(string wallet) => tokens.ContainsKey(wallet);

    /// <summary>Drops only this wallet's slot; other wallets stay signed in.</summary>
    public void ClearSession(string wallet) => tokens.TryRemove(wallet, out _);

    public string? GetAgentName(string publicKey) =>
        agentNames.TryGetValue(publicKey, out var name) ? name : null;

    /// <summary>
    /// Reuses the wallet's session while the server still accepts it; otherwise signs the server's
    /// challenge with the wallet key and opens a new one.
    /// </summary>
    public async Task<SessionResult> EnsureSessionAsync(string address, string privateKeyHex)
    {
        if (await GetValidatedProfileAsync(address).ConfigureAwait(false) is { } existing)
        {
            return new SessionResult(null, existing);
        }

        var challenge = await SendAsync(
                HttpMethod.Post,
                PortalBase + "/auth/challenge",
                new JsonObject { ["wallet_address"] = address },
                null).ConfigureAwait(false);
        var message = challenge?["message"]?.GetValue<string>()
            ?? throw new MelratixApiException("No sign-in challenge.", 0);
        var signature = Ethereum.SignMessage(message, Hex.Decode0x(privateKeyHex));
        var connect = await SendAsync(
                HttpMethod.Post,
                PortalBase + "/auth/connect",
                new JsonObject
                {
                    ["wallet_address"] = address,
                    ["message"] = message,
                    ["signature"] = signature,
                },
                null).ConfigureAwait(false);
        tokens[address] = connect?["session_token"]?.GetValue<string>()
            ?? throw new MelratixApiException("No session token.", 0);
        Remember(address, connect?["user"]?["agent_name"]);
        return new SessionResult(connect, await GetValidatedProfileAsync(address).ConfigureAwait(false));
    }

    /// <summary>
    /// The wallet's profile (<c>/me</c>), or null when it holds no session or the server no longer
    /// accepts it (that slot is then dropped).
    /// </summary>
    public async Task<JsonObject?> GetValidatedProfileAsync(string address)
    {
        if (!tokens.TryGetValue(address, out var token))
        {
            return null;
        }

        try
        {
            var profile = await SendAsync(HttpMethod.Get, PortalBase + "/me", null, token).ConfigureAwait(false) as JsonObject;
            Remember(address, profile?["agent_name"]);
            return profile;
        }
        catch (MelratixApiException e) when (e.Status is 401 or 403)
        {
            tokens.TryRemove(new KeyValuePair<string, string>(address, token));
            return null;
        }
    }

    private void Remember(string address, JsonNode? agentName)
    {
        if (agentName is JsonValue v && v.TryGetValue(out string? name) && name.Length > 0)
        {
            agentNames[address] = name;
        }
    }

    // ---------------------------------------------------------------- transport

    public Task<JsonNode?> PortalGetAsync(string path) => PortalAsync(HttpMethod.Get, path, null);

    public Task<JsonNode?> PortalPostAsync(string path, JsonObject body) => PortalAsync(HttpMethod.Post, path, body);

    /// <summary>
    /// Hands out a GET of the same path (and wallet) that is still running or started within the
    /// last few seconds; <paramref name="refresh"/> always starts a new one.
    /// </summary>
    public Task<JsonNode?> PortalGetSharedAsync(string path, bool refresh)
    {
        var key = ActiveWallet() + " " + path;
        if (!refresh && shared.TryGetValue(key, out var entry)
            && (!entry.Task.IsCompleted
                || (entry.Task.IsCompletedSuccessfully && DateTime.UtcNow - entry.StartedAt < SharedFor)))
        {
            return entry.Task;
        }

        var task = PortalGetAsync(path);
        shared[key] = (task, DateTime.UtcNow);
        return task;
    }

    /// <summary>
    /// Explorer read. <paramref name="wallet"/> names the wallet being viewed (any address, sent
    /// as a query parameter); <paramref name="anonymous"/> sends no session token.
    /// </summary>
    public async Task<JsonNode?> ExplorerGetAsync(string path, string? wallet = null, bool anonymous = false)
    {
        var url = ExplorerBase + path;
        if (wallet is not null)
        {
            url += (path.Contains('?') ? "&" : "?") + "wallet=" + Uri.EscapeDataString(wallet);
        }

        var token = anonymous ? null : TokenFor(ActiveWallet());
        return await SendAsync(HttpMethod.Get, url, null, token).ConfigureAwait(false);
    }

    private async Task<JsonNode?> PortalAsync(HttpMethod method, string path, JsonObject? body, string? wallet = null)
    {
        var token = TokenFor(wallet ?? ActiveWallet());
        return await SendAsync(method, PortalBase + path, body, token).ConfigureAwait(false);
    }

    /// <summary>
    /// A wallet without a session is not admitted: the pages answer this like a whitelist refusal
    /// (sign in again, or back to the welcome page).
    /// </summary>
    private string TokenFor(string wallet) =>
        tokens.TryGetValue(wallet, out var token) ? token : throw new MelratixWhitelistException("Session token required");

    /// <summary>The stored active account when it is EVM, else the first EVM account; "" when none.</summary>
    private string ActiveWallet()
    {
        var json = storage.Secure.Json(AppStorage.WalletsKey);
        if (json is null)
        {
            return "";
        }

        return WalletStore.Parse(json).ActiveEvm()?.PublicKey ?? "";
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, JsonObject? body, string? token)
    {
        var request = new HttpRequestMessage(method, url);
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        if (token is not null)
        {
            request.Headers.Add("Authorization", "Bearer " + token);
        }

        return request;
    }

    private static async Task<JsonNode?> SendAsync(
        HttpMethod method,
        string url,
        JsonObject? body,
        string? token,
        CancellationToken ct = default)
    {
        using var request = Request(method, url, body, token);
        using var response = await Http.Client.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw Failure((int)response.StatusCode, text);
        }

        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>
    /// The server's message (<c>detail</c>, <c>error</c> or <c>message</c>) with the HTTP status;
    /// a 403 that names the whitelist means this wallet is not admitted.
    /// </summary>
    private static Exception Failure(int status, string text)
    {
        JsonNode? node = null;
        try { node = JsonNode.Parse(text); }
        catch (JsonException) { }

        var detail = node is JsonObject o ? o["detail"] ?? o["error"] ?? o["message"] : null;
        var message = detail is JsonValue v && v.TryGetValue(out string? s) ? s
            : detail?.ToJsonString()
            ?? (node is null && text.Length is > 0 and <= 200 ? text : $"Request failed ({status}).");
        if (status == 403 && message.Contains("whitelist", StringComparison.OrdinalIgnoreCase))
        {
            return new MelratixWhitelistException(message);
        }

        return new MelratixApiException(message, status);
    }

    private static string Id(string id) => Uri.EscapeDataString(id);

    // ------------------------------------------------------------ profile

    /// <summary><c>settings_json</c> as an object or JSON text → a new object; <c>{}</c> on anything else.</summary>
    public static JsonObject ParsePortalSettings(JsonNode? raw)
    {
        try
        {
            var node = raw is JsonValue v && v.TryGetValue(out string? text) ? JsonNode.Parse(text) : raw?.DeepClone();
            return node as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    public Task<JsonNode?> UpdateProfileSettingsAsync(JsonObject settings) =>
        PortalPostAsync("/me/settings", new JsonObject { ["settings_json"] = settings.DeepClone() });

    /// <summary>True when no agent has the name yet.</summary>
    public async Task<bool> CheckAgentNameAsync(string name)
    {
        var reply = await PortalGetAsync("/agent-name/availability?name=" + Uri.EscapeDataString(name)).ConfigureAwait(false);
        return reply?["available"]?.GetValue<bool>() == true;
    }

    public async Task UpdateAgentNameAsync(string address, string name)
    {
        var reply = await PortalAsync(HttpMethod.Post, "/me/agent-name", new JsonObject { ["agent_name"] = name }, address)
            .ConfigureAwait(false);
        Remember(address, reply?["agent_name"] ?? JsonValue.Create(name));
    }

    // ----------------------------------------------------- announcements

    public Task<JsonNode?> FetchAnnouncementsAsync() => PortalGetAsync("/announcements");

    public Task MarkAnnouncementReadAsync(string id) =>
        PortalPostAsync("/announcements/" + Id(id) + "/read", new JsonObject());

    public async Task<int> FetchSupportUnreadCountAsync() =>
        (int)MelratixHelpers.ToNumber((await PortalGetAsync("/support/unread-count").ConfigureAwait(false))?["unread_count"]);

    // -------------------------------------------------- positions

    /// <summary>The wallet's positions with this status (all when null).</summary>
    public async Task<JsonArray> FetchPositionsAsync(string? status)
    {
        var reply = await PortalGetAsync(status is null ? "/positions" : "/positions?status=" + Uri.EscapeDataString(status))
            .ConfigureAwait(false);
        // A plain array, or an object holding positions or items, as on the portfolio page.
        return reply as JsonArray
            ?? (reply as JsonObject)?["positions"] as JsonArray
            ?? (reply as JsonObject)?["items"] as JsonArray
            ?? new JsonArray();
    }

    public Task<JsonNode?> FetchPositionAsync(string positionId) => PortalGetAsync("/positions/" + Id(positionId));

    public Task<JsonNode?> FetchPositionSnapshotsAsync(string positionId) =>
        PortalGetAsync("/positions/" + Id(positionId) + "/snapshots");

    public Task ExitPositionAsync(string positionId) =>
        PortalPostAsync("/positions/" + Id(positionId) + "/exit", new JsonObject());

    public Task<JsonNode?> FetchRepositionAvailabilityAsync() => PortalGetAsync("/reposition/availability");

    public Task<JsonNode?> RepositionIntoAlphaAsync(double amountUsd) =>
        PortalPostAsync("/reposition/requests", new JsonObject { ["amount_usd"] = amountUsd });

    // ------------------------------------------------------------ deposits

    public Task<JsonNode?> GetDepositRouteQuoteAsync(double amount, string tokenAddress, string sourceChain, string strategyName) =>
        PortalPostAsync("/deposit-route-quote", new JsonObject
        {
            ["amount"] = amount,
            ["input_token"] = tokenAddress,
            ["source_chain"] = sourceChain,
            ["strategy_name"] = strategyName,
        });

    public Task CreateDepositAsync(JsonObject body) => PortalPostAsync("/deposits", body);

    // ------------------------------------------------------------- IL scan

    /// <summary>The scan tool takes any address; the active wallet's session goes along when held.</summary>
    private string? OptionalToken() => tokens.TryGetValue(ActiveWallet(), out var token) ? token : null;

    public Task<JsonNode?> CheckIlCacheAsync(string address, CancellationToken ct) =>
        SendAsync(HttpMethod.Get, ExplorerBase + "/il-scan/cache?address=" + Uri.EscapeDataString(address), null, OptionalToken(), ct);

    /// <summary>
    /// Runs a scan as a server-sent event stream: <c>data:</c> lines carrying
    /// <c>{type:"progress"|"results"|"error", results, message}</c>. Exactly one callback fires,
    /// off the UI thread; nothing fires once <paramref name="ct"/> is cancelled.
    /// </summary>
    public async Task StreamIlScanAsync(
        string address,
        string walletType,
        Action<JsonNode?> onResults,
        Action<string> onError,
        CancellationToken ct)
    {
        try
        {
            using var request = Request(
                HttpMethod.Post,
                ExplorerBase + "/il-scan/stream",
                new JsonObject { ["address"] = address, ["wallet_type"] = walletType },
                OptionalToken());
            using var response = await Http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                onError(Failure((int)response.StatusCode, text).Message);
                return;
            }

            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                if (!line.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue;
                }

                var evt = JsonNode.Parse(line[5..]);
                switch (evt?["type"]?.GetValue<string>())
                {
                    case "results":
                        onResults(evt["results"]);
                        return;
                    case "error":
                        onError(evt["message"]?.ToString() ?? "The scan failed.");
                        return;
                }
            }

            onError("The scan ended without results.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            onError(e.Message.Length > 0 ? e.Message : "The scan failed.");
        }
    }

    /// <summary>
    /// Caches a finished scan for later lookups. Best-effort: the page calls it from a dispatcher
    /// callback that cannot handle a failure.
    /// </summary>
    public async Task SaveScanResultsAsync(string address, string walletType, JsonNode? results)
    {
        try
        {
            await SendAsync(
                HttpMethod.Post,
                ExplorerBase + "/il-scan/results",
                new JsonObject
                {
                    ["address"] = address,
                    ["wallet_type"] = walletType,
                    ["scan_results"] = results?.DeepClone(),
                },
                OptionalToken()).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>False on any failure; never throws.</summary>
    public async Task<bool> SubmitEmailAsync(string address, string email)
    {
        try
        {
            await SendAsync(
                HttpMethod.Post,
                ExplorerBase + "/il-scan/email",
                new JsonObject { ["address"] = address, ["email"] = email },
                OptionalToken()).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ------------------------------------------------------ support

    public Task<JsonNode?> ActiveFeedbackAsync() => PortalGetAsync("/feedback/active");

    public Task SubmitFeedbackAsync(JsonObject payload) => PortalPostAsync("/feedback/submissions", payload);

    public async Task<JsonArray> SupportTicketsAsync()
    {
        var reply = await PortalGetAsync("/support/tickets").ConfigureAwait(false);
        return reply as JsonArray ?? (reply as JsonObject)?["tickets"] as JsonArray ?? new JsonArray();
    }

    public Task CreateSupportTicketAsync(string subject, string description) =>
        PortalPostAsync("/support/tickets", new JsonObject { ["subject"] = subject, ["description"] = description });

    public Task<JsonNode?> SupportTicketAsync(long ticketId) => PortalGetAsync("/support/tickets/" + ticketId);

    public Task CreateSupportMessageAsync(long ticketId, string text) =>
        PortalPostAsync("/support/tickets/" + ticketId + "/messages", new JsonObject { ["body"] = text });

    public Task CloseSupportTicketAsync(long ticketId) =>
        PortalPostAsync("/support/tickets/" + ticketId + "/close", new JsonObject());
}
