/*
 * Rebuilds a message from fountain-coded parts, where each part carries either one fragment or the
 * XOR of several fragments. FountainPart.FromCbor decodes a part, and ReceivePart validates it and
 * queues it. Single-fragment parts are stored, and mixed parts are cut down by XOR-ing out the
 * fragments already known. Once every index has its own fragment, the fragments are joined in
 * order and checked against the CRC32 the parts carry. All of this state lives in one
 * FountainDecoder, so one message needs one decoder instance.
 */
namespace Sylavo.Core.Codecs;

internal sealed record FountainPart(uint SeqNum, int SeqLength, int MessageLength, uint Checksum, byte[] Fragment)
{
    public static FountainPart FromCbor(byte[] cbor)
    {
        var offset = 0;
        var count = Cbor.ReadArrayHeader(cbor, ref offset);
        // The array order is seqNum, seqLength, messageLength, checksum, fragment; any other
        // element count is rejected before any field is read.
        if (count != 5) throw new FormatException("fountain part must be a 5-element array");
        var seqNum = (uint)Cbor.ReadUInt(cbor, ref offset);
        var seqLength = (int)Cbor.ReadUInt(cbor, ref offset);
        var messageLength = (int)Cbor.ReadUInt(cbor, ref offset);
        var checksum = (uint)Cbor.ReadUInt(cbor, ref offset);
        var fragment = Cbor.ReadByteString(cbor, ref offset);
        if (fragment.Length == 0) throw new FormatException("fountain fragment is empty");
        return new FountainPart(seqNum, seqLength, messageLength, checksum, fragment);
    }
}

internal sealed class FountainDecoder
{
    /// <summary>
    /// This list holds 0..seqLength-1 and is filled from the first accepted part; while it is
    /// empty, no part has been accepted yet.
    /// </summary>
    private readonly List<int> expectedPartIndexes = [];
    /// <summary>
    /// These are the distinct fragment indexes recovered so far, one for each stored simple part.
    /// </summary>
    private readonly List<int> receivedPartIndexes = [];
    private readonly Queue<Part> queued = [];
    /// <summary>
    /// These are the XOR parts that still cover two or more indexes, kept so that later fragments
    /// can reduce them.
    /// </summary>
    private readonly List<Part> mixedParts = [];
    private readonly List<Part> simpleParts = [];
    private int expectedMessageLength;
    private uint expectedChecksum;
    private int expectedFragmentLength;

    public byte[]? Result { get; private set; }
    public bool IsFailure { get; private set; }
    public bool IsComplete => Result is { Length: > 0 };
    public bool IsSuccess => !IsFailure && IsComplete;
    /// <summary>
    /// This is the share of indexes recovered, for example 3 of 10 gives 0.3, and it is 0 before
    /// any part is accepted.
    /// </summary>
    public double Progress => expectedPartIndexes.Count == 0 ? 0 : (double)receivedPartIndexes.Count / expectedPartIndexes.Count;

    public bool ReceivePart(FountainPart encoderPart)
    {
        // A part is refused once the result exists or when its parameters differ from the first
        // part's.
        if (IsComplete || !Validate(encoderPart)) return false;
        var indexes = FountainUtils.ChooseFragments(encoderPart.SeqNum, encoderPart.SeqLength, encoderPart.Checksum);
        queued.Enqueue(new Part(indexes, encoderPart.Fragment));
        // Reducing one part can turn others into simple parts, which are queued here, so the loop
        // runs until nothing is left or the message is rebuilt.
        while (!IsComplete && queued.Count > 0)
        {
            var part = queued.Dequeue();
            if (part.IsSimple) ProcessSimple(part);
            else ProcessMixed(part);
        }
        return true;
    }

    private bool Validate(FountainPart part)
    {
        // The first part fixes the length, checksum and fragment size; each later part must match
        // all four.
        if (expectedPartIndexes.Count == 0)
        {
            for (var i = 0; i < part.SeqLength; i++) expectedPartIndexes.Add(i);
            expectedMessageLength = part.MessageLength;
            expectedChecksum = part.Checksum;
            expectedFragmentLength = part.Fragment.Length;
            return true;
        }
        return expectedPartIndexes.Count == part.SeqLength && expectedMessageLength == part.MessageLength
            && expectedChecksum == part.Checksum && expectedFragmentLength == part.Fragment.Length;
    }

    private void ReduceMixedBy(Part part)
    {
        var remaining = new List<Part>();
        foreach (var mixed in mixedParts)
        {
            var reduced = Reduce(mixed, part);
            if (reduced.IsSimple) queued.Enqueue(reduced);
            else remaining.Add(reduced);
        }
        mixedParts.Clear();
        mixedParts.AddRange(remaining);
    }

    private void ProcessSimple(Part part)
    {
        var i = part.Indexes[0];
        if (receivedPartIndexes.Contains(i)) return;
        simpleParts.Add(part);
        receivedPartIndexes.Add(i);
        // The count check comes first as a cheap test before the full index check.
        if (receivedPartIndexes.Count == expectedPartIndexes.Count && expectedPartIndexes.All(receivedPartIndexes.Contains))
        {
            var ordered = simpleParts.OrderBy(p => p.Indexes[0]).ToList();
            var joined = Join(ordered.Select(p => p.Fragment), expectedMessageLength);
            // On a CRC mismatch IsFailure is set and Result stays null.
            if (Crc32.Compute(joined) == expectedChecksum) Result = joined;
            else IsFailure = true;
        }
        else ReduceMixedBy(part);
    }

    private void ProcessMixed(Part part)
    {
        // A part that covers exactly the same index set as a stored mixed part brings no new
        // information.
        if (mixedParts.Any(p => p.Indexes.SequenceEqual(part.Indexes))) return;
        // The part is XOR-ed against every known simple part and then against every stored mixed
        // part; each step only applies when that part's indexes are a subset of the target's.
        var reduced = simpleParts.Aggregate(part, Reduce);
        reduced = mixedParts.Aggregate(reduced, Reduce);
        if (reduced.IsSimple) { queued.Enqueue(reduced); return; }
        // The stored mixed parts are reduced by the new part before it is added, so it does not
        // reduce itself.
        ReduceMixedBy(reduced);
        mixedParts.Add(reduced);
    }

    private static Part Reduce(Part target, Part with)
    {
        // For example, target {0,2,3} with {2} becomes {0,3}, and its fragment is target XOR
        // fragment 2; with {1} the target comes back unchanged.
        if (with.Indexes.Any(i => !target.Indexes.Contains(i))) return target;
        var reduced = target.Indexes.Except(with.Indexes).Order().ToArray();
        return new Part(reduced, Xor(target.Fragment, with.Fragment));
    }

    private static byte[] Xor(byte[] a, byte[] b)
    {
        // Validate gives all fragments the same length, and a shorter input would be padded with
        // zeros.
        var len = Math.Max(a.Length, b.Length);
        var result = new byte[len];
        for (var i = 0; i < len; i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            result[i] = (byte)(x ^ y);
        }
        return result;
    }

    private static byte[] Join(IEnumerable<byte[]> fragments, int messageLength)
    {
        var combined = fragments.SelectMany(f => f).ToArray();
        // Fragments are padded to equal length, so the tail is cut off, for example three 10-byte
        // fragments for a 25-byte message give 30 bytes trimmed to 25.
        return combined.Length <= messageLength ? combined : combined[..messageLength];
    }

    private sealed record Part(int[] Indexes, byte[] Fragment)
    {
        public bool IsSimple => Indexes.Length == 1;
    }
}
