using System.Numerics;
using System.Text;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;
using Sylavo.Core.Keys;

namespace Sylavo.Core.Signing;

/// <summary>Ethereum signing: personal messages, legacy / EIP-1559 transactions, and ERC-20 calldata.</summary>
public static class Ethereum
{
    /// <summary>EIP-191 <c>personal_sign</c> digest: <c>keccak256("\x19Ethereum Signed Message:\n" + len(msg) + msg)</c>.</summary>
    public static byte[] PersonalMessageHash(ReadOnlySpan<byte> message)
    {
        // The length is the decimal byte count of the message, not its character count, so
        // non-ASCII text still yields the expected digest.
        byte[] prefix = Encoding.UTF8.GetBytes($"\u0019Ethereum Signed Message:\n{message.Length}");
        byte[] buf = new byte[prefix.Length + message.Length];
        prefix.CopyTo(buf);
        message.CopyTo(buf.AsSpan(prefix.Length));
        return Hashes.Keccak256(buf);
    }

    /// <summary>EIP-191 <c>personal_sign</c> over a UTF-8 message. Returns <c>0x</c>‑hex, 65 bytes
    /// (<c>r‖s</c> + Ethereum <c>v ∈ {27, 28}</c>).</summary>
    public static string SignMessage(string message, ReadOnlySpan<byte> privateKey)
    {
        Secp256k1.RecoverableSignature sig = Secp256k1.SignRecoverable(
            PersonalMessageHash(Encoding.UTF8.GetBytes(message)), privateKey);
        byte[] r = sig.R, s = sig.S;
        byte[] raw = new byte[1 + r.Length + s.Length];
        int p = 0;
        r.CopyTo(raw.AsSpan(p)); p += r.Length;
        s.CopyTo(raw.AsSpan(p)); p += s.Length;
        // personal_sign uses the pre-EIP-155 convention v = 27 + recoveryId, with no chain id.
        raw[p] = (byte)(27 + sig.RecoveryId);
        return Hex.Encode0x(raw);
    }

    /// <summary>Build and sign a transaction (EIP-155 replay protection via <see cref="Transaction.ChainId"/>).</summary>
    public static SignedTransaction Sign(Transaction tx, ReadOnlySpan<byte> privateKey)
    {
        byte[] to = AddressBytes(tx.To);
        byte[] raw;
        switch (tx.Fees)
        {
            case LegacyFees { GasPrice: var gasPrice }:
            {
                RlpItem[] unsigned =
                [
                    Rlp.Uint(tx.Nonce), Rlp.Uint(gasPrice), Rlp.Uint(tx.GasLimit),
                    Rlp.Bytes(to), Rlp.Uint(tx.Value), Rlp.Bytes(tx.Data),
                ];
                // EIP-155 signing payload: the six fields followed by chainId and two empty items,
                // so the hash commits to the chain and a signature cannot be replayed on another
                // chain id.
                RlpItem[] signPayload = [.. unsigned, Rlp.Uint(tx.ChainId), Rlp.Bytes([]), Rlp.Bytes([])];
                Secp256k1.RecoverableSignature sig = Secp256k1.SignRecoverable(Hashes.Keccak256(Rlp.List(signPayload).Encode()), privateKey);
                // EIP-155 v = recoveryId + 35 + 2·chainId; BigInteger keeps a large ulong chain id
                // from overflowing. For chain 1 and recovery id 0 this gives 37.
                BigInteger v = sig.RecoveryId + 35 + 2 * new BigInteger(tx.ChainId);
                // The broadcast list replaces the chainId and two empty items with v, r and s; r
                // and s go through Units.FromBytes so they are encoded as integers rather than as
                // fixed 32-byte strings.
                RlpItem[] fullPayload = [.. unsigned, Rlp.Uint(v), Rlp.Uint(Units.FromBytes(sig.R)), Rlp.Uint(Units.FromBytes(sig.S))];
                raw = Rlp.List(fullPayload).Encode();
                break;
            }
            case Eip1559Fees { MaxFeePerGas: var maxFee, MaxPriorityFeePerGas: var maxPriorityFee }:
            {
                const byte TypeEip1559 = 2;
                RlpItem[] unsigned =
                [
                    Rlp.Uint(tx.ChainId), Rlp.Uint(tx.Nonce), Rlp.Uint(maxPriorityFee), Rlp.Uint(maxFee),
                    Rlp.Uint(tx.GasLimit), Rlp.Bytes(to), Rlp.Uint(tx.Value), Rlp.Bytes(tx.Data), Rlp.List([]),
                ];
                byte[] signing = Rlp.List(unsigned).Encode();
                byte[] sigInput = new byte[1 + signing.Length];
                // Typed transactions hash the type byte followed by the RLP list, so the prefix
                // has to be part of the hashed input and not only of the output.
                sigInput[0] = TypeEip1559;
                signing.CopyTo(sigInput.AsSpan(1));
                Secp256k1.RecoverableSignature sig = Secp256k1.SignRecoverable(Hashes.Keccak256(sigInput), privateKey);
                // Type-2 transactions store the bare recovery id (0 or 1) as y-parity instead of
                // an EIP-155 v.
                RlpItem[] payload = [.. unsigned, Rlp.Uint(sig.RecoveryId), Rlp.Uint(Units.FromBytes(sig.R)), Rlp.Uint(Units.FromBytes(sig.S))];
                byte[] body = Rlp.List(payload).Encode();
                raw = new byte[1 + body.Length];
                raw[0] = TypeEip1559;
                body.CopyTo(raw.AsSpan(1));
                break;
            }
            default:
                throw new ArgumentException("unknown fee type", nameof(tx));
        }

        // The hash is taken over the full raw bytes, including the type prefix for type-2
        // transactions, which matches the hash the network reports.
        return new SignedTransaction(Hex.Encode0x(raw), Hex.Encode0x(Hashes.Keccak256(raw)));
    }

    /// <summary><c>approve(address,uint256)</c> calldata — the data for an ERC-20 allowance transfer
    /// (selector + left-padded spender + big-endian uint256 amount).</summary>
    public static byte[] Erc20ApproveData(string spender, BigInteger amount)
    {
        // ToWord returns null when the amount does not fit in a 32-byte word; that case is
        // rejected here rather than truncated.
        byte[] word = Units.ToWord(amount) ?? throw new ArgumentOutOfRangeException(nameof(amount));
        return
        [
            .. new byte[] { 0x09, 0x5e, 0xa7, 0xb3 },
            .. new byte[12],
            .. AddressBytes(spender),
            .. word,
        ];
    }

    /// <summary><c>transfer(address,uint256)</c> calldata — selector + left-padded recipient + big-endian uint256 amount.</summary>
    public static byte[] Erc20TransferData(string to, BigInteger amount)
    {
        byte[] word = Units.ToWord(amount) ?? throw new ArgumentOutOfRangeException(nameof(amount), "amount exceeds uint256");
        return
        [
            .. new byte[] { 0xa9, 0x05, 0x9c, 0xbb },
            .. new byte[12],
            .. AddressBytes(to),
            .. word,
        ];
    }

    /// <summary>Decode a (checksummed or plain) <c>0x</c> address into its 20 raw bytes.</summary>
    internal static byte[] AddressBytes(string address)
    {
        string stripped = Hex.Strip0x(address);
        // Only the length and the hex digits are checked; mixed-case checksums are accepted
        // without being verified.
        return stripped.Length == 40 && Hex.TryDecode(stripped, out byte[] ba)
            ? ba
            : throw new FormatException("invalid address: " + address);
    }

    /// <summary>Fee model for a transaction: pattern match on the concrete case
    /// (<see cref="LegacyFees"/> vs <see cref="Eip1559Fees"/>).</summary>
    public abstract record Fees;

    /// <summary>Pre-EIP-1559 fee model (a single gas price).</summary>
    public sealed record LegacyFees(BigInteger GasPrice) : Fees;

    /// <summary>EIP-1559 fee model (max fee + priority tip).</summary>
    public sealed record Eip1559Fees(BigInteger MaxFeePerGas, BigInteger MaxPriorityFeePerGas) : Fees;

    /// <summary>An unsigned transaction.</summary>
    public sealed record Transaction
    {
        public required ulong ChainId { get; init; }

        public required ulong Nonce { get; init; }

        public required BigInteger GasLimit { get; init; }

        public required string To { get; init; }

        public required BigInteger Value { get; init; }

        public byte[] Data { get; init; } = [];

        public required Fees Fees { get; init; }
    }

    /// <summary>A signed, ready-to-broadcast transaction: the raw 0x-hex bytes and their hash.</summary>
    public sealed record SignedTransaction(string Raw, string Hash);
}
