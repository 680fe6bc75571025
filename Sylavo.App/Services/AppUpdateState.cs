/*
 * Immutable UI snapshot of the self-update; UpdateService builds each new one from the last with a
 * with-expression, so fields it does not set carry over.
 */
using Sylavo.Core.Updates;

namespace Sylavo.App.Services;

/// <summary>UI snapshot of the self-update.</summary>
public sealed record AppUpdateState
{
    public UpdateStatus Status { get; init; } = UpdateStatus.NotSupported;
    public string CurrentVersion { get; init; } = "";
    public string? AvailableVersion { get; init; }
    public string? DownloadedVersion { get; init; }
    public string? ReleaseDate { get; init; }
    public string? ReleaseName { get; init; }
    public IReadOnlyList<string> ReleaseNotes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null when no figure is known; 0 to 100 while downloading.
    /// </summary>
    public double? ProgressPercent { get; init; }
    public string? CheckedAt { get; init; }
    public string? Error { get; init; }
    public bool CanCheck { get; init; } = true;
}
