using System.Numerics;
using System.Text.Json.Nodes;
using NBitcoin.Secp256k1;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;
using Xunit;

namespace Sylavo.Tests.App;

public class SendServiceTests
{
    private const string SenderKey = "0xac0974bec39a17e36ba4a6b4d238ff944bacb478cbed5efcae784d7bf4f2ff80";
    private const string Sender = "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266";
    private const string Recipient = "0x70997970C51812dc3A010C7d01b50e0d17dc79C8";

    [Fact]
    public async Task NativeSendGoesThroughTheUsersRpcOverrideSignedByTheSender()
    {
        var broadcast = new List<string>();
        using var rpc = new LoopbackRpc((method, args) => method switch
        {
            "eth_getBlockByNumber" => new JsonObject { ["number"] = "0x10" },
            "eth_gasPrice" => "0x3b9aca00",
            "eth_maxPriorityFeePerGas" => "0x1",
            "eth_getTransactionCount" => "0x7",
            "eth_estimateGas" => "0x5208",
            "eth_sendRawTransaction" => Broadcast(broadcast, args[0]!.GetValue<string>()),
            "eth_getTransactionReceipt" => new JsonObject
            {
                ["transactionHash"] = args[0]!.GetValue<string>(), ["blockNumber"] = "0x11",
                ["status"] = "0x1", ["gasUsed"] = "0x5208",
            },
            var other => throw new InvalidOperationException("unexpected RPC " + other),
        });

        var storage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-test-" + Guid.NewGuid().ToString("N")));
        var networks = new NetworkStore(storage);
        // Chain 1's RPC is overridden to the loopback endpoint, so the send must honour the user's
        // override.
        networks.SaveOverride(1, rpc.Url, "https://scan.example/tx/");
        var chain = networks.Find(1)!;

        var eth = new Token { Symbol = "ETH", Name = "Ethereum", Decimals = 18, IsNative = true };
        var hash = await new SendService(storage, chain, Sender).SendAsync(eth, Recipient, "0.5", SenderKey);

        var raw = Assert.Single(broadcast);
        // Legacy fields in order: nonce, gasPrice, gas, to, value, data, v, r, s.
        var fields = RlpList(Hex.Decode0x(raw));
        Assert.Equal(9, fields.Count); // legacy: the node reports no base fee
        // 0.5 with 18 decimals is 0.5 × 10^18 = 500000000000000000 wei.
        Assert.Equal(BigInteger.Parse("500000000000000000"), Units.FromBytes(fields[4]));
        Assert.Equal(Recipient.ToLowerInvariant(), "0x" + Hex.Encode(fields[3]));
        Assert.Equal(Sender, Recover(fields, chainId: 1), ignoreCase: true);

        var record = Assert.Single(new TransactionStore(storage).ReadAll());
        Assert.Equal(hash, record.Hash);
        Assert.Equal(("app", "0.5", "1"), (record.Source, record.Amount, record.ChainId));
    }

    private static string Broadcast(List<string> broadcast, string raw)
    {
        broadcast.Add(raw);
        // The returned hash is Keccak-256 of the raw signed bytes, which the saved record must
        // match.
        return Hex.Encode0x(Hashes.Keccak256(Hex.Decode0x(raw)));
    }

    /// <summary>Sender of an EIP-155 legacy transaction: recovered from v, r, s over the signing payload.</summary>
    private static string Recover(List<byte[]> fields, int chainId)
    {
        // EIP-155 signs the first six fields followed by chainId, 0 and 0.
        RlpItem[] payload = [.. fields.Take(6).Select(Rlp.Bytes), Rlp.Uint(chainId), Rlp.Bytes([]), Rlp.Bytes([])];
        var digest = Hashes.Keccak256(Rlp.List(payload).Encode());
        // EIP-155 sets v = recoveryId + 35 + 2·chainId; on chain 1, v of 37 or 38 gives 0 or 1.
        var recoveryId = (int)(Units.FromBytes(fields[6]) - 35 - 2 * chainId);
        var compact = new byte[64];
        // RLP drops leading zero bytes from r and s, so each is right-aligned in its 32-byte half.
        fields[7].CopyTo(compact, 32 - fields[7].Length);
        fields[8].CopyTo(compact, 64 - fields[8].Length);
        Assert.True(SecpRecoverableECDSASignature.TryCreateFromCompact(compact, recoveryId, out var signature));
        Assert.True(ECPubKey.TryRecover(Context.Instance, signature!, digest, out var publicKey));
        // The address is the last 20 bytes of Keccak-256 over the uncompressed key without its
        // 0x04 prefix.
        return "0x" + Hex.Encode(Hashes.Keccak256(publicKey!.ToBytes(false)[1..])[12..]);
    }

    /// <summary>The byte-string items of a top-level RLP list (enough for a legacy transaction).</summary>
    private static List<byte[]> RlpList(byte[] data)
    {
        // Only handles a flat list of byte strings; nested lists are not walked.
        var pos = 0;
        var end = ReadHeader(data, ref pos);
        // The header gives the payload length, so the end is counted from just past the header.
        end += pos;
        var items = new List<byte[]>();
        while (pos < end)
        {
            var length = ReadHeader(data, ref pos);
            items.Add(data[pos..(pos + length)]);
            pos += length;
        }
        return items;
    }

    private static int ReadHeader(byte[] data, ref int pos)
    {
        int prefix = data[pos];
        // A single byte below 0x80 is its own encoding: length 1 and pos is not moved, so the byte
        // itself becomes the item.
        if (prefix < 0x80) return 1;
        pos++;
        // A short string holds prefix − 0x80 bytes, e.g. 0x94 holds 20, the size of an address.
        if (prefix <= 0xb7) return prefix - 0x80;
        if (prefix is >= 0xc0 and <= 0xf7) return prefix - 0xc0;
        // Long forms are followed by prefix − 0xb7 (string) or prefix − 0xf7 (list) big-endian
        // length bytes, e.g. 0xf8 has one.
        var size = prefix < 0xc0 ? prefix - 0xb7 : prefix - 0xf7;
        var length = 0;
        for (var i = 0; i < size; i++) length = (length << 8) | data[pos++];
        return length;
    }
}
