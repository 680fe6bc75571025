/*
 * Keeps two JSON entries in app storage: an object of per-chain RPC and explorer overrides keyed
 * by the chain id as an invariant-culture string, and an array of user-added chain records. Merged
 * lists come from ChainRegistry.AllEvmChains, and a chain counts as built-in only when its id
 * appears in ChainRegistry.EvmChains. Every mutator reads the current node, or a fresh empty one,
 * changes it, then writes the whole entry back as a JSON string. Static helpers normalise explorer
 * URLs so a transaction hash can be appended, and two exception types carry failure messages, one
 * with an integer status.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>
/// Built-in chains, per-chain RPC overrides (<c>networkRpcOverrides</c>),
/// and user-added chains (<c>customNetworks</c>), persisted as JSON in
/// app storage.
/// </summary>
public sealed partial class NetworkStore
{
    private readonly AppStorage storage;

    public NetworkStore(AppStorage storage)
    {
        this.storage = storage;
    }

    /// <summary>
    /// Raw registry entries with no saved overrides applied, unlike BuiltInNetworks, which filters
    /// the merged list.
    /// </summary>
    public IReadOnlyList<ChainInfo> BuiltIns => ChainRegistry.EvmChains;

    public bool IsBuiltIn(int chainId) =>
        ChainRegistry.EvmChains.Any(c => c.ChainId == chainId);

    /// <summary>
    /// Built-ins with any saved RPC / explorer override applied, plus
    /// custom chains.
    /// </summary>
    public IReadOnlyList<ChainInfo> All() => ChainRegistry.AllEvmChains(storage);

    /// <summary>
    /// Any merged chain whose id is not a built-in id lands here, so a custom record reusing a
    /// built-in id is listed with the built-ins instead.
    /// </summary>
    public List<ChainInfo> CustomNetworks() =>
        All().Where(c => !IsBuiltIn(c.ChainId)).ToList();

    public List<ChainInfo> BuiltInNetworks() =>
        All().Where(c => IsBuiltIn(c.ChainId)).ToList();

    public ChainInfo? Find(int chainId) =>
        All().FirstOrDefault(c => c.ChainId == chainId);

    // --- per-chain RPC overrides ---------------------------------------

    private JsonObject OverridesNode()
    {
        // An absent or non-object stored value yields a new empty object, so the next save
        // replaces it rather than failing.
        if (storage.App.GetNode("networkRpcOverrides") is JsonObject obj)
        {
            return obj;
        }
        return new JsonObject();
    }

    public bool HasOverride(int chainId) =>
        OverridesNode().ContainsKey(
            chainId.ToString(CultureInfo.InvariantCulture));

    public void SaveOverride(int chainId, string rpc, string exploreruri)
    {
        JsonObject obj = OverridesNode();
        // Indexer assignment replaces any earlier override for the same chain, so only the latest
        // rpc and explorer pair survives.
        obj[chainId.ToString(CultureInfo.InvariantCulture)] = new JsonObject
        {
            ["rpc"] = rpc,
            ["exploreruri"] = exploreruri,
        };
        storage.App.SetJson("networkRpcOverrides", obj.ToJsonString());
    }

    /// <summary>Remove a single chain's override, reverting to the built-in defaults.</summary>
    public void DeleteOverride(int chainId)
    {
        JsonObject obj = OverridesNode();
        // Storage is written only when a key was actually removed; deleting a chain with no
        // override changes nothing.
        if (obj.Remove(chainId.ToString(CultureInfo.InvariantCulture)))
        {
            storage.App.SetJson("networkRpcOverrides", obj.ToJsonString());
        }
    }

    // --- custom networks -----------------------------------------------

    private JsonArray CustomNode()
    {
        if (storage.App.GetNode("customNetworks") is JsonArray arr)
        {
            return arr;
        }
        return new JsonArray();
    }

    public void AddCustom(string name, string symbol, int chainId, string rpc, string exploreruri)
    {
        JsonArray arr = CustomNode();
        // No duplicate check: adding the same chainId twice stores two records, UpdateCustom then
        // edits only the first, and DeleteCustom drops both.
        arr.Add(BuildCustom(name, symbol, chainId, rpc, exploreruri));
        storage.App.SetJson("customNetworks", arr.ToJsonString());
    }

    public void UpdateCustom(int chainId, string name, string symbol, string rpc, string exploreruri)
    {
        JsonArray arr = CustomNode();
        for (int i = 0; i < arr.Count; i++)
        {
            // The id is read as a double and cast, so 56 and 56.0 both match chain 56; a
            // fractional 56.7 also truncates to 56.
            if (arr[i] is JsonObject obj && obj["chainId"] is JsonValue v &&
                v.GetValue<double>() is var d && (int?)d == chainId)
            {
                obj["name"] = name;
                obj["symbol"] = symbol;
                obj["rpc"] = rpc;
                obj["exploreruri"] = exploreruri;
                if (obj["nativeToken"] is JsonObject nt)
                {
                    nt["name"] = name;
                    nt["symbol"] = symbol;
                }
                // The environment object is rebuilt, so any keys other than Mainnet are discarded.
                obj["environment"] = new JsonObject
                {
                    ["Mainnet"] = new JsonObject
                    {
                        ["rpc"] = rpc,
                        ["exploreruri"] = exploreruri,
                    },
                };
                // Only the first matching record is updated.
                break;
            }
        }
        // Written back even when no record matched, leaving the array unchanged.
        storage.App.SetJson("customNetworks", arr.ToJsonString());
    }

    public void DeleteCustom(int chainId)
    {
        JsonArray src = CustomNode();
        JsonArray kept = new();
        foreach (JsonNode? node in src)
        {
            if (node is JsonObject obj &&
                obj["chainId"] is JsonValue v &&
                v.GetValue<double>() is var d && (int?)d == chainId)
            {
                continue;
            }
            // A JsonNode can belong to only one parent, so adding the node from src directly to
            // kept would throw; the deep clone avoids that.
            kept.Add(node?.DeepClone());
        }
        storage.App.SetJson("customNetworks", kept.ToJsonString());
    }

    /// <summary>
    /// New records get a native token with 18 decimals, zero supply, balance and rate, and empty
    /// icons.
    /// </summary>
    private static JsonObject BuildCustom(string name, string symbol, int chainId, string rpc, string exploreruri) =>
        new JsonObject
        {
            ["name"] = name,
            ["symbol"] = symbol,
            ["icon"] = "",
            ["rpc"] = rpc,
            ["chainId"] = chainId,
            ["exploreruri"] = exploreruri,
            ["nativeToken"] = new JsonObject
            {
                ["name"] = name,
                ["symbol"] = symbol,
                ["decimals"] = 18,
                ["total_supply"] = 0,
                ["balance"] = 0,
                ["tokenAddress"] = "",
                ["icon"] = "",
                ["isNative"] = true,
                ["usdRate"] = 0,
            },
            ["environment"] = new JsonObject
            {
                ["Mainnet"] = new JsonObject
                {
                    ["rpc"] = rpc,
                    ["exploreruri"] = exploreruri,
                },
            },
        };

    // --- explorer tx URL derivation --------------------------------------

    [GeneratedRegex(@"/tx/?$")]
    private static partial Regex TxSuffix();

    [GeneratedRegex(@"/+$")]
    private static partial Regex TrailingSlashes();

    /// <summary>
    /// Normalise an Explorer URI ready to append a tx hash, stripping any
    /// legacy trailing <c>/tx</c> so saved networks don't resolve to
    /// <c>/tx/tx/&lt;hash&gt;</c>.
    /// </summary>
    public static string StripTxSuffix(string? explorer)
    {
        if (string.IsNullOrEmpty(explorer))
        {
            return "";
        }
        return TrailingSlashes().Replace(TxSuffix().Replace(explorer, ""), "");
    }

    /// <summary>
    /// The block-explorer base URL a transaction hash is appended to.
    /// Strips any legacy trailing <c>/tx</c>, then adds exactly one.
    /// </summary>
    public static string ToTxUrl(string explorer)
    {
        string clean = StripTxSuffix(explorer.Trim());
        return clean.Length == 0 ? "" : clean + "/tx/";
    }
}

public sealed class MelratixWhitelistException : Exception
{
    public MelratixWhitelistException(string message)
        : base(message) { }
}

/// <summary>
/// Status holds the integer passed alongside the message, readable by callers catching this
/// exception.
/// </summary>
public sealed class MelratixApiException : Exception
{
    public MelratixApiException(string message, int status)
        : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
