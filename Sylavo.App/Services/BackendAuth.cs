/*
 * Gets a backend JWT for a wallet by signing a message that holds the current Unix-millisecond
 * time, posting the address, signature and message to the profile endpoint, and reading the token
 * from the reply. Tokens are kept per address, ignoring case, for 23 hours from when they arrive,
 * and Clear drops one entry. An empty result is never cached, so the next call tries again.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Sylavo.Core.Codecs;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>
/// Backend app-account login: sign a timestamped auth message (EIP-191) with the wallet's
/// EVM key and exchange it for the app JWT. Cached per address in memory only.
/// Failure returns "".
/// </summary>
public static class BackendAuth
{
    private const string ApiBase = "https://dev-api.wallet-backend.example";
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(23);
    /// <summary>
    /// OrdinalIgnoreCase makes the checksummed and lowercase forms of one address share an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Jwt, DateTime Expiry)> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<string> GetJwtAsync(
        string walletAddress,
        string privateKeyHex,
        CancellationToken ct = default)
    {
        // An expired entry is not removed here; it is overwritten once a new token is obtained.
        if (Cache.TryGetValue(walletAddress, out var cached) && DateTime.UtcNow < cached.Expiry)
            return cached.Jwt;
        try
        {
            // The timestamp makes each signed message different from the last.
            string message = $"ZALNEVIA Wallet Auth: {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            byte[] key = Hex.Decode0x(privateKeyHex);
            string signature = Ethereum.SignMessage(message, key);

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"{ApiBase}/api/v1/profile/zalnevia_authProfileDetails");
            request.Content = new StringContent(
                new JsonObject
                {
                    ["walletAddress"] = walletAddress,
                    ["signatureHash"] = signature,
                    ["message"] = message,
                }.ToJsonString(),
                Encoding.UTF8,
                "application/json");

            using HttpResponseMessage response = await Http.Client.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return "";
            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? node = JsonNode.Parse(json);
            // Takes the token from data.token first, then from a top-level token; a token that
            // exists but is not a string makes GetValue throw, which the catch turns into "".
            string jwt = node?["data"]?["token"]?.GetValue<string>()
                ?? node?["token"]?.GetValue<string>()
                ?? "";
            if (jwt.Length > 0)
                Cache[walletAddress] = (jwt, DateTime.UtcNow + Ttl);
            return jwt;
        }
        catch
        {
            // This catches everything, including cancellation through ct, so callers get "" and
            // never an exception.
            return "";
        }
    }

    public static void Clear(string walletAddress) => Cache.TryRemove(walletAddress, out _);
}
