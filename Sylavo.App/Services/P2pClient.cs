/*
 * Talks to a P2P HTTP API under one base URL. Public reads need no token, while account calls send
 * a bearer token from LoginAsync, which signs a server-supplied typed-data challenge with the
 * active wallet key. Every call goes through RequestAsync, which builds the URL, attaches the
 * token, turns failure envelopes or non-success statuses into P2pException, and returns only the
 * reply's data field. The intent methods follow one order: get a nonce from the server, compute a
 * deadline, sign typed values with the active key, then post the readable fields with that nonce,
 * deadline and signature. The session tuple is the only mutable state and is read by every
 * authenticated call, so LoginAsync must succeed first.
 */
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.Core.Codecs;

namespace Sylavo.App.Services;

/// <summary>
/// Carries an optional error code with the message; Code is null for errors raised by HTTP status
/// alone or by missing fields in replies.
/// </summary>
public sealed class P2pException : Exception
{
    public P2pException(string message, string? code = null) : base(message)
    {
        Code = code;
    }

    public string? Code { get; }

    /// <summary>
    /// Lets callers tell a missing or rejected session from other failures; the required case is
    /// raised locally by RequestAsync when HasSession is false, and either code can also come from
    /// a server failure envelope.
    /// </summary>
    public bool IsAuthError => Code is "P2P_AUTH_REQUIRED" or "P2P_AUTH_INVALID";
}

/// <summary>Session-token P2P API client with signed intents.</summary>
public sealed class P2pClient
{
    private const string Base = "https://dev-api.tokenmarket.example/api/v2/dlrl-p2p";

    private readonly AppStorage storage;
    /// <summary>
    /// Null until LoginAsync completes; ExpiresAt is Unix seconds compared with the UTC clock by
    /// HasSession. Nothing here clears it, so an expired tuple stays stored but reads as no
    /// session.
    /// </summary>
    private (string Address, string Token, long ExpiresAt)? session;

    public P2pClient(AppStorage storage)
    {
        this.storage = storage;
    }

    /// <summary>True when a non-expired session token is held.</summary>
    public bool HasSession =>
        session is { ExpiresAt: var exp } && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < exp;

    /// <summary>
    /// Returns null once the token expires, even though the tuple is still stored.
    /// </summary>
    public string? SessionAddress => HasSession ? session!.Value.Address : null;

    /// <summary>Terms version accepted by the signed-in user.</summary>
    public string? AcceptedTermsVersion { get; set; }

    /// <summary>
    /// Reads the stored wallets JSON from secure storage and picks the active account, falling back
    /// to the first EVM entry; returns null when nothing is stored or that list is empty.
    /// </summary>
    private WalletAccount? ActiveAccount()
    {
        var json = storage.Secure.Json("wallets");
        if (json is null)
        {
            return null;
        }

        var store = WalletStore.Parse(json);
        return store.Active ?? store.Evm.FirstOrDefault();
    }

    /// <summary>
    /// Re-reads storage on each call; throws NO_KEY when there is no account or it has no private
    /// key, otherwise decodes the hex key into bytes.
    /// </summary>
    private byte[] ActiveKey()
    {
        var key = ActiveAccount()?.PrivateKey
            ?? throw new P2pException("No private key for this account.", "NO_KEY");
        return Hex.Decode0x(key);
    }

    private async Task<JsonNode?> RequestAsync(
        string slug,
        HttpMethod method,
        JsonObject? body,
        bool auth,
        string? query,
        CancellationToken ct)
    {
        // query is appended verbatim, so callers include its leading question mark; a null query
        // concatenates as empty.
        using var request = new HttpRequestMessage(method, Base + "/" + slug + query);
        if (body is not null)
        {
            request.Content = new StringContent(
                body.ToJsonString(),
                System.Text.Encoding.UTF8,
                "application/json");
        }

        if (auth)
        {
            // Checked before sending, so an expired token never reaches the server and the caller
            // gets P2P_AUTH_REQUIRED instead.
            if (!HasSession)
            {
                throw new P2pException("Please sign in to P2P.", "P2P_AUTH_REQUIRED");
            }

            request.Headers.Add("Authorization", "Bearer " + session!.Value.Token);
        }

        using var response = await Http.Client.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is parsed before the status is checked, so a failure envelope on any status
        // code yields the server's message and code. A body that is not valid JSON makes
        // JsonNode.Parse throw JsonException rather than P2pException.
        var node = JsonNode.Parse(text);
        if (node?["status"]?.GetValue<string>() == "failure")
        {
            var err = node["data"] as JsonObject;
            // Prefers data.message, then the top-level message, then a fixed text.
            var message = (err?["message"] ?? node["message"])?.ToString() ?? "Request failed.";
            throw new P2pException(message, err?["code"]?.GetValue<string>());
        }

        // Reached only when the envelope is not marked failure; this error has no code, so
        // IsAuthError is false even for an HTTP 401.
        if (!response.IsSuccessStatusCode)
        {
            throw new P2pException(
                node?["message"]?.GetValue<string>() ?? $"Request failed ({(int)response.StatusCode}).");
        }

        // Callers receive only the data payload; a missing data field or a literal null body
        // yields null.
        return node?["data"];
    }

    private Task<JsonNode?> GetAsync(string slug, bool auth = false, string? query = null, CancellationToken ct = default)
    {
        return RequestAsync(slug, HttpMethod.Get, null, auth, query, ct);
    }

    private Task<JsonNode?> PostAsync(string slug, JsonObject body, bool auth, CancellationToken ct = default)
    {
        return RequestAsync(slug, HttpMethod.Post, body, auth, null, ct);
    }

    /// <summary>P2P server configuration.</summary>
    public Task<JsonNode?> ConfigAsync(CancellationToken ct = default)
    {
        return GetAsync("zalnevia_p2pConfig", ct: ct);
    }

    /// <summary>Order book sorted by price, first 50 offers.</summary>
    public Task<JsonNode?> OrderBookAsync(CancellationToken ct = default)
    {
        return GetAsync("zalnevia_p2pOrderBook", query: "?sort=price&limit=50", ct: ct);
    }

    /// <summary>Most recent P2P trades platform-wide.</summary>
    public Task<JsonNode?> TradesAsync(int limit = 20, CancellationToken ct = default)
    {
        // limit is sent as given, with no range check.
        return GetAsync("zalnevia_p2pTrades", query: "?limit=" + limit, ct: ct);
    }

    /// <summary>Signs in with this account via typed-data challenge/verify.</summary>
    public async Task LoginAsync(string address, CancellationToken ct = default)
    {
        // The address is lower-cased for both challenge and verify, so the server sees one form.
        var lower = address.ToLowerInvariant();
        var challenge = await PostAsync(
                "zalnevia_p2pAuthChallenge",
                new JsonObject { ["address"] = lower },
                false,
                ct).ConfigureAwait(false) as JsonObject
            ?? throw new P2pException("No auth challenge.");
        var typed = challenge["typedData"] as JsonObject
            ?? throw new P2pException("No typed data in challenge.");
        // The server's typed data is signed as received, unlike the intents below, which sign
        // locally built values by type name.
        var signature = P2pTypedData.SignServer(ActiveKey(), typed);
        var verify = await PostAsync(
                "zalnevia_p2pAuthVerify",
                new JsonObject
                {
                    ["address"] = lower,
                    ["nonce"] = challenge["nonce"]?.GetValue<string>(),
                    ["signature"] = signature,
                },
                false,
                ct).ConfigureAwait(false) as JsonObject
            ?? throw new P2pException("Login failed.");
        // The session address prefers what verify returns, lower-cased. All three tuple parts are
        // evaluated before assignment, so a missing token throws and leaves any earlier session
        // untouched.
        session = (
            verify["address"]?.GetValue<string>()?.ToLowerInvariant() ?? lower,
            verify["token"]?.GetValue<string>() ?? throw new P2pException("No session token."),
            (long)MelratixHelpers.ToNumber(verify["expiresAt"]));
    }

    /// <summary>Current P2P position of the signed-in account.</summary>
    public Task<JsonNode?> PositionAsync(CancellationToken ct = default)
    {
        return GetAsync("zalnevia_p2pPosition", true, ct: ct);
    }

    /// <summary>P2P activity of the signed-in wallet.</summary>
    public Task<JsonNode?> MyActivityAsync(int limit = 100, CancellationToken ct = default)
    {
        return GetAsync("zalnevia_p2pMyActivity", true, "?limit=" + limit, ct: ct);
    }

    /// <summary>
    /// Nonces are requested per purpose from an authenticated endpoint, so every intent needs a
    /// live session before anything is signed.
    /// </summary>
    private async Task<string> NonceAsync(string purpose, CancellationToken ct)
    {
        var nonce = (await PostAsync(
                    "zalnevia_p2pNonce",
                    new JsonObject { ["purpose"] = purpose },
                    true,
                    ct).ConfigureAwait(false) as JsonObject)?["nonce"]?.GetValue<string>();
        return nonce ?? throw new P2pException("No nonce from the server.");
    }

    /// <summary>Signs and submits a CreateOrder intent.</summary>
    public async Task<JsonNode?> CreateOrderAsync(
        int sellerSummaryId,
        string amountZALNEVIA,
        string priceUsd,
        long expiresAt,
        string termsVersion,
        CancellationToken ct = default)
    {
        // session is not checked here: with no login at all, reading Value throws
        // InvalidOperationException before any request, while an expired but stored session passes
        // and fails in NonceAsync with P2P_AUTH_REQUIRED.
        var seller = session!.Value.Address;
        var nonce = await NonceAsync("CREATE_ORDER", ct).ConfigureAwait(false);
        // Five minutes ahead in Unix seconds, e.g. now 1000000 gives 1000300; the same number is
        // signed and posted so the server can match them.
        var deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300;
        // Signed values use base units: amount parsed with 18 decimals, price with
        // P2pMath.PriceDecimals. A null from ParseUnits becomes zero instead of throwing.
        var values = new JsonObject
        {
            ["seller"] = seller,
            ["summaryId"] = sellerSummaryId.ToString(),
            ["amount"] = (Units.ParseUnits(amountZALNEVIA, 18) ?? BigInteger.Zero).ToString(),
            ["priceMicroUsd"] = (Units.ParseUnits(priceUsd, P2pMath.PriceDecimals) ?? BigInteger.Zero).ToString(),
            ["orderExpiresAt"] = expiresAt,
            ["termsVersion"] = termsVersion,
            ["nonce"] = nonce,
            ["deadline"] = deadline,
        };
        var signature = P2pTypedData.SignKnown(ActiveKey(), "CreateOrder", values);
        // The posted body carries the decimal strings as passed in, not the base-unit values that
        // were signed, and the summary id goes under a different key than in the signed values.
        return await PostAsync(
                "zalnevia_p2pCreateOrder",
                new JsonObject
                {
                    ["sellerSummaryId"] = sellerSummaryId,
                    ["amountZALNEVIA"] = amountZALNEVIA,
                    ["priceUsd"] = priceUsd,
                    ["expiresAt"] = expiresAt,
                    ["termsVersion"] = termsVersion,
                    ["nonce"] = nonce,
                    ["deadline"] = deadline,
                    ["signature"] = signature,
                },
                true,
                ct).ConfigureAwait(false);
    }

    /// <summary>Signs and submits a CancelOrder intent.</summary>
    public async Task<JsonNode?> CancelOrderAsync(string orderUuid, CancellationToken ct = default)
    {
        // Same session precondition as CreateOrderAsync.
        var seller = session!.Value.Address;
        var nonce = await NonceAsync("CANCEL_ORDER", ct).ConfigureAwait(false);
        var deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300;
        var values = new JsonObject
        {
            ["seller"] = seller,
            ["orderId"] = orderUuid,
            ["nonce"] = nonce,
            ["deadline"] = deadline,
        };
        // The signed values name the order orderId while the posted body uses orderUuid; both hold
        // the same string.
        var signature = P2pTypedData.SignKnown(ActiveKey(), "CancelOrder", values);
        return await PostAsync(
                "zalnevia_p2pCancelOrder",
                new JsonObject
                {
                    ["orderUuid"] = orderUuid,
                    ["nonce"] = nonce,
                    ["deadline"] = deadline,
                    ["signature"] = signature,
                },
                true,
                ct).ConfigureAwait(false);
    }

    /// <summary>One leg of a purchase: an offer, the amount to buy and its price.</summary>
    public sealed record PaymentLeg(string OrderUuid, string AmountZALNEVIA, string PriceUsd);

    /// <summary>Signs and submits one CreatePayment intent covering one or more sell offers.</summary>
    public async Task<JsonNode?> CreatePaymentAsync(
        IReadOnlyList<PaymentLeg> legs,
        string termsVersion,
        int commissionBps,
        string feePayer,
        string xusdUsdRate,
        CancellationToken ct = default)
    {
        // Rejected before any network call, so an empty basket never requests a nonce.
        if (legs.Count == 0)
        {
            throw new P2pException("Pick at least one offer to buy.", "NO_LEGS");
        }

        // Sums each leg's GrossWei from P2pMath.LegOf, using the shared commission, fee payer and
        // rate for every leg.
        var total = legs.Aggregate(
            BigInteger.Zero,
            (sum, l) => sum + P2pMath.LegOf(l.PriceUsd, l.AmountZALNEVIA, commissionBps, feePayer, xusdUsdRate).GrossWei);
        // The summed gross is passed as a one-element list with PaymentTagModulus - 1 to
        // P2pMath.PaymentGrossWei; the result, as a decimal string, is both signed and posted as
        // maxGrossWei.
        var maxGrossWei =
            P2pMath.PaymentGrossWei([total], P2pMath.PaymentTagModulus - 1).ToString();
        var nonce = await NonceAsync("CREATE_PAYMENT", ct).ConfigureAwait(false);
        // Payments get 600 seconds, twice the 300 used by the other intents.
        var deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
        // Signed legs carry base-unit amount and price under orderId, in the caller's leg order.
        var legsJson = new JsonArray();
        foreach (var leg in legs)
        {
            legsJson.Add(new JsonObject
            {
                ["orderId"] = leg.OrderUuid,
                ["amount"] = (Units.ParseUnits(leg.AmountZALNEVIA, 18) ?? BigInteger.Zero).ToString(),
                ["priceMicroUsd"] = (Units.ParseUnits(leg.PriceUsd, P2pMath.PriceDecimals) ?? BigInteger.Zero).ToString(),
            });
        }

        var values = new JsonObject
        {
            ["buyer"] = session!.Value.Address,
            ["legs"] = legsJson,
            ["maxGrossWei"] = maxGrossWei,
            ["termsVersion"] = termsVersion,
            ["nonce"] = nonce,
            ["deadline"] = deadline,
        };
        var signature = P2pTypedData.SignKnown(ActiveKey(), "CreatePayment", values);
        // A second array, in the same order, sends the original strings under the server's wire
        // names.
        var legsWire = new JsonArray();
        foreach (var leg in legs)
        {
            legsWire.Add(new JsonObject
            {
                ["orderUuid"] = leg.OrderUuid,
                ["amountZALNEVIA"] = leg.AmountZALNEVIA,
                ["priceUsd"] = leg.PriceUsd,
            });
        }

        return await PostAsync(
                "zalnevia_p2pCreatePayment",
                new JsonObject
                {
                    ["legs"] = legsWire,
                    ["maxGrossWei"] = maxGrossWei,
                    ["termsVersion"] = termsVersion,
                    ["nonce"] = nonce,
                    ["deadline"] = deadline,
                    ["signature"] = signature,
                },
                true,
                ct).ConfigureAwait(false);
    }

    /// <summary>Registers the broadcast transaction hash for a payment.</summary>
    public Task<JsonNode?> SubmitPaymentAsync(string paymentUuid, string txHash, CancellationToken ct = default)
    {
        // No intent signature here; only the bearer token authenticates the hash registration.
        return PostAsync(
            "zalnevia_p2pSubmitPayment",
            new JsonObject { ["paymentUuid"] = paymentUuid, ["txHash"] = txHash },
            true,
            ct);
    }

    /// <summary>Current state of one payment.</summary>
    public Task<JsonNode?> PaymentAsync(string paymentUuid, CancellationToken ct = default)
    {
        // The payment id is escaped because it becomes a path segment.
        return GetAsync("zalnevia_p2pPayment/" + Uri.EscapeDataString(paymentUuid), true, ct: ct);
    }

    /// <summary>Signs and submits a Claim intent for one rail.</summary>
    public async Task<JsonNode?> ClaimPoolCreditsAsync(string rail, CancellationToken ct = default)
    {
        var wallet = session!.Value.Address;
        // Claims use their own per-rail nonce endpoint instead of NonceAsync, and throw the same
        // way when no nonce comes back.
        var nonce = (await PostAsync(
                    "zalnevia_p2pClaimNonce",
                    new JsonObject { ["rail"] = rail },
                    true,
                    ct).ConfigureAwait(false) as JsonObject)?["nonce"]?.GetValue<string>()
            ?? throw new P2pException("No claim nonce.");
        var deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300;
        var values = new JsonObject
        {
            ["wallet"] = wallet,
            ["rail"] = rail,
            ["nonce"] = nonce,
            ["deadline"] = deadline,
        };
        // The signed values name the account wallet, while the posted body leaves it out.
        var signature = P2pTypedData.SignKnown(ActiveKey(), "Claim", values);
        return await PostAsync(
                "zalnevia_p2pClaimPoolCredits",
                new JsonObject { ["rail"] = rail, ["nonce"] = nonce, ["deadline"] = deadline, ["signature"] = signature },
                true,
                ct).ConfigureAwait(false);
    }
}
