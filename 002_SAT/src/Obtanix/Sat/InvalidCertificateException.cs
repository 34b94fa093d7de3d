/*
 * Exception type for certificate problems, with the standard message and inner-exception
 * constructors.
 */
using System;

namespace Obtanix.Sat
{
    [Serializable()]
    public class InvalidCertificateException : Exception
    {
        public InvalidCertificateException() { }

        public InvalidCertificateException(string msg) : base(msg) { }

        public InvalidCertificateException(string msg, Exception inner) : base(msg, inner) { }
    }
}
