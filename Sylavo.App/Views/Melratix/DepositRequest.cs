/*
 * Immutable record grouping chain, RPC endpoint, token details and amount into one value.
 */
namespace Sylavo.App.Views.Melratix;

public sealed record DepositRequest(
    string SourceChain,
    string RpcUrl,
    int ChainId,
    string Token,
    string TokenAddress,
    int TokenDecimals,
    bool IsNative,
    double Amount);
