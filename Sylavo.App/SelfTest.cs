/*
 * Runs a headless self-test of wallet, auth, formatting, storage, network, MELRATIX, P2P math,
 * deep-link and auto-update helpers, and builds a demo shell window. Run executes each check in
 * order against in-memory storage and collects a PASS or FAIL line for each one. It then writes
 * those lines to a report file and returns 0 only when every check passed. Each section makes its
 * own AppStorage under a fresh GUID-named temp path, so state never carries from one section to
 * the next. The exception is the auth and reset checks, which reuse the first storage. DemoWindow
 * seeds a separate storage with three accounts and opens the shell over it.
 */
using System.IO;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Windows;
using Sylavo.App.Models;
using Sylavo.App.Services;

namespace Sylavo.App;

/// <summary>Headless verification of the data layer (runs under <c>--selftest</c>).</summary>
internal static class SelfTest
{
    /// <summary>
    /// Returns the process exit code, 0 when all checks pass and 1 otherwise; the report's last
    /// line says ALL PASS or FAILURES PRESENT.
    /// </summary>
    public static int Run(string[] args)
    {
        // The report path is the argument right after --selftest. If that flag is last or absent,
        // the report goes to sylavo-selftest.txt in the temp folder.
        var reportIndex = Array.IndexOf(args, "--selftest");
        var reportPath = (reportIndex >= 0 && reportIndex + 1 < args.Length)
            ? args[reportIndex + 1]
            : Path.Combine(Path.GetTempPath(), "sylavo-selftest.txt");

        // This directory backs the first storage and is the only one the finally block deletes.
        var dir = Path.Combine(Path.GetTempPath(), "sylavo-selftest-" + Guid.NewGuid().ToString("N"));
        var lines = new List<string>();
        var ok = true;

        // Local helper that records one result line and folds the condition into ok.
        void Check(string name, bool condition)
        {
            // Because the flags are AND-ed, one failed check keeps ok false for the rest of the
            // run even if later checks pass.
            ok &= condition;
            lines.Add((condition ? "PASS" : "FAIL") + " " + name);
        }

        // Any exception ends the remaining checks at once. The outer catch logs it as a failure
        // instead of crashing, so the report is still written.
        try
        {
            // --- First launch -------------------------------------------
            var storage = AppStorage.InMemory(dir);
            // StorePassword runs before CreateFromMnemonic, and each wallet setup in this method
            // uses that same order.
            var wallets = new WalletService(storage);
            wallets.StorePassword("Abcdef1!");

            var mnemonic = WalletService.GenerateMnemonic();
            Check("mnemonic is 12 words", mnemonic.Split(' ').Length == 12);
            Check("mnemonic valid", WalletService.IsValidMnemonic(mnemonic));

            wallets.CreateFromMnemonic(mnemonic);
            // State is re-read from the secure "wallets" entry rather than taken from return
            // values, so these checks cover what was persisted.
            var store = WalletStore.Parse(storage.Secure.Json("wallets"));
            Check("one EVM account", store.Evm.Count == 1);
            Check("active is the EVM account", store.Active?.PublicKey == store.Evm[0].PublicKey);
            // 42 characters is the "0x" prefix plus 40 hex digits.
            Check("address is 0x + 40 hex",
                store.Evm[0].PublicKey.StartsWith("0x") && store.Evm[0].PublicKey.Length == 42);

            // AuthService is built only after the wallet exists, so Initialize sees an account and
            // should start Locked rather than NoAccount.
            var auth = new AuthService(storage);
            auth.Initialize();
            Check("locked after wallet exists", auth.State == AuthState.Locked);
            Check("wrong password rejected", auth.Unlock("nope") == AuthService.UnlockResult.WrongPassword);
            Check("correct password unlocks", auth.Unlock("Abcdef1!") == AuthService.UnlockResult.Success);
            Check("unlocked state", auth.State == AuthState.Unlocked);
            Check("active account set", auth.ActiveAccount?.PublicKey == store.Evm[0].PublicKey);
            // Locking here gives the lockout loop below a Locked starting state.
            auth.Lock();
            Check("lock returns to locked", auth.State == AuthState.Locked);

            // --- Brute-force lockout --------------------------------------
            var result = AuthService.UnlockResult.WrongPassword;
            // Only the fifth result is kept. The check needs that last attempt to report LockedOut
            // and a positive remaining lockout time.
            for (var i = 0; i < 5; i++)
            {
                result = auth.Unlock("nope" + i);
            }
            // The count of five is the number of bad attempts in this loop. The earlier wrong
            // password "nope" happened before a successful unlock.
            Check("locked out after 5 attempts", result == AuthService.UnlockResult.LockedOut && auth.LockoutRemainingMs() > 0);

            // --- Reset clears everything --------------------------------
            auth.ResetWallet();
            // ResetWallet runs while still locked out and must still remove the persisted wallets
            // entry.
            Check("reset clears wallets", storage.Secure.Json("wallets") is null);
            Check("reset goes to no-account", auth.State == AuthState.NoAccount);

            // --- Import HD wallet + private key (deterministic) ---------
            var importStorage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-selftest-" + Guid.NewGuid().ToString("N")));
            // A fixed, widely used test mnemonic gives a known first address, so derivation can be
            // checked against an exact string.
            var importWallet = new WalletService(importStorage);
            importWallet.StorePassword("Abcdef1!");
            importWallet.CreateFromMnemonic("test test test test test test test test test test test junk");
            var importedStore = WalletStore.Parse(importStorage.Secure.Json("wallets"));
            // Comparison is case-sensitive, so this also checks the mixed-case checksum form of
            // the derived address.
            Check("import derives Hardhat account 0", importedStore.Evm[0].PublicKey == "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266");

            // --- Import from mobile sync ---------------------------------
            var syncStorage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-selftest-" + Guid.NewGuid().ToString("N")));
            // The payload carries the mnemonic with one HD account at index 0, plus one raw
            // private key, both tagged EVM.
            var payload = new MobileSyncPayload(
                "test test test test test test test test test test test junk",
                new[] { new SyncHdAccount(0, "Main", "EVM") },
                new[] { new SyncImportedAccount("0x59c6995e998f97a5a0044966f0945389dc9e86dae88c7a8412f4603b6b78690d", "Imported", "EVM") });
            // The service is used without StorePassword, so sync import is expected to succeed
            // without that step.
            var (imported, keys, failures) = new WalletService(syncStorage).ImportSynced(payload);
            var syncedStore = WalletStore.Parse(syncStorage.Secure.Json("wallets"));
            // The tuple gives an imported count, a key count and a failure list; this payload is
            // expected to give 2, 2 and empty.
            Check("sync import no failures", failures.Count == 0 && imported == 2 && keys == 2);
            Check("sync seed account is Hardhat 0", syncedStore.Evm[0].PublicKey == "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266");
            Check("sync imported account is Hardhat 1", syncedStore.Evm[1].PublicKey == "0x70997970C51812dc3A010C7d01b50e0d17dc79C8");
            // After sync, the active account should be the seed-derived one at Evm[0], not the
            // imported key.
            Check("sync active is first EVM", syncedStore.Active?.PublicKey == syncedStore.Evm[0].PublicKey);

            // --- createEvmAccount: deterministic next derivation --------
            var accountStorage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-selftest-" + Guid.NewGuid().ToString("N")));
            var accountWallet = new WalletService(accountStorage);
            accountWallet.StorePassword("Abcdef1!");
            accountWallet.CreateFromMnemonic("test test test test test test test test test test test junk");
            // With index 0 already taken by creation from the mnemonic, the next derived account
            // is expected at index 1.
            var created = accountWallet.CreateEvmAccount("Account 2");
            Check("create next EVM is Hardhat 1", created.PublicKey == "0x70997970C51812dc3A010C7d01b50e0d17dc79C8");
            Check("create sets active",
                WalletStore.Parse(accountStorage.Secure.Json("wallets")).Active?.PublicKey == created.PublicKey);

            // Imported key: address recovered from the key (Hardhat account 2)
            var keyAccount = accountWallet.ImportPrivateKey("Imported", "0x57183529fe68755e95046dba63da8c9f94be02a21044d3baa6c43f74f9b0b00b");
            // For an imported key, the address comes from the key itself; it is appended as a
            // third EVM account.
            Check("import key is Hardhat 2", keyAccount.PublicKey == "0x3C44CdDdB6a900fa2b585dd299e03d12FA4293BC");

            // Safeguards
            try { accountWallet.CreateEvmAccount("Account 2"); Check("duplicate name rejected", false); }
            catch (WalletException) { Check("duplicate name rejected", true); }

            // After this, the try block above has already reused the name "Account 2", which must
            // throw WalletException. Any other exception type would reach the outer catch instead.
            accountWallet.Rename(created.PublicKey, "Renamed");
            var renamedStore = WalletStore.Parse(accountStorage.Secure.Json("wallets"));
            Check("rename updates the name", renamedStore.FindByPublicKey(created.PublicKey)?.AccountName == "Renamed");

            // Making the index-0 account active first means the Delete below targets an account
            // that is not active.
            accountWallet.SetActive("0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266");
            Check("set active switches account",
                WalletStore.Parse(accountStorage.Secure.Json("wallets")).Active?.PublicKey == "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266");

            accountWallet.Delete(created.PublicKey); // non-active account
            var remainingStore = WalletStore.Parse(accountStorage.Secure.Json("wallets"));
            Check("delete removes the account", remainingStore.FindByPublicKey(created.PublicKey) is null);
            // Two remain: the index-0 derived account and the imported key.
            Check("remaining accounts after delete", remainingStore.Evm.Count == 2);

            // --- Formatting ---------------------------------------------
            Check("usd zero", Format.Usd(0) == "$0.00");
            // Amounts above zero but below one cent show as "<$0.01" instead of rounding to
            // "$0.00".
            Check("usd tiny compact", Format.Usd(0.005) == "<$0.01");
            Check("usd grouped", Format.Usd(1234.5) == "$1,234.50");
            // Token balances show up to four decimals: 1.23456 rounds to 1.2346, values under
            // 0.0001 show as "<0.0001", and whole numbers like 1500 are grouped with no decimal
            // part.
            Check("token zero", Format.TokenBalance(0) == "0");
            Check("token tiny", Format.TokenBalance(0.00001) == "<0.0001");
            Check("token 4dp", Format.TokenBalance(1.23456) == "1.2346");
            Check("token grouped", Format.TokenBalance(1500) == "1,500");
            // Keeps the first 8 characters ("0x123456") and the last 6 ("abcdef"), joined by
            // "...".
            Check("truncate", Format.Truncate("0x1234567890abcdef", 8, 6) == "0x123456...abcdef");

            // --- TokenMerge: ERC20 + zero-suppressed portfolio merge ----
            var onChainEth = new Token
            {
                Symbol = "ETH", Name = "Ethereum", IsNative = true,
                Balance = 1, UsdRate = 2000,
            };
            // This on-chain token has a non-zero balance, so the merge keeps it. DAI below has a
            // zero balance and is dropped.
            var portfolioToken = new Token
            {
                Symbol = "USDC", Name = "USD Coin", TokenAddress = "0xA0b8",
                Balance = 5, UsdRate = 1, NetworkSymbol = "ETH",
            };
            // DAI has a zero balance on the portfolio side, so the merge drops it.
            var zeroToken = new Token { Symbol = "DAI", TokenAddress = "0x6b17", Balance = 0, UsdRate = 1, NetworkSymbol = "ETH" };

            // The first argument is the on-chain list and the second is the portfolio list.
            var merged = TokenMerge.Merge(new[] { onChainEth }, new[] { portfolioToken, zeroToken });
            Check("merge keeps on-chain + nonzero portfolio", merged.Count == 2);
            Check("merge drops zero-balance portfolio", merged.All(t => t.Symbol != "DAI"));
            // USD value is balance times rate: ETH is 1 × 2000 = 2000 and USDC is 5 × 1 = 5, so
            // ETH comes first.
            Check("merge sorts by usd value desc", merged[0].Symbol == "ETH" && merged[1].Symbol == "USDC");
            // The two native ETH tokens differ only in NetworkSymbol, and the check expects their
            // merge keys to differ.
            Check("native key ignores portfolio chain",
                TokenMerge.Key(onChainEth) != TokenMerge.Key(new Token { Symbol = "ETH", IsNative = true, NetworkSymbol = "ETH" }));

            // --- Portfolio asset mapping --------------------------------
            var asset = PortfolioApi.MapAsset(JsonNode.Parse(
                "{\"chain\":\"eth\",\"symbol\":\"ETH\",\"name\":\"Ethereum\",\"type\":\"NATIVE\"," +
                "\"contractAddress\":null,\"decimals\":18,\"balance\":\"1.5\",\"tokenPrice\":2000}")!.AsObject());
            // The lowercase chain "eth" maps to NetworkSymbol "ETH", type NATIVE sets IsNative,
            // the string balance "1.5" parses to a double, and tokenPrice becomes UsdRate.
            Check("portfolio maps eth asset", asset is not null && asset.IsNative && asset.NetworkSymbol == "ETH"
                                              && asset.Balance == 1.5 && asset.UsdRate == 2000);
            var unknown = JsonNode.Parse("{\"chain\":\"fantom\",\"symbol\":\"FTM\"}")!.AsObject();
            // An asset on a chain the mapper does not know yields null rather than a token.
            Check("portfolio drops unknown chain", PortfolioApi.MapAsset(unknown) is null);

            // --- Transaction store filters ------------------------------
            var txStorage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-selftest-" + Guid.NewGuid().ToString("N")));
            // Transactions live in the App store, not Secure, and are seeded directly as a
            // serialized list.
            txStorage.App.SetJson("transactions", TxRecord.SerializeList(new[]
            {
                new TxRecord { Id = "1", Hash = "0xaaa", From = "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", To = "0x70997970C51812dc3A010C7d01b50e0d17dc79C8", ChainId = "1", Timestamp = 2, Type = "transfer-native-token" },
                new TxRecord { Id = "2", Hash = "0xbbb", From = "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", To = "0x70997970C51812dc3A010C7d01b50e0d17dc79C8", ChainId = "137", Timestamp = 1, Type = "transfer-token" },
                new TxRecord { Id = "3", Hash = "0xccc", From = "0x70997970C51812dc3A010C7d01b50e0d17dc79C8", To = "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", ChainId = "1", Timestamp = 3, Type = "transfer-native-token" },
            }));
            var txStore = new TransactionStore(txStorage);
            // Records 1 and 3 are on chain 1 and involve this account, but only record 1 has it as
            // From. An expected count of 1 matches sender-only filtering.
            Check("listFor filters by account + chain", txStore.ListFor("0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", 1).Count == 1);
            // Records 1 (chain 1) and 2 (chain 137) have this account as From; record 3 only as
            // To. So 2 matches sender-only filtering across chains.
            Check("listAll filters by account across chains",
                txStore.ListAll(new[] { "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266" }).Count == 2);

            // --- Address validation / chain detection --------------------
            Check("evm checksummed address", global::Sylavo.App.Services.Addr.IsEvmAddress("0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266"));
            // Mixed-case addresses must match their checksum, while all-lowercase is accepted as
            // is. The next check lowercases only the first few letters, which breaks the checksum.
            Check("evm all-lower address", global::Sylavo.App.Services.Addr.IsEvmAddress("0xf39fd6e51aad88f6f4ce6ab8827279cfffb92266"));
            Check("evm bad checksum rejected", !global::Sylavo.App.Services.Addr.IsEvmAddress("0xf39fd6e51aad88F6F4ce6aB8827279cffFb92266"));
            // A 32-character run of '1' is classed as NON-EVM; text matching no format gives null.
            Check("detect solana as non-evm", global::Sylavo.App.Services.Addr.DetectChainType("11111111111111111111111111111111") == "NON-EVM");
            Check("detect garbage as null", global::Sylavo.App.Services.Addr.DetectChainType("not-an-address") is null);

            // --- NetworkStore helpers -------------------------------------
            Check("strip tx suffix", global::Sylavo.App.Services.NetworkStore.StripTxSuffix("https://etherscan.io/tx/") == "https://etherscan.io");
            Check("to tx url appends", global::Sylavo.App.Services.NetworkStore.ToTxUrl("https://etherscan.io") == "https://etherscan.io/tx/");
            // Input that is only whitespace gives an empty string instead of "/tx/".
            Check("to tx url empty", global::Sylavo.App.Services.NetworkStore.ToTxUrl("   ") == "");

            // --- ContactStore / NetworkStore round trip --------------------
            var roundTripStorage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-selftest-" + Guid.NewGuid().ToString("N")));
            var contacts = new ContactStore(roundTripStorage);
            contacts.Add("Alice", "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", "EVM");
            // Single() throws unless exactly one contact exists, and the outer catch would record
            // that as a failure.
            var added = contacts.ReadAll().Single();
            Check("contact added", added.Name == "Alice" && added.Id.Length > 0);
            Check("duplicate detected", contacts.FindDuplicate("0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266") is not null);
            // excludeId lets an edit of a contact skip a match on itself when checking for
            // duplicates.
            Check("duplicate excludes self", contacts.FindDuplicate("0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", excludeId: added.Id) is null);
            contacts.Update(added.Id, "Alice 2", "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", "EVM");
            var edited = contacts.ReadAll().Single();
            // Update replaces the fields in place, and the Id assigned by Add must survive.
            Check("contact updated keeps id", edited.Name == "Alice 2" && edited.Id == added.Id);
            contacts.Delete(added.Id);
            Check("contact deleted", contacts.ReadAll().Count == 0);

            var networks = new NetworkStore(roundTripStorage);
            // A custom network is added under a chain ID (99999) that no built-in uses.
            networks.AddCustom("Testnet", "TST", 99999, "https://rpc.test/", "https://scan.test/tx/");
            Check("custom network added", networks.CustomNetworks().Any(c => c.ChainId == 99999));
            networks.SaveOverride(1, "https://my.eth.rpc", "https://my.scan/tx/");
            // An override on built-in chain 1 must change what Find returns for that chain, not
            // just be recorded.
            Check("built-in override applies", networks.HasOverride(1) && networks.Find(1)?.Rpc == "https://my.eth.rpc");
            networks.DeleteOverride(1);
            Check("override removed", !networks.HasOverride(1));
            networks.DeleteCustom(99999);
            Check("custom network removed", networks.CustomNetworks().All(c => c.ChainId != 99999));

            // --- MELRATIX normalization / mapping -----------------------------
            Check("normalize ultra", MelratixHelpers.NormalizeStrategy("ultra_safe") == "ultra-safe");
            Check("normalize capital", MelratixHelpers.NormalizeStrategy("Capital Safe") == "capital-safe");
            Check("normalize alpha", MelratixHelpers.NormalizeStrategy("alpha") == "alpha-seeker");
            Check("normalize default", MelratixHelpers.NormalizeStrategy("") == "ultra-safe");

            // Input uses snake_case *_usdt fields, which map to the *Usd properties.
            var metrics = MelratixHelpers.MapPortfolioMetrics(JsonNode.Parse(
                "{\"total_deployed_live_usdt\":100,\"total_buffered_usdt\":10,\"execution_gap_usdt\":5," +
                "\"displayed_fees_usdt\":3,\"total_deposit_input_usdt\":120,\"total_withdrawn_usdt\":20,\"avg_apr\":12,\"total_lp_current_value_usdt\":90}"));
            // Capital deployed is taken straight from total_deployed_live_usdt.
            Check("metrics capital deployed", metrics.CapitalDeployedUsd == 100);
            Check("metrics net deposits clamps", metrics.NetDepositsUsd == 100); // 120 - 20
            Check("metrics total holdings", metrics.TotalHoldingsUsd == 118); // 100 + 10 + 3 + 5
            // LP current value and APR pass through unchanged from total_lp_current_value_usdt and
            // avg_apr.
            Check("metrics lp current value", metrics.LpCurrentValueUsd == 90 && metrics.AverageApr == 12);

            // strategy_name goes through the same normalization, so "ultra_safe" becomes
            // "ultra-safe".
            var pos = MelratixHelpers.MapPositionRecord(JsonNode.Parse(
                "{\"pair\":\"ETH/USDC\",\"current_value_usdt\":50,\"deposit_amount_usdt\":40,\"fees_earned_usdt\":2," +
                "\"current_apr\":10,\"pnl_pct\":5,\"strategy_name\":\"ultra_safe\",\"status\":\"active\"}"));
            Check("position maps pair + strategy", pos is not null && pos.PairLabel == "ETH/USDC"
                                                   && pos.StrategyName == "ultra-safe" && pos.CurrentValueUsd == 50);

            // One position gives one summary: current value is 50 plus 2 fees = 52, and invested
            // is the 40 deposit.
            var summaries = MelratixHelpers.BuildStrategySummaries(new[] { pos! });
            Check("strategy summary value includes fees",
                summaries.Count == 1 && summaries[0].CurrentValueUsd == 52 && summaries[0].InvestedUsd == 40);

            // --- P2P math -------------------------------------------------
            var legSeller = P2pMath.LegOf("0.05", "1000", 2000, "SELLER", "1");
            Check("p2p leg seller gross", legSeller.GrossWei == BigInteger.Parse("50000000000000000000"));
            Check("p2p leg seller commission", legSeller.CommissionWei == BigInteger.Parse("10000000000000000000"));
            // Expected values satisfy credit = gross − commission: 50 − 10 = 40 (× 10^18).
            Check("p2p leg seller credit", legSeller.SellerCreditWei == BigInteger.Parse("40000000000000000000"));

            var legBuyer = P2pMath.LegOf("0.05", "1000", 2000, "BUYER", "1");
            // The buyer gross of 60 × 10^18 equals the seller gross plus commission (50 + 10).
            Check("p2p leg buyer gross", legBuyer.GrossWei == BigInteger.Parse("60000000000000000000"));

            var legTruncate = P2pMath.LegOf("0.123456", "777.777777777777", 2000, "SELLER", "1");
            // The expected gross ends in non-round digits, so the check pins the exact truncation
            // of a long-decimal amount rather than a rounded value.
            Check("p2p leg truncates amount", legTruncate.GrossWei == BigInteger.Parse("96021333333333237312"));
            // With exact: false, "0.123456" at 6 decimals scales to the integer 123456.
            Check("p2p toScaled micro", P2pMath.ToScaled("0.123456", 6, exact: false) == new BigInteger(123456));

            var payGross = P2pMath.PaymentGrossWei(new[] { new BigInteger(1_500_000) }, P2pMath.PaymentTagModulus - 1);
            // With the largest tag value (modulus − 1), a single 1,500,000 amount is expected to
            // give 2,999,999.
            Check("p2p payment gross tag", payGross == new BigInteger(2_999_999));

            // --- Deep links ----------------------------------------------
            Check("deeplink sylavo://melratix -> MELRATIX", DeepLink.ResolveArea("sylavo://melratix") == "MELRATIX");
            // A bare scheme with no host falls back to the MELRATIX area.
            Check("deeplink empty -> MELRATIX", DeepLink.ResolveArea("sylavo://") == "MELRATIX");
            // The host picks the area; any path after it, such as /receive or /feedback, does not
            // change the result.
            Check("deeplink swap -> Swap", DeepLink.ResolveArea("sylavo://swap") == "Swap");
            Check("deeplink wallet -> Wallet", DeepLink.ResolveArea("sylavo://wallet/receive") == "Wallet");
            Check("deeplink release-pool -> Release Pool", DeepLink.ResolveArea("sylavo://release-pool") == "Release Pool");
            Check("deeplink melratix-support -> MELRATIX Support", DeepLink.ResolveArea("sylavo://melratix-support/feedback") == "MELRATIX Support");
            Check("deeplink settings -> Settings", DeepLink.ResolveArea("sylavo://settings") == "Settings");
            // Any scheme other than sylavo yields null.
            Check("deeplink non-sylavo rejected", DeepLink.ResolveArea("https://site.example") is null);

            // --- Auto-update ---------------------------------------------
            Check("update newer patch", UpdateService.IsNewer("2.0.1", "2.0.0"));
            Check("update same not newer", !UpdateService.IsNewer("2.0.0", "2.0.0"));
            Check("update older not newer", !UpdateService.IsNewer("2.0.0", "2.1.0"));
            Check("update double-digit minor", UpdateService.IsNewer("1.10.0", "1.9.0"));
            // A prerelease of the same version does not count as newer than the release.
            Check("update ignores prerelease", !UpdateService.IsNewer("2.0.0-beta.1", "2.0.0"));

            // The file name and sha512 appear both in the files list and at top level with the
            // same values. releaseNotes is a YAML block literal of dash-prefixed lines.
            const string sampleYaml = "version: 2.1.0\nfiles:\n  - url: SYLAVO-Setup-2.1.0.exe\n    sha512: AbC123==\n    size: 123456\n" +
                                      "path: SYLAVO-Setup-2.1.0.exe\nsha512: AbC123==\nreleaseDate: '2026-02-01T00:00:00.000Z'\n" +
                                      "releaseName: 2.1.0\nreleaseNotes: |\n  - First note\n  - Second note\n";
            var manifest = UpdateManifest.Parse(sampleYaml);
            Check("manifest version", manifest.Version == "2.1.0");
            Check("manifest file", manifest.FileName == "SYLAVO-Setup-2.1.0.exe");
            Check("manifest sha512", manifest.Sha512 == "AbC123==");
            // Size is parsed as a long.
            Check("manifest size", manifest.ExpectedSize == 123456L);
            // The surrounding single quotes are removed from the release date.
            Check("manifest release date", manifest.ReleaseDate == "2026-02-01T00:00:00.000Z");
            // Each note line loses its leading "- " and indentation, so two bullet lines give two
            // entries.
            Check("manifest notes count", manifest.ReleaseNotes.Count == 2 && manifest.ReleaseNotes[0] == "First note");

            var genFeed = UpdateFeed.FromYaml("provider: generic\nurl: https://feed.example.com/desktop\nchannel: latest\n");
            // The generic provider builds the channel URL as url + "/" + channel + ".yml"; file
            // URLs are url + "/" + file name.
            Check("feed generic channel url", genFeed?.ChannelUrl == "https://feed.example.com/desktop/latest.yml");
            Check("feed generic file url", genFeed?.FileUrl("SYLAVO-Setup-2.1.0.exe") == "https://feed.example.com/desktop/SYLAVO-Setup-2.1.0.exe");

            var s3Feed = UpdateFeed.FromYaml("provider: s3\nbucket: sylavo-releases\nregion: us-east-1\npath: releases/desktop\nchannel: latest\n");
            // The s3 provider builds a virtual-hosted bucket URL from bucket, region and path,
            // then appends the channel file.
            Check("feed s3 channel url", s3Feed?.ChannelUrl == "https://sylavo-releases.s3.us-east-1.amazonaws.com/releases/desktop/latest.yml");

            // A generic feed with no url gives null instead of a partial feed.
            Check("feed missing url -> null", UpdateFeed.FromYaml("provider: generic\nchannel: latest\n") == null);
        }
        catch (Exception ex)
        {
            ok = false;
            // The whole exception, stack trace included, goes into the report as one FAIL line.
            lines.Add("FAIL exception: " + ex);
        }
        finally
        {
            // Cleanup errors are swallowed so that they cannot hide the test results.
            try { Directory.Delete(dir, recursive: true); } catch { }
        }

        lines.Add(ok ? "ALL PASS" : "FAILURES PRESENT");
        // The report file is overwritten on each run.
        File.WriteAllLines(reportPath, lines);
        return ok ? 0 : 1;
    }

    /// <summary>Shell preloaded with demo state, for the visual smoke test (<c>--demo</c>).</summary>
    public static Window DemoWindow()
    {
        // The demo storage uses its own GUID-named temp path and is not removed here.
        var dir = Path.Combine(Path.GetTempPath(), "sylavo-demo-" + Guid.NewGuid().ToString("N"));
        var storage = AppStorage.InMemory(dir);
        var wallets = new WalletService(storage);
        wallets.StorePassword("Abcdef1!");
        wallets.CreateFromMnemonic("test test test test test test test test test test test junk");
        // Derives the next HD account, named "Trading", after the mnemonic's first account.
        wallets.CreateEvmAccount("Trading");
        wallets.ImportPrivateKey("Imported", "0x57183529fe68755e95046dba63da8c9f94be02a21044d3baa6c43f74f9b0b00b");
        // The last add could have changed the active account, so the mnemonic's first derived
        // address is made active again before the shell opens.
        wallets.SetActive("0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266");
        // The shell is built over the seeded storage with demoUnlock set.
        return new ShellWindow(storage, demoUnlock: true);
    }
}
