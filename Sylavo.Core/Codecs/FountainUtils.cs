/*
 * Maps a part's sequence number to the fragment indexes it covers. The first seqLength numbers
 * each name one fragment. Higher numbers seed a Xoshiro generator from seqNum and the checksum,
 * draw a degree, shuffle all indexes and take that many. The same inputs always give the same
 * indexes, so the degree draw must stay before the shuffle.
 */
namespace Sylavo.Core.Codecs;

internal static class FountainUtils
{
    public static int[] ChooseFragments(uint seqNum, int seqLength, uint checksum)
    {
        if (seqNum <= seqLength)
            return [(int)seqNum - 1];

        var seedBytes = Crc32.BigEndian(seqNum).Concat(Crc32.BigEndian(checksum)).ToArray();
        var rng = new Xoshiro(seedBytes);
        var degree = ChooseDegree(seqLength, rng);
        var indexes = Shuffle([.. Enumerable.Range(0, seqLength)], rng);
        return [.. indexes.Take(degree)];
    }

    private static int ChooseDegree(int seqLength, Xoshiro rng)
    {
        var weights = new double[seqLength];
        // Degree d gets weight 1/d, so degree 1 is twice as likely as 2 and three times as likely
        // as 3.
        for (var i = 0; i < seqLength; i++) weights[i] = 1.0 / (i + 1);
        var sampler = new AliasSampler(weights);
        return sampler.Draw(rng.NextDouble) + 1;
    }

    private static List<int> Shuffle(List<int> items, Xoshiro rng)
    {
        var remaining = new List<int>(items);
        var result = new List<int>();
        while (remaining.Count > 0)
        {
            // Each round takes one random position from what remains and removes it, so every
            // index appears exactly once.
            var j = rng.NextInt(0, remaining.Count - 1);
            result.Add(remaining[j]);
            remaining.RemoveAt(j);
        }
        return result;
    }
}
