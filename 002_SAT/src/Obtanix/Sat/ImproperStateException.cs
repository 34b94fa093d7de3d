/*
 * Exception for an improper state, optionally carrying a certificate wrapper and a numeric code.
 */
using System;
using System.Runtime.Serialization;

namespace Obtanix.Sat
{
    [Serializable()]
    public class ImproperStateException : Exception
    {
        public CertificateWrapper ImportedAef { get; }

        public int Code { get; }

        public ImproperStateException()
        {
            this.Code = 0;
        }

        public ImproperStateException(string msg) : base(msg)
        {
            this.Code = 0;
        }
        public ImproperStateException(string msg, Exception inner) : base(msg, inner) { }
        
        /// <summary>
        /// Code is -1 only here. The message constructors set 0, the inner-exception one leaves the
        /// default 0, and ImportedAef stays null in all of them.
        /// </summary>
        public ImproperStateException(CertificateWrapper importedAef)
        {
            this.ImportedAef = importedAef;
            this.Code = -1;
        }

        protected ImproperStateException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
