namespace Sylavo.App.Controls;

/// <summary>
/// One button for <see cref="AlertDialog"/>: a <see cref="Label"/> resolved
/// into the dialog's result and a <see cref="Kind"/> naming one of the app's
/// button treatments.
/// </summary>
public sealed record AlertButton(string Label, AlertButtonKind Kind = AlertButtonKind.Primary);
