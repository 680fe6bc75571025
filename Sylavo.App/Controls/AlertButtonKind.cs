namespace Sylavo.App.Controls;

/// <summary>
/// Treatment of an <see cref="AlertButton"/>: names the PrimaryButton, SecondaryButton or
/// DestructiveButton style.
/// </summary>
public enum AlertButtonKind
{
    Primary,
    Secondary,
    Destructive
}
