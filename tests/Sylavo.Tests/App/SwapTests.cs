using System.IO;
using Sylavo.App.Models;
using Sylavo.App.Services;
using Xunit;

namespace Sylavo.Tests.App;

public class SwapTests
{
    [Fact]
    public async Task ZalneviaLegsAreRefusedBeforeAnyNetworkCall()
    {
        var storage = AppStorage.InMemory(Path.Combine(Path.GetTempPath(), "sylavo-test-" + Guid.NewGuid().ToString("N")));
        var eth = new SwapNetwork(1, "Ethereum", "ETH", "https://rpc.invalid", "");
        var zalnevia = new SwapNetwork(1066, "Layer One X", "ZALNEVIA", "https://rpc.invalid", "");
        var ethToken = new SwapToken("ETH", "Ethereum", 18, null, true);
        var wl1x = new SwapToken("WL1X", "WL1X", 18, "0x743B3A9094B2226AEfd5EbEE22071FCDb64c707f", false);

        var error = await Assert.ThrowsAsync<SwapUnsupportedException>(() =>
            new SwapExecutor(storage, new SwapClient()).ExecuteAsync(eth, ethToken, zalnevia, wl1x, "1", "0xf39Fd6e51aad88F6F4ce6aB8827279cffFb92266", "0x01"));
        Assert.Contains("later build", error.Message);
        Assert.Equal(SwapType.DebridgeCrossChain, SwapClient.Detect(1, 8453));
    }
}
