/*
 * Exception that Program.Parse raises around an InvalidOperationException and that Main answers
 * with a generic retry message. Code is -1 only when it is built from a wrapper, otherwise 0;
 * GetObjectData adds nothing to the base data.
 */
using System;
using System.Runtime.Serialization;

namespace Obtanix.Sat
{
    [Serializable]
    public class ImproperStateException : Exception
    {
        public CertificateWrapper ImportedAef { get; }
        public int Code { get; }

        public ImproperStateException() { Code = 0; }

        public ImproperStateException(string msg) : base(msg) { Code = 0; }

        public ImproperStateException(string msg, Exception inner) : base(msg, inner) { }

        public ImproperStateException(CertificateWrapper importedAef)
        {
            ImportedAef = importedAef;
            Code = -1;
        }

        protected ImproperStateException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
