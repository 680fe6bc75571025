using System.Text.RegularExpressions;

namespace Sylavo.Core.Codecs;

/// <summary>
/// Decodes BC-UR text (<c>ur:type/bytewords</c> or multi-part <c>ur:type/seq-len/bytewords</c>)
/// written with minimal Bytewords, joining multi-part messages through the fountain decoder.
/// </summary>
public sealed partial class BcUrDecoder
{
    internal const string Words =
        "able acid also apex aqua arch atom aunt away axis back bald barn belt beta bias blue body brag brew bulb buzz " +
        "calm cash cats chef city claw code cola cook cost crux curl cusp cyan dark data days deli dice diet door down " +
        "draw drop drum dull duty each easy echo edge epic even exam exit eyes fact fair fern figs film fish fizz flap " +
        "flew flux foxy free frog fuel fund gala game gear gems gift girl glow good gray grim guru gush gyro half hang " +
        "hard hawk heat help high hill holy hope horn huts iced idea idle inch inky into iris iron item jade jazz join " +
        "jolt jowl judo jugs jump junk jury keep keno kept keys kick kiln king kite kiwi knob lamb lava lazy leaf legs " +
        "liar limp lion list logo loud love luau luck lung main many math maze memo menu meow mild mint miss monk nail " +
        "navy need news next noon note numb obey oboe omit onyx open oval owls paid part peck play plus poem pool pose " +
        "puff puma purr quad quiz race ramp real redo rich road rock roof ruby ruin runs rust safe saga scar sets silk " +
        "skew slot soap solo song stub surf swan taco task taxi tent tied time tiny toil tomb toys trip tuna twin ugly " +
        "undo unit urge user vast very veto vial vibe view visa void vows wall wand warm wasp wave waxy webs what when " +
        "whiz wolf work yank yawn yell yoga yurt zaps zero zest zinc zone zoom";

    /// <summary>Minimal Bytewords: the first and last letter of each word stand for its byte.</summary>
    private static readonly Dictionary<string, byte> Minimal = Words.Split(' ')
        .Select((word, i) => (Key: $"{word[0]}{word[^1]}", Value: (byte)i))
        .ToDictionary(p => p.Key, p => p.Value);

    private readonly FountainDecoder fountain = new();
    private string? type;
    private byte[]? single;

    public bool IsComplete => single is not null || fountain.IsComplete;

    public double Progress => IsComplete ? 1 : fountain.Progress;

    [GeneratedRegex(@"ur:[a-z0-9-]+/(?:\d+-\d+/)?[a-z]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UrPattern();

    /// <summary>Every <c>ur:</c> token in the text, lower-cased; never throws.</summary>
    public static IReadOnlyList<string> ExtractUrParts(string text) =>
        string.IsNullOrEmpty(text)
            ? []
            : UrPattern().Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();

    /// <summary>Takes one part; throws <see cref="FormatException"/> on malformed input.</summary>
    public bool ReceivePart(string part)
    {
        var text = part.Trim().ToLowerInvariant();
        if (!text.StartsWith("ur:", StringComparison.Ordinal)) throw new FormatException("not a UR");
        var components = text[3..].Split('/');
        if (components.Length is < 2 or > 3 || components[0].Length == 0)
            throw new FormatException("malformed UR");
        if (type is not null && type != components[0]) throw new FormatException("UR type changed between parts");
        type = components[0];
        var body = DecodeBytewords(components[^1]);
        if (components.Length == 2)
        {
            single = body;
            return true;
        }
        return fountain.ReceivePart(FountainPart.FromCbor(body));
    }

    /// <summary>The assembled message; for <c>ur:bytes</c> the CBOR byte string is unwrapped.</summary>
    public byte[] Message()
    {
        var message = single ?? fountain.Result ?? throw new InvalidOperationException("UR message is not complete");
        if (type != "bytes") return message;
        try
        {
            var offset = 0;
            var inner = Cbor.ReadByteString(message, ref offset);
            return offset == message.Length ? inner : message;
        }
        catch (FormatException)
        {
            return message;
        }
    }

    private static byte[] DecodeBytewords(string text)
    {
        if (text.Length % 2 != 0 || text.Length < 10) throw new FormatException("bytewords length is invalid");
        var bytes = new byte[text.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            if (!Minimal.TryGetValue(text.Substring(i * 2, 2), out bytes[i]))
                throw new FormatException($"invalid byteword '{text.Substring(i * 2, 2)}'");
        }
        var payload = bytes[..^4];
        var checksum = Crc32.BigEndian(Crc32.Compute(payload));
        if (!checksum.AsSpan().SequenceEqual(bytes.AsSpan(bytes.Length - 4)))
            throw new FormatException("bytewords checksum mismatch");
        return payload;
    }
}
