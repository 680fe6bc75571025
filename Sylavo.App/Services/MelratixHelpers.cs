/*
 * Turns loosely shaped JSON objects into typed portfolio, position and strategy records, and
 * formats numbers for display. ToNumber and FirstNumber read numeric fields that may arrive as
 * JSON strings or numbers, try alternative key names in order, and treat missing or unparseable
 * values as zero. MapPortfolioMetrics and MapPositionRecord build records from those reads.
 * BuildStrategySummaries then groups mapped positions by normalized strategy key and totals them.
 * Currency and percentage text uses fixed cultures, so output does not depend on the machine
 * locale.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sylavo.App.Services
{
    public static class MelratixHelpers
    {
        /// <summary>
        /// Lookups are ordinal against an upper-cased pair, so entries must be stored in upper case
        /// to ever match.
        /// </summary>
        private static readonly HashSet<string> DynamicAprPairs = new(StringComparer.Ordinal)
        {
            "ZALNEVIA/WETH",
            "WL1X/XUSD"
        };

        /// <summary>
        /// Returns 0 for a null node, for booleans, objects and arrays, for strings that fail to
        /// parse, and for any exception thrown while reading. String values accept thousands
        /// separators and parentheses, so "1,234.5" becomes 1234.5.
        /// </summary>
        public static double ToNumber(JsonNode? node)
        {
            if (node == null)
            {
                return 0;
            }

            try
            {
                return node.GetValueKind() switch
                {
                    JsonValueKind.String => double.TryParse(
                        node.GetValue<string>(),
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var parsedString) ? parsedString : 0,
                    JsonValueKind.Number => double.TryParse(
                        node.ToJsonString(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var parsedNumber) ? parsedNumber : 0,
                    _ => 0
                };
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The first key whose value is present and not JSON null wins, even if it parses to 0. For
        /// example, "a":"abc" returns 0 without trying later keys.
        /// </summary>
        private static double FirstNumber(JsonObject summary, params string[] keys)
        {
            foreach (var key in keys)
            {
                var node = summary[key];
                if (node != null && node.GetValueKind() != JsonValueKind.Null)
                {
                    return ToNumber(node);
                }
            }

            return 0;
        }

        public static string Usd(double value)
        {
            // Always uses US formatting with two decimals, so 1234.5 becomes "$1,234.50".
            return value.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
        }

        public static string CompactUsd(double value)
        {
            // Drops cents from 10 upward: 9.99 becomes "$9.99" and 12.4 becomes "$12". Negative
            // values are below 10 and always keep two decimals.
            return value.ToString(value >= 10 ? "C0" : "C2", CultureInfo.GetCultureInfo("en-US"));
        }

        public static string Percent(double value)
        {
            // A plus sign is added for zero and positive values, and negatives carry the minus
            // from the format. So 3.456 becomes "+3.46%", 0 becomes "+0.00%" and -1.2 becomes
            // "-1.20%".
            return (value >= 0 ? "+" : "") + value.ToString("0.00", CultureInfo.InvariantCulture) + "%";
        }

        public static bool IsDynamicApr(string pair, double apr)
        {
            // Upper-casing makes the pair match case-insensitive. A null pair becomes empty and
            // never matches, and the APR must also be below 5.
            return DynamicAprPairs.Contains((pair ?? "").ToUpperInvariant()) && apr < 5;
        }

        public static string TitleCase(string value)
        {
            var replaced = value.Replace('_', ' ').Replace('-', ' ');
            // "balance_yield" becomes "Balance Yield". ToTitleCase leaves words that are entirely
            // upper case unchanged.
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(replaced);
        }

        public static string NormalizeStrategy(JsonNode? raw)
        {
            // A null node becomes a null string, which the string overload treats as empty and
            // maps to "ultra-safe".
            return NormalizeStrategy(raw?.ToString());
        }

        public static string NormalizeStrategy(string raw)
        {
            // Runs of underscores or whitespace collapse to one hyphen, so "Capital  Safe" becomes
            // "capital-safe". Existing hyphens are left alone.
            var s = Regex.Replace((raw ?? "").ToLowerInvariant(), @"[_\s]+", "-");

            // Prefixes are checked in this order, so "Alpha_Seeker v2" maps to "alpha-seeker". Any
            // other non-empty value passes through lower-cased, and an empty one defaults to
            // "ultra-safe".
            return s.StartsWith("ultra", StringComparison.Ordinal)
                ? "ultra-safe"
                : s.StartsWith("capital", StringComparison.Ordinal)
                    ? "capital-safe"
                    : s.StartsWith("balance", StringComparison.Ordinal)
                        ? "balance-yield"
                        : s.StartsWith("alpha", StringComparison.Ordinal)
                            ? "alpha-seeker"
                            : s.Length > 0 ? s : "ultra-safe";
        }

        public static string StrategyLabel(string key)
        {
            // Unknown keys fall back to title case, so "momentum-plus" becomes "Momentum Plus".
            return key switch
            {
                "ultra-safe" => "Ultra-Safe",
                "capital-safe" => "Capital-Safe",
                "balance-yield" => "Balance-Yield",
                "alpha-seeker" => "Alpha-Seeker",
                _ => TitleCase(key.Replace('-', ' '))
            };
        }

        public static PortfolioMetrics MapPortfolioMetrics(JsonNode? summaryNode)
        {
            // A missing or non-object summary becomes an empty object, so every field reads as 0
            // or "".
            var summary = summaryNode as JsonObject ?? new JsonObject();
            var lpCurrentValueUsd = FirstNumber(summary, "total_lp_current_value_usdt", "total_current_value_usdt", "total_holdings");
            var capitalBuffer = ToNumber(summary["total_buffered_usdt"]);
            var executionSavings = FirstNumber(summary, "execution_gap_usdt", "execution_savings_usdt", "total_bridge_cost_usdt");
            var feesEarned = FirstNumber(summary, "displayed_fees_usdt", "total_fees_usdt");
            var capitalDeployedUsd = FirstNumber(summary, "total_deployed_live_usdt", "total_lp_current_value_usdt", "total_deployed_usdt");
            // Withdrawals are subtracted from deposits and the result is floored at zero. For
            // example, 1000 in and 1500 out gives 0.
            var netDepositsUsd = Math.Max(
                FirstNumber(summary, "total_deposit_input_usdt", "total_invested_usdt", "total_invested") -
                ToNumber(summary["total_withdrawn_usdt"]),
                0);
            var firstDepositAt = summary["first_deposit_at"]?.ToString() ?? "";

            return new PortfolioMetrics(
                capitalDeployedUsd + capitalBuffer + executionSavings + feesEarned,
                ToNumber(summary["avg_apr"]),
                ToNumber(summary["booster_apr"]),
                capitalDeployedUsd,
                capitalBuffer,
                executionSavings,
                feesEarned,
                netDepositsUsd,
                lpCurrentValueUsd,
                firstDepositAt
            );
        }

        public static PositionRecord MapPositionRecord(JsonNode? value)
        {
            var item = value as JsonObject ?? new JsonObject();
            var token0 = (item["token0_symbol"]?.ToString() ?? "").Trim();
            var token1 = (item["token1_symbol"]?.ToString() ?? "").Trim();
            // The first non-null key stops the fallback even if its value is blank. Only then are
            // the token symbols joined, skipping empty ones, so "ETH" and "" give "ETH".
            var pairLabel = (item["pair_base"]?.ToString() ?? item["pair"]?.ToString() ?? item["pool_name"]?.ToString() ?? "").Trim();
            if (pairLabel.Length == 0)
            {
                pairLabel = string.Join("/", new[] { token0, token1 }.Where(t => t.Length > 0));
            }

            var idNode = item["id"] ?? item["position_id"] ?? item["positionId"] ?? item["public_id"] ?? item["uuid"];
            var id = idNode?.ToString();

            var apr = FirstNumber(item, "current_apr", "apr", "apy", "fee_apr");
            var currentValueUsd = FirstNumber(item, "current_value_usdt", "current_value_usd");
            var depositAmountUsd = FirstNumber(item, "deposit_amount_usdt", "invested");
            var feesUsd = FirstNumber(item, "fees_earned_usdt", "unclaimed_fees_usdt", "fees_usdt", "total_fees_usdt");
            var pnlPercent = FirstNumber(item, "pnl_pct", "pnlPercent");
            var pnlUsd = FirstNumber(item, "pnl_usdt", "pnlAmount");
            // Any status other than exactly "exited" (case-sensitive), including a missing one,
            // becomes "active".
            var status = (item["status"]?.ToString() ?? "active") == "exited" ? "exited" : "active";
            var strategyName = NormalizeStrategy(item["strategy_mode"] ?? item["strategy"] ?? item["strategy_name"] ?? item["strategyName"]);

            return new PositionRecord(
                Apr: apr,
                CurrentValueUsd: currentValueUsd,
                DepositAmountUsd: depositAmountUsd,
                FeesUsd: feesUsd,
                PnlPercent: pnlPercent,
                PnlUsd: pnlUsd,
                Status: status,
                StrategyName: strategyName,
                PairLabel: pairLabel,
                Network: (item["network"]?.ToString() ?? item["chain"]?.ToString() ?? "").Trim(),
                Dex: (item["dex"]?.ToString() ?? "").Trim(),
                DetailId: string.IsNullOrEmpty(id) ? null : id
            );
        }

        public static List<StrategySummary> BuildStrategySummaries(IReadOnlyList<PositionRecord> positions)
        {
            // Normalizing again does not change names already produced by MapPositionRecord. Every
            // position is counted in the group, whatever its Status.
            return positions
                .GroupBy(p => NormalizeStrategy(p.StrategyName))
                .Select(group =>
                {
                    var items = group.ToList();
                    var invested = items.Sum(i => i.DepositAmountUsd);
                    // A current value of exactly 0 is replaced by the deposit amount before fees
                    // are added.
                    var currentValue = items.Sum(i => (i.CurrentValueUsd != 0 ? i.CurrentValueUsd : i.DepositAmountUsd) + i.FeesUsd);
                    var weight = invested > 0 ? invested : items.Count;
                    // The result is a deposit-weighted PnL. For deposits 100 and 300 with PnL 10
                    // and 2, it is (1000 + 600) / 400 = 4. When total invested is not positive,
                    // the divisor becomes the position count and each zero-deposit position weighs
                    // 1.
                    var weightedPnl = weight > 0 ? items.Sum(i => i.PnlPercent * (i.DepositAmountUsd != 0 ? i.DepositAmountUsd : 1)) / weight : 0;

                    return new StrategySummary(
                        group.Key,
                        StrategyLabel(group.Key),
                        items.Count,
                        invested,
                        currentValue,
                        weightedPnl
                    );
                })
                .OrderByDescending(s => s.CurrentValueUsd)
                .ToList();
        }

        /// <summary>
        /// TotalHoldingsUsd is the sum computed in MapPortfolioMetrics, not a value read from the
        /// JSON.
        /// </summary>
        public sealed record PortfolioMetrics(
            double TotalHoldingsUsd,
            double AverageApr,
            double BoosterApr,
            double CapitalDeployedUsd,
            double CapitalBufferUsd,
            double ExecutionSavingsUsd,
            double FeesEarnedUsd,
            double NetDepositsUsd,
            double LpCurrentValueUsd,
            string FirstDepositAt
        );

        /// <summary>
        /// Status is only "active" or "exited". DetailId is null when the source had no usable id.
        /// </summary>
        public sealed record PositionRecord(
            double Apr,
            double CurrentValueUsd,
            double DepositAmountUsd,
            double FeesUsd,
            double PnlPercent,
            double PnlUsd,
            string Status,
            string StrategyName,
            string PairLabel,
            string Network,
            string Dex,
            string DetailId
        );

        /// <summary>
        /// Id holds the normalized strategy key, and Name holds its display label from
        /// StrategyLabel.
        /// </summary>
        public sealed record StrategySummary(
            string Id,
            string Name,
            int ActivePositions,
            double InvestedUsd,
            double CurrentValueUsd,
            double PnlPercent
        );
    }
}
