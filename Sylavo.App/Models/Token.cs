using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Sylavo.App.Models;

/// <summary>
/// Display view onto an entry of extension local-storage <c>SYLAVO_TOKENS</c>.
/// Fields mirror the extension's <c>Token</c> templates; extension-internal
/// keys the reader doesn't model ride <see cref="Extra"/> and round-trip untouched.
/// </summary>
public sealed class Token
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = "";

    [JsonPropertyName("decimals")]
    public int Decimals { get; set; }

    [JsonPropertyName("tokenAddress")]
    public string TokenAddress { get; set; } = "";

    [JsonPropertyName("total_supply")]
    public double TotalSupply { get; set; }

    [JsonPropertyName("balance")]
    public double Balance { get; set; }

    /// <summary>
    /// Kept as raw JSON; the reader never interprets it.
    /// </summary>
    [JsonPropertyName("icon")]
    public JsonNode? Icon { get; set; }

    [JsonPropertyName("isNative")]
    public bool IsNative { get; set; }

    [JsonPropertyName("usdRate")]
    public double UsdRate { get; set; }

    /// <summary>
    /// Keys without a matching property land here and are written back on serialize, so a
    /// read-modify-write keeps extension fields this class doesn't model.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    // Store metadata, never read from or written to the extension's own keys:
    // NetworkSymbol is the display tag; Origin is the network key.
    [JsonIgnore]
    public string? NetworkSymbol { get; set; }

    [JsonIgnore]
    public string? Origin { get; set; }

    /// <summary>
    /// Null properties, such as a missing Icon or Extra, are left out on write rather than written
    /// as null.
    /// </summary>
    public static readonly JsonSerializerOptions StoreOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Parse a token array store value. A missing or malformed store reads as empty.
    /// </summary>
    public static List<Token> ParseList(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return [];

        try
        {
            // A literal JSON null deserializes to null and reads as empty; a non-array value
            // throws JsonException and also reads as empty.
            return JsonSerializer.Deserialize<List<Token>>(json, StoreOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Serialize a token list back to the store value (mutation write path).</summary>
    public static string SerializeList(IReadOnlyList<Token> tokens) =>
        JsonSerializer.Serialize(tokens, StoreOptions);
}
