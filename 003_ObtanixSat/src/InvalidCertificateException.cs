/*
 * Signals a certificate argument that could not be imported; its message is the argument text.
 */
using System;

namespace Obtanix.Sat
{
    [Serializable]
    public class InvalidCertificateException : Exception
    {
        public InvalidCertificateException() { }

        public InvalidCertificateException(string msg) : base(msg) { }

        public InvalidCertificateException(string msg, Exception inner) : base(msg, inner) { }
    }
}
