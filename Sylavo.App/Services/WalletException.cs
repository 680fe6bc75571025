/*
 * Sealed exception type that carries only a message string.
 */
namespace Sylavo.App.Services;

public sealed class WalletException : Exception
{
    public WalletException(string message) : base(message) { }
}
