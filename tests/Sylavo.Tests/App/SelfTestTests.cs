using System.IO;
using Sylavo.App;
using Xunit;

namespace Sylavo.Tests.App;

public class SelfTestTests
{
    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var report = Path.Combine(Path.GetTempPath(), "sylavo-selftest-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            var code = SelfTest.Run(["--selftest", report]);
            var text = File.ReadAllText(report);
            // The report text is the failure message, so a failing check shows in the test output.
            Assert.True(code == 0, text);
            Assert.Contains("ALL PASS", text);
        }
        finally
        {
            // The report file is removed even when the run fails.
            File.Delete(report);
        }
    }
}
