/*
 * Wraps one X.509 certificate file so it can be listed, compared and exported. The constructor
 * records type, path, serial number, raw public key and subject DN by reading Certificate, which
 * loads the file once and caches it in _cert. Name, date and key properties are computed from that
 * cached certificate on each read. The static helpers build lists of wrappers and reject a
 * certificate whose serial number and public key bytes both match one already in the list. Dispose
 * releases the cached certificate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Media;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace Obtanix.Sat
{
    public class CertificateWrapper : IDisposable
    {
        public enum CertType { Device, Trusted, None };
        private bool disposed = false;
        /// <summary>
        /// Null until Certificate is first read; it is disposed together with the wrapper.
        /// </summary>
        private X509Certificate2 _cert;

        public CertType Type { get; set; }
        public string FileName { get; set; }
        public string FullFileName { get; set; }
        public string SerialNumber { get; set; }

        public byte[] PublicKeyBytes { get; set; }

        public string SubjectDN { get; set; }

        /// <summary>
        /// Last colon-separated part of the subject CN: a CN of "Dev:1234" gives "1234", and a CN
        /// without colons is returned whole.
        /// </summary>
        public string ControlSerialNum
        {
            get
            {
                return SubjectCN.Split(':').Last();
            }
        }
        public string NotBefore
        {
            get
            {
                return Certificate.NotBefore.ToString();
            }
        }

        public string NotAfter
        {
            get
            {
                return Certificate.NotAfter.ToString();
            }
        }

        /// <summary>
        /// Compares local now with the validity window; a time exactly equal to either end still
        /// counts as valid, because only strictly earlier or later times fail.
        /// </summary>
        [XmlIgnore]
        public string Status
        {
            get
            {
                if (DateTime.Now < Certificate.NotBefore)
                    return "Not Yet Valid";
                else if (DateTime.Now > Certificate.NotAfter)
                    return "Expired";
                else
                    return "Valid";
            }
        }

        /// <summary>
        /// Loads from FullFileName on first access, so FullFileName must be set before any property
        /// that reads the certificate is used; a missing or unreadable file throws here.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                if (_cert == null)
                {
                    _cert = new X509Certificate2(FullFileName);
                }
                return _cert;
            }
        }

        public string IssuerCN
        {
            get
            {
                return GetCNFromCommaSeparatedStr(Certificate.IssuerName.Name);
            }
        }

        public string SubjectCN
        {
            get
            {
                return GetCNFromCommaSeparatedStr(Certificate.SubjectName.Name);
            }
        }

        /// <summary>
        /// Tries RSA, DSA, ECDH and then ECDSA. The first two give the .NET XML key format, the EC
        /// ones give Base64 SubjectPublicKeyInfo, and any other algorithm yields a fixed text.
        /// </summary>
        public String PublicKeyXMLString
        {
            get
            {
                RSA rsa = Certificate.PublicKey.GetRSAPublicKey();
                if (rsa != null)
                    return rsa.ToXmlString(false);

                DSA dsa = Certificate.PublicKey.GetDSAPublicKey();
                if (dsa != null)
                    return dsa.ToXmlString(false);

                ECDiffieHellman ecdh = Certificate.PublicKey.GetECDiffieHellmanPublicKey();
                if (ecdh != null)
                    return Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo());

                ECDsa ecdsa = Certificate.PublicKey.GetECDsaPublicKey();
                if (ecdsa != null)
                    return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());

                return "Unknown public key algorithm";
            }
        }

        /// <summary>
        /// Leaves every property unset; a wrapper made this way loads nothing until FullFileName is
        /// assigned.
        /// </summary>
        public CertificateWrapper() { }

        public CertificateWrapper(CertType _type, FileInfo fi)
        {
            // Checked before anything is stored, so a missing file throws a FileNotFoundException
            // that carries no path.
            if (!File.Exists(fi.FullName))
                throw new FileNotFoundException();

            Type = _type;
            FileName = fi.Name;
            FullFileName = fi.FullName;
            // Reading SerialNumber here forces the certificate to load, so a file that is not a
            // certificate fails in the constructor rather than later.
            SerialNumber = Certificate.SerialNumber;
            PublicKeyBytes = Certificate.PublicKey.EncodedKeyValue.RawData;

            SubjectDN = Certificate.SubjectName.Name;

        }

        /// <summary>
        /// Returns the text after the "=" of the first comma-separated part that starts with "CN=",
        /// or an empty string if there is none. For example, "CN=Dev:1234, O=Org" gives "Dev:1234".
        /// </summary>
        public static string GetCNFromCommaSeparatedStr(string commaSeparated)
        {
            foreach (string str in commaSeparated.Split(","))
            {
                string tmp = str.Trim();
                if (tmp.StartsWith("CN="))
                {
                    return tmp.Substring(tmp.IndexOf('=') + 1);
                }
            }
            return "";
        }

        /// <summary>
        /// The wrapper is built first, so file and parse errors surface before the duplicate check;
        /// a duplicate throws and leaves the list unchanged.
        /// </summary>
        public static void ImportCertificate(IList certList, CertType certType, FileInfo fi)
        {
            CertificateWrapper cw = new CertificateWrapper(certType, fi);
            if (AlreadyImported(certList, cw))
            {
                throw new CertificateAlreadyImportedException(cw.FileName);
            }

            certList.Add(cw);
        }

        /// <summary>
        /// A duplicate needs both an equal serial number and identical public key bytes; file names
        /// and types are not compared.
        /// </summary>
        public static bool AlreadyImported(IEnumerable certCollection, CertificateWrapper other)
        {
            foreach (CertificateWrapper cw in certCollection)
            {
                if (cw.SerialNumber == other.SerialNumber && cw.PublicKeyBytes.SequenceEqual(other.PublicKeyBytes))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsValid()
        {
            return Status == "Valid";
        }

        public override string ToString()
        {
            return "CertificateWrapper: Type: " + Type + ", Path: " + FullFileName + ", S/N: " + SerialNumber;
        }

        /// <summary>
        /// Only the managed path disposes the cached certificate; once the flag is set, later calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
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
