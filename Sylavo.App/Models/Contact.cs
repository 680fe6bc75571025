/*
 * Maps one saved contact to and from JSON with fixed lower-camel property names, and reads or
 * writes a whole list of them. Null optional fields are left out when writing, and unknown fields
 * round-trip through Extra.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sylavo.App.Models;

/// <summary>
/// A saved contact: name + address (+ chain type).
/// Unknown fields are preserved verbatim via <see cref="Extra"/>.
/// </summary>
public sealed class Contact
{
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    [JsonPropertyName("chainType")]
    public string? ChainType { get; set; }

    [JsonPropertyName("createdAt")]
    public double? CreatedAt { get; set; }

    [JsonPropertyName("lastUsed")]
    public double? LastUsed { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Returns an empty list for null or empty text, malformed JSON, or a literal null, so callers
    /// never receive null.
    /// </summary>
    public static List<Contact> ParseList(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<List<Contact>>(json, Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static string SerializeList(IReadOnlyList<Contact> contacts) =>
        JsonSerializer.Serialize(contacts, Options);
}
