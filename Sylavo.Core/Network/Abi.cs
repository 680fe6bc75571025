/*
 * Builds Multicall3 aggregate3 calldata and decodes its (bool,bytes)[] reply and string return
 * values, using the ABI head/tail layout in which dynamic parts are reached through byte offsets.
 * Encoding lays out every tuple element first, so that the head offsets can be summed from their
 * finished lengths. Decoding reads each offset and length through CheckedWord, which bounds-checks
 * it against the buffer and caps it at int.MaxValue so the int casts cannot overflow. Malformed
 * input raises RpcException.BadResponse.
 */
using System.Numerics;
using System.Text;
using Sylavo.Core.Codecs;
using Sylavo.Core.Signing;

namespace Sylavo.Core.Network;

/// <summary>
/// ABI encoding and decoding for the Multicall3 calls the client makes
/// (<c>aggregate3((address,bool,bytes)[])</c>), with static tuples and dynamic
/// <c>bytes</c> return data.
/// </summary>
internal static class Abi
{
    /// <summary>Reads a 32-byte word as an unsigned value.</summary>
    public static BigInteger Uint(byte[] data)
    {
        // Shorter input is rejected. Only the first 32 bytes are read, and any bytes after them
        // are ignored.
        if (data.Length < 32) throw RpcException.BadResponse($"expected a 32-byte word, got {data.Length} bytes");
        return Units.FromBytes(data.AsSpan(0, 32));
    }

    /// <summary>
    /// Throws when Units.ToWord returns null for a value it cannot place in one word.
    /// </summary>
    static byte[] Word(BigInteger value) => Units.ToWord(value) ?? throw new ArgumentOutOfRangeException(nameof(value));

    static byte[] AddressWord(string address)
    {
        // Twelve zero bytes in front of a 20-byte address right-align it in a 32-byte word.
        return [.. new byte[12], .. Ethereum.AddressBytes(address)];
    }

    /// <summary>Encodes a call to <c>aggregate3</c> with a given four-byte selector.</summary>
    public static byte[] EncodeAggregate3(byte[] selector, IReadOnlyList<EvmClient.Call3> calls)
    {
        List<byte[]> encoded = new(calls.Count);
        foreach (EvmClient.Call3 call in calls)
        {
            int length = call.CallData.Length;
            // Rounds up to a whole number of words; for example, 36 bytes of call data pad to 64.
            int padded = ((length + 31) / 32) * 32;
            // Element layout: target word, allowFailure word, bytes-offset word, length word, then
            // the padded data. A 36-byte call gives 128 + 64 = 192 bytes.
            byte[] element = new byte[4 * 32 + padded];
            AddressWord(call.Target).CopyTo(element, 0);
            // The bool is the last byte of the second word; the rest of that word stays zero.
            if (call.AllowFailure) element[32 + 31] = 1;
            // The bytes tail begins right after the three head words of the tuple, at 96 bytes
            // into the element.
            Word(3 * 32).CopyTo(element, 64);
            Word(length).CopyTo(element, 96);
            call.CallData.CopyTo(element, 128);
            encoded.Add(element);
        }

        using MemoryStream result = new();
        result.Write(selector);
        // The single parameter is dynamic, so the head holds only its offset, 32, which points
        // just past itself.
        result.Write(Word(32));
        result.Write(Word(calls.Count));
        // Element offsets count from just after the length word, so the first element follows all
        // the offset words. With two calls the first offset is 64 and the second is 64 plus the
        // length of the first element.
        int offset = calls.Count * 32;
        foreach (byte[] element in encoded)
        {
            result.Write(Word(offset));
            offset += element.Length;
        }
        foreach (byte[] element in encoded) result.Write(element);
        return result.ToArray();
    }

    /// <summary>Decodes a call result to <c>(bool,bytes)[]</c>.</summary>
    public static IReadOnlyList<EvmClient.Call3Result> DecodeAggregate3(byte[] data)
    {
        int arrayOffset = (int)CheckedWord(data, 0, "array offset");
        int count = (int)CheckedWord(data, arrayOffset, "array length");
        int elementsStart = arrayOffset + 32;
        List<EvmClient.Call3Result> results = new(count);
        for (int i = 0; i < count; i++)
        {
            // Element offsets are relative to elementsStart, and the returnData offset is relative
            // to the element's own position.
            int position = elementsStart + (int)CheckedWord(data, elementsStart + i * 32, "element offset");
            bool success = CheckedWord(data, position, "success") != 0;
            int dataOffset = position + (int)CheckedWord(data, position + 32, "returnData offset");
            int dataLength = (int)CheckedWord(data, dataOffset, "returnData length");
            // CheckedWord bounds only the length word itself, so the payload slice is checked
            // here.
            if (dataOffset + 32 + dataLength > data.Length) throw RpcException.BadResponse("multicall returnData out of range");
            results.Add(new EvmClient.Call3Result(success, data[(dataOffset + 32)..(dataOffset + 32 + dataLength)]));
        }
        return results;
    }

    static BigInteger CheckedWord(byte[] data, int offset, string what)
    {
        if (offset < 0 || offset + 32 > data.Length) throw RpcException.BadResponse($"multicall {what} out of range");
        BigInteger value = Units.FromBytes(data.AsSpan(offset, 32));
        if (value > int.MaxValue) throw RpcException.BadResponse($"multicall {what} too large");
        return value;
    }

    /// <summary>
    /// Decodes a value returned by a string call, accepting the ABI dynamic
    /// form and the historic fixed bytes form some tokens used.
    /// </summary>
    public static string? String(byte[] data)
    {
        // Invalid UTF-8 throws instead of being replaced, which lets a failed dynamic decode fall
        // through to the fixed form.
        UTF8Encoding utf8 = new(false, throwOnInvalidBytes: true);
        if (data.Length >= 64)
        {
            BigInteger offset = Units.FromBytes(data.AsSpan(0, 32));
            // Large garbage offsets fail this comparison on BigInteger before any cast to int.
            if (offset + 32 <= data.Length)
            {
                int start = (int)offset;
                BigInteger length = Units.FromBytes(data.AsSpan(start, 32));
                if (start + 32 + length <= data.Length)
                {
                    try { return utf8.GetString(data, start + 32, (int)length); }
                    catch (DecoderFallbackException) { }
                }
            }
        }
        if (data.Length == 32)
        {
            // The fixed bytes32 form ends at the first zero byte, or uses all 32 bytes when it has
            // none.
            int end = Array.IndexOf(data, (byte)0);
            try { return utf8.GetString(data, 0, end < 0 ? 32 : end); }
            catch (DecoderFallbackException) { }
        }
        throw RpcException.BadResponse("not an ABI string");
    }
}
