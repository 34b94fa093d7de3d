/*
 * Wraps a 32-bit unsigned integer as an immutable Value with its own type id. It can be parsed
 * from decimal text or read as four bytes from a stream, and it is written back the same way. The
 * nested Builder singleton lets callers create instances without naming this class.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Text;

namespace WinPanel
{
    public sealed class SlUInt32 : Value
    {
        public const int NUM_BYTES = 4;
        public static readonly SlUInt32 ZERO = new SlUInt32(0);
        public static readonly SlUInt32 MAX  = new SlUInt32(uint.MaxValue);

        public class Builder : ValueBuilder
        {
            public static readonly Builder SINGLETON = new Builder();

            private Builder() { }

            public override Value CreateValue(string s)   => new SlUInt32(s);
            public override Value CreateValue(Stream inStream) => new SlUInt32(inStream);

            public override int NumBytes => NUM_BYTES;
        }

        private const string VALID_CHARS = "1234567890";

        /// <summary>
        /// Set once by one of the public constructors; the private constructor only supplies the
        /// type id and the allowed digit set.
        /// </summary>
        readonly uint _value = ( uint )0;

        private SlUInt32() : base(SL_UINT32_TYPE_ID, VALID_CHARS) { }

        public SlUInt32(uint value) : this() { _value = value; }

        public SlUInt32(string s) : this() { _value = uint.Parse(s, Value.CULTURE); }

        /// <summary>
        /// Reads exactly NUM_BYTES through ReadBytes, which throws IOException if fewer bytes
        /// remain in the stream.
        /// </summary>
        public SlUInt32(Stream inStream) : this() { _value = BitConverter.ToUInt32(ReadBytes(inStream, NUM_BYTES)); }

        public override bool HasSameValueAs(Value other)
        {
            return other is SlUInt32 that && _value == that._value;
        }

        public uint UIntValue => _value;

        public override void WriteTo(Stream outStream) => WriteTo(outStream, BitConverter.GetBytes(_value));

        public override string ToString() => _value.ToString(Value.CULTURE);
    }
}
