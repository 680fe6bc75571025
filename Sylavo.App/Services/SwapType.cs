namespace Sylavo.App.Services;

/// <summary>
/// Route of a swap, as chosen by <see cref="SwapClient.Detect"/>: deBridge on one chain or
/// across chains, or a ZALNEVIA leg (both legs on 1066: the Quantum DEX; one leg: the WL1X swap).
/// </summary>
public enum SwapType
{
    Unsupported,
    DebridgeSameChain,
    DebridgeCrossChain,
    ZALNEVIAQuantumDex,
    Wl1xSwap,
    ZalneviaSameChain = ZALNEVIAQuantumDex,
    ZalneviaCrossChain = Wl1xSwap,
}
