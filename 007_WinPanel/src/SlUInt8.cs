/*
 * Wraps one unsigned byte as a Value, mirroring the 32-bit wrapper: it takes decimal text or a
 * single stream byte, writes the same single byte, and is created through a Builder singleton.
 */
using System.Diagnostics.Contracts;
using System.IO;

namespace WinPanel
{
    public sealed class SlUInt8 : Value
    {
        public const int NUM_BYTES = 1;

        public class Builder : ValueBuilder
        {
            public static readonly Builder SINGLETON = new Builder();

            private Builder() { }

            public override Value CreateValue(string s)   => new SlUInt8(s);
            public override Value CreateValue(Stream inStream) => new SlUInt8(inStream);

            public override int NumBytes => NUM_BYTES;
        }

        private const string VALID_CHARS = "1234567890";

        readonly byte _value = ( byte )0;

        private SlUInt8() : base(SL_UINT8_TYPE_ID, VALID_CHARS) { }

        public SlUInt8(byte value) : this() { _value = value; }

        /// <summary>
        /// byte.Parse accepts only 0 to 255, so "256" throws OverflowException rather than wrapping
        /// around.
        /// </summary>
        public SlUInt8(string s) : this() { _value = byte.Parse(s, Value.CULTURE); }

        public SlUInt8(Stream inStream) : this() { _value = ReadBytes(inStream, NUM_BYTES)[0]; }

        public override bool HasSameValueAs(Value other)
        {
            return other is SlUInt8 that ? _value == that._value : false;
        }

        public byte IntValue => _value;

        /// <summary>
        /// A one-element array, so the byte-order conversion in the base WriteTo has nothing to
        /// reorder.
        /// </summary>
        public override void WriteTo(Stream outStream) => WriteTo(outStream, new byte[] { _value });

        public override string ToString() => _value.ToString(Value.CULTURE);
    }
}
