using Sylavo.App.Services;
using Sylavo.Core.Updates;
using Xunit;

namespace Sylavo.Tests.App;

public class AutoUpdateCoordinatorTests
{
    private sealed class FakeEngine : IUpdateEngine
    {
        public UpdateStatus Status { get; set; } = UpdateStatus.Idle;
        /// <summary>
        /// A version is only reported once a download has finished, mirroring the Downloaded state.
        /// </summary>
        public string? StagedVersion => Status == UpdateStatus.Downloaded ? "2.0.0" : null;
        public TaskCompletionSource? CheckGate;
        public int Checks, Downloads, Installs;

        public async Task CheckForUpdatesAsync()
        {
            Checks++;
            // When set, the first check stays open until the test releases it, so a second tick
            // can arrive mid-run.
            if (CheckGate is not null) await CheckGate.Task;
            Status = UpdateStatus.Available;
        }

        public Task DownloadUpdateAsync()
        {
            Downloads++;
            Status = UpdateStatus.Downloaded;
            return Task.CompletedTask;
        }

        public bool InstallAndRelaunch()
        {
            Installs++;
            return true;
        }
    }

    [Fact]
    public async Task TickChecksDownloadsAndRestartsIntoTheRelease()
    {
        var engine = new FakeEngine();
        // With the window visible, one tick runs check, download and install in that order.
        await new AutoUpdateCoordinator(engine, () => true, false, _ => { }).TickAsync();
        Assert.Equal((1, 1, 1), (engine.Checks, engine.Downloads, engine.Installs));
    }

    [Fact]
    public async Task RestartWaitsWhileTheWindowIsHiddenAndFollowsWhenItIsShown()
    {
        var engine = new FakeEngine();
        var visible = false;
        var coordinator = new AutoUpdateCoordinator(engine, () => visible, false, _ => { });

        await coordinator.TickAsync();
        Assert.Equal(UpdateStatus.Downloaded, engine.Status);
        Assert.Equal(0, engine.Installs);

        visible = true;
        // The install held back while hidden happens on show, not on the next tick.
        coordinator.OnWindowShown();
        Assert.Equal(1, engine.Installs);
    }

    [Fact]
    public async Task TickWhileAnotherRunsDoesNothing()
    {
        var engine = new FakeEngine { CheckGate = new TaskCompletionSource() };
        var coordinator = new AutoUpdateCoordinator(engine, () => true, false, _ => { });

        var running = coordinator.TickAsync();
        // This second tick must return without waiting on the gate; if it joined the running one,
        // this await would never finish.
        await coordinator.TickAsync();
        Assert.Equal(1, engine.Checks);

        engine.CheckGate.SetResult();
        await running;
        Assert.Equal((1, 1, 1), (engine.Checks, engine.Downloads, engine.Installs));
    }
}
