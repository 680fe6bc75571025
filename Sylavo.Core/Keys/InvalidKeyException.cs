namespace Sylavo.Core.Keys;

public sealed class InvalidKeyException(string message) : Exception(message);
