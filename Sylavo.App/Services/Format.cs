using System.Globalization;

namespace Sylavo.App.Services;

/// <summary>Display formatting for amounts and addresses (en-US grouping, fixed culture).</summary>
public static class Format
{
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// USD amount: zero is "$0.00" and a non-zero amount under a cent is "&lt;$0.01" rather than
    /// rounding to zero. <paramref name="compact"/> marks row/secondary values; they use the same
    /// output.
    /// </summary>
    public static string Usd(double value, bool compact = false)
    {
        if (value == 0) return "$0.00";
        if (value > 0 && value < 0.01) return "<$0.01";
        return value.ToString("C2", Us);
    }

    /// <summary>Token balance: up to 4 decimals with grouping; a non-zero balance under 0.0001 is "&lt;0.0001".</summary>
    public static string TokenBalance(double value)
    {
        if (value == 0) return "0";
        if (value > 0 && value < 0.0001) return "<0.0001";
        return value.ToString("#,0.####", Us);
    }

    /// <summary>Keeps <paramref name="head"/> leading and <paramref name="tail"/> trailing characters joined by "...".</summary>
    public static string Truncate(string? value, int head, int tail)
    {
        if (value is null) return "";
        if (value.Length <= head + tail) return value;
        return value[..head] + "..." + value[^tail..];
    }

    /// <summary>Address shortening for headers; same contract as <see cref="Truncate"/>.</summary>
    public static string Shorten(string? value, int head, int tail) => Truncate(value, head, tail);

    /// <summary>At most 6 decimals, no grouping, invariant: text that parses back as an amount.</summary>
    public static string Fixed6(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
