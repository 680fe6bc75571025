/*
 * Holds fixed EIP-712 type tables for four P2P message kinds, plus the P2P signing domain.
 * SignKnown maps a kind to its table and signs the message under Domain() with a local private
 * key. SignServer takes whole typed data from outside, first requiring that its domain match
 * Domain() field for field. It then rebuilds the type table from the payload and infers the
 * primary type before signing. Both paths end in Eip712.Sign and return its signature string.
 */
using System.Text.Json.Nodes;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>
/// The EIP-712 types and domain. They must stay byte-for-byte the engine's, or every signature
/// fails.
/// </summary>
public static class P2pTypedData
{
    /// <summary>
    /// Field names, order and type strings all feed the EIP-712 type hash, so changing any of them
    /// changes every signature.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<Eip712.Field>> CreateOrder =
        new()
        {
            ["CreateOrder"] = new[]
            {
                new Eip712.Field("seller", "address"), new Eip712.Field("summaryId", "uint256"),
                new Eip712.Field("amount", "uint256"), new Eip712.Field("priceMicroUsd", "uint64"),
                new Eip712.Field("orderExpiresAt", "uint64"), new Eip712.Field("termsVersion", "string"),
                new Eip712.Field("nonce", "bytes32"), new Eip712.Field("deadline", "uint64")
            }
        };

    private static readonly Dictionary<string, IReadOnlyList<Eip712.Field>> CancelOrder =
        new()
        {
            ["CancelOrder"] = new[]
            {
                new Eip712.Field("seller", "address"), new Eip712.Field("orderId", "string"),
                new Eip712.Field("nonce", "bytes32"), new Eip712.Field("deadline", "uint64")
            }
        };

    /// <summary>
    /// CreatePayment refers to Leg through "Leg[]", so Leg must sit in the same dictionary for the
    /// message to encode.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<Eip712.Field>> CreatePayment =
        new()
        {
            ["CreatePayment"] = new[]
            {
                new Eip712.Field("buyer", "address"), new Eip712.Field("legs", "Leg[]"),
                new Eip712.Field("maxGrossWei", "uint256"), new Eip712.Field("termsVersion", "string"),
                new Eip712.Field("nonce", "bytes32"), new Eip712.Field("deadline", "uint64")
            },
            ["Leg"] = new[]
            {
                new Eip712.Field("orderId", "string"), new Eip712.Field("amount", "uint256"),
                new Eip712.Field("priceMicroUsd", "uint64")
            }
        };

    private static readonly Dictionary<string, IReadOnlyList<Eip712.Field>> Claim =
        new()
        {
            ["Claim"] = new[]
            {
                new Eip712.Field("wallet", "address"), new Eip712.Field("rail", "string"),
                new Eip712.Field("nonce", "bytes32"), new Eip712.Field("deadline", "uint64")
            }
        };

    /// <summary>The EIP-712 domain - name, version and the ZALNEVIA chain id. No verifying contract.</summary>
    public static JsonObject Domain()
    {
        // Only name, version and chainId are present, with no verifyingContract or salt.
        // IsP2pDomain depends on this exact key set.
        return new JsonObject
        {
            ["name"] = "ZALNEVIA Release Pool P2P",
            ["version"] = "1",
            ["chainId"] = P2pPayment.PinnedChainId
        };
    }

    /// <summary>Sign one of the known messages, locally, with the engine's exact types.</summary>
    public static string SignKnown(byte[] privateKey, string kind, JsonObject message)
    {
        // Each kind string doubles as the dictionary key and the primary type passed to Sign.
        var types = kind switch
        {
            "CreateOrder" => CreateOrder,
            "CancelOrder" => CancelOrder,
            "CreatePayment" => CreatePayment,
            "Claim" => Claim,
            _ => throw new System.ArgumentException("unknown kind " + kind)
        };
        return new Eip712(Domain(), types).Sign(kind, message, privateKey);
    }

    /// <summary>
    /// Sign server-supplied typedData verbatim, within the P2P domain only. The types are read
    /// off the message itself: the primary type is the one nothing else references.
    /// </summary>
    public static string SignServer(byte[] privateKey, JsonObject typedData)
    {
        // The domain is validated before types or message are read, so a foreign domain is refused
        // without parsing the rest.
        var domain = typedData["domain"] as JsonObject ?? throw new System.ArgumentException("no domain");
        if (!IsP2pDomain(domain)) throw new System.ArgumentException("unexpected domain");
        if (typedData["types"] is not JsonObject typesNode) throw new System.ArgumentException("no types");
        var message = typedData["message"] as JsonObject ?? throw new System.ArgumentException("no message");

        var types = new Dictionary<string, IReadOnlyList<Eip712.Field>>();
        foreach (var (name, value) in typesNode)
        {
            // EIP712Domain is skipped because the domain is passed to Eip712 separately. Entries
            // that are not arrays are dropped without error.
            if (name == "EIP712Domain") continue;
            if (value is not JsonArray fields) continue;
            // A field missing its name or type becomes an empty string instead of failing here.
            types[name] = fields.OfType<JsonObject>()
                .Select(f => new Eip712.Field(f["name"]?.GetValue<string>() ?? "", f["type"]?.GetValue<string>() ?? ""))
                .ToList();
        }

        // Stripping "[]" makes "Leg[]" count as a reference to Leg. In a CreatePayment payload,
        // Leg is referenced and CreatePayment is not, so CreatePayment is chosen.
        var referenced = types.Values.SelectMany(fs => fs).Select(f => f.Type.Replace("[]", "")).ToHashSet();
        // With several unreferenced types, the first one enumerated wins. If every type is
        // referenced, the first key is used. An empty type table makes First throw.
        var primary = types.Keys.FirstOrDefault(t => !referenced.Contains(t)) ?? types.Keys.First();
        return new Eip712(domain, types).Sign(primary, message, privateKey);
    }

    private static bool IsP2pDomain(JsonObject domain)
    {
        var expected = Domain();
        // The equal-count check rejects any extra domain field, such as a verifyingContract.
        if (domain.Count != expected.Count) return false;
        foreach (var (key, value) in expected)
        {
            // Every expected key must be present and non-null, with values compared by their
            // ToString text.
            if (!domain.TryGetPropertyValue(key, out var actual) || actual is null
                || actual.ToString() != value?.ToString())
                return false;
        }

        return true;
    }
}
