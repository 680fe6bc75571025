/*
 * Turns a JSON domain and message, described by a caller-supplied table of struct types, into the
 * EIP-712 digest and a recoverable secp256k1 signature over it. Digest joins the 0x19 0x01 prefix,
 * the domain separator and the primary struct's hash, then applies Keccak-256. HashStruct hashes
 * the type string from EncodeType and then each field's encoding from EncodeValue. EncodeValue
 * recurses back into HashStruct for nested structs and array elements. An unknown type, a missing
 * field or a malformed value ends in TypedDataException.
 */
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;
using Sylavo.Core.Keys;

namespace Sylavo.Core.Signing;

/// <summary>Hand-rolled EIP-712: encode, domain separator, digest, sign.</summary>
public sealed class Eip712
{
    /// <summary>
    /// Domain fields in the order EIP-712 fixes. DomainSeparator keeps only those whose keys appear
    /// in Domain, in this order whatever the JSON order is, so leaving salt out of the domain also
    /// leaves it out of the type string.
    /// </summary>
    private static readonly Field[] DomainFields =
    [
        new("name", "string"),
        new("version", "string"),
        new("chainId", "uint256"),
        new("verifyingContract", "address"),
        new("salt", "bytes32"),
    ];

    public sealed record Field(string Name, string Type);

    /// <summary>
    /// Nothing is checked here; unknown types or bad values surface only when Digest or Sign runs.
    /// </summary>
    public Eip712(JsonObject domain, IReadOnlyDictionary<string, IReadOnlyList<Field>> types)
    {
        Domain = domain;
        Types = types;
    }

    public JsonObject Domain { get; }

    public IReadOnlyDictionary<string, IReadOnlyList<Field>> Types { get; }

    /// <summary>0x-prefixed signature: r ++ s ++ v({27,28}).</summary>
    public string Sign(string primaryType, JsonObject message, ReadOnlySpan<byte> privateKey)
    {
        var signature = Secp256k1.SignRecoverable(Digest(primaryType, message), privateKey);
        // v is the recovery id plus 27, so id 0 gives 27 and id 1 gives 28, and it is appended
        // after r and s.
        byte[] raw = [.. signature.R, .. signature.S, (byte)(27 + signature.RecoveryId)];
        return Hex.Encode0x(raw);
    }

    public byte[] Digest(string primaryType, JsonObject message)
    {
        var buffer = new List<byte> { 0x19, 0x01 };
        buffer.AddRange(DomainSeparator());
        buffer.AddRange(HashStruct(primaryType, message, Types));
        return Hashes.Keccak256([.. buffer]);
    }

    public byte[] DomainSeparator()
    {
        var present = DomainFields.Where(field => Domain.ContainsKey(field.Name)).ToList();
        // A one-entry table makes the type string just EIP712Domain(...) over the present fields;
        // a present key whose value is JSON null still fails as a missing value.
        return HashStruct("EIP712Domain", Domain, new Dictionary<string, IReadOnlyList<Field>>
        {
            ["EIP712Domain"] = present,
        });
    }

    // --- EIP-712 encoding
    internal static string EncodeType(string primary, IReadOnlyDictionary<string, IReadOnlyList<Field>> types)
    {
        // Collect gathers the primary type and every struct reachable through its fields. The
        // primary is written first and the rest in ordinal order, e.g. Mail(Person from,Person[]
        // to)Person(string name,address wallet).
        var found = new HashSet<string>(StringComparer.Ordinal);
        Collect(primary, found, types);
        found.Remove(primary);
        var builder = new StringBuilder();
        foreach (var type in new[] { primary }.Concat(found.Order(StringComparer.Ordinal)))
        {
            if (!types.TryGetValue(type, out var fields))
            {
                throw new TypedDataException($"unknown type {type}");
            }

            builder.Append(type).Append('(')
                .Append(string.Join(',', fields.Select(f => $"{f.Type} {f.Name}")))
                .Append(')');
        }

        return builder.ToString();
    }

    private static void Collect(string type, HashSet<string> found, IReadOnlyDictionary<string, IReadOnlyList<Field>> types)
    {
        // Array suffixes are stripped so Person[] and Person[2] reach Person. Types not in the
        // table, such as primitives, stop here, and a failed Add stops repeats and cycles.
        var baseType = BaseType(type);
        if (!types.TryGetValue(baseType, out var fields) || !found.Add(baseType))
        {
            return;
        }

        foreach (var field in fields)
        {
            Collect(field.Type, found, types);
        }
    }

    private static byte[] HashStruct(string type, JsonObject value, IReadOnlyDictionary<string, IReadOnlyList<Field>> types)
    {
        // Fields are encoded in declared order, so the JSON property order and any extra
        // properties have no effect on the hash.
        if (!types.TryGetValue(type, out var fields))
        {
            throw new TypedDataException($"unknown type {type}");
        }

        var buffer = new List<byte>(Hashes.Keccak256(Encoding.UTF8.GetBytes(EncodeType(type, types))));
        foreach (var field in fields)
        {
            if (!value.TryGetPropertyValue(field.Name, out var v) || v is null)
            {
                throw new TypedDataException($"missing value {field.Name}");
            }

            buffer.AddRange(EncodeValue(field.Type, v, field.Name, types));
        }

        return Hashes.Keccak256([.. buffer]);
    }

    private static byte[] EncodeValue(string type, JsonNode value, string field,
        IReadOnlyDictionary<string, IReadOnlyList<Field>> types)
    {
        TypedDataException Bad() => new($"bad value for {field} ({type})");

        if (type.EndsWith(']'))
        {
            if (value is not JsonArray array)
            {
                throw Bad();
            }

            // Only the last bracket pair is removed, so uint8[2][] has elements of type uint8[2].
            // The array encodes as the Keccak-256 of its elements' encodings joined, and an empty
            // array hashes zero bytes.
            var inner = type[..type.LastIndexOf('[')];
            return Hashes.Keccak256(array.SelectMany(item =>
                EncodeValue(inner, item ?? throw Bad(), field, types)).ToArray());
        }

        if (types.ContainsKey(type))
        {
            return value is JsonObject obj
                ? HashStruct(type, obj, types)
                : throw Bad();
        }

        switch (type)
        {
            case "string":
                return Hashes.Keccak256(Encoding.UTF8.GetBytes(AsString(value) ?? throw Bad()));
            case "bytes":
                // string and bytes are dynamic, so only their Keccak-256 goes in; bytes must be
                // 0x-prefixed hex.
                return Hashes.Keccak256(HexBytes(value) is { } raw ? raw : throw Bad());
            case "address":
                try
                {
                    // Addresses are left-padded with 12 zero bytes; a FormatException from parsing
                    // becomes the same bad-value error.
                    return [.. new byte[12], .. Ethereum.AddressBytes(AsString(value) ?? throw Bad())];
                }
                catch (FormatException)
                {
                    throw Bad();
                }
            case "bool":
                // Only JSON true and false are accepted; the string "true" or the number 1 is
                // rejected.
                if (value is not JsonValue b || (b.GetValueKind() != System.Text.Json.JsonValueKind.True &&
                    b.GetValueKind() != System.Text.Json.JsonValueKind.False))
                {
                    throw Bad();
                }

                byte[] boolWord = new byte[32];
                boolWord[31] = b.GetValue<bool>() ? (byte)1 : (byte)0;
                return boolWord;
        }

        // Every type name beginning with uint takes this path; a null from Uint or from
        // Units.ToWord is reported as a bad value.
        if (type.StartsWith("uint", StringComparison.Ordinal))
        {
            var big = Uint(value) ?? throw Bad();
            return Units.ToWord(big) ?? throw Bad();
        }

        // NumberStyles.None rejects signs and spaces in the size, so bytes1 to bytes32 match. The
        // value must decode to exactly that many bytes and is right-padded, e.g. bytes4 0x12345678
        // fills the first four bytes of the word.
        if (type.StartsWith("bytes", StringComparison.Ordinal) &&
            int.TryParse(type[5..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var size) && size is >= 1 and <= 32)
        {
            if (HexBytes(value) is not { } raw || raw.Length != size)
            {
                throw Bad();
            }

            var word = new byte[32];
            raw.CopyTo(word, 0);
            return word;
        }

        throw new TypedDataException($"unknown type {type}");
    }

    private static string BaseType(string type)
    {
        var index = type.IndexOf('[');
        return index < 0 ? type : type[..index];
    }

    private static string? AsString(JsonNode value) =>
        value is JsonValue { } scalar && scalar.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? scalar.GetValue<string>()
            : null;

    /// <summary>
    /// Accepts a JSON string or number. When Units.ParseInteger cannot read a number's raw text, a
    /// non-negative whole decimal is still accepted, so 1e3 can come through as 1000.
    /// </summary>
    private static BigInteger? Uint(JsonNode value)
    {
        var text = AsString(value);
        if (text is not null)
        {
            return Units.ParseInteger(text);
        }

        if (value is JsonValue { } number && number.GetValueKind() == System.Text.Json.JsonValueKind.Number)
        {
            var raw = number.ToJsonString();
            if (Units.ParseInteger(raw) is { } integer)
            {
                return integer;
            }

            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var @decimal) && @decimal >= 0 &&
                @decimal == decimal.Truncate(@decimal))
            {
                return new BigInteger(@decimal);
            }
        }

        return null;
    }

    /// <summary>
    /// The lowercase 0x prefix is required; text without it, non-strings or undecodable hex all
    /// give null.
    /// </summary>
    private static byte[]? HexBytes(JsonNode value)
    {
        var text = AsString(value);
        return text is not null && text.StartsWith("0x", StringComparison.Ordinal) && Hex.TryDecode(text[2..], out var bytes)
            ? bytes
            : null;
    }
}

public sealed class TypedDataException : Exception
{
    public TypedDataException(string message) : base(message)
    {
    }
}
