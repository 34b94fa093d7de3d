using System;
using System.IO;

namespace WinPanel
{
    //-----------------------------------------------------------------------
    // class SlInt8
    //-----------------------------------------------------------------------

    /// <summary>
    /// Class that represents an 8bit signed integer.
    /// </summary>
    public sealed class SlInt8 : Value
    {
        //  public constants
        //-------------------------------

        /// <summary>
        /// Number of bytes (bits?) this datatype takes up. 
        /// </summary>
        public const int NUM_BYTES = 1;

        //  private constants
        //-------------------------------

        private const string VALID_CHARS = "1234567890-";

        //  private data
        //-------------------------------

        private readonly sbyte _value = 0;

        //  private constructors
        //-------------------------------

        private SlInt8()
            : base(130, VALID_CHARS)
        {
        }

        /// <summary>
        /// Sbyte constructor.
        /// </summary>
        public SlInt8(sbyte value)
            : this()
        {
            _value = value;
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">String value determining superclass value. Must follow the standard CULTURE or parse will fail.</param>
        public SlInt8(string s)
            : this()
        {
            // sbyte.Parse only accepts -128 to 127; anything else throws.
            _value = sbyte.Parse(s, CULTURE);
        }

        /// <summary>
        /// Stream constructor.
        /// </summary>
        /// <param name="inStream">Stream containing bits that are to be integer format.</param>
        public SlInt8(Stream inStream)
            : this()
        {
            // The byte is reinterpreted as two's complement, so 0xFF reads as -1.
            _value = (sbyte)ReadBytes(inStream, NUM_BYTES)[0];
        }

        //  public methods
        //-------------------------------

        public override bool HasSameValueAs(Value other)
        {
            return other is SlInt8 value && _value == value._value;
        }

        /// <summary>
        /// SlFixed8x8 uses this as the signed integer part of its fixed-point value.
        /// </summary>
        public sbyte IntValue
        {
            get { return _value; }
        }

        public override void WriteTo(Stream outStream)
        {
            // The signed value is written as its raw byte, the reverse of the stream constructor,
            // so -1 goes out as 0xFF.
            WriteTo(outStream, new byte[] { (byte)_value });
        }

        /// <summary>
        /// Builder class providing ways to set create slsint8 Value.
        /// </summary>
        public class Builder : ValueBuilder
        {
            private Builder()
            {
            }

            public override Value CreateValue(string s)
            {
                return new SlInt8(s);
            }

            public override Value CreateValue(Stream inStream)
            {
                return new SlInt8(inStream);
            }

            public override int NumBytes
            {
                get { return NUM_BYTES; }
            }

            /// <summary>
            /// Global SlInt8 builder object that can be called to set value instead of instantiating new one every time.
            /// </summary>
            public static readonly Builder SINGLETON = new Builder();
        }

        public override string ToString()
        {
            return _value.ToString(CULTURE);
        }
    }
}
