/*
 * Wraps one X.509 certificate file with the data the tool needs: its kind (device or trusted),
 * file names, serial number, encoded public key and subject DN, all captured by the file
 * constructor. The certificate itself is loaded lazily from FullFileName and cached, and the CN,
 * date, status and key properties read through it. ImportCertificate and AlreadyImported together
 * add a wrapper to a list while rejecting a second wrapper with the same serial number and public
 * key bytes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace Obtanix.Sat
{
    public class CertificateWrapper : IDisposable
    {
        public enum CertType { Device, Trusted, None }
        private bool disposed;

        private X509Certificate2 _cert; // Actual native cert, which cannot be constructed via Deserialize ap easily
        public CertType Type { get; set; }
        public string FileName { get; set; } // Will exclude path
        public string FullFileName { get; set; }

        // Unique cert identifiers
        public string SerialNumber { get; set; }
        public byte[] PublicKeyBytes { get; set; }

        public string SubjectDN { get; set; }

        // "Extended" properties to be serialized later when needed
        public string ControlSerialNum { get { return SubjectCN.Split(':').Last(); } }
        public string NotBefore { get { return Certificate.NotBefore.ToString(); } }
        public string NotAfter { get { return Certificate.NotAfter.ToString(); } }
        [XmlIgnore]
        public string Status
        {
            get
            {
                // Compares local time against the certificate's validity window; IsValid depends
                // on the exact "Valid" string returned here.
                if (DateTime.Now < Certificate.NotBefore)
                    return "Not Yet Valid";
                else if (DateTime.Now > Certificate.NotAfter)
                    return "Expired";
                else
                    return "Valid";
            }
        }

        public X509Certificate2 Certificate
        {
            get
            {
                // First access parses the file at FullFileName and caches the result, so
                // FullFileName must be set beforehand, and later changes to it are not picked up.
                if (_cert == null)
                    _cert = new X509Certificate2(FullFileName);
                return _cert;
            }
        }

        public string IssuerCN
        {
            get { return GetCNFromCommaSeparatedStr(Certificate.IssuerName.Name); }
        }

        /// <summary>
        /// ControlSerialNum takes the text after the last ':' of this value, e.g. CN "Dev:1234"
        /// gives "1234"; a CN without ':' is returned whole.
        /// </summary>
        public string SubjectCN
        {
            get { return GetCNFromCommaSeparatedStr(Certificate.SubjectName.Name); }
        }

        public string PublicKeyXMLString
        {
            get
            {
                // Dealing with the type of the key is required 
                // because the public key may be based on 
                // RSA, DSA, or another public key algorithm.


                RSA? rsa = Certificate.PublicKey.GetRSAPublicKey();
                // Key types are tried in the order RSA, DSA, ECDH, ECDSA; RSA and DSA come back as
                // public-only XML and the EC cases as Base64 SubjectPublicKeyInfo, so the string's
                // format depends on the key type.
                if (rsa != null)
                {
                    return rsa.ToXmlString(false);
                }

                DSA? dsa = Certificate.PublicKey.GetDSAPublicKey();
                if (dsa != null)
                {
                    return dsa.ToXmlString(false);
                }

                ECDiffieHellman? ecdh = Certificate.PublicKey.GetECDiffieHellmanPublicKey();
                if (ecdh != null)
                {
                    return Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo());
                }

                ECDsa? ecdsa = Certificate.PublicKey.GetECDsaPublicKey();
                if (ecdsa != null)
                {
                    return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
                }

                // Indicate an error. At this point, no other PublicKey 
                // transform classes are compatible with 
                // SignedPublicKeyXML, such as CspKeyContainerInfo.
                return "Unknown public key algorithm";
            }
        }

        /// <summary>
        /// Leaves every property unset; Certificate cannot be read until FullFileName is assigned.
        /// </summary>
        public CertificateWrapper() { }

        // Constructor from a certificate file
        public CertificateWrapper(CertType _type, FileInfo fi)
        {
            if (!File.Exists(fi.FullName))
            { throw new FileNotFoundException(); }

            Type = _type;
            FileName = fi.Name;
            FullFileName = fi.FullName;
            // Reading Certificate here parses the file, so an unreadable certificate throws from
            // the constructor; the serial and key bytes are kept for duplicate checks.
            SerialNumber = Certificate.SerialNumber;
            PublicKeyBytes = Certificate.PublicKey.EncodedKeyValue.RawData;
            SubjectDN = Certificate.SubjectName.Name;
        }

        public static string GetCNFromCommaSeparatedStr(string commaSeparated)
        {
            // Returns the text after the first '=' of the first comma-separated part that starts
            // with "CN=", e.g. "CN=Dev:1234, O=Org" gives "Dev:1234"; a CN value containing a
            // comma is cut at that comma, and a string with no CN part yields an empty string.
            foreach (var part in commaSeparated.Split(","))
            {
                var t = part.Trim();
                if (t.StartsWith("CN="))
                {
                    return t.Substring(t.IndexOf("=") + 1);
                }
            }
            return "";
        }

        public static void ImportCertificate(IList certList, CertType certType, FileInfo fi)
        {
            var cw = new CertificateWrapper(certType, fi);
            // The duplicate exception gets only the file name, as its message, so its ImportedCert
            // is null and the list is left unchanged.
            if (AlreadyImported(certList, cw))
            {
                throw new CertificateAlreadyImportedException(cw.FileName);
            }
            certList.Add(cw);
        }

        public static bool AlreadyImported(IEnumerable certCollection, CertificateWrapper other)
        {
            // Each element is cast to CertificateWrapper; a match needs both the same serial
            // string and byte-equal public key bytes, so the same serial with a different key is
            // not a duplicate.
            foreach (CertificateWrapper certWrpper in certCollection)
            {
                if (certWrpper.SerialNumber == other.SerialNumber)
                    if (certWrpper.PublicKeyBytes.SequenceEqual(other.PublicKeyBytes))
                        return true;
            }
            return false;
        }

        public bool IsValid()
        {
            return Status == "Valid";
        }

        public override string ToString()
        {
            return $"CertificateWrapper: Type: {Type}, Path: {FullFileName}, S/N: {SerialNumber}";
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    _cert?.Dispose();
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
