/*
 * Combines on-chain tokens with portfolio entries for the send picker. Merge matches them by Key,
 * copies positive portfolio prices onto on-chain matches, appends portfolio-only tokens that hold
 * a balance and sorts by USD value; BuildTransferable then keeps one network's tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylavo.App.Models;

namespace Sylavo.App.Services;

/// <summary>Merge portfolio balances and prices into the send token picker.</summary>
public static class TokenMerge
{
    /// <summary>
    /// Native tokens match on symbol plus network and others on address plus network, both
    /// case-insensitively; a null network becomes empty, e.g. address 0xAbC on "eth" gives
    /// "0xabc:ETH".
    /// </summary>
    public static string Key(Token token) =>
        token.IsNative
            ? "native:" + token.Symbol.ToUpperInvariant() + ":" + (token.NetworkSymbol ?? "").ToUpperInvariant()
            : token.TokenAddress.ToLowerInvariant() + ":" + (token.NetworkSymbol ?? "").ToUpperInvariant();

    public static List<Token> Merge(IReadOnlyList<Token> onChain, IReadOnlyList<Token> portfolio)
    {
        var merged = new List<Token>(onChain);
        var existing = new HashSet<string>(merged.Select(Key));
        foreach (var token in merged)
        {
            var priced = portfolio.FirstOrDefault(p => Key(p) == Key(token));
            if (priced is { UsdRate: > 0 })
                token.UsdRate = priced.UsdRate;
        }
        foreach (var token in portfolio)
        {
            var key = Key(token);
            // The key is recorded even when the balance is zero, so only the first portfolio entry
            // for each key is ever considered.
            if (existing.Add(key) && token.Balance > 0)
                merged.Add(token);
        }
        merged.Sort((left, right) =>
            (right.Balance * right.UsdRate).CompareTo(left.Balance * left.UsdRate));
        return merged;
    }

    public static List<Token> BuildTransferable(
        IReadOnlyList<Token> onChain,
        IReadOnlyList<Token> portfolio,
        string activeNetworkSymbol)
    {
        var active = activeNetworkSymbol.ToUpperInvariant();
        return Merge(onChain, portfolio)
            .Where(token =>
            {
                var networkSymbol = token.NetworkSymbol?.ToUpperInvariant();
                // A token with no network passes for any active network.
                if (networkSymbol is not null && networkSymbol != active) return false;
                return token.Balance > 0 || token.Balance * token.UsdRate > 0;
            })
            .ToList();
    }
}
