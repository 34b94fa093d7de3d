// Stand-in for Chilkat.Cert, Pem, PublicKey, BinData and Xml (the Chilkat library cannot be had
// here), with only the members this repository calls, handing the work on to the BCL's X.509,
// ASN.1 and XML types.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Chilkat
{
	public class Cert
	{
		private X509Certificate2 _cert;

		internal Cert(X509Certificate2 cert) => _cert = cert;

		public Cert() { }

		public string LastErrorText { get; private set; } = "";

		/// <summary>Loads a DER or PEM certificate file.</summary>
		public bool LoadFromFile(string path)
		{
			try
			{
				_cert = X509CertificateLoader.LoadCertificateFromFile(path);
				return true;
			}
			catch (Exception ex)
			{
				try
				{
					_cert = X509Certificate2.CreateFromPem(File.ReadAllText(path));
					return true;
				}
				catch (Exception)
				{
					LastErrorText = $"Failed to load certificate from \"{path}\": {ex.Message}";
					return false;
				}
			}
		}

		public string SubjectCN => CommonName(_cert?.SubjectName);
		public string IssuerCN => CommonName(_cert?.IssuerName);

		/// <summary>Serial number as upper-case hex.</summary>
		public string SerialNumber => _cert?.SerialNumber;

		/// <summary>Start of validity as RFC 822 text in GMT, e.g. "Tue, 02 Jan 2024 10:00:00 GMT".</summary>
		public string ValidFromStr => _cert?.NotBefore.ToUniversalTime().ToString("r");

		/// <summary>End of validity as RFC 822 text in GMT.</summary>
		public string ValidToStr => _cert?.NotAfter.ToUniversalTime().ToString("r");

		/// <summary>Hash ("sha256", "sha1", "sha384", "sha512", "md5") of the SubjectPublicKeyInfo, as "base64" or "hex".</summary>
		public string GetSpkiFingerprint(string hashAlg, string encoding)
		{
			try
			{
				byte[] spki = _cert.PublicKey.ExportSubjectPublicKeyInfo();
				byte[] hash = hashAlg.ToLowerInvariant() switch
				{
					"sha1" => SHA1.HashData(spki),
					"sha384" => SHA384.HashData(spki),
					"sha512" => SHA512.HashData(spki),
					"md5" => MD5.HashData(spki),
					_ => SHA256.HashData(spki),
				};
				return encoding.Equals("hex", StringComparison.OrdinalIgnoreCase) ? Convert.ToHexString(hash) : Convert.ToBase64String(hash);
			}
			catch (Exception ex)
			{
				LastErrorText = ex.Message;
				return null;
			}
		}

		/// <summary>Puts the certificate's signature bytes into binData.</summary>
		public bool GetSignature(BinData binData)
		{
			try
			{
				var (_, _, signature) = Parts();
				binData.Data = signature;
				return true;
			}
			catch (Exception ex)
			{
				LastErrorText = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// The certificate as XML: &lt;certificate&gt; with &lt;tbsCertificate&gt; (base64 DER),
		/// &lt;signatureAlgorithm&gt;&lt;oid&gt;...&lt;/oid&gt;&lt;/signatureAlgorithm&gt; and &lt;signatureValue&gt; (base64).
		/// </summary>
		public string ExportCertXml()
		{
			try
			{
				var (tbs, algorithm, signature) = Parts();
				return new XElement("certificate",
					new XElement("tbsCertificate", Convert.ToBase64String(tbs)),
					new XElement("signatureAlgorithm", new XElement("oid", algorithm)),
					new XElement("signatureValue", Convert.ToBase64String(signature))).ToString();
			}
			catch (Exception ex)
			{
				LastErrorText = ex.Message;
				return null;
			}
		}

		/// <summary>Certificate ::= SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue BIT STRING }.</summary>
		private (byte[] tbs, string algorithm, byte[] signature) Parts()
		{
			var certificate = new AsnReader(_cert.RawData, AsnEncodingRules.DER).ReadSequence();
			byte[] tbs = certificate.ReadEncodedValue().ToArray();
			string algorithm = certificate.ReadSequence().ReadObjectIdentifier();
			byte[] signature = certificate.ReadBitString(out _);
			return (tbs, algorithm, signature);
		}

		private static string CommonName(X500DistinguishedName name) =>
			name?.EnumerateRelativeDistinguishedNames()
				.FirstOrDefault(rdn => rdn.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue() ?? "";
	}

	/// <summary>The certificates of a PEM file.</summary>
	public class Pem
	{
		private X509Certificate2Collection _certs = new X509Certificate2Collection();

		public string LastErrorText { get; private set; } = "";

		public int NumCerts => _certs.Count;

		/// <summary>Loads the certificates of a PEM file; password is for encrypted keys, which are not read.</summary>
		public bool LoadPemFile(string path, string password)
		{
			try
			{
				if (!File.ReadAllText(path).Contains("-----BEGIN ", StringComparison.Ordinal))
				{
					LastErrorText = $"\"{path}\" holds no PEM data.";
					return false;
				}
				var certs = new X509Certificate2Collection();
				certs.ImportFromPemFile(path);
				_certs = certs;
				return true;
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to load PEM file \"{path}\": {ex.Message}";
				return false;
			}
		}

		public Cert GetCert(int index) => index >= 0 && index < _certs.Count ? new Cert(_certs[index]) : null;
	}

	/// <summary>A public key read from a PEM (PUBLIC KEY or RSA PUBLIC KEY) or DER file.</summary>
	public class PublicKey
	{
		public string LastErrorText { get; private set; } = "";

		/// <summary>"rsa", "ecc", "dsa" or "ed25519"; empty until a key is loaded.</summary>
		public string KeyType { get; private set; } = "";

		/// <summary>Key size in bits; 0 until a key is loaded.</summary>
		public int KeySize { get; private set; }

		/// <summary>Version of this library (as in Chilkat, not a property of the key).</summary>
		public string Version => typeof(PublicKey).Assembly.GetName().Version?.ToString(3) ?? "";

		public bool LoadFromFile(string path)
		{
			try
			{
				byte[] data = File.ReadAllBytes(path);
				string text = System.Text.Encoding.ASCII.GetString(data);
				if (text.Contains("-----BEGIN RSA PUBLIC KEY-----", StringComparison.Ordinal))
				{
					using var rsa = RSA.Create();
					rsa.ImportFromPem(text);
					data = rsa.ExportSubjectPublicKeyInfo();
				}
				else if (text.Contains("-----BEGIN ", StringComparison.Ordinal))
				{
					var pem = PemEncoding.Find(text);
					data = Convert.FromBase64String(text[pem.Base64Data]);
				}
				var key = System.Security.Cryptography.X509Certificates.PublicKey.CreateFromSubjectPublicKeyInfo(data, out _);
				switch (key.Oid.Value)
				{
					case "1.2.840.113549.1.1.1":
						KeyType = "rsa";
						KeySize = key.GetRSAPublicKey().KeySize;
						break;
					case "1.2.840.10045.2.1":
						KeyType = "ecc";
						KeySize = key.GetECDsaPublicKey().KeySize;
						break;
					case "1.2.840.10040.4.1":
						KeyType = "dsa";
						KeySize = key.GetDSAPublicKey().KeySize;
						break;
					case "1.3.101.112":
						KeyType = "ed25519";
						KeySize = 256;
						break;
					default:
						LastErrorText = $"Unsupported public key algorithm {key.Oid.Value}.";
						return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to load public key from \"{path}\": {ex.Message}";
				return false;
			}
		}
	}

	/// <summary>A byte buffer.</summary>
	public class BinData
	{
		internal byte[] Data { get; set; } = Array.Empty<byte>();

		public byte[] GetBinary() => Data;
	}

	/// <summary>An XML element.</summary>
	public class Xml
	{
		private XElement _element;

		public Xml() { }

		private Xml(XElement element) => _element = element;

		public bool LoadXml(string xmlData)
		{
			try
			{
				_element = XElement.Parse(xmlData);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>The index-th child element, or null.</summary>
		public Xml GetChild(int index)
		{
			var child = _element?.Elements().ElementAtOrDefault(index);
			return child == null ? null : new Xml(child);
		}

		/// <summary>Content of the first child element with that tag, or null.</summary>
		public string GetChildContent(string tagPath) => _element?.Element(tagPath)?.Value;
	}
}
