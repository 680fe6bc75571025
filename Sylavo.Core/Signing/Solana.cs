namespace Sylavo.Core.Signing;

using System.Buffers.Binary;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;
using Sylavo.Core.Keys;

/// <summary>Solana Ed25519 signing with the correct compact-u16 wire encoding.</summary>
public static class Solana
{
    /// <summary>32 zero bytes — the SystemProgram id.</summary>
    public static readonly byte[] SystemProgram = new byte[32];

    /// <summary>SPL Token program id.</summary>
    public static readonly byte[] TokenProgram = Base58.Decode("TokenkegQfeZyiNwAJbNbGKPFXCWuBvf9Ss623VQ5DA");

    /// <summary>Associated Token Account program id.</summary>
    public static readonly byte[] AssociatedTokenProgram = Base58.Decode("ATokenGPvbdGVxr1b2hvZbsiqW5xWH25efTNsLJA8knL");

    /// <summary>Adds <paramref name="meta" /> in place, merging signer/writable with any equal key already added.</summary>
    private static void AddAccountMeta(AccountMeta meta, ref CompileState state)
    {
        // Keys are compared by content, because the same key can arrive in different array
        // instances.
        var index = state.Metas.FindIndex(existing => meta.PublicKey.AsSpan().SequenceEqual(existing.PublicKey));
        if (index >= 0)
        {
            // Merging ORs the flags, so a key that is a signer or writable in any instruction is a
            // signer or writable in the message. For example, a read-only use plus a writable use
            // gives one writable entry.
            state.Metas[index] = new AccountMeta(
                meta.PublicKey,
                state.Metas[index].IsSigner || meta.IsSigner,
                state.Metas[index].IsWritable || meta.IsWritable);
        }
        else
        {
            state.Metas.Add(meta);
        }
    }

    /// <summary>Rank used to order accounts: signer+writable 0, signer read-only 1, other writable 2, other read-only 3.</summary>
    internal static int AccountMetaRank(AccountMeta meta) =>
        (meta.IsSigner ? 0 : 2) + (meta.IsWritable ? 0 : 1);

    /// <summary>Index of <paramref name="key"/> in the key table, or -1 when it isn't there (so it drops to the default 255 index byte).</summary>
    private static int FindKeyIndex(byte[] key, ref CompileState state) =>
        state.Keys.FindIndex(existing => key.AsSpan().SequenceEqual(existing));

    /// <summary>Ordinal comparison of the lower-cased strings; on a tie, lower-case comes before upper-case at the first differing character.</summary>
    internal static bool LocaleOrder(string a, string b)
    {
        var aLower = a.ToLowerInvariant();
        var bLower = b.ToLowerInvariant();
        // Case-insensitive order decides first. For example, "ab" sorts before "B".
        if (aLower != bLower)
        {
            return string.CompareOrdinal(aLower, bLower) < 0;
        }
        // This is reached only when the strings differ in case alone, so they have equal length
        // and the loop always finds a differing character.
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            if (a[i] != b[i])
            {
                return char.IsLower(a[i]);
            }
        }
        return false;
    }

    /// <summary>Signs the UTF-8 bytes of <paramref name="message" /> with <paramref name="privateKey" /> (base58, 64-byte keypair) and returns the base58 signature.</summary>
    public static string SignMessage(string message, string privateKey) =>
        Base58.Encode(Ed25519Sign(SigningSeed(privateKey), Encoding.UTF8.GetBytes(message)));

    /// <summary>True when <paramref name="signature" /> is a valid Ed25519 signature of <paramref name="message" /> by <paramref name="publicKey" />.</summary>
    public static bool Verify(ReadOnlySpan<byte> signature, ReadOnlySpan<byte> message, string publicKey)
    {
        // A malformed key or a signature of the wrong length returns false rather than throwing.
        if (signature.Length != 64 || Base58.Decode(publicKey) is not { Length: 32 } key)
        {
            return false;
        }

        return Ed25519.Verify(signature.ToArray(), 0, key, 0, message.ToArray(), 0, message.Length);
    }

    /// <summary>A SOL transfer instruction (System Program transfer = 2) of <paramref name="lamports" /> from <paramref name="from" /> to <paramref name="to" />.</summary>
    public static Instruction Transfer(byte[] from, byte[] to, ulong lamports)
    {
        // Bytes 1–3 stay zero, which completes the little-endian u32 instruction index of 2.
        var data = new byte[12]; // u32 instruction index (2, LE) + u64 lamports (LE)
        data[0] = 2; // transfer
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(4), lamports);
        return new Instruction(
            SystemProgram,
            [new AccountMeta(from, true, true), new AccountMeta(to, false, true)],
            data);
    }

    /// <summary>Compiles a legacy Solana transaction message: accounts ordered fee-payer, signer+writable, signer-read-only, writable, read-only; <paramref name="recentBlockhash" /> is the base58 blockhash.</summary>
    public static byte[] CompileMessage(
        byte[] feePayer,
        string recentBlockhash,
        IReadOnlyList<Instruction> instructions)
    {
        var blockhash = Base58.Decode(recentBlockhash);
        // The blockhash is copied into the message as exactly 32 raw bytes, so any other length is
        // rejected before any output is built.
        if (blockhash is null || blockhash.Length != 32)
        {
            throw new FormatException("invalid blockhash");
        }

        var state = new CompileState { Metas = [new AccountMeta(feePayer, true, true)]};
        foreach (var instruction in instructions)
        {
            foreach (var account in instruction.Accounts)
            {
                AddAccountMeta(account, ref state);
            }

            // The program id is added as a read-only non-signer after the instruction's accounts,
            // so if the same key already appears as an account it keeps that account's stronger
            // flags.
            AddAccountMeta(new AccountMeta(instruction.ProgramId, false, false), ref state);
        }

        // The fee payer was seeded at index 0 and AddAccountMeta merges duplicates in place, so it
        // stays first even when an instruction names it again; only the remaining accounts get
        // sorted.
        var feePayerMeta = state.Metas[0];
        var rest = state.Metas.Skip(1).ToList();

        rest.Sort(
            (a, b) =>
            {
                // Rank groups accounts in the order the header counts assume: signers before
                // non-signers, and writable before read-only within each group.
                var rankOrder = AccountMetaRank(a).CompareTo(AccountMetaRank(b));
                if (rankOrder != 0)
                {
                    return rankOrder;
                }

                // Within a rank, ties are broken by the base58 text of the key, not by the raw
                // bytes, so the key order is fixed for a given set of accounts.
                var aKey = Base58.Encode(a.PublicKey);
                var bKey = Base58.Encode(b.PublicKey);
                if (LocaleOrder(aKey, bKey))
                {
                    return -1;
                }

                // Keys were merged, so two entries only tie when their keys are equal; returning 0
                // there cannot leave the order undecided.
                return LocaleOrder(bKey, aKey) ? 1 : 0;
            });

        var sorted = new List<AccountMeta> { feePayerMeta };
        sorted.AddRange(rest);

        // Indices written below point into this list, so it must be built after sorting and must
        // not be reordered afterwards.
        state.Keys = sorted.Select(static m => m.PublicKey).ToList();

        // The three header bytes are the number of signers, the read-only signers and the
        // read-only non-signers. A client can derive every account's role from these counts only
        // because of the rank ordering above.
        var message = new List<byte>
        {
            (byte)sorted.Count(m => m.IsSigner),
            (byte)sorted.Count(m => m.IsSigner && !m.IsWritable),
            (byte)sorted.Count(static m => !m.IsSigner && !m.IsWritable)
        };
        message.AddRange(ShortVec(state.Keys.Count));
        foreach (var key in state.Keys)
        {
            message.AddRange(key);
        }

        message.AddRange(blockhash);
        message.AddRange(ShortVec(instructions.Count));
        foreach (var instruction in instructions)
        {
            message.Add((byte)FindKeyIndex(instruction.ProgramId, ref state));
            message.AddRange(ShortVec(instruction.Accounts.Count));
            foreach (var account in instruction.Accounts)
            {
                message.Add((byte)FindKeyIndex(account.PublicKey, ref state));
            }
            message.AddRange(ShortVec(instruction.Data.Length));
            message.AddRange(instruction.Data);
        }

        return message.ToArray();
    }

    /// <summary>Signs a compiled message with <paramref name="privateKey" /> and wraps it with its signature.</summary>
    public static SignedTransaction Sign(byte[] message, string privateKey) =>
        new(message, Ed25519Sign(SigningSeed(privateKey), message));

    /// <summary>Solana compact-u16: little-endian base-128, high bit set means another byte follows.</summary>
    internal static byte[] ShortVec(int value)
    {
        var output = new List<byte>();
        var remaining = value;
        do
        {
            // Each byte carries 7 value bits. For example, 300 encodes as 0xAC 0x02, while 0 still
            // emits a single 0x00 byte because of the do-while.
            var lowByte = (byte)(remaining & 0x7f);
            remaining >>= 7;
            if (remaining > 0)
            {
                lowByte |= 0x80;
            }
            output.Add(lowByte);
        }
        while (remaining > 0);
        return output.ToArray();
    }

    private static byte[] SigningSeed(string privateKey)
    {
        // Whitespace around a pasted key is trimmed before decoding; the decoded key must be the
        // 64-byte keypair form.
        var key = Base58.Decode(privateKey.Trim());
        if (key is not { Length: 64 })
        {
            throw new InvalidKeyException("invalid Solana private key");
        }
        // Ed25519 signs from the 32-byte seed; the trailing public-key half is not used here.
        return key[..32]; // keypair = 32-byte seed ‖ 32-byte public key
    }

    /// <summary>Finds the first sha256 seed hash, scanning bump downward, whose result is off the Ed25519 curve.</summary>
    public static (byte[] Address, byte Bump)? FindProgramAddress(
        IReadOnlyList<byte[]> seeds,
        byte[] programId)
    {
        // The bump starts at 255 and counts down, so the first off-curve hash gives the canonical
        // bump. The result is null only if all 256 candidates land on the curve.
        for (var bump = 255; bump >= 0; bump--)
        {
            var preimage = new List<byte>();
            // Seeds are concatenated with no length prefixes, followed by the bump byte, the
            // program id and the fixed marker. Changing this order changes every derived address.
            preimage.AddRange(seeds.SelectMany(seed => seed));
            preimage.Add((byte)bump);
            preimage.AddRange(programId);
            preimage.AddRange("ProgramDerivedAddress"u8);
            var candidate = Hashes.Sha256(preimage.ToArray());
            // A valid program address must have no private key, so any hash that decodes to a
            // curve point is rejected.
            if (!Ed25519Curve.IsOnCurve(candidate))
            {
                return (candidate, (byte)bump);
            }
        }
        return null;
    }

    private static byte[] Ed25519Sign(byte[] seed, byte[] message)
    {
        var signature = new byte[64];
        Ed25519.Sign(seed, 0, message, 0, message.Length, signature, 0);
        return signature;
    }

    /// <summary>PDA of the Associated Token Account for (<paramref name="owner" />, <paramref name="mint" />): seeds owner ‖ token program ‖ mint under the ATA program.</summary>
    public static byte[] AssociatedTokenAddress(byte[] mint, byte[] owner) =>
        FindProgramAddress([owner, TokenProgram, mint], AssociatedTokenProgram)!.Value.Address;

    /// <summary>Creates <paramref name="owner" />'s associated token account for <paramref name="mint" />, paid for by <paramref name="payer" />.</summary>
    public static Instruction CreateAssociatedTokenAccount(byte[] payer, byte[] associatedToken, byte[] owner, byte[] mint) =>
        new(
            AssociatedTokenProgram,
            [new AccountMeta(payer, true, true), new AccountMeta(associatedToken, false, true),
            new AccountMeta(owner, false, false), new AccountMeta(mint, false, false), new AccountMeta(SystemProgram, false, false),
            new AccountMeta(TokenProgram, false, false)],
            []);

    /// <summary>SPL token Transfer (instruction tag 3) of <paramref name="amount" /> base units from the <paramref name="source" /> token account to <paramref name="destination" />, signed by its <paramref name="owner" />.</summary>
    public static Instruction TokenTransfer(byte[] source, byte[] destination, byte[] owner, ulong amount)
    {
        // Unlike the system transfer, the token instruction tag is a single byte, so the amount
        // starts at offset 1.
        var data = new byte[9]; // tag 3 + u64 LE amount
        data[0] = 3;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(1), amount);
        return new Instruction(
            TokenProgram,
            [new AccountMeta(source, false, true), new AccountMeta(destination, false, true), new AccountMeta(owner, true, false)],
            data);
    }

    /// <summary>One instruction in a <see cref="Solana.CompileMessage" />: the program id, the accounts it touches, and its data blob.</summary>
    /// <param name="ProgramId">32-byte program account id to invoke.</param>
    /// <param name="Accounts">Accounts touched by the instruction, in invocation order.</param>
    /// <param name="Data">Opaque instruction data.</param>
    public sealed record Instruction(byte[] ProgramId, IReadOnlyList<AccountMeta> Accounts, byte[] Data);

    /// <summary>One account referenced by a message: its public key and whether it signs and/or is writable.</summary>
    /// <param name="PublicKey">32-byte account public key.</param>
    /// <param name="IsSigner">Whether this account signs the transaction.</param>
    /// <param name="IsWritable">Whether this account is writable.</param>
    public sealed record AccountMeta(byte[] PublicKey, bool IsSigner, bool IsWritable);

    /// <summary>A signed legacy transaction: its compiled message plus an Ed25519 fee-payer signature.</summary>
    /// <param name="Message">Compiled message bytes.</param>
    /// <param name="Signature">64-byte Ed25519 signature of the message.</param>
    public sealed record SignedTransaction(byte[] Message, byte[] Signature)
    {
        /// <summary>Wire bytes: the compact-u16 signature count (1), the signature, then the message.</summary>
        public byte[] Serialized
        {
            get
            {
                // There is only ever one signature, so the count prefix is the single byte 0x01
                // and the total size is 1 + 64 + the message length.
                var count = ShortVec(1);
                var signature = this.Signature;
                var message = Message;
                var output = new byte[count.Length + signature.Length + message.Length];
                var offset = 0;
                ReadOnlySpan<byte> countSpan = count;
                countSpan.CopyTo(output.AsSpan(offset, countSpan.Length));
                offset += countSpan.Length;
                ReadOnlySpan<byte> signatureSpan = signature;
                signatureSpan.CopyTo(output.AsSpan(offset, signatureSpan.Length));
                offset += signatureSpan.Length;
                ReadOnlySpan<byte> messageSpan = message;
                messageSpan.CopyTo(output.AsSpan(offset, messageSpan.Length));
                offset += messageSpan.Length;
                return output;
            }
        }

        /// <summary>Base58 transaction id: the first signature is what every node keys the transaction by.</summary>
        public string Id => Base58.Encode(Signature);
    }

    private struct CompileState
    {
        public List<AccountMeta> Metas;
        public List<byte[]> Keys;
    }
}
