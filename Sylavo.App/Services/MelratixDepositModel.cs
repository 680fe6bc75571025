/*
 * Turns a JSON intake config and per-chain balances into deposit rows, then supports the deposit
 * screen with them: it picks a default row, filters the picker, formats and bounds amounts,
 * converts USD to token units and builds the submit button state. Rows come from three sources
 * (whitelisted stables, an optional XUSD entry and enabled collateral), checked against the static
 * address tables and decorated from the Networks, TokenColors and TokenNames tables.
 * BuildAllocationPlan splits an amount across strategies; its items drive ResolveDepositRoute and
 * SplitReceived, and ToRawAmount scales a display amount to integer base units. A pending-swap
 * marker, keyed by wallet and chain, is stored as JSON in app storage.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace Sylavo.App.Services;

/// <summary>Pure, testable MELRATIX deposit logic.</summary>
public static class MelratixDepositModel
{
    /// <summary>
    /// Display metadata for a network; Id is the same key as DepositAsset.NetworkId and the keys of
    /// the chain-indexed tables below.
    /// </summary>
    public sealed record NetworkMeta(string Color, string Id, string Name, string Short);

    public sealed record TokenMeta(string Color, string Id, string Name, string Symbol);

    /// <summary>
    /// Id is the key used in allocation dictionaries, BackendMode is what PlanItem.Mode carries,
    /// and Soon keeps a strategy out of ActiveStrategies and plans; "alpha" and "alphaSoon" share
    /// the alpha_seeker mode.
    /// </summary>
    public sealed record Strategy(
        string Id, string Name, string BackendMode, string Color, double Apy,
        string? Note, bool Bolt, bool Soon);

    /// <summary>A depositable asset row; nullable fields are optional.</summary>
    public sealed class DepositAsset
    {
        /// <summary>
        /// Token contract address, compared case-insensitively wherever rows are matched.
        /// </summary>
        public required string Address { get; init; }
        /// <summary>
        /// False for whitelisted stable rows, true for the XUSD row and every collateral row.
        /// </summary>
        public bool AlphaOnly { get; init; }
        /// <summary>
        /// Token units; for whitelisted rows it comes from the balance "amount", for XUSD it starts
        /// at 0.
        /// </summary>
        public double Balance { get; set; }
        /// <summary>
        /// For whitelisted stable rows this falls back to Balance when no usd_value is reported,
        /// treating the token as worth one dollar.
        /// </summary>
        public double BalanceUsd { get; set; }
        /// <summary>
        /// Null for whitelisted stable rows; set for the XUSD and collateral rows.
        /// </summary>
        public int? ChainId { get; init; }
        /// <summary>
        /// Set only on collateral rows, which are skipped when it is empty.
        /// </summary>
        public string? CustodyAddress { get; init; }
        /// <summary>
        /// Taken straight from config for stable rows; XUSD and collateral rows use 18 when config
        /// gives zero or less.
        /// </summary>
        public int Decimals { get; init; }
        /// <summary>"router" | "transfer".</summary>
        public string? DepositMethod { get; init; }
        public bool IsCollateral { get; init; }
        public bool IsNative { get; init; }
        public bool IsStable { get; init; }
        public required NetworkMeta Network { get; init; }
        public required string NetworkId { get; init; }
        public required TokenMeta Token { get; init; }
        /// <summary>
        /// Upper-cased for stable and XUSD rows, kept as given for collateral rows.
        /// </summary>
        public string Symbol { get; init; } = "";
        /// <summary>Venue label for collateral vault custody rows.</summary>
        public string? Venue { get; init; }
        /// <summary>
        /// Lower-cased symbol, or the fixed "xusd" for the alpha row; it keys TokenColors.
        /// </summary>
        public string TokenId => Token.Id;
        /// <summary>
        /// True only for collateral rows, and ResolveDepositRoute sends those straight to the
        /// Collateral route.
        /// </summary>
        public bool IsTransfer => DepositMethod == "transfer";
    }

    /// <summary>
    /// Looked up by Id when rows are built; a network id missing here gets a grey placeholder with
    /// the id as every label.
    /// </summary>
    public static readonly IReadOnlyList<NetworkMeta> Networks = new[]
    {
        new NetworkMeta("#627EEA", "eth", "Ethereum", "ETH"),
        new NetworkMeta("#F3BA2F", "bsc", "BNB Chain", "BSC"),
        new NetworkMeta("#28A0F0", "arbitrum", "Arbitrum", "ARB"),
        new NetworkMeta("#2B6CFF", "base", "Base", "BASE"),
        new NetworkMeta("#FF0420", "optimism", "Optimism", "OP"),
        new NetworkMeta("#8247E5", "polygon", "Polygon", "POL"),
        new NetworkMeta("#A56BFF", "zalnevia", "Layer One X", "ZALNEVIA"),
    };

    /// <summary>
    /// Numeric chain id per network id; the zalnevia value matches the fallback chain id given to
    /// the XUSD row.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> NetworkChainIds = new Dictionary<string, int>
    {
        ["arbitrum"] = 42161,
        ["base"] = 8453,
        ["bsc"] = 56,
        ["eth"] = 1,
        ["zalnevia"] = 1066,
        ["optimism"] = 10,
        ["polygon"] = 137,
    };

    /// <summary>
    /// Plan items follow this order, since BuildAllocationPlan walks Strategies as listed.
    /// </summary>
    public static readonly IReadOnlyList<Strategy> Strategies = new[]
    {
        new Strategy("ultra", "Ultra Safe", "ultra_safe", "#22C55E", 4.8, "(20% goes to Capital Safe)", false, false),
        new Strategy("alpha", "Alpha", "alpha_seeker", "#F26B1F", 26.3, null, true, false),
        new Strategy("balance", "Balance-Yield", "balance_yield", "#4F86FF", 14.5, null, false, true),
        new Strategy("alphaSoon", "Alpha-Seeker", "alpha_seeker", "#A56BFF", 32, null, false, true),
    };

    /// <summary>
    /// Only "ultra" and "alpha" pass this filter, so they are the only ids SelectStrategy and
    /// AllocationSum use.
    /// </summary>
    public static IEnumerable<Strategy> ActiveStrategies => Strategies.Where(s => !s.Soon);

    /// <summary>
    /// One accepted stable address per network; zalnevia has no entry, so no whitelisted stable row
    /// is built for it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CanonicalTokenByChain =
        new Dictionary<string, string>
        {
            ["arbitrum"] = "0xFd086bC7CD5C481DCC9C85ebE478A1C0b69FCbb9",
            ["base"] = "0x833589fCD6eDb6E08f4c7C32D4f71b54bdA02913",
            ["bsc"] = "0x55d398326f99059fF775485246999027B3197955",
            ["eth"] = "0xdAC17F958D2ee523a2206206994597C13D831ec7",
            ["optimism"] = "0x94b008aA00579c1307B0EF2c499aD98a8ce58e58",
            ["polygon"] = "0xc2132D05D31c914a87C6611C10748AEb04B58e8F",
        };

    /// <summary>
    /// Per-strategy overrides checked before CanonicalTokenByChain, but only when a strategy mode
    /// is passed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>
        CanonicalTokenByStrategyChain = new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            // USDC: Arbitrum Alpha-Seeker collateral asset; Alpha hub intake remains USDT.
            ["alpha_seeker"] = new Dictionary<string, string>
            {
                ["arbitrum"] = "0xaf88d065e77c8cC2239327C5EDb3A432268e5831",
            },
        };

    /// <summary>
    /// Extra addresses BuildSupportedAssets accepts besides the canonical one; the arbitrum entry
    /// equals the alpha_seeker override, so that token both shows as a row and routes as canonical
    /// for single Alpha deposits.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ExtraDepositTokensByChain =
        new Dictionary<string, string[]>
        {
            ["arbitrum"] = new[] { "0xaf88d065e77c8cC2239327C5EDb3A432268e5831" },
        };

    /// <summary>
    /// Puts everything in "alpha"; the sum is 100, which satisfies the allocation check in
    /// SummaryCta.
    /// </summary>
    public static Dictionary<string, double> DefaultAllocations() =>
        new() { ["alpha"] = 100, ["ultra"] = 0, };

    /// <summary>
    /// Example: " Alpha-Seeker " becomes "alpha_seeker"; null becomes "".
    /// </summary>
    public static string NormStrategyMode(string? mode) =>
        (mode ?? "").Trim().ToLowerInvariant().Replace('-', '_');

    /// <summary>
    /// Example: on arbitrum the alpha_seeker override address is canonical with mode "alpha-seeker"
    /// but not without a mode, because the chain default is a different address.
    /// </summary>
    public static bool IsCanonicalDepositToken(
        string networkId, string tokenAddress, string? strategyMode = null)
    {
        string mode = NormStrategyMode(strategyMode);
        string? expected = null;
        IReadOnlyDictionary<string, string>? perChain;
        // Both the mode and the network must hit to use the override; otherwise the chain default
        // applies.
        if (mode.Length > 0 && CanonicalTokenByStrategyChain.TryGetValue(mode, out perChain)
            && perChain.TryGetValue(networkId, out var t))
        {
            expected = t;
        }

        // Chains with no canonical entry (such as zalnevia) leave expected null, so the method returns
        // false.
        expected ??= CanonicalTokenByChain.GetValueOrDefault(networkId);
        // An empty token address never matches, even when an expected address exists.
        return expected != null
            && !string.IsNullOrEmpty(tokenAddress)
            && expected.Equals(tokenAddress, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only arbitrum has extras, so this is false on every other network.
    /// </summary>
    public static bool IsEnabledExtraDepositToken(string networkId, string tokenAddress)
        => !string.IsNullOrEmpty(tokenAddress)
           && ExtraDepositTokensByChain.TryGetValue(networkId, out var extras)
           && extras.Any(a => a.Equals(tokenAddress, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// String values come back unquoted; numbers, booleans, objects and arrays come back as their
    /// JSON text, and a null node gives null.
    /// </summary>
    private static string? Str(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>()
            : n?.ToString();

    /// <summary>
    /// Every numeric read in this class goes through this helper.
    /// </summary>
    private static double Num(JsonNode? n) => MelratixHelpers.ToNumber(n);

    /// <summary>
    /// Only a JSON true literal counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>BuildSupportedAssets: whitelisted stables + optional alpha XUSD + enabled collateral.</summary>
    public static List<DepositAsset> BuildSupportedAssets(JsonObject? config, JsonObject? balancesByChain)
    {
        // Rows are gathered as tuples from the three sources in order (stables, XUSD, collateral)
        // and mapped to DepositAsset at the end, so output order follows source order.
        var entries = new List<(string Address, bool AlphaOnly, double Balance, double BalanceUsd, int? ChainId,
            string? Custody, int Decimals,
            (string? DepositMethod, bool IsCollateral, bool IsStable, string NetworkId, string Symbol,
                string TokenId, string? Venue) Extra)>();

        // A missing or non-array "chains" value yields no stable rows.
        var chains = config?["chains"] as JsonArray ?? [];
        foreach (var c in chains.OfType<JsonObject>())
        {
            var networkId = Str(c["chain"]) ?? "";
            // Balances are indexed by the same network id string as the config's "chain" value.
            var bal = balancesByChain?[networkId]?["tokens"] as JsonArray;
            var balList = bal?.OfType<JsonObject>().ToList() ?? [];
            var supported = c["supported_tokens"] as JsonArray ?? [];
            foreach (var t in supported.OfType<JsonObject>())
            {
                // Non-stable supported tokens never become rows here.
                if (!Bool(t["is_stable"])) continue;
                var tokenAddress = Str(t["address"]) ?? "";
                // No strategy mode is passed, so only the chain default address or an arbitrum
                // extra lets a token through.
                if (!IsCanonicalDepositToken(networkId, tokenAddress) &&
                    !IsEnabledExtraDepositToken(networkId, tokenAddress)) continue;
                var symbol = (Str(t["symbol"]) ?? "").ToUpperInvariant();
                string address = tokenAddress;
                // Balance entries are matched by contract address first, then by symbol as a
                // fallback.
                var b = balList.FirstOrDefault(x =>
                            (Str(x["contract"]) ?? "").Equals(address, StringComparison.OrdinalIgnoreCase))
                        ?? balList.FirstOrDefault(x =>
                            (Str(x["symbol"]) ?? "").Equals(symbol, StringComparison.OrdinalIgnoreCase));
                double amt = Num(b?["amount"]);
                // Example: amount 500 with no usd_value gives 500 USD; amount 2 with usd_value
                // 1.99 gives 1.99.
                double usd = Num(b?["usd_value"]) != 0 ? Num(b?["usd_value"]) : amt;
                // Stable rows use the router method, get no chain id or custody, and use the
                // lower-cased symbol as token id.
                entries.Add((address, false, amt, usd, null, null, (int)Num(t["decimals"]), (
                    "router", false, true, networkId, symbol, symbol.ToLowerInvariant(), null)));
            }
        }

        // Alpha-Seeker XUSD, only when enabled in the config.
        if (config?["alpha_zalnevia_xusd"] is JsonObject alpha && Bool(alpha["enabled"]))
        {
            // The XUSD row is added only when the section's enabled flag is the JSON true literal
            // and a token address is present.
            var alphaToken = Str(alpha["token"]);
            if (!string.IsNullOrEmpty(alphaToken))
            {
                // Symbol defaults to "XUSD" when absent.
                var alphaSym = (Str(alpha["symbol"]) ?? "XUSD").ToUpperInvariant();
                // Zero or missing chain_id falls back to 1066 and decimals to 18.
                int alphaChainId = (int)Num(alpha["chain_id"]);
                int alphaDecimals = (int)Num(alpha["decimals"]);
                // The XUSD row always starts with zero balance, defaults to the zalnevia network
                // and uses the fixed token id "xusd".
                entries.Add((alphaToken, true, 0, 0,
                    alphaChainId > 0 ? alphaChainId : 1066,
                    null, alphaDecimals > 0 ? alphaDecimals : 18,
                    ("router", false, true, Str(alpha["chain"]) ?? "zalnevia", alphaSym, "xusd", null)));
            }
        }

        // --- Collateral (enabled=true, transfer/send) ---
        if (config?["collateral_assets"] is JsonArray assets)
        {
            // A collateral row needs enabled true, a token address and a custody address; anything
            // lacking one is skipped.
            foreach (var a in assets.OfType<JsonObject>())
            {
                if (!Bool(a["enabled"])) continue;
                var token = Str(a["token"]);
                if (string.IsNullOrEmpty(token)) continue;
                var custody = Str(a["custody_address"]);
                if (string.IsNullOrEmpty(custody)) continue;
                // Collateral with no "chain" value is treated as arbitrum.
                var networkId = Str(a["chain"]) ?? "arbitrum";

                // Look up the balance - collateral tokens are in the "tokens" array of balancesByChain
                var balTokens = balancesByChain?[networkId]?["tokens"] as JsonArray;
                // Unlike stable rows, collateral balances match by contract only, and usd_value
                // does not fall back to the amount.
                var balToken = balTokens?.OfType<JsonObject>()
                    .FirstOrDefault(x => (Str(x["contract"]) ?? "").Equals(token, StringComparison.OrdinalIgnoreCase));
                var sym = Str(a["symbol"]) ?? "";
                int dec = (int)Num(a["decimals"]);

                // The symbol keeps its case, so TokenNames keys such as "rETH" and "wstETH" can
                // match collateral rows exactly.
                entries.Add((token, true, Num(balToken?["amount"]), Num(balToken?["usd_value"]),
                    (int?)Num(a["chain_id"]), custody, dec > 0 ? dec : 18,
                    ("transfer", true, false, networkId, sym, sym.ToLowerInvariant(), Str(a["venue"]))));
            }
        }

        // Maps each tuple to a DepositAsset, attaching network metadata and token colour and name.
        return entries.Select(e =>
        {
            var (address, alphaOnly, balance, balanceUsd, chainId, custody, decimals,
                 (depositMethod, isCollateral, isStable, networkId, symbol, tokenId, venue)) = e;
            // Unknown network ids get a grey NetworkMeta that uses the id as name and short label.
            var net = Networks.FirstOrDefault(n => n.Id == networkId)
                      ?? new NetworkMeta("#6B7385", networkId, networkId, networkId);
            // The token name comes from TokenNames by exact symbol, else the symbol itself, and
            // "Binance USD" only when the symbol is empty.
            return new DepositAsset
            {
                Address = address,
                AlphaOnly = alphaOnly,
                Balance = balance,
                BalanceUsd = balanceUsd,
                ChainId = chainId,
                CustodyAddress = custody,
                Decimals = decimals,
                DepositMethod = depositMethod,
                IsCollateral = isCollateral,
                IsNative = false,
                IsStable = isStable,
                Network = net,
                NetworkId = networkId,
                Symbol = symbol,
                Token = new TokenMeta(
                    TokenColors.GetValueOrDefault(tokenId, "#6B7385"),
                    tokenId,
                    TokenNames.GetValueOrDefault(symbol, symbol.Length > 0 ? symbol : "Binance USD"),
                    symbol),
                Venue = venue,
            };
        }).ToList();
    }

    /// <summary>
    /// Keyed by lower-case TokenId; ids not listed get the grey default.
    /// </summary>
    private static readonly Dictionary<string, string> TokenColors = new()
    {
        ["busd"] = "#F3BA2F",
        ["usdc"] = "#2775CA",
        ["usdt"] = "#26A17B",
        ["xusd"] = "#A56BFF",
    };

    /// <summary>
    /// Uses the default case-sensitive comparer, matched against the row's Symbol as stored.
    /// </summary>
    private static readonly Dictionary<string, string> TokenNames = new()
    {
        ["rETH"] = "Rocket Pool ETH",
        ["USDC"] = "USD Coin",
        ["USDT"] = "Tether USD",
        ["wstETH"] = "Wrapped stETH",
        ["XUSD"] = "X USD"
    };

    /// <summary>
    /// Example: rows worth 0, 40 and 120 USD give the 120 row; with none funded, the bsc usdt row,
    /// else the first row; an empty list gives null.
    /// </summary>
    public static DepositAsset? PickDefaultAsset(IReadOnlyList<DepositAsset> assets)
    {
        var funded = assets.OrderByDescending(a => a.BalanceUsd).FirstOrDefault(a => a.BalanceUsd > 0);
        return funded ?? assets.FirstOrDefault(a => a.NetworkId == "bsc" && a.TokenId == "usdt") ??
               assets.FirstOrDefault();
    }

    /// <summary>
    /// An empty query keeps every row; matching ignores case, and results sort by token Balance,
    /// not USD value.
    /// </summary>
    public static List<DepositAsset> FilterPickerRows(IEnumerable<DepositAsset> rows, string query)
    {
        var q = query.ToLowerInvariant();
        return rows
            .Where(a => q.Length == 0
                        || a.Token.Symbol.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || a.Token.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || a.Network.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => a.Balance).ToList();
    }

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Examples: stable 3.456 gives "3.46"; 1234.5 gives "1234.50"; 2.5 gives "2.5000"; 0.0012
    /// gives "0.001200" trimmed to "0.0012".
    /// </summary>
    public static string FmtTokenAmount(double n, bool isStable)
    {
        if (isStable) return n.ToString("0.00", Inv);
        if (n == 0) return "0";
        if (n >= 1000) return n.ToString("0.00", Inv);
        if (n >= 1) return n.ToString("0.0000", Inv);
        return n.ToString("0.000000", Inv).TrimEnd('0').TrimEnd('.');
    }

    /// <summary>
    /// "N" format groups thousands: 1234.5 with 2 decimals gives "1,234.50".
    /// </summary>
    public static string FmtGrouped(double value, int decimals = 2) =>
        value.ToString("N" + decimals, Inv);

    public static string FmtTokenDisplay(double value, bool isStable)
        => isStable ? FmtGrouped(value, 2) : FmtTokenAmount(value, false);

    /// <summary>
    /// Example: a Balance of 2 worth 6000 USD gives 3000 per token; an unknown balance or value
    /// gives 0.
    /// </summary>
    public static double UnitPriceUsd(DepositAsset? asset)
    {
        if (asset == null || asset.Balance <= 0 || asset.BalanceUsd <= 0) return 0;
        return asset.BalanceUsd / asset.Balance;
    }

    /// <summary>
    /// Stable or null assets treat USD one-to-one; an exact token string wins next; otherwise a
    /// positive unitPrice or the balance-derived price divides the USD amount, and no price gives
    /// 0.
    /// </summary>
    public static double TokensForUsd(DepositAsset? asset, double usd, double unitPrice, string? exactTokens)
    {
        if (asset == null || asset.IsStable) return usd;
        if (!string.IsNullOrEmpty(exactTokens)) return ParseNum(exactTokens!);
        double p = unitPrice > 0 ? unitPrice : UnitPriceUsd(asset);
        return p > 0 ? usd / p : 0;
    }

    /// <summary>
    /// Invariant culture with Float style, so "1.5" parses but "1,5" and thousands separators fail;
    /// failures, NaN and infinities all give 0.
    /// </summary>
    public static double ParseNum(string s)
        => double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out var d) && double.IsFinite(d)
            ? d : 0;

    /// <summary>
    /// Zero or negative limits mean no limit: min becomes 0, max becomes positive infinity.
    /// </summary>
    public static (double Min, double Max) ResolveBounds(double minDeposit, double maxDeposit) =>
        (minDeposit > 0 ? minDeposit : 0, maxDeposit > 0 ? maxDeposit : double.PositiveInfinity);

    /// <summary>
    /// A missing key keeps the fallback; a present value of zero or less means no maximum.
    /// </summary>
    public static double MaxDepositFromConfig(JsonObject? config, double fallback)
    {
        if (config?.ContainsKey("maximum_deposit_usd") != true) return fallback;
        double raw = Num(config["maximum_deposit_usd"]);
        return raw <= 0 ? double.PositiveInfinity : raw;
    }

    /// <summary>
    /// Example: 50.5 gives "50.5"; no positive minimum gives "100".
    /// </summary>
    public static string DefaultAmountFor(double minDeposit) =>
        minDeposit > 0 ? minDeposit.ToString(Inv) : "100";

    /// <summary>
    /// Checks run in order (minimum, maximum, held balance) and the first hit wins; an empty string
    /// means the amount is acceptable, and a zero amount skips both USD bounds.
    /// </summary>
    public static string AmountBoundMessage(double amountUsd, DepositAsset asset, bool haveTokenView,
        double maxD, double minD, double tokenAmount)
    {
        if (amountUsd > 0 && minD > 0 && amountUsd < minD)
            return $"Minimum deposit is ${FmtGrouped(minD)}. You'll need to increase the amount.";
        if (amountUsd > 0 && double.IsFinite(maxD) && amountUsd > maxD)
            return $"Maximum deposit is ${FmtGrouped(maxD)}. Please reduce the amount.";
        if (haveTokenView && tokenAmount > asset.Balance)
            return $"That is more {asset.Token.Symbol} than you hold ({FmtTokenAmount(asset.Balance, false)}).";
        return "";
    }

    /// <summary>
    /// Preset 0 means the whole balance, any other value a percentage; null when nothing is held.
    /// Example: stable balance 800, preset 50, max 500 gives "400.00" with no exact token string.
    /// </summary>
    public static (string Input, string? Exact)? ApplyAmountPreset(
        DepositAsset asset, int preset, double price, double maxD)
    {
        double bal = asset.Balance;
        if (bal <= 0) return null;
        if (asset.IsStable)
        {
            double usd = Math.Min(preset == 0 ? bal : bal * preset / 100.0, maxD);
            return (FmtTokenAmount(usd, true), null);
        }
        // Example: price 3000 and max 500 cap a token deposit at about 0.1667 tokens; unknown
        // price or no maximum leaves it uncapped.
        double tokenCap = price > 0 && double.IsFinite(maxD) ? maxD / price : double.PositiveInfinity;
        double tok = Math.Min(preset == 0 ? bal : bal * preset / 100.0, tokenCap);
        // Returns the USD input text and the exact token amount, so TokensForUsd can use the exact
        // figure instead of re-deriving it from price.
        return ((tok * price).ToString("0.00", Inv), tok.ToString(Inv));
    }

    /// <summary>
    /// The label follows a fixed precedence (paused, submitting, no amount, over balance,
    /// allocations) while CanSubmit needs every check to pass; allocations within 0.5 of 100 count
    /// as complete, e.g. 99.6.
    /// </summary>
    public static (bool CanSubmit, string CtaLabel, double TokenAmount) SummaryCta(
        double allocSumPct, string amount, DepositAsset? asset, bool paused, bool submitting, double tokenAmount)
    {
        var a = ParseNum(amount);
        var have = a > 0;
        // For null or stable assets the typed USD amount is what gets sent; otherwise the caller's
        // token amount is used.
        var sendAmount = asset?.IsStable != false ? a : tokenAmount;
        // A row with zero balance is never flagged as over balance.
        var insufficient = asset != null && asset.Balance > 0 && sendAmount > asset.Balance;
        var allocOk = Math.Abs(allocSumPct - 100) < 0.5;
        bool can = have && !insufficient && allocOk && !submitting && !paused;
        var cta = paused ? "Deposits paused" :
            submitting ? "Processing…" :
            !have ? "Enter amount" :
            insufficient ? "Exceeds balance" :
            !allocOk ? "Set allocations to 100%" : "Deposit " + (asset?.Token.Symbol ?? "—");
        return (can, cta, sendAmount);
    }

    /// <summary>
    /// Gives 100 to the chosen active strategy and 0 to the other; an unknown id gives all zeros.
    /// </summary>
    public static Dictionary<string, double> SelectStrategy(string id)
        => ActiveStrategies.ToDictionary(s => s.Id, s => s.Id == id ? 100d : 0);

    /// <summary>
    /// Only active strategies count, so weight on a Soon strategy is ignored here.
    /// </summary>
    public static double AllocationSum(IReadOnlyDictionary<string, double> allocations)
        => ActiveStrategies.Sum(s => allocations.GetValueOrDefault(s.Id));

    public sealed record PlanItem(double Amount, string Label, string Mode, double Pct);

    /// <summary>
    /// Each amount is rounded to 6 decimals: 250 split 60/40 gives 150 and 100; strategies at 0% or
    /// Soon are left out.
    /// </summary>
    public static List<PlanItem> BuildAllocationPlan(double amountNum, IReadOnlyDictionary<string, double> pct)
        => Strategies.Where(s => !s.Soon && pct.GetValueOrDefault(s.Id) > 0)
            .Select(s => new PlanItem(
                Math.Round(amountNum * (pct[s.Id] / 100.0) * 1e6) / 1e6, s.Name, s.BackendMode, pct[s.Id]))
            .ToList();

    /// <summary>
    /// Unlike AllocationSum this includes Soon strategies. Example: ultra 50 and alpha 50 give (240
    /// + 1315) / 100 = 15.55.
    /// </summary>
    public static double WeightedTargetApr(IReadOnlyDictionary<string, double> allocations)
    {
        double total = Strategies.Sum(s => allocations.GetValueOrDefault(s.Id));
        if (total <= 0) return 0;
        return Strategies.Sum(s => allocations.GetValueOrDefault(s.Id) * s.Apy) / total;
    }

    public enum DepositRoute
    {
        /// <summary>
        /// Transfer shares Collateral's value, so the two names are interchangeable.
        /// </summary>
        Collateral, Transfer = Collateral, AlphaBridge, AlphaHubDirect, AlphaZalneviaDirect, AlphaHubSwap, Router,
    }

    /// <summary>
    /// Only a single-slice alpha_seeker plan with the flag set gets an alpha route. Example: a bsc
    /// row gives AlphaBridge; an arbitrum row holding a non-override token gives AlphaHubSwap; a
    /// native arbitrum row falls through to Router.
    /// </summary>
    public static DepositRoute ResolveDepositRoute(
        DepositAsset asset, IReadOnlyList<PlanItem> plan, bool alphaDebridgeBefore)
    {
        if (asset.IsTransfer) return DepositRoute.Collateral;
        var chain = asset.Network.Id;
        bool alphaSingle = plan.Count == 1 && NormStrategyMode(plan[0].Mode) == "alpha_seeker";
        if (alphaDebridgeBefore && alphaSingle)
        {
            // Chains other than Arbitrum and ZALNEVIA must bridge first.
            if (chain != "arbitrum" && chain != "zalnevia") return DepositRoute.AlphaBridge;
            if (chain == "arbitrum" && !asset.IsNative)
            {
                return IsCanonicalDepositToken(chain, asset.Address, "alpha_seeker")
                    ? DepositRoute.AlphaHubDirect : DepositRoute.AlphaHubSwap;
            }
            if (chain == "zalnevia") return DepositRoute.AlphaZalneviaDirect;
        }
        return DepositRoute.Router;
    }

    /// <summary>
    /// Formats without exponent, pads or cuts the fraction to the given decimals, then joins whole
    /// and fraction. Example: 1.5 with 6 decimals gives 1500000; 0.1234567 with 6 gives 123456,
    /// truncated.
    /// </summary>
    public static BigInteger ToRawAmount(double display, int decimals)
    {
        var parts = display.ToString("0.##################", Inv).Split('.');
        int d = Math.Max(0, decimals);
        var fracRaw = ((parts.Length > 1 ? parts[1] : "") + new string('0', d)).Substring(0, d);
        var whole = BigInteger.Parse(parts[0].Length > 0 ? parts[0] : "0", Inv);
        return whole * BigInteger.Pow(10, d) + (fracRaw.Length > 0 ? BigInteger.Parse(fracRaw, Inv) : BigInteger.Zero);
    }

    // ---- Pending-swap marker persistence ----

    public static string PendingSwapKey(string wallet, string chain) =>
        $"melratix_pending_swap_deposit:{wallet.ToLowerInvariant()}:{chain}";

    /// <summary>
    /// Records the allocation slices of a swap deposit and which labels have been completed.
    /// </summary>
    public sealed class PendingSwapMarker
    {
        public List<(double Amount, string Label, string Mode)> Allocations { get; set; } = [];
        public int CanonicalDecimals { get; set; } = 6;
        public string CanonicalSymbol { get; set; } = "";
        public string CanonicalToken { get; set; } = "";
        public string Chain { get; set; } = "";
        public List<string> Completed { get; set; } = [];

        /// <summary>
        /// Sums slices whose Label is not in Completed; matching is exact, so two slices sharing a
        /// label drop out together.
        /// </summary>
        public double Remaining => Allocations.Where(a => !Completed.Contains(a.Label)).Sum(a => a.Amount);

        /// <summary>
        /// Adds a millisecond timestamp and a "v" of 1; FromJson reads neither.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["allocations"] = new JsonArray(Allocations.Select(a => (JsonNode)new JsonObject
            {
                ["amount"] = a.Amount, ["label"] = a.Label, ["mode"] = a.Mode
            }).ToArray()),
            ["canonicalDecimals"] = CanonicalDecimals,
            ["canonicalSymbol"] = CanonicalSymbol,
            ["canonicalToken"] = CanonicalToken,
            ["chain"] = Chain,
            ["completed"] = new JsonArray(Completed.Select(c => (JsonNode)JsonValue.Create(c)).ToArray()),
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["v"] = 1
        };

        /// <summary>
        /// Returns null for a non-object, an empty or missing canonicalToken, or missing
        /// allocations; decimals of zero or less become 6.
        /// </summary>
        public static PendingSwapMarker? FromJson(JsonNode? node)
        {
            if (node is not JsonObject o) return null;
            var token = Str(o["canonicalToken"]);
            var allocs = o["allocations"] as JsonArray;
            if (string.IsNullOrEmpty(token) || allocs == null) return null;
            int dec = (int)Num(o["canonicalDecimals"]);
            return new PendingSwapMarker
            {
                Allocations = allocs.OfType<JsonObject>().Select(a => (
                    Num(a["amount"]), Str(a["label"]) ?? "", Str(a["mode"]) ?? "")).ToList(),
                CanonicalDecimals = dec > 0 ? dec : 6,
                CanonicalSymbol = Str(o["canonicalSymbol"]) ?? "",
                CanonicalToken = token,
                Chain = Str(o["chain"]) ?? "",
                Completed = (o["completed"] as JsonArray)?.Select(c => Str(c) ?? "").ToList() ?? [],
            };
        }
    }

    /// <summary>
    /// Any exception while reading or parsing yields null, so callers see no marker.
    /// </summary>
    public static PendingSwapMarker? LoadPendingSwap(AppStorage storage, string wallet, string chain)
    {
        try
        {
            return PendingSwapMarker.FromJson(storage.App.GetNode(PendingSwapKey(wallet, chain)));
        }
        catch { return null; }
    }

    /// <summary>
    /// Save errors are swallowed, so a failed write leaves no stored marker and raises nothing.
    /// </summary>
    public static void SavePendingSwap(AppStorage storage, string wallet, string chain, PendingSwapMarker marker)
    {
        try { storage.App.SetJson(PendingSwapKey(wallet, chain), marker.ToJson().ToJsonString()); }
        catch { }
    }

    /// <summary>
    /// Errors while removing are swallowed as well.
    /// </summary>
    public static void ClearPendingSwap(AppStorage storage, string wallet, string chain)
    {
        try { storage.App.Remove(PendingSwapKey(wallet, chain)); }
        catch { }
    }

    /// <summary>splitReceived: attribute bridged total back to each allocation slice.</summary>
    public static List<(double Amount, string Label, string Mode)> SplitReceived(
        IReadOnlyList<PlanItem> plan, double receivedDisplay, double total)
        => plan.Select(a => (receivedDisplay * (a.Amount / total), a.Label, a.Mode)).ToList();

    // ---- Static-preview fixtures ----

    /// <summary>Balances for a 500 USDT BSC preview.</summary>
    public static JsonObject PreviewBalances() => new()
    {
        ["bsc"] = new JsonObject
        {
            ["chain"] = "bsc",
            ["tokens"] = new JsonArray(new JsonObject
            {
                ["amount"] = 500,
                ["contract"] = "0x55d398326f99059fF775485246999027B3197955",
                ["symbol"] = "USDT",
                ["usd_value"] = 500,
            }),
        }
    };

    /// <summary>
    /// With PreviewBalances this yields one bsc USDT row holding 500, since the address equals the
    /// bsc canonical entry; deposits are bounded to 100–500 USD.
    /// </summary>
    public static JsonObject PreviewIntakeConfig() => new()
    {
        ["chains"] = new JsonArray(new JsonObject
        {
            ["chain"] = "bsc",
            ["chain_id"] = 56,
            ["intake_router"] = "0x0000000000000000000000000000000000000001",
            ["supported_tokens"] = new JsonArray(new JsonObject
            {
                ["address"] = "0x55d398326f99059fF775485246999027B3197955",
                ["decimals"] = 18,
                ["is_native"] = false,
                ["is_stable"] = true,
                ["symbol"] = "USDT",
            }),
        }),
        ["maximum_deposit_usd"] = 500,
        ["minimum_deposit_usd"] = 100,
    };
}
