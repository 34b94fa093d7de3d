using System.Security.Cryptography;
using System.Text;

namespace WinPanel
{
	/// <summary>
	/// Encrypts strings to Base64 and back with one AES key and IV fixed for the process; Decrypt
	/// accepts only output made with the same key bytes.
	/// </summary>
	public static class CommandLineCredentialEncryption
	{
		private static readonly SymmetricAlgorithm _sa = Aes.Create();
		private static readonly ICryptoTransform _encryptor;
		private static readonly ICryptoTransform _decryptor;
		static CommandLineCredentialEncryption()
		{
			// Create an instance of SA with fixed key and IV.
			_sa.IV = new byte[]
			{
					0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
					0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
			};
			_sa.Key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");

			// Create an encryptor and a decryptor using our instance of the symmetric algorithm.
			_encryptor = _sa.CreateEncryptor();
			_decryptor = _sa.CreateDecryptor();
		}

		/// <summary>
		/// Text goes through ASCII, so characters outside it become '?' and do not survive a round
		/// trip.
		/// </summary>
		public static string Encrypt(string p)
		{
			byte[] passBytes = Encoding.ASCII.GetBytes(p);
			return System.Convert.ToBase64String(_encryptor.TransformFinalBlock(passBytes, 0, passBytes.Length));
		}
		/// <summary>
		/// Throws FormatException on malformed Base64 and CryptographicException when the bytes do
		/// not decrypt or unpad.
		/// </summary>
		public static string Decrypt(string ep)
		{
			byte[] cryptBytes = System.Convert.FromBase64String(ep);
			return Encoding.ASCII.GetString(_decryptor.TransformFinalBlock(cryptBytes, 0, cryptBytes.Length));
		}
	}
}
