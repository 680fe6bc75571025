namespace Sylavo.App.Views.Auth;

/// <summary>
/// Which sign-up flow SignUpView runs after the password step: a new phrase, an entered phrase,
/// or accounts synced from the extension.
/// </summary>
public enum SignUpMode
{
    Create,
    Import,
    Sync,
}
