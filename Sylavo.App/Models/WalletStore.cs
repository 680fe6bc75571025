using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Sylavo.App.Models;

public sealed class WalletAccount
{
    [JsonPropertyName("privateKey")]
    public string PrivateKey { get; set; } = "";

    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; } = "";

    [JsonPropertyName("accountName")]
    public string AccountName { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// Nullable so an account without the key stays without it after a round trip; null is omitted
    /// on write rather than written as false.
    /// </summary>
    [JsonPropertyName("createdFromSeed")]
    public bool? CreatedFromSeed { get; set; }

    [JsonPropertyName("createdAt")]
    public double? CreatedAt { get; set; }

    // Unknown keys round-trip untouched.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class WalletStore
{
    [JsonPropertyName("ZALNEVIA")]
    public List<WalletAccount> ZALNEVIA { get; set; } = [];

    [JsonPropertyName("EVM")]
    public List<WalletAccount> Evm { get; set; } = [];

    [JsonPropertyName("NON-EVM")]
    public List<WalletAccount> NonEvm { get; set; } = [];

    /// <summary>
    /// After Parse this is its own instance, not one of the bucket entries, so edits to a bucket
    /// account don't reach ACTIVE.
    /// </summary>
    [JsonPropertyName("ACTIVE")]
    public WalletAccount? Active { get; set; }

    public static WalletStore Empty() => new();

    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Unlike the token and history parsers, malformed JSON throws here; only a literal JSON null
    /// falls back to an empty store.
    /// </summary>
    public static WalletStore Parse(string json) =>
        JsonSerializer.Deserialize<WalletStore>(json, Options) ?? new WalletStore();

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Serialize to a fresh node tree for authored writes (never a Parse tree).</summary>
    public JsonNode? ToNode() => JsonSerializer.SerializeToNode(this, Options);

    /// <summary>
    /// Order is EVM, then ZALNEVIA, then NON-EVM, so when a public key repeats across buckets,
    /// FindByPublicKey returns the EVM match.
    /// </summary>
    public IEnumerable<WalletAccount> All() => Evm.Concat(ZALNEVIA).Concat(NonEvm);

    /// <summary>
    /// The account carrying this public key, matched across all three buckets;
    /// null when no account carries it.
    /// </summary>
    public WalletAccount? FindByPublicKey(string? publicKey) =>
        publicKey is null ? null : All().FirstOrDefault(a => a.PublicKey == publicKey);

    /// <summary>
    /// The bucket a deriving flow appends to, keyed by the stored type label.
    /// Unknown labels are programming errors, not extension data — the store
    /// only ever holds these three.
    /// </summary>
    public List<WalletAccount> ListFor(string type) => type switch
    {
        "EVM" => Evm,
        "ZALNEVIA" => ZALNEVIA,
        "NON-EVM" => NonEvm,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "unknown account type")
    };

    /// <summary>
    /// ACTIVE when set; otherwise the first EVM account, then ZALNEVIA, then
    /// NON-EVM; null when all buckets are empty.
    /// </summary>
    public WalletAccount? DefaultActive() =>
        Active ?? Evm.FirstOrDefault() ?? ZALNEVIA.FirstOrDefault() ?? NonEvm.FirstOrDefault();

    /// <summary>The active account when it is EVM, else the first EVM account.</summary>
    public WalletAccount? ActiveEvm() => Active is { Type: "EVM" } active ? active : Evm.FirstOrDefault();
}
