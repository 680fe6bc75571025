namespace Sylavo.Core.Crypto;

public static class Ed25519Curve
{
    /// <summary>Whether 32 bytes decode to a point on the Ed25519 curve.</summary>
    public static bool IsOnCurve(byte[] point32) =>
        point32.Length == 32 && Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.ValidatePublicKeyPartial(point32, 0);
}
