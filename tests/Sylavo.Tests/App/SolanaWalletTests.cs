using System.Buffers.Binary;
using System.IO;
using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Sylavo.Core.Codecs;
using Sylavo.Core.Keys;
using Sylavo.Core.Signing;
using Xunit;

namespace Sylavo.Tests.App;

/// <summary>NON-EVM accounts: the wallet home and Send go over the Solana RPC.</summary>
public class SolanaWalletTests
{
    /// <summary>
    /// Sender and recipient come from the same phrase at indices 0 and 1.
    /// </summary>
    private static readonly SolanaAccount Sender = Accounts.Solana("test test test test test test test test test test test junk", 0);
    private static readonly SolanaAccount Recipient = Accounts.Solana("test test test test test test test test test test test junk", 1);

    private static AppStorage NewStorage() =>
        AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-test-" + Guid.NewGuid().ToString("N")));

    [Fact]
    public async Task HomeShowsTheSolBalanceOfTheAccount()
    {
        using var rpc = new LoopbackRpc((method, args) => method == "getBalance" && args[0]!.GetValue<string>() == Sender.PublicKey
            ? new JsonObject { ["value"] = 1_500_000_000 }
            : throw new InvalidOperationException("unexpected RPC " + method));
        var chain = ChainRegistry.Solana with { Rpc = rpc.Url };

        var tokens = await new TokenService(NewStorage(), chain, Sender.PublicKey).ListTokenAsync();

        var sol = Assert.Single(tokens);
        Assert.True(sol.IsNative);
        Assert.Equal(("SOL", 1.5), (sol.Symbol, sol.Balance));
    }

    [Fact]
    public async Task SendSignsAndSubmitsASolTransfer()
    {
        var submitted = new List<byte[]>();
        using var rpc = new LoopbackRpc((method, args) => method switch
        {
            "getLatestBlockhash" => new JsonObject
            {
                ["value"] = new JsonObject { ["blockhash"] = Base58.Encode(new byte[32]), ["lastValidBlockHeight"] = 100 },
            },
            "sendTransaction" => Submit(submitted, args[0]!.GetValue<string>()),
            "getSignatureStatuses" => new JsonObject
            {
                ["value"] = new JsonArray(new JsonObject { ["confirmationStatus"] = "confirmed", ["err"] = null }),
            },
            var other => throw new InvalidOperationException("unexpected RPC " + other),
        });
        var storage = NewStorage();
        var chain = ChainRegistry.Solana with { Rpc = rpc.Url };
        var sol = new Token { Symbol = "SOL", Name = "Solana", Decimals = 9, IsNative = true };

        var signature = await new SendService(storage, chain, Sender.PublicKey).SendAsync(sol, Recipient.PublicKey, "0.25", Sender.PrivateKey);

        var wire = Assert.Single(submitted);
        // Wire layout: one byte for the signature count, the 64-byte signature, then the signed
        // message.
        var message = wire[65..];
        Assert.True(Solana.Verify(wire[1..65], message, Sender.PublicKey));
        // The transfer amount is the message's last 8 bytes, little-endian: 0.25 SOL at 9 decimals
        // is 250_000_000 lamports.
        Assert.Equal(250_000_000UL, BinaryPrimitives.ReadUInt64LittleEndian(message.AsSpan(message.Length - 8)));
        var record = Assert.Single(new TransactionStore(storage).ReadAll());
        Assert.Equal((signature, "NON-EVM", "0.25"), (record.Hash, record.NetworkType, record.Amount));
    }

    private static string Submit(List<byte[]> submitted, string base64)
    {
        var wire = Convert.FromBase64String(base64);
        submitted.Add(wire);
        // Replies with the base58 signature, which SendAsync must return and record as the hash.
        return Base58.Encode(wire.AsSpan(1, 64));
    }
}
