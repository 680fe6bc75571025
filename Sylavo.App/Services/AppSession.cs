using System.Text.Json.Nodes;
using Sylavo.App.Models;
using Sylavo.Core.Storage;

namespace Sylavo.App.Services;

/// <summary>What every logged-in view needs: storage, the Auth state, and navigation.</summary>
public sealed class AppSession
{
    public AuthService Auth { get; }
    public AppStorage Storage { get; }
    /// <summary>Left navigation dispatcher for the Settings manage area ("networks"/"contacts"/"sites").</summary>
    public Action<string>? NavigateArea { get; set; }
    public WalletService Wallet { get; }
    /// <summary>MELRATIX inference + Partner Hub transport.</summary>
    public MelratixClient Melratix { get; }
    /// <summary>Release Pool (DLRL) API client.</summary>
    public DlrlClient Dlrl { get; }
    public P2pClient P2p { get; }
    public SwapClient Swap { get; }
    /// <summary>Network settings made with the session: the MELRATIX origins of this build.</summary>
    public SessionSettings Settings { get; }

    /// <summary>Swap executor over this session's storage and swap client.</summary>
    public SwapExecutor SwapExecutor() => new(Storage, Swap);

    /// <summary>Right-hand pure content navigator.</summary>
    public Navigator Content { get; } = new();

    /// <summary>
    /// Every client shares the storage passed in here, so one AppStorage instance must back the
    /// whole session.
    /// </summary>
    public AppSession(AuthService auth, AppStorage storage)
    {
        Auth = auth;
        Storage = storage;
        Wallet = new WalletService(storage);
        Melratix = new MelratixClient(storage);
        Swap = new SwapClient();
        Dlrl = new DlrlClient(storage);
        P2p = new P2pClient(storage);
        Settings = new SessionSettings([new JsonObject
        {
            ["MELRATIX_URL"] = MelratixEnv.BaseUrl,
            ["API_TMP_MIRROR_URL"] = MelratixEnv.ApiBaseUrl,
        }]);
    }

    public UpdateService Updates => UpdateService.Shared;

    public WalletStore Wallets => Auth.Wallets;

    public WalletAccount? Active => Auth.ActiveAccount;

    /// <summary>Fires after any wallet-set change (add/activate/rename/remove/hide).</summary>
    public event Action? WalletsChanged;

    /// <summary>Reload the wallet store after a wallet-set change and notify views via
    /// <see cref="WalletsChanged"/>.</summary>
    public void Reload()
    {
        Auth.ReloadWallets();
        WalletsChanged?.Invoke();
    }

    public void SetActiveAccount(string publicKey)
    {
        Wallet.SetActive(publicKey);
        Reload();
    }

    /// <summary>The selected RPC network, falling back to the default for the active account's family.</summary>
    public ChainInfo ActiveNetwork()
    {
        // The chain id is read as a double because JSON numbers may be stored with a fractional
        // form; it is truncated to int below.
        if (Storage.App.GetNode("activeNetwork") is JsonObject n &&
            n["chainId"] is JsonValue cv && cv.TryGetValue<double>(out double id))
        {
            int chainId = (int)id;
            // Chain id 3 is routed straight to Solana before the EVM lookup, so no EVM network can
            // be selected under that id.
            if (chainId == ChainRegistry.Solana.ChainId) return ChainRegistry.Solana;
            ChainInfo? found = ChainRegistry.FindEvm(Storage, chainId);
            // An EVM network picked for another account does not carry over to a NON-EVM one.
            if (found is not null && Active?.Type != "NON-EVM") return found;
        }
        // An unknown or missing stored chain falls back to the default for the active account's
        // type, and to EVM when no account is active.
        return ChainRegistry.DefaultFor(Active?.Type ?? "EVM");
    }

    public event Action? NetworkChanged;

    /// <summary>Every EVM network (built-in plus custom), for the topbar selector.</summary>
    public IReadOnlyList<ChainInfo> Networks => ChainRegistry.AllEvmChains(Storage);

    /// <summary>Switch the active network.</summary>
    public void ChangeActiveNetwork(ChainInfo chain)
    {
        var node = new JsonObject
        {
            ["chainId"] = chain.ChainId,
            ["symbol"] = chain.Symbol,
            ["name"] = chain.Name,
            ["rpc"] = chain.Rpc,
            ["exploreruri"] = chain.ExplorerTxBase,
        };
        // Both keys are written before NetworkChanged fires, so handlers read the new network from
        // storage.
        Storage.App.SetJson("activeNetwork", node.ToJsonString());
        Storage.App.SetJson("activeEnvironment", JsonValue.Create(chain.Rpc)!.ToJsonString());
        NetworkChanged?.Invoke();
    }

    /// <summary>Token service for an explicit chain.</summary>
    public TokenService Tokens(ChainInfo chain) => new(Storage, chain, Active?.PublicKey ?? "");

    /// <summary>Send service for an explicit chain — callers pass the chain matching their token.</summary>
    public SendService Send(ChainInfo chain) => new(Storage, chain, Active?.PublicKey ?? "");

    /// <summary>
    /// A new store is built on every read, so callers should keep the instance instead of reading
    /// the property repeatedly.
    /// </summary>
    public TransactionStore Transactions => new(Storage);
}

/// <summary>Per-session network settings; <see cref="ApiRoot"/> lists the API origins in use.</summary>
public sealed record SessionSettings(JsonArray ApiRoot);
