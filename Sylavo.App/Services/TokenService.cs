using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sylavo.App.Models;
using Sylavo.Core;
using Sylavo.Core.Codecs;
using Sylavo.Core.Network;
using Sylavo.Core.Signing;

namespace Sylavo.App.Services;

/// <summary>
/// Token list + balances for one (chain, account), backed by vault table `token-{key}-{symbol}-{rpc}`
/// (so each network keeps its own catalogue). ERC-20 balances are resolved with a single Multicall3
/// <c>aggregate3</c> read; native with <c>eth_getBalance</c>.
/// </summary>
public sealed class TokenService
{
    // Multicall3 deployed at the same address on every major EVM chain.
    const string Multicall3 = "0xcA11bde05977b3631167028862bE2a173976CA11";

    // ZALNEVIA is always-present reference addresses.
    const string Wl1xAddress  = "0x743B3A9094B2226AEfd5EbEE22071FCDb64c707f";
    /// <summary>
    /// Compared by exact string further down when pricing, so a stored address with different
    /// casing gets no fixed rate.
    /// </summary>
    const string XusdAddress  = "0xcCD313e2c962BCea8501A6691598EF9A98975ba7";
    const int    ZALNEVIAChainId   = 1066;

    // Hold a finished catalogue for a minute. Account/chain switches change
    // the table name, which makes every switch a natural cache miss.
    static readonly TimeSpan _listCacheTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Static, so every TokenService instance shares it; keyed by table name, and the snapshot list
    /// is handed out as is, so callers mutating it change the cached copy.
    /// </summary>
    static readonly ConcurrentDictionary<string, (List<Token> snapshot, DateTime expiresUtc)>
        _listCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Chains whose node rejected (or dropped) the Multicall3 aggregate3 call, keyed by chain id.
    /// Balances there are resolved one by one.
    /// </summary>
    static readonly HashSet<int> _multicallUnsupported = new();

    readonly AppStorage _storage;
    readonly ChainInfo _chain;
    readonly string _publicKey;
    readonly EvmClient _client;
    readonly SolanaClient? _solana;

    public TokenService(AppStorage storage, ChainInfo chain, string publicKey)
    {
        _storage   = storage;
        _chain     = chain;
        _publicKey = publicKey;
        // A negative ChainId would wrap on this unchecked cast.
        _client    = new EvmClient(new Uri(chain.Rpc), (ulong)chain.ChainId, Http.Client);
        // NON-EVM (Solana) accounts read their balances over the Solana RPC.
        _solana    = chain.IsEvm ? null : new SolanaClient(new Uri(chain.Rpc), http: Http.Client);
    }

    /// <summary>
    /// The RPC URL is part of the key, so changing a network's endpoint starts an empty catalogue.
    /// </summary>
    public string TableName => $"token-{_publicKey}-{_chain.Symbol}-{_chain.Rpc}";

    List<Token> ReadStored() => Token.ParseList(_storage.App.Json(TableName));
    void WriteStored(IReadOnlyList<Token> tokens) => _storage.App.SetJson(TableName, Token.SerializeList(tokens));

    static Token NativeToken(ChainInfo c) => new()
    {
        Name          = c.NativeName,
        Symbol        = c.NativeSymbol,
        Decimals      = c.NativeDecimals,
        TotalSupply   = 0,
        Balance       = 0,
        TokenAddress  = "",
        IsNative      = true,
        UsdRate       = 0,
    };

    /// <summary>
    /// Populate every registered EVM chain's native token list. Per-account persistence;
    /// account switches reload the persisted list.
    /// </summary>
    void SeedNativeTokens()
    {
        foreach (var chain in _chain.IsEvm ? ChainRegistry.AllEvmChains(_storage) : [_chain])
        {
            // The same table name TableName gives for that chain (keyed by the chain symbol).
            var tableName = $"token-{_publicKey}-{chain.Symbol}-{chain.Rpc}";
            var tokens    = Token.ParseList(_storage.App.Json(tableName));
            // A table already holding its native symbol is left untouched, so reseeding is
            // repeatable.
            if (tokens.Any(t => t.Symbol == chain.NativeSymbol)) continue;
            tokens.Insert(0, NativeToken(chain));
            _storage.App.SetJson(tableName, Token.SerializeList(tokens));
        }
    }

    /// <summary>
    /// Returns the user's token catalogue with balances and USD rates populated; a finished
    /// catalogue is cached for a minute.
    /// </summary>
    public async Task<List<Token>> ListTokenAsync(CancellationToken ct = default)
    {
        // Expired entries are not removed here, only replaced below or swept by PruneCache.
        if (_listCache.TryGetValue(TableName, out var cached) && DateTime.UtcNow < cached.expiresUtc)
            return cached.snapshot;

        var tokens = ReadStored();

        if (tokens.Count == 0)
        {
            // Seeds every EVM chain's table, not only this one, then rereads ours.
            SeedNativeTokens();
            tokens = ReadStored();
        }

        // ZALNEVIA network is always seeded with WL1X and XUSD so users don't have to import
        // the two flagship tokens by hand when they first land on the ZALNEVIA hub view.
        await SeedZALNEVIADefaultsAsync(tokens, ct).ConfigureAwait(false);

        // Balances must be filled before rates are applied, because the Home screen values each
        // row as balance times rate.
        await ApplyBalancesAsync(tokens, ct).ConfigureAwait(false);

        // Set FX rates up front, because the Home screen renders the snapshot this method returns
        var ratesBySymbol = PriceCache.GetRatesBatch(tokens.Select(t => t.Symbol));
        foreach (var token in tokens)
        {
            // Symbols without a batch rate are set to zero, which also overwrites the fixed XUSD
            // rate set while seeding.
            token.UsdRate = ratesBySymbol.TryGetValue(token.Symbol.ToUpperInvariant(), out var usdRate)
                ? usdRate
                : 0.0;
        }

        PruneCache();
        _listCache[TableName] = (tokens, DateTime.UtcNow + _listCacheTtl);
        return tokens;
    }

    async Task SeedZALNEVIADefaultsAsync(List<Token> tokens, CancellationToken ct)
    {
        // Only the ZALNEVIA chain id gets the flagship defaults.
        if (_chain.ChainId != ZALNEVIAChainId) return;

        string[] defaultAddresses = [Wl1xAddress, XusdAddress];
        foreach (var address in defaultAddresses)
        {
            if (tokens.Any(t => string.Equals(t.TokenAddress, address, StringComparison.OrdinalIgnoreCase))) continue;
            try
            {
                var info = await _client.TokenInfoAsync(address, ct).ConfigureAwait(false);
                tokens.Add(new Token
                {
                    Name         = info.Name,
                    Symbol       = info.Symbol,
                    Decimals     = info.Decimals,
                    TotalSupply  = 0,
                    Balance      = 0,
                    TokenAddress = address,
                    IsNative     = false,
                    UsdRate      = address == XusdAddress ? 1.0 : 0.0,
                });
                // Written after each token so one failed RPC lookup does not lose the other.
                WriteStored(tokens);
            }
            catch { /* RPC may be temporarily unavailable */ }
        }
    }

    async Task ApplyBalancesAsync(List<Token> tokens, CancellationToken ct)
    {
        if (tokens.Count == 0) return;

        if (_solana is not null)
        {
            await FetchSolanaBalancesAsync(tokens, ct).ConfigureAwait(false);
            return;
        }

        // Once a chain lands in the unsupported set it stays there for the whole process, even if
        // the failure was transient.
        if (!_multicallUnsupported.Contains(_chain.ChainId))
        {
            try
            {
                var calls = new List<EvmClient.Call3>(tokens.Count);
                foreach (var t in tokens)
                    calls.Add(t.IsNative
                        ? new EvmClient.Call3(Multicall3, true, EvmClient.GetEthBalanceData(_publicKey))
                        : new EvmClient.Call3(t.TokenAddress, true, EvmClient.Erc20BalanceOfData(_publicKey)));

                var results = await _client.Aggregate3Async(calls, ct).ConfigureAwait(false);
                // Results map to tokens by position; a shorter result list leaves the trailing
                // tokens at their stored balance.
                for (var i = 0; i < tokens.Count && i < results.Count; i++)
                {
                    var r = results[i];
                    // A failed sub-call or a reply shorter than one 32-byte word keeps the old
                    // balance.
                    if (!r.Success || r.ReturnData.Length < 32) continue;
                    var raw = Units.FromBytes(r.ReturnData.AsSpan(0, 32));
                    // Zero decimals is treated as missing and falls back to 18.
                    tokens[i].Balance = Units.FormatUnitsToDouble(raw, tokens[i].Decimals > 0 ? tokens[i].Decimals : 18);
                }
                // Skipping the fallback matters: reaching it after a successful aggregate would
                // re-query every token one by one.
                return;
            }
            catch
            {
                // unsupported or transiently unavailable chain — fall through to per-token path
                _multicallUnsupported.Add(_chain.ChainId);
            }
        }

        // Fallback: per-token balance lookups.
        await FetchBalancesIndividuallyAsync(tokens, ct).ConfigureAwait(false);
    }

    async Task FetchBalancesIndividuallyAsync(List<Token> tokens, CancellationToken ct)
    {
        foreach (var token in tokens)
        {
            try
            {
                var raw = token.IsNative
                    ? await _client.BalanceAsync(_publicKey, ct).ConfigureAwait(false)
                    : await _client.TokenBalanceAsync(token.TokenAddress, _publicKey, ct).ConfigureAwait(false);
                // Same 18-decimal fallback as the aggregate path, so both paths scale identically.
                token.Balance = Units.FormatUnitsToDouble(raw, token.Decimals > 0 ? token.Decimals : 18);
            }
            catch { /* leave balance at whatever was persisted */ }
        }
    }

    /// <summary>SOL in lamports; an SPL token from the owner's associated token account for its mint.</summary>
    async Task FetchSolanaBalancesAsync(List<Token> tokens, CancellationToken ct)
    {
        foreach (var token in tokens)
        {
            try
            {
                if (token.IsNative)
                {
                    var lamports = await _solana!.BalanceAsync(_publicKey, ct).ConfigureAwait(false);
                    token.Balance = Units.FormatUnitsToDouble(lamports, _chain.NativeDecimals);
                    continue;
                }
                var account = Solana.AssociatedTokenAddress(Base58.Decode(token.TokenAddress), Base58.Decode(_publicKey));
                var amount = await _solana!.TokenAccountBalanceAsync(Base58.Encode(account), ct).ConfigureAwait(false);
                token.Balance = Units.FormatUnitsToDouble(System.Numerics.BigInteger.Parse(amount.Amount), amount.Decimals);
            }
            catch { /* leave balance at whatever was persisted */ }
        }
    }

    /// <summary>
    /// Imports an ERC-20 token by address: reads name/symbol/decimals/totalSupply via RPC,
    /// persists, returns true once it's in the catalogue.
    /// </summary>
    public async Task<bool> ImportTokenAsync(string tokenAddress, CancellationToken ct = default)
    {
        var tokens = ReadStored();
        // Importing an address already present reports success without an RPC call.
        if (tokens.Any(t => string.Equals(t.TokenAddress, tokenAddress, StringComparison.OrdinalIgnoreCase)))
            return true;

        var info = await _client.TokenInfoAsync(tokenAddress, ct).ConfigureAwait(false);
        var imported = new Token
        {
            Name         = info.Name,
            Symbol       = info.Symbol,
            Decimals     = info.Decimals,
            TotalSupply  = (double)info.TotalSupply,
            Balance      = 0,
            TokenAddress = tokenAddress,
            IsNative     = false,
            UsdRate      = 0,
        };
        // Index 1 keeps the native token, seeded at index 0, first; an empty list takes it at
        // index 0.
        tokens.Insert(Math.Min(1, tokens.Count), imported);
        WriteStored(tokens);
        // Dropped so the next listing shows the import instead of the minute-old snapshot.
        _listCache.TryRemove(TableName, out _);
        return true;
    }

    public async Task<Token> GetTokenDetailsAsync(string tokenAddress, CancellationToken ct = default)
    {
        try
        {
            var cached = ReadStored().FirstOrDefault(t => string.Equals(t.TokenAddress, tokenAddress, StringComparison.OrdinalIgnoreCase));
            // A stored token only counts as usable metadata with a symbol and non-zero decimals;
            // otherwise it is fetched fresh.
            if (cached is { Symbol: { Length: > 0 }, Decimals: > 0 })
            {
                var cachedBalanceRaw = await _client.TokenBalanceAsync(tokenAddress, _publicKey, ct).ConfigureAwait(false);
                cached.Balance = Units.FormatUnitsToDouble(cachedBalanceRaw, cached.Decimals);
                cached.UsdRate = PriceCache.GetRate(cached.Symbol);
                return cached;
            }

            var info = await _client.TokenInfoAsync(tokenAddress, ct).ConfigureAwait(false);
            var balanceRaw = await _client.TokenBalanceAsync(tokenAddress, _publicKey, ct).ConfigureAwait(false);
            return new Token
            {
                Name         = info.Name,
                Symbol       = info.Symbol,
                Decimals     = info.Decimals,
                TotalSupply  = (double)info.TotalSupply,
                Balance      = Units.FormatUnitsToDouble(balanceRaw, info.Decimals),
                TokenAddress = tokenAddress,
                IsNative     = false,
                UsdRate      = PriceCache.GetRate(info.Symbol),
            };
        }
        catch
        {
            // Any failure returns a blank Token, never null, so callers must check its fields.
            return new Token();
        }
    }

    static void PruneCache()
    {
        var now = DateTime.UtcNow;
        // Removing while enumerating is allowed on a ConcurrentDictionary.
        foreach (var (key, value) in _listCache)
            if (value.expiresUtc < now)
                _listCache.TryRemove(key, out _);
    }

    /// <summary>Drop the catalogue cache (accounts/networks deleted or restored).</summary>
    internal static void ClearListCache() => _listCache.Clear();
}
