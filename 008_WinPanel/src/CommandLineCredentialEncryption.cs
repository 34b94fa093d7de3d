/*
 * Encrypts and decrypts strings with one AES instance that the static constructor builds from a
 * fixed ASCII key and a fixed 16-byte IV. Ciphertext travels as Base64 text, and Decrypt reverses
 * Encrypt.
 */
using System.Text;
using System.Security.Cryptography;

namespace WinPanel
{
    public static class CommandLineCredentialEncryption
    {
        static readonly SymmetricAlgorithm _sa;
        static readonly ICryptoTransform _encryptor, _decryptor;
        static CommandLineCredentialEncryption()
        {
            _sa = Aes.Create();
            _sa.IV = new byte[16];
            _sa.Key = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY!");
            _encryptor = _sa.CreateEncryptor();
            _decryptor = _sa.CreateDecryptor();
        }
        public static string Encrypt(string p)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(p);
            return System.Convert.ToBase64String(_encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
        }
        public static string Decrypt(string ep)
        {
            // The input must be Base64 produced by Encrypt with this key and IV; otherwise
            // FromBase64String or the padding check in TransformFinalBlock throws.
            byte[] bytes = System.Convert.FromBase64String(ep);
            return Encoding.ASCII.GetString(_decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
        }
    }
}
