namespace Sylavo.Core.Crypto;

/// <summary>secp256k1 signing over NBitcoin.Secp256k1: RFC 6979 nonces, low-s signatures.</summary>
public static class Secp256k1
{
    public sealed record RecoverableSignature(byte[] R, byte[] S, int RecoveryId);

    public static RecoverableSignature SignRecoverable(byte[] hash32, ReadOnlySpan<byte> privateKey)
    {
        using var key = PrivateKey(privateKey);
        if (!key.TrySignRecoverable(hash32, out var signature) || signature is null)
        {
            throw new InvalidOperationException("secp256k1 signing failed");
        }
        var compact = new byte[64];
        signature.WriteToSpanCompact(compact, out var recoveryId);
        return new RecoverableSignature(compact[..32], compact[32..], recoveryId);
    }

    /// <summary>64-byte compact r ‖ s.</summary>
    public static byte[] Sign(byte[] hash32, ReadOnlySpan<byte> privateKey)
    {
        using var key = PrivateKey(privateKey);
        var compact = new byte[64];
        key.SignECDSARFC6979(hash32).WriteCompactToSpan(compact);
        return compact;
    }

    public static byte[] PublicKey(ReadOnlySpan<byte> privateKey, bool compressed)
    {
        using var key = PrivateKey(privateKey);
        return key.CreatePubKey().ToBytes(compressed);
    }

    private static NBitcoin.Secp256k1.ECPrivKey PrivateKey(ReadOnlySpan<byte> privateKey) =>
        privateKey.Length == 32 && NBitcoin.Secp256k1.ECPrivKey.TryCreate(privateKey, out var key) && key is not null
            ? key
            : throw new ArgumentException("invalid secp256k1 private key");
}
