using System.Net.Http;
using System.Text.Json.Nodes;
using Sylavo.Core.Codecs;
using Sylavo.Core.Keys;
using Sylavo.Core.Signing;
using static Sylavo.Core.Signing.Solana;

namespace Sylavo.Core.Network;

/// <summary>A Solana cluster over JSON-RPC. Nothing here holds a key.</summary>
public sealed class SolanaClient(Uri rpcUrl, string commitment = "confirmed", HttpClient? http = null)
{
    /// <summary>The recent blockhash a transaction is valid against, and the height past which it no longer is. Together
    /// they are the whole of "is my transaction stale" — once the block height passes it, re-sign.</summary>
    public sealed record Blockhash(string Hash, ulong LastValidBlockHeight);

    /// <summary>An SPL balance in the two forms the chain reports it: raw base units, and the same amount scaled by the
    /// token's decimals as a decimal string, which is what a user reads.</summary>
    public sealed record TokenAmount(string Amount, int Decimals, string UiAmountString);

    public JsonRpcClient Rpc { get; } = new(rpcUrl, http);

    public string Commitment { get; } = commitment;

    /// <summary>The config object most calls take: the given entries, then this client's commitment.</summary>
    private JsonObject Config(params (string Key, JsonNode? Value)[] extra)
    {
        JsonObject config = [];
        foreach ((string key, JsonNode? value) in extra)
            config[key] = value;
        // This is set after the extra entries, so a "commitment" passed in extra is always
        // overwritten.
        config["commitment"] = Commitment;
        return config;
    }

    /// <summary>Lamports held by an address — the native balance, not a token balance.</summary>
    public async Task<ulong> BalanceAsync(string publicKey, CancellationToken ct = default)
    {
        JsonNode? response = await Rpc.CallAsync("getBalance", [publicKey, Config()], ct).ConfigureAwait(false);
        return JsonRead.UInt64(response?["value"]) ?? throw RpcException.BadResponse("getBalance");
    }

    /// <summary>The blockhash a transaction signs against, and the height past which that signature is useless.</summary>
    public async Task<Blockhash> LatestBlockhashAsync(CancellationToken ct = default)
    {
        JsonNode? response = await Rpc.CallAsync("getLatestBlockhash", [Config()], ct).ConfigureAwait(false);
        string? hash = JsonRead.String(response?["value"]?["blockhash"]);
        ulong? height = JsonRead.UInt64(response?["value"]?["lastValidBlockHeight"]);
        return hash is not null && height is not null
            ? new Blockhash(hash, height.Value)
            : throw RpcException.BadResponse("getLatestBlockhash");
    }

    /// <summary>Whether an account exists at all — the question an ATA creation asks first, because transferring to a
    /// token account that was never created is a failed transaction, not a no-op.</summary>
    public async Task<bool> AccountExistsAsync(string publicKey, CancellationToken ct = default)
    {
        JsonNode? response = await Rpc.CallAsync("getAccountInfo", [publicKey, Config(("encoding", "base64"))], ct)
            .ConfigureAwait(false);
        // Any account at the address counts, whatever its owner or data; the encoding only keeps
        // the response shape fixed.
        return response?["value"] is not null;
    }

    /// <summary>An SPL balance for one token account.</summary>
    public async Task<TokenAmount> TokenAccountBalanceAsync(string tokenAccount, CancellationToken ct = default)
    {
        JsonNode? response = await Rpc
            .CallAsync("getTokenAccountBalance", [tokenAccount, Config()], ct)
            .ConfigureAwait(false);
        JsonNode? value = response?["value"];
        string? amount = JsonRead.String(value?["amount"]);
        int? decimals = JsonRead.Int(value?["decimals"]);
        return amount is not null && decimals is not null
            ? new TokenAmount(amount, decimals.Value, JsonRead.String(value?["uiAmountString"]) ?? amount)
            : throw RpcException.BadResponse("getTokenAccountBalance");
    }

    /// <summary>A mint's decimals. Needed to send a token, because the wire takes a raw amount and a human types a scaled
    /// one; guessing 6 or 9 would move the wrong amount, so it is asked for, and if the account is not a mint, said so.</summary>
    public async Task<int> MintDecimalsAsync(string mint, CancellationToken ct = default)
    {
        JsonNode? response = await Rpc.CallAsync(
                "getAccountInfo",
                [mint, Config(("encoding", "jsonParsed"))],
                ct)
            .ConfigureAwait(false);

        // `jsonParsed` has the RPC node decode the mint layout, so the caller never has to parse it by hand.
        return JsonRead.Int(response?["value"]?["data"]?["parsed"]?["info"]?["decimals"])
            ?? throw RpcException.BadResponse($"not a token mint: {mint}");
    }

    /// <summary>The fee a transaction would be charged, read from the node for this exact message; <c>null</c> when the
    /// node returns no value.</summary>
    public async Task<ulong?> FeeForMessageAsync(byte[] message, CancellationToken ct = default)
    {
        JsonNode? response = await Rpc.CallAsync(
                "getFeeForMessage",
                [Convert.ToBase64String(message), Config()],
                ct)
            .ConfigureAwait(false);

        // A null here means the node returned no value, for example when it no longer recognises
        // the blockhash. This is passed through to the caller and is not treated as a zero fee.
        return JsonRead.UInt64(response?["value"]);
    }

    /// <summary>Submits a signed transaction and returns immediately with its signature. This returns before the chain
    /// has confirmed it — that is what <see cref="ConfirmAsync"/> is for, and a caller who shows "sent" without it is
    /// showing a fee as a success.</summary>
    public async Task<string> SendAsync(SignedTransaction transaction, CancellationToken ct = default)
    {
        // preflightCommitment sets the state the node simulates against before it forwards the
        // transaction; it does not change what confirmation waits for.
        JsonObject config = new() { ["encoding"] = "base64", ["preflightCommitment"] = Commitment };
        JsonNode? response = await Rpc
            .CallAsync("sendTransaction", [Convert.ToBase64String(transaction.Serialized), config], ct)
            .ConfigureAwait(false);
        return JsonRead.String(response) ?? throw RpcException.BadResponse("sendTransaction");
    }

    /// <summary>
    /// Waits until the chain confirms a transaction, fails one, or passes its expiry — whichever happens first.
    /// <para>
    /// The expiry is the non-obvious half. A transaction is only accepted while its blockhash is recent, so a poll that
    /// never saw the status <i>and</i> never saw the height pass would hang on a signature the validators already
    /// discarded; checking both every round is what bounds it.
    /// </para>
    /// </summary>
    public async Task ConfirmAsync(
        string signature,
        ulong lastValidBlockHeight,
        TimeSpan? interval = null,
        CancellationToken ct = default)
    {
        while (true)
        {
            // No commitment is passed here, so the status reflects the node's own view; the
            // comparison below does the filtering.
            JsonNode? statuses = await Rpc
                .CallAsync("getSignatureStatuses", [new JsonArray(signature)], ct)
                .ConfigureAwait(false);

            // An unknown signature comes back as a null entry, not an object, so it falls through
            // to the height check and the loop polls again.
            if (statuses?["value"] is JsonArray { Count: > 0 } values && values[0] is JsonObject found)
            {
                // `err` is set when the transaction landed but failed. That still costs a fee, so it is an error the
                // caller must see rather than a quiet non-event.
                JsonNode? error = found["err"];
                if (error is not null)
                    throw RpcException.BadResponse($"transaction failed: {error.ToJsonString()}");

                string? status = JsonRead.String(found["confirmationStatus"]);
                // A node may report a stronger status than the one asked for. "finalized" always
                // satisfies the wait, and so does an exact match with this client's commitment.
                // With commitment "processed", a "confirmed" status matches neither and the loop
                // keeps waiting until it sees "finalized".
                if (status == Commitment || status == "finalized")
                    return;
            }

            ulong height = JsonRead.UInt64(
                    await Rpc.CallAsync("getBlockHeight", [Config()], ct).ConfigureAwait(false))
                ?? 0UL;
            // Only a height strictly above lastValidBlockHeight counts as expired; at exactly that
            // height the blockhash is still accepted. A missing height reads as 0, which never
            // exceeds the limit, so a bad height response just costs another round.
            if (height > lastValidBlockHeight)
                throw RpcException.BadResponse($"transaction {signature} expired before confirmation");

            // The delay uses the caller's token, so cancelling stops the wait between polls as
            // well as during a call. The chain may still land the transaction after that.
            await Task.Delay(interval ?? TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Builds, signs, sends, and waits out a native SOL transfer in one call.</summary>
    /// <returns>The transaction's wire signature — the value explorers index by.</returns>
    public async Task<string> SendSolAsync(string privateKey, string to, ulong lamports, CancellationToken ct = default)
    {
        byte[] from = Base58.Decode(Accounts.SolanaFromPrivateKey(privateKey).PublicKey);
        // Trim is applied to the recipient before decoding. The length check then rejects anything
        // that does not decode to exactly 32 bytes, which is the size of a public key.
        byte[] destination = Base58.Decode(to.Trim());
        if (destination is not { Length: 32 })
            throw new FormatException($"invalid public key: {to}");

        // A lamports value of zero is passed through unchanged; nothing here rejects it.
        return await SendInstructionsAsync([Solana.Transfer(from, destination, lamports)], from, privateKey, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds, signs, sends, and waits out a token transfer.
    /// <para>
    /// A token does not move between wallets — it moves between <b>token accounts</b>, one per <i>(owner, mint)</i>. A
    /// recipient who has never held the token has no such account, and the transfer has nowhere to land. The sender
    /// creates it, because the sender is the one funding this transaction anyway, and the recipient is not.
    /// </para>
    /// </summary>
    public async Task<string> SendTokenAsync(
        string privateKey,
        string mint,
        string to,
        ulong amount,
        CancellationToken ct = default)
    {
        byte[] owner = Base58.Decode(Accounts.SolanaFromPrivateKey(privateKey).PublicKey);
        byte[] receiver = Base58.Decode(to.Trim());
        if (receiver is not { Length: 32 })
            throw new FormatException($"invalid public key: {to}");
        byte[] mintKey = Base58.Decode(mint.Trim());
        if (mintKey is not { Length: 32 })
            throw new FormatException($"invalid mint: {mint}");

        // Both addresses are derived rather than looked up, so the source is always the owner's
        // associated account for this mint. A balance the owner holds in any other token account
        // is never used.
        byte[] source = Solana.AssociatedTokenAddress(mintKey, owner);
        byte[] destination = Solana.AssociatedTokenAddress(mintKey, receiver);

        List<Instruction> instructions = [];

        // Only create the recipient's token account when it is not there yet; ask the chain first.
        string receiverTokenAccount = Base58.Encode(destination);
        // Checking first and then adding the create instruction is not atomic. If someone else
        // creates the account in between, the create instruction fails and takes the whole
        // transaction with it.
        if (!await AccountExistsAsync(receiverTokenAccount, ct).ConfigureAwait(false))
            instructions.Add(Solana.CreateAssociatedTokenAccount(owner, destination, receiver, mintKey));

        instructions.Add(Solana.TokenTransfer(source, destination, owner, amount));

        return await SendInstructionsAsync(instructions, owner, privateKey, ct).ConfigureAwait(false);
    }

    /// <summary>Fetches the blockhash, compiles, signs, sends, and waits out one transaction. The parts of
    /// every send that are not specific to what the transaction transfers.</summary>
    private async Task<string> SendInstructionsAsync(
        IReadOnlyList<Instruction> instructions,
        byte[] payer,
        string privateKey,
        CancellationToken ct)
    {
        // The expiry passed to ConfirmAsync must come from the same blockhash the message is
        // compiled against. Fetching it twice could pair a message with the wrong expiry.
        Blockhash blockhash = await LatestBlockhashAsync(ct).ConfigureAwait(false);
        byte[] message = Solana.CompileMessage(payer, blockhash.Hash, instructions);

        // Once this returns, the transaction may land even if confirmation later throws.
        // Re-sending after an expiry error is only sound because by then the old blockhash can no
        // longer be accepted.
        string signature = await SendAsync(Solana.Sign(message, privateKey), ct).ConfigureAwait(false);
        await ConfirmAsync(signature, blockhash.LastValidBlockHeight, ct: ct).ConfigureAwait(false);
        return signature;
    }
}
