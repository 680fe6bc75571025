namespace Sylavo.App.Controls;

/// <summary>
/// Kind of <see cref="AlertDialog"/>: picks its icon and accent colour.
/// </summary>
public enum AlertType
{
    Success,
    Warning,
    Confirm,
    Info,
    Error
}
