/*
 * Exception raised when a certificate matching one already in a list is imported again; callers
 * catch it to warn and skip. Code is -1 only when it is built from a wrapper, otherwise 0.
 */
using System;
using System.Runtime.Serialization;

namespace Obtanix.Sat
{
    [Serializable]
    public class CertificateAlreadyImportedException : Exception
    {
        public CertificateWrapper ImportedCert { get; }
        public int Code { get; }

        public CertificateAlreadyImportedException() { Code = 0; }

        public CertificateAlreadyImportedException(string msg) : base(msg) { Code = 0; }

        public CertificateAlreadyImportedException(string msg, Exception inner) : base(msg, inner) { }

        public CertificateAlreadyImportedException(CertificateWrapper importedCert)
        {
            ImportedCert = importedCert;
            Code = -1;
        }

        protected CertificateAlreadyImportedException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }
    }
}
