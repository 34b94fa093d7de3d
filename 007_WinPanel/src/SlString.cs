using System;
using System.IO;
using System.Text;

namespace WinPanel
{
    //-----------------------------------------------------------------------
    // class SlString
    //-----------------------------------------------------------------------

    /// <summary>
    /// Class that represents an arbitrary string.
    /// </summary>
    public sealed class SlString : Value
    {
        //  public constants
        //-------------------------------
        public const int MAX_LENGTH = 128;
        /// <summary>
        /// MAX_LENGTH limits characters on entry, while this limits UTF-8 bytes on write and is
        /// also the builder's NumBytes.
        /// </summary>
        public const int MAX_LENGTH_ENCODED = 39;
        private static readonly Encoding ENCODING_1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252);
        private static readonly Encoding ENCODING_UTF8 = new UTF8Encoding();

        //  private data
        //-------------------------------

        private readonly string _value = string.Empty;

        //  private constructors
        //-------------------------------

        private SlString()
            : base(80, string.Empty)
        {
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">String value determining superclass value.</param>
        /// <exception cref="Exception">Thrown if the provided string exceeds the set maximum length for this datatype.</exception>
        public SlString(string s)
            : this()
        {
            // Only the character count is checked here; the byte length after encoding is checked
            // in WriteTo.
            if (s.Length > MAX_LENGTH)
            {
                throw new Exception("String exceeds maximum length");
            }

            _value = s;
        }

        /// <summary>
        /// Stream constructor.
        /// </summary>
        /// <param name="inStream">Stream containing bits to form this datatype.</param>
        /// <exception cref="IOException">Thrown if the string in the stream is not terminated.</exception>
        private SlString(Stream inStream, Encoding encoding)
            : this()
        {
            // The buffer covers the rest of the stream, and reading stops at the first zero byte,
            // which ends the string.
            var bytes = new byte[inStream.Length - inStream.Position];

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)inStream.ReadByte();
                if (bytes[i] == 0)
                {
                    // The terminating zero is not part of the text, and the stream is left just
                    // after it.
                    _value = encoding.GetString(bytes, 0, i);
                    return;
                }
            }

            // Reaching the end of the stream with no zero byte means the string was cut short.
            throw new IOException("String not terminated");
        }

        //  public methods
        //-------------------------------

        /// <summary>
        /// Gets whether the two values are the same.
        /// </summary>
        /// <param name="other">Value to compare to this Value.</param>
        /// <returns>Boolean representing whether the value of this has the same value as that of the given parameter.</returns>
        public override bool HasSameValueAs(Value other)
        {
            return other is SlString sstring && _value == sstring._value;
        }

        public static SlString Create1252(Stream inStream)
        {
            return new SlString(inStream, ENCODING_1252);
        }

        public static SlString CreateUTF8(Stream inStream)
        {
            return new SlString(inStream, ENCODING_UTF8);
        }

        public override void WriteTo(Stream outStream)
        {
            byte[] bytes = ENCODING_UTF8.GetBytes(_value);

            // The length limit applies only when encoding adds bytes, that is when the text has
            // non-ASCII characters; pure ASCII skips it.
            if (bytes.Length != _value.Length && bytes.Length >= MAX_LENGTH_ENCODED)
            {
                throw new IOException("UTF8-encoding for '" + _value + "' is too long");
            }

            outStream.Write(bytes, 0, bytes.Length);

            // A zero byte closes the string, as the stream constructor expects when reading it
            // back.
            outStream.WriteByte(0);
        }

        /// <summary>
        /// Gets the string value.
        /// </summary>
        public string StringValue
        {
            get { return _value; }
        }

        /// <summary>
        /// Combines the 32bit values of the characters within a given string to make one combined value.
        /// </summary>
        public uint HashValue
        {
            get
            {
                uint h = 0;
                string val = _value;
                for (int i = 0; i < val.Length; i++)
                {
                    char c = val[i];
                    // This is the usual 31-multiplier string hash, wrapping modulo 2^32; for "ab"
                    // it gives 31 * 97 + 98 = 3105.
                    h = 31 * h + c;
                }
                return h;
            }
        }


        /// <summary>
        /// Builder class providing ways to set create SlString Value.
        /// </summary>
        public class Builder : ValueBuilder
        {
            private Builder()
            {
            }

            public override Value CreateValue(string s)
            {
                return new SlString(s);
            }

            public override Value CreateValue(Stream inStream)
            {
                // Values read from a controller are decoded as UTF-8, the same encoding WriteTo
                // uses.
                return CreateUTF8(inStream);
            }

            public override int NumBytes
            {
                get { return MAX_LENGTH_ENCODED; }
            }

            /// <summary>
            /// Global SlString builder object that can be called to set value instead of instantiating new one every time.
            /// </summary>
            public static readonly Builder SINGLETON = new Builder();
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
