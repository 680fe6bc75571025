/*
 * Calls two remote reward services at fixed base URLs and returns each reply as parsed JSON for
 * the caller to interpret. Every public method builds a URL, plus a JSON body for POSTs, and sends
 * it through SendAsync. For the KGen wallet check, the caller signs KgenSignMessage and passes
 * that signature to VerifyKgenWalletAsync.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Sylavo.App.Services;

/// <summary>
/// ZALNEVIA XP rewards (general API) and ZALNEVIA Play KGen (play API).
/// </summary>
public static class RewardsApi
{
    private const string GeneralsBase = "https://v2-api.l1xapp.com/api/v2/generals";
    private const string KgenBase = "https://zalnevia-play-api.l1xapp.com/api/v1/kgen";

    public const string KgenSignMessage =
        "I verify my wallet ownership for ZALNEVIA Play KGen rewards";

    private static async Task<JsonNode?> SendAsync(
        HttpMethod method, string url, JsonObject? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        // Accept is set on every request; a Content-Type header comes from the StringContent only
        // when a body is given.
        request.Headers.Add("Accept", "application/json");
        if (body is not null)
        {
            request.Content = new StringContent(
                body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        // The status code is not checked, so an error reply's body is parsed and returned like a
        // success; an empty body gives null, and a non-JSON body makes JsonNode.Parse throw to the
        // caller.
        using var response = await Http.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return text.Length > 0 ? JsonNode.Parse(text) : null;
    }

    public static Task<JsonNode?> GetZalneviaXpRewardsAsync(string walletAddress) =>
        SendAsync(HttpMethod.Get,
            GeneralsBase + "/zalnevia_fetchXUserXpRewards?walletAddress=" + walletAddress);

    public static Task<JsonNode?> ClaimAirdropXpAsync(string userUuid, string walletAddress) =>
        SendAsync(HttpMethod.Post, GeneralsBase + "/zalnevia_markXpAsVerified", new JsonObject
        {
            ["userUuid"] = userUuid,
            ["walletAddress"] = walletAddress
        });

    /// <summary>KGen eligibility (3 unique games).</summary>
    public static Task<JsonNode?> CheckKgenEligibilityAsync(string walletAddress) =>
        SendAsync(HttpMethod.Get,
            KgenBase + "/zalnevia_isKgenUserWithThreeUniqueGames?address=" + walletAddress);

    /// <summary>KGen wallet verification (signed message of KgenSignMessage).</summary>
    public static Task<JsonNode?> VerifyKgenWalletAsync(string address, string signature) =>
        SendAsync(HttpMethod.Post, KgenBase + "/zalnevia_verifyKgenWallet", new JsonObject
        {
            ["address"] = address,
            ["signature"] = signature
        });
}
