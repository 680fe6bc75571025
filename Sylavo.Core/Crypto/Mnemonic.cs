using NBitcoin;

namespace Sylavo.Core.Crypto;

/// <summary>BIP-39 recovery phrases: 12 English words.</summary>
public static class Mnemonic
{
    public static string Generate() => new NBitcoin.Mnemonic(Wordlist.English, WordCount.Twelve).ToString();

    /// <summary>Known words and a valid checksum; never throws.</summary>
    public static bool IsValid(string phrase)
    {
        try
        {
            return new NBitcoin.Mnemonic(phrase.Trim(), Wordlist.English).IsValidChecksum;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
