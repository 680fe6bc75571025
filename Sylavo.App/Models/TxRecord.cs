using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Sylavo.App.Models;

/// <summary>
/// Display view onto one entry of extension local-storage <c>SYLAVO_TX_HISTORY</c>.
/// Fields the extension sets: timestamp, hash, to, amount, tokenAddress, symbol,
/// decimals, chainId, rpc, networkType, type, from, txStatus, usdValue.
/// </summary>
public sealed class TxRecord
{
    /// <summary>
    /// Non-nullable string defaults (Id, Source, NetworkType, Type, From) fill in when a key is
    /// absent and, being non-null, are always written back, so an extension record without "id"
    /// serializes with "id":"" and "source":"extension".
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// When casts this to long and drops any fraction, so 1700000000123.9 reads as 1700000000123
    /// ms.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public double Timestamp { get; set; }

    [JsonPropertyName("hash")]
    public string? Hash { get; set; }

    /// <summary>Set by the desktop app on app-originated sends
    /// ("app", vs the extension's "extension"), absent on extension records.</summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = "extension";

    /// <summary>Counterparty: a 0x address for token transfers, or any other
    /// value the extension serializes.</summary>
    [JsonPropertyName("to")]
    public string? To { get; set; }

    /// <summary>Token amount, human units, serialized as a string ("15.1215").</summary>
    [JsonPropertyName("amount")]
    public string? Amount { get; set; }

    [JsonPropertyName("tokenAddress")]
    public string? TokenAddress { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("decimals")]
    public int? Decimals { get; set; }

    /// <summary>Decimal string of the chain id.</summary>
    [JsonPropertyName("chainId")]
    public string? ChainId { get; set; }

    [JsonPropertyName("rpc")]
    public string? Rpc { get; set; }

    [JsonPropertyName("networkType")]
    public string NetworkType { get; set; } = "EVM";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("from")]
    public string From { get; set; } = "";

    [JsonPropertyName("txStatus")]
    public string? TxStatus { get; set; }

    [JsonPropertyName("usdValue")]
    public double? UsdValue { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Timestamp (Unix milliseconds) as a point in time.</summary>
    public DateTimeOffset When =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)Timestamp);

    /// <summary>
    /// Shared by parsing, serializing and ToNode; once the serializer has used these options they
    /// are locked, and further changes throw InvalidOperationException.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Parse the value at store key <c>SYLAVO_TX_HISTORY</c>. A missing or
    /// malformed store reads as no transactions yet.
    /// </summary>
    public static List<TxRecord> ParseList(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return [];

        try
        {
            // A literal JSON null reads as empty, and so does a non-array value, through the
            // JsonException catch.
            return JsonSerializer.Deserialize<List<TxRecord>>(json, Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Serialize a record list back to the store value (append write path).
    /// </summary>
    public static string SerializeList(IReadOnlyList<TxRecord> records) =>
        JsonSerializer.Serialize(records, Options);

    public JsonNode? ToNode() => JsonSerializer.SerializeToNode(this, Options);

    /// <summary>
    /// Whether a record belongs to the given chain (decimal string compare).
    /// A null/garbled id never matches.
    /// </summary>
    public static bool ChainMatches(string? chainId, int activeChainId) =>
        long.TryParse(chainId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cid)
        && cid == activeChainId;
}
