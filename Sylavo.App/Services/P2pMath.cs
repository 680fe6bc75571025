/*
 * Converts non-negative decimal strings to BigInteger fixed-point values scaled by 10^decimals,
 * and back again. It prices a trade leg in wei-scale xUSD using ceiling division, so rounding
 * always favours the recipient. It then folds the legs into one payment gross whose lowest six
 * digits carry a sequence tag. All money arithmetic stays in integers, and only FormatWei passes
 * through a double for display.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Sylavo.App.Services;

/// <summary>
/// P2P money arithmetic - BigInteger only.
/// </summary>
public static partial class P2pMath
{
    public const int PriceDecimals = 6;

    public const int AmountDecimals = 12;

    public const int WeiDecimals = 18;

    /// <summary>
    /// The lowest six digits of every payment gross hold sequence % 10^6, so the legs' sum is first
    /// rounded up to a multiple of this.
    /// </summary>
    public static readonly BigInteger PaymentTagModulus = BigInteger.Pow(10, 6);

    /// <summary>
    /// 10^18 is both the wei scale and an xUSD rate of exactly 1.0 once scaled with WeiDecimals.
    /// </summary>
    private static readonly BigInteger Wei = BigInteger.Pow(10, WeiDecimals);

    /// <summary>
    /// Accepts digits with an optional dot and optional fraction, so "5." passes with an empty
    /// fraction. A sign, a leading dot, an exponent or grouping fails.
    /// </summary>
    [GeneratedRegex(@"^(\d+)(?:\.(\d*))?$")]
    private static partial Regex Decimal();

    /// <summary>
    /// Scale a non-negative decimal to a BigInteger. Beyond the decimals, exact rejects any
    /// non-zero digit; otherwise extra digits are truncated.
    /// </summary>
    public static BigInteger ToScaled(string value, int decimals, bool exact = true)
    {
        var match = Decimal().Match(value.Trim());
        if (!match.Success) throw new System.FormatException($"not a non-negative decimal: \"{value}\"");
        var whole = match.Groups[1].Value;
        var frac = match.Groups[2].Success ? match.Groups[2].Value : "";
        if (frac.Length > decimals)
        {
            // ToScaled("1.2500", 2) drops the all-zero "00" and gives 125. ToScaled("1.255", 2)
            // throws when exact and gives 125 otherwise.
            if (exact && frac.Substring(decimals).Any(c => c >= '1' && c <= '9'))
                throw new System.FormatException($"\"{value}\" has more than {decimals} decimals");
            frac = frac.Substring(0, decimals);
        }

        // Whole and padded fraction are concatenated before parsing. For example, "0.5" at 6
        // decimals becomes "0" + "500000", which is 500000.
        return BigInteger.Parse(whole + frac.PadRight(decimals, '0'), CultureInfo.InvariantCulture);
    }

    public static string FromScaled(BigInteger value, int decimals)
    {
        if (value < 0) return "-" + FromScaled(-value, decimals);
        if (decimals == 0) return value.ToString(CultureInfo.InvariantCulture);
        // Padding to decimals + 1 keeps a digit before the point. For example, 5 at 6 decimals
        // becomes "0000005", then "0.000005".
        var digits = value.ToString(CultureInfo.InvariantCulture).PadLeft(decimals + 1, '0');
        return digits[..^decimals] + "." + digits[^decimals..];
    }

    /// <summary>Ceiling division (the on-chain roundUp).</summary>
    public static BigInteger CeilDiv(BigInteger numerator, BigInteger denominator)
    {
        if (numerator < 0 || denominator <= 0)
            throw new System.ArgumentException("ceilDiv needs numerator >= 0 and denominator > 0");
        var q = numerator / denominator;
        // For 7/2, q = 3 and 6 < 7, so the result is 4. For 6/2 it stays 3.
        return q * denominator < numerator ? q + 1 : q;
    }

    public sealed record LegAmounts(BigInteger GrossWei, BigInteger CommissionWei, BigInteger SellerCreditWei);

    /// <summary>
    /// price * amount * 10^18 / xUSD, rounded up (the recipient never underpays).
    /// </summary>
    public static LegAmounts LegOf(string priceUsd, string amountZALNEVIA, int commissionBps, string feePayer, string xusdUsdRate)
    {
        if (commissionBps < 0 || commissionBps > 10_000)
            throw new System.ArgumentException($"commissionBps must be 0..10000, got {commissionBps}");
        var bps = new BigInteger(commissionBps);
        var px = ToScaled(priceUsd, PriceDecimals);
        // The amount is the only input that is truncated; price and rate reject excess digits.
        var q = ToScaled(amountZALNEVIA, AmountDecimals, exact: false);
        var rate = ToScaled(xusdUsdRate, WeiDecimals);
        if (px <= 0 || rate <= 0) throw new System.ArgumentException("price and xUSD rate must be positive");

        // Price (10^6) times amount (10^12) is already 10^18-scaled. Price "2" and amount "3" give
        // 6e18, which is 6 xUSD at rate 1.
        var valueUsd = px * q;
        var valueWei = rate == Wei ? valueUsd : CeilDiv(valueUsd * Wei, rate);
        // The fee rounds up. For valueWei 999 at 25 bps, 24975 / 10000 gives 3.
        var fee = CeilDiv(valueWei * bps, 10_000);
        // Any feePayer other than exactly "BUYER" takes the seller branch, where the fee comes out
        // of the seller credit instead of being added to the gross.
        return feePayer == "BUYER"
            ? new LegAmounts(valueWei + fee, fee, valueWei)
            : new LegAmounts(valueWei, fee, valueWei - fee);
    }

    /// <summary>
    /// A payment gross is the ceiling of the legs' sum to the tag modulus, plus sequence % modulus.
    /// </summary>
    public static BigInteger PaymentGrossWei(IReadOnlyList<BigInteger> legGrossWei, BigInteger sequence)
    {
        if (legGrossWei.Count == 0) throw new System.ArgumentException("a payment needs at least one leg");
        var sum = legGrossWei.Aggregate(BigInteger.Zero, (BigInteger total, BigInteger leg) => total + leg);
        // For a sum of 1_500_000 and sequence 1_000_042, the result is 2_000_000 + 42 = 2_000_042.
        return CeilDiv(sum, PaymentTagModulus) * PaymentTagModulus + (sequence % PaymentTagModulus);
    }

    public static string FormatWei(BigInteger value, int places = 2)
    {
        var parts = FromScaled(value, WeiDecimals).Split('.');
        var frac = parts.Length > 1 ? parts[1] : "";
        // Extra digits are cut, not rounded, to the requested places.
        var fixedFrac = frac.Length > places ? frac[..places] : frac.PadRight(places, '0');
        // The en-US "N" format adds group separators, so 1234.5 at 2 places shows as "1,234.50".
        return double.Parse(parts[0] + "." + fixedFrac, CultureInfo.InvariantCulture).ToString("N" + places, CultureInfo.GetCultureInfo("en-US"));
    }
}
