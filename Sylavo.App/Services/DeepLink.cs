using Microsoft.Win32;

namespace Sylavo.App.Services;

/// <summary>
/// <c>sylavo://</c> links: the protocol registration, the area a link opens, and the hand-off to
/// the main shell. A link that arrives before a shell has attached its navigator (a launch's own
/// link, or one while locked) is kept and delivered when the navigator attaches.
/// </summary>
public static class DeepLink
{
    private const string Scheme = "sylavo";
    private const string Prefix = Scheme + "://";

    private static readonly object Gate = new();
    private static Action<string>? navigator;
    private static string? pending;

    /// <summary>The first launch argument that is a sylavo:// link, or null.</summary>
    public static string? FromArgs(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Points the sylavo: URL protocol of the current user at this executable.</summary>
    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue("", "URL:SYLAVO");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex)
        {
            Log.Error("deep link registration failed: " + ex.Message);
        }
    }

    /// <summary>Opens the link's area in the attached shell, or keeps it until one attaches.</summary>
    public static void Deliver(string link)
    {
        Action<string>? navigate;
        lock (Gate)
        {
            navigate = navigator;
            // Only the latest undelivered link is kept.
            if (navigate is null) pending = link;
        }
        if (navigate is not null) Navigate(navigate, link);
    }

    public static void AttachNavigator(Action<string> navigate)
    {
        string? link;
        lock (Gate)
        {
            navigator = navigate;
            link = pending;
            pending = null;
        }
        if (link is not null) Navigate(navigate, link);
    }

    public static void DetachNavigator(Action<string> navigate)
    {
        lock (Gate)
        {
            if (navigator == navigate) navigator = null;
        }
    }

    /// <summary>
    /// The sidebar area a link opens, from its host (the text up to the first '/', '?' or '#');
    /// an empty host opens MELRATIX. Another scheme or an unknown host gives null.
    /// </summary>
    public static string? ResolveArea(string link)
    {
        if (!link.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = link[Prefix.Length..];
        var end = rest.IndexOfAny(['/', '?', '#']);
        return (end < 0 ? rest : rest[..end]).ToLowerInvariant() switch
        {
            "" or "melratix" => "MELRATIX",
            "swap" => "Swap",
            "wallet" => "Wallet",
            "release-pool" => "Release Pool",
            "melratix-support" => "MELRATIX Support",
            "settings" => "Settings",
            _ => null,
        };
    }

    private static void Navigate(Action<string> navigate, string link)
    {
        if (ResolveArea(link) is { } area) navigate(area);
    }
}
