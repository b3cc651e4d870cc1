/*
 * Wraps BouncyCastle to turn hex text into bytes and to check an Ed25519 signature over a whole
 * message.
 */
using Org.BouncyCastle.Utilities.Encoders;

namespace EldeFen
{
    /// <summary>Ed25519-Prüfung der Freigabezeilen, über BouncyCastle.</summary>
    static class Ed25519
    {
        public static byte[] FromHex(string hex)
        {
            return Hex.DecodeStrict(hex);
        }

        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            // BouncyCastle takes the signature first, then the key, then the message with offset
            // and length, so the full message is verified.
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }
}
