/*
 * Builds AES transforms from a string key and one fixed IV that both methods share, so a Decryptor
 * made from the same key reverses an Encryptor's output.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SecureShell
{
    public static class Encryption
    {
        private static readonly byte[] _initializationVector = {0x03, 0x01, 0x04, 0x01, 0x05, 0x09, 0x02, 0x06,
                                                               0x05, 0x03, 0x05, 0x08, 0x09, 0x07, 0x09, 0x03 };

        public static ICryptoTransform Encryptor(string key)
        {
            // The key's ASCII bytes must be 16, 24 or 32 long, or AES key setup throws.
            return Aes.Create().CreateEncryptor(Encoding.ASCII.GetBytes(key), _initializationVector);
        }

        public static ICryptoTransform Decryptor(string key)
        {
            return Aes.Create().CreateDecryptor(Encoding.ASCII.GetBytes(key), _initializationVector);
        }

    }
}
