using System.IO;
using Sylavo.App.Services;
using Xunit;

namespace Sylavo.Tests.App;

public class P2pPaymentTests
{
    private const string Buyer = "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266";
    private const string BuyerKey = "0xac0974bec39a17e36ba4a6b4d238ff944bacb478cbed5efcae784d7bf4f2ff80";
    private const string OtherKey = "0x59c6995e998f97a5a0044966f0945389dc9e86dae88c7a8412f4603b6b78690d";
    private const string PayTo = "0x3C44CdDdB6a900fa2b585dd299e03d12FA4293BC";

    [Fact]
    public async Task PaymentSignedByAnotherAccountThanTheBuyerIsRefusedBeforeAnyRpc()
    {
        var methods = new List<string>();
        using var rpc = new LoopbackRpc((method, _) =>
        {
            lock (methods) methods.Add(method);
            throw new InvalidOperationException("unexpected RPC " + method);
        });
        var payments = new P2pPayment(AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-test-" + Guid.NewGuid().ToString("N"))));
        Task<string> Pay(string key) => payments.PayAsync("payment-1", Buyer, key, PayTo, P2pPayment.PinnedXusd,
            P2pPayment.PinnedChainId, 1, 1, PayTo, rpc.Url);

        var error = await Assert.ThrowsAsync<PaymentGuardException>(() => Pay(OtherKey));
        Assert.Equal("WRONG_BUYER", error.Code);
        Assert.Empty(methods);

        await Assert.ThrowsAnyAsync<Exception>(() => Pay(BuyerKey));
        Assert.NotEmpty(methods);
    }
}
