using Sylavo.App.Services;
using Xunit;

namespace Sylavo.Tests.App;

public class DeepLinkTests
{
    [Fact]
    public void LinkArrivingBeforeTheShellIsHandedOverWhenANavigatorAttaches()
    {
        var first = new List<string>();
        Action<string> firstShell = first.Add;

        // DeepLink is static; with no navigator attached the link is held and handed to the next
        // one to attach.
        DeepLink.Deliver("sylavo://swap");
        DeepLink.AttachNavigator(firstShell);
        Assert.Equal(["Swap"], first);

        DeepLink.Deliver("sylavo://settings");
        Assert.Equal(["Swap", "Settings"], first);

        // A shell that has gone no longer receives links; the next one gets what arrived meanwhile.
        DeepLink.DetachNavigator(firstShell);
        DeepLink.Deliver("sylavo://wallet/receive");
        Assert.Equal(2, first.Count);

        var second = new List<string>();
        Action<string> secondShell = second.Add;
        DeepLink.AttachNavigator(secondShell);
        // Detaching leaves the static DeepLink without a navigator, and the path after the host is
        // dropped: "wallet/receive" arrives as "Wallet".
        DeepLink.DetachNavigator(secondShell);
        Assert.Equal(["Wallet"], second);
    }
}
