/*
 * Checks for, downloads and installs updates while exposing a status. The second set of enum names
 * are aliases with the same values, so they compare equal to the first set.
 */
namespace Sylavo.Core.Updates;

public interface IUpdateEngine
{
    UpdateStatus Status { get; }
    string? StagedVersion { get; }
    Task CheckForUpdatesAsync();
    Task DownloadUpdateAsync();
    bool InstallAndRelaunch();
}

public enum UpdateStatus
{
    Idle,
    Unsupported,
    Checking,
    Available,
    NotAvailable,
    Downloading,
    Downloaded,
    Error,

    // The App's names for the same states.
    NotSupported = Unsupported,
    UpToDate = NotAvailable,
    ReadyToInstall = Downloaded,
    Failed = Error,
}
