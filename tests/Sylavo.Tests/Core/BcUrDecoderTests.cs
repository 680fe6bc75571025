using Sylavo.Core.Codecs;
using Xunit;

namespace Sylavo.Tests.Core;

public class BcUrDecoderTests
{
    /// <summary>The BC-UR test message: bytes drawn from xoshiro256** seeded with "Wolf".</summary>
    private static byte[] WolfMessage(int length)
    {
        var rng = new Xoshiro("Wolf"u8.ToArray());
        return Enumerable.Range(0, length).Select(_ => (byte)rng.NextInt(0, 255)).ToArray();
    }

    private static byte[] CborBytes(byte[] data) => [.. CborHead(2, (ulong)data.Length), .. data];

    private static byte[] CborHead(int major, ulong value) => value switch
    {
        < 24 => [(byte)((major << 5) | (int)value)],
        < 256 => [(byte)((major << 5) | 24), (byte)value],
        _ => [(byte)((major << 5) | 25), (byte)(value >> 8), (byte)value],
    };

    private static string Bytewords(byte[] data)
    {
        var words = BcUrDecoder.Words.Split(' ');
        byte[] withChecksum = [.. data, .. Crc32.BigEndian(Crc32.Compute(data))];
        return string.Concat(withChecksum.Select(b => $"{words[b][0]}{words[b][^1]}"));
    }

    /// <summary>Fountain-encodes <paramref name="message"/> the way a UR encoder does.</summary>
    private static string Part(byte[] message, int fragmentLength, uint seqNum)
    {
        var seqLength = (message.Length + fragmentLength - 1) / fragmentLength;
        var padded = message.Concat(new byte[seqLength * fragmentLength - message.Length]).ToArray();
        var checksum = Crc32.Compute(message);
        var mixed = new byte[fragmentLength];
        foreach (var index in FountainUtils.ChooseFragments(seqNum, seqLength, checksum))
        {
            for (var i = 0; i < fragmentLength; i++) mixed[i] ^= padded[index * fragmentLength + i];
        }
        byte[] cbor =
        [
            .. CborHead(4, 5), .. CborHead(0, seqNum), .. CborHead(0, (ulong)seqLength),
            .. CborHead(0, (ulong)message.Length), 0x1a, .. Crc32.BigEndian(checksum), .. CborBytes(mixed),
        ];
        return $"ur:bytes/{seqNum}-{seqLength}/{Bytewords(cbor)}";
    }

    [Fact]
    public void XoshiroMatchesTheBcUrReferenceSequence()
    {
        var rng = new Xoshiro("Wolf"u8.ToArray());
        var draws = Enumerable.Range(0, 12).Select(_ => (int)(rng.Next() % 100)).ToArray();
        Assert.Equal([42, 81, 85, 8, 82, 84, 76, 73, 70, 88, 2, 74], draws);
        Assert.Equal(0xcbf43926u, Crc32.Compute("123456789"u8.ToArray()));
    }

    [Fact]
    public void SinglePartReferenceUrDecodes()
    {
        var decoder = new BcUrDecoder();
        decoder.ReceivePart("UR:BYTES/HDEYMEJTSWHHYLKEPMYKHHTSYTSNOYOYAXAEDSUTTYDMMHHPKTPMSRJTGWDPFNSBOXGWLBAAWZUEFYWKDPLRSRJYNBVYGABWJLDAPFCSDWKBRKCH");
        Assert.True(decoder.IsComplete);
        Assert.Equal(WolfMessage(50), decoder.Message());
    }

    [Fact]
    public void MultiPartMessageDecodesWithPartsLost()
    {
        var payload = WolfMessage(1000);
        var message = CborBytes(payload);
        var fragmentLength = (message.Length + 10) / 11;
        // Two of every three simple parts are lost; mixed parts make up for them.
        var seen = Enumerable.Range(1, 60).Select(n => (uint)n).Where(n => n > 11 || n % 3 == 0)
            .Select(n => Part(message, fragmentLength, n));
        var text = "scanned:\n" + string.Join("\n", seen);

        var decoder = new BcUrDecoder();
        foreach (var part in BcUrDecoder.ExtractUrParts(text))
        {
            decoder.ReceivePart(part);
            if (decoder.IsComplete) break;
        }

        Assert.True(decoder.IsComplete);
        Assert.Equal(1, decoder.Progress);
        Assert.Equal(payload, decoder.Message());
    }

    [Fact]
    public void DamagedPartsAreRefused()
    {
        var message = CborBytes(WolfMessage(100));
        var part = Part(message, 30, 1);
        var decoder = new BcUrDecoder();
        var flipped = part[..^1] + (part[^1] == 'a' ? 'e' : 'a');
        Assert.ThrowsAny<FormatException>(() => decoder.ReceivePart(flipped));
        Assert.ThrowsAny<FormatException>(() => decoder.ReceivePart("ur:bytes/zzzzzzzzzzzz"));
        Assert.Empty(BcUrDecoder.ExtractUrParts("no ur here"));
        Assert.False(decoder.IsComplete);
    }
}
