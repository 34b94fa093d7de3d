/*
 * Signals that a certificate was already imported and can carry that certificate. Code is -1 when
 * it is built from the certificate and 0 otherwise.
 */
using System;
using System.Runtime.Serialization;

namespace Obtanix.Sat
{
    [Serializable()]
    public class CertificateAlreadyImportedException : Exception
    {
        public CertificateWrapper ImportedCert { get; }
        public int Code { get; }

        public CertificateAlreadyImportedException() : base() { Code = 0; }
        public CertificateAlreadyImportedException(string msg) : base(msg) { Code = 0; }
        public CertificateAlreadyImportedException(string msg, Exception inner) : base(msg, inner)
        {}
        /// <summary>
        /// Message and inner exception stay at their base defaults here.
        /// </summary>
        public CertificateAlreadyImportedException(CertificateWrapper importedCert)
        {
            ImportedCert = importedCert;
            Code = -1;
        }

        protected CertificateAlreadyImportedException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }
    }
}
