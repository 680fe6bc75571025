using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using NBitcoin;
using Sylavo.Core.Codecs;
using Sylavo.Core.Crypto;

namespace Sylavo.Core.Keys;

/// <summary>An EVM account; <see cref="ZalneviaAddress"/> is the same 20 bytes as lowercase hex without 0x.</summary>
public sealed record EvmAccount(string PrivateKey, string Address, string ZalneviaAddress);

/// <summary>A Solana account: base58 of the 64-byte keypair and of the 32-byte public key.</summary>
public sealed record SolanaAccount(string PrivateKey, string PublicKey);

/// <summary>Derives and checks the wallet's account keys.</summary>
public static class Accounts
{
    private static readonly BigInteger CurveOrder =
        BigInteger.Parse("0FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEBAAEDCE6AF48A03BBFD25E8CD0364141", System.Globalization.NumberStyles.HexNumber);

    /// <summary>BIP-44 m/44'/60'/0'/0/index from the recovery phrase.</summary>
    public static EvmAccount Evm(string mnemonic, int index)
    {
        var key = ParseMnemonic(mnemonic).DeriveExtKey().Derive(new KeyPath($"m/44'/60'/0'/0/{index}"));
        return Evm(key.PrivateKey.ToBytes());
    }

    public static EvmAccount Evm(byte[] privateKey)
    {
        var publicKey = Crypto.Secp256k1.PublicKey(privateKey, false);
        var address = Hashes.Keccak256(publicKey[1..])[12..];
        return new EvmAccount(Hex.Encode0x(privateKey), Checksum(Hex.Encode0x(address)), Hex.Encode(address));
    }

    /// <summary>A 0x-prefixed or bare 64-hex key in 1..n-1; throws on anything else.</summary>
    public static EvmAccount EvmFromHex(string privateKeyHex)
    {
        var hex = Hex.Strip0x(privateKeyHex.Trim());
        if (hex.Length != 64 || !Hex.TryDecode(hex, out var key))
        {
            throw new InvalidKeyException("private key must be 64 hex characters");
        }
        var value = new BigInteger(key, isUnsigned: true, isBigEndian: true);
        if (value.IsZero || value >= CurveOrder)
        {
            throw new InvalidKeyException("private key is out of range");
        }
        return Evm(key);
    }

    /// <summary>SLIP-0010 ed25519 m/44'/501'/index'/0' from the recovery phrase.</summary>
    public static SolanaAccount Solana(string mnemonic, int index)
    {
        var node = HMACSHA512.HashData("ed25519 seed"u8, ParseMnemonic(mnemonic).DeriveSeed());
        foreach (var segment in new uint[] { 44, 501, (uint)index, 0 })
        {
            var data = new byte[37];
            node.AsSpan(0, 32).CopyTo(data.AsSpan(1));
            var hardened = segment | 0x80000000u;
            data[33] = (byte)(hardened >> 24);
            data[34] = (byte)(hardened >> 16);
            data[35] = (byte)(hardened >> 8);
            data[36] = (byte)hardened;
            node = HMACSHA512.HashData(node.AsSpan(32), data);
        }
        return FromSeed(node[..32]);
    }

    /// <summary>Accepts a base58 32-byte seed or 64-byte keypair; returns the 64-byte keypair form.</summary>
    public static SolanaAccount SolanaFromPrivateKey(string base58)
    {
        var key = Base58.Decode(base58.Trim());
        if (key.Length is not (32 or 64))
        {
            throw new InvalidKeyException("invalid Solana private key");
        }
        var account = FromSeed(key[..32]);
        if (key.Length == 64 && account.PublicKey != Base58.Encode(key.AsSpan(32)))
        {
            throw new InvalidKeyException("Solana keypair's public key does not match its seed");
        }
        return account;
    }

    /// <summary>EIP-55 mixed-case form; throws on anything that is not a 20-byte hex address.</summary>
    public static string Checksum(string address)
    {
        var hex = Hex.Strip0x(address.Trim());
        if (hex.Length != 40 || !Hex.TryDecode(hex, out _))
        {
            throw new FormatException("not an address");
        }
        var lower = hex.ToLowerInvariant();
        var hash = Hex.Encode(Hashes.Keccak256(Encoding.ASCII.GetBytes(lower)));
        var result = new StringBuilder("0x", 42);
        for (var i = 0; i < 40; i++)
        {
            result.Append(hash[i] >= '8' ? char.ToUpperInvariant(lower[i]) : lower[i]);
        }
        return result.ToString();
    }

    private static NBitcoin.Mnemonic ParseMnemonic(string mnemonic) => new(mnemonic.Trim(), Wordlist.English);

    private static SolanaAccount FromSeed(byte[] seed)
    {
        var publicKey = new byte[32];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(seed, 0, publicKey, 0);
        return new SolanaAccount(Base58.Encode([.. seed, .. publicKey]), Base58.Encode(publicKey));
    }
}
