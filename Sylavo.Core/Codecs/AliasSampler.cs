namespace Sylavo.Core.Codecs;

/// <summary>Walker/Vose alias sampler laid out exactly as the BC-UR fountain code does.</summary>
internal sealed class AliasSampler
{
    private readonly double[] probs;
    private readonly int[] aliases;

    public AliasSampler(double[] weights)
    {
        var n = weights.Length;
        var sum = weights.Sum();
        var p = weights.Select(w => w * n / sum).ToArray();
        probs = new double[n];
        aliases = new int[n];
        // Filled in reverse index order so that the draw matches other UR encoders.
        var smallList = new List<int>();
        var largeList = new List<int>();
        for (var i = n - 1; i >= 0; i--)
        {
            if (p[i] < 1.0) smallList.Add(i);
            else largeList.Add(i);
        }
        while (smallList.Count > 0 && largeList.Count > 0)
        {
            var a = smallList[^1];
            smallList.RemoveAt(smallList.Count - 1);
            var g = largeList[^1];
            largeList.RemoveAt(largeList.Count - 1);
            probs[a] = p[a];
            aliases[a] = g;
            p[g] += p[a] - 1.0;
            if (p[g] < 1.0) smallList.Add(g);
            else largeList.Add(g);
        }
        while (largeList.Count > 0)
        {
            probs[largeList[^1]] = 1.0;
            largeList.RemoveAt(largeList.Count - 1);
        }
        while (smallList.Count > 0)
        {
            probs[smallList[^1]] = 1.0;
            smallList.RemoveAt(smallList.Count - 1);
        }
    }

    public int Draw(Func<double> next)
    {
        var r1 = next();
        var r2 = next();
        var i = (int)(probs.Length * r1);
        return r2 < probs[i] ? i : aliases[i];
    }
}
