// Stand-in for Chilkat.SshKey (the Chilkat library cannot be had here). The callers only set
// Password (the key's passphrase) and never load a key into it, so a public-key login with it
// fails as Chilkat's would, with "no private key" in LastErrorText.
namespace Chilkat
{
	public class SshKey
	{
		/// <summary>Passphrase of the private key.</summary>
		public string Password { get; set; } = "";

		internal const string NoKey = "The SshKey holds no private key: none was loaded into it.";
	}
}
