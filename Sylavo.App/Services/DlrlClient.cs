using System.Net.Http;
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.Core.Codecs;
using Sylavo.Core.Network;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

public sealed class DlrlException : Exception
{
    public DlrlException(string message) : base(message)
    {
    }
}

/// <summary>
/// Release Pool (DLRL) API client: phases, pool and user totals, sold charts, histories, stakes
/// and claims. Same server and envelope as <see cref="P2pClient"/>; stakes are native ZALNEVIA
/// transfers signed here and handed to the server.
/// </summary>
public sealed class DlrlClient
{
    private const string Base = "https://dev-api.tokenmarket.example/api/v2/dlrl";
    private const int ZalneviaChainId = 1066;

    private readonly AppStorage storage;

    public DlrlClient(AppStorage storage)
    {
        this.storage = storage;
    }

    private WalletAccount? ActiveAccount()
    {
        // Read on every call, so switching the active account takes effect at once. A non-EVM
        // active account falls back to the first EVM one.
        var json = storage.Secure.Json(AppStorage.WalletsKey);
        if (json is null)
        {
            return null;
        }

        return WalletStore.Parse(json).ActiveEvm();
    }

    /// <summary>The active EVM address, or null when no EVM wallet is stored.</summary>
    public string? UserAddress() => ActiveAccount()?.PublicKey is { Length: > 0 } address ? address : null;

    private (string Address, byte[] Key) ActiveSigner()
    {
        var account = ActiveAccount();
        if (account is not { PublicKey.Length: > 0, PrivateKey.Length: > 0 })
        {
            throw new DlrlException("No private key for this account.");
        }

        return (account.PublicKey, Hex.Decode0x(account.PrivateKey));
    }

    private static async Task<JsonNode?> RequestAsync(HttpMethod method, string slug, string? query, JsonObject? body)
    {
        using var request = new HttpRequestMessage(method, Base + "/" + slug + query);
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        }

        using var response = await Http.Client.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var node = JsonNode.Parse(text);
        // A "failure" body is an error whatever the HTTP status; its message is data.message,
        // else the top-level message.
        if (node?["status"]?.GetValue<string>() == "failure")
        {
            throw new DlrlException((node["data"]?["message"] ?? node["message"])?.ToString() ?? "Request failed.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new DlrlException(
                node?["message"]?.GetValue<string>() ?? $"Request failed ({(int)response.StatusCode}).");
        }

        return node?["data"];
    }

    private static Task<JsonNode?> GetAsync(string slug, string? query = null) =>
        RequestAsync(HttpMethod.Get, slug, query, null);

    private static Task<JsonNode?> PostAsync(string slug, JsonObject body) =>
        RequestAsync(HttpMethod.Post, slug, null, body);

    private static string Paged(int page, int limit) => "page=" + page + "&limit=" + limit;

    private static string Addr(string address) => "address=" + Uri.EscapeDataString(address);

    /// <summary>Release phases with their categories.</summary>
    public Task<JsonNode?> PhasesAsync() => GetAsync("zalnevia_getPhases");

    /// <summary>Pool-wide staked and sold totals, per DEX under resultByChain.</summary>
    public Task<JsonNode?> SummaryAsync() => GetAsync("zalnevia_getPoolSummary");

    public Task<JsonNode?> UserSummaryAsync(string address) => GetAsync("zalnevia_getUserSummary", "?" + Addr(address));

    public Task<JsonNode?> EligibilityAsync(string address) => GetAsync("zalnevia_getStakeEligibility", "?" + Addr(address));

    /// <summary>Cumulative sold series per DEX; range is 7D, 1M, 3M, 6M, 1Y or MAX.</summary>
    public Task<JsonNode?> ChartDataAsync(string range) =>
        GetAsync("zalnevia_getSoldChart", "?range=" + Uri.EscapeDataString(range));

    public Task<JsonNode?> UserChartDataAsync(string address, string range) =>
        GetAsync("zalnevia_getUserSoldChart", "?" + Addr(address) + "&range=" + Uri.EscapeDataString(range));

    /// <summary>A history page, as every history call gives it: rows under result, the page count under totalPages.</summary>
    public Task<JsonNode?> StakeHistoryAsync(int page, int limit) => GetAsync("zalnevia_getStakeHistory", "?" + Paged(page, limit));

    public Task<JsonNode?> ReleaseHistoryAsync(int page, int limit) => GetAsync("zalnevia_getReleaseHistory", "?" + Paged(page, limit));

    public Task<JsonNode?> UserStakeHistoryAsync(string address, int page, int limit) =>
        GetAsync("zalnevia_getUserStakeHistory", "?" + Addr(address) + "&" + Paged(page, limit));

    public Task<JsonNode?> UserReleaseHistoryAsync(string address, int page, int limit) =>
        GetAsync("zalnevia_getUserReleaseHistory", "?" + Addr(address) + "&" + Paged(page, limit));

    /// <summary>Claims of the active wallet.</summary>
    public Task<JsonNode?> ClaimHistoryAsync(int page, int limit) =>
        GetAsync("zalnevia_getClaimHistory", "?" + Addr(UserAddress() ?? "") + "&" + Paged(page, limit));

    /// <summary>
    /// Claims the active wallet's rewards, proving ownership with an EIP-191 signature over a
    /// timestamped message; the reply carries the number of claims submitted.
    /// </summary>
    public async Task<JsonNode?> ClaimAsync()
    {
        var (address, key) = ActiveSigner();
        var message = $"ZALNEVIA Release Pool Claim: {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        return await PostAsync("zalnevia_claimRewards", new JsonObject
        {
            ["address"] = address,
            ["message"] = message,
            ["signature"] = Ethereum.SignMessage(message, key),
        }).ConfigureAwait(false);
    }

    private ZALNEVIAClient Chain() =>
        new(new Uri((ChainRegistry.FindEvm(storage, ZalneviaChainId) ?? ChainRegistry.EvmChains[0]).Rpc), Http.Client);

    /// <summary>Native ZALNEVIA balance in whole tokens (18 decimals).</summary>
    public async Task<double> ZalneviaBalanceAsync(string address)
    {
        // The native account is the EVM address in lowercase hex.
        var state = await Chain().AccountStateAsync(address.ToLowerInvariant()).ConfigureAwait(false);
        return Units.FormatUnitsToDouble(Units.ParseInteger(state.Balance) ?? 0, 18);
    }

    /// <summary>
    /// Stakes <paramref name="amount"/> (as typed) into a category: a native transfer to the pool's
    /// stake address, signed with the active key and handed to the server, which submits and
    /// records it.
    /// </summary>
    public async Task StakeAsync(int categoryId, string amount)
    {
        var (address, key) = ActiveSigner();
        var stakeAddress = (await GetAsync("zalnevia_getStakeAddress").ConfigureAwait(false))?["address"]?.GetValue<string>()
            ?? throw new DlrlException("No stake address from the server.");
        var signed = await Chain().SignStakeTransferAsync(key, stakeAddress, amount).ConfigureAwait(false);
        await PostAsync("zalnevia_stake", new JsonObject
        {
            ["address"] = address,
            ["categoryId"] = categoryId,
            ["amount"] = amount,
            ["signedTransaction"] = signed.Base64,
        }).ConfigureAwait(false);
    }
}
