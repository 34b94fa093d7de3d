using System;
using System.IO;

namespace WinPanel
{
    //-----------------------------------------------------------------------
    // class SlFixed8x8
    //-----------------------------------------------------------------------

    /// <summary>
    /// Class that represents a number to be used in fixed point format that is composed of 16 bits in total with a fixed number of integer bits and fraction bits.
    /// </summary>
    public class SlFixed8x8 : Value
    {
        //  public constants
        //-------------------------------

        /// <summary>
        /// Number of bytes (bits?) this datatype takes up. 
        /// </summary>
        public const int NUM_BYTES = 2;

        //  private constants
        //-------------------------------

        private const float FRACTION_BITS = 256.0f;
        /// <summary>
        /// There is no exponent character, so text such as "1e3" is refused, unlike SlFloat32.
        /// </summary>
        private const string VALID_CHARS = "1234567890+-.";

        //  private data
        //-------------------------------

        private readonly float _value;

        //  private constructors
        //-------------------------------

        private SlFixed8x8()
            : base(50, VALID_CHARS)
        {
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">Value that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
        private SlFixed8x8(string s)
            : this()
        {
            // The parsed float is stored as it is; the range of an 8.8 number is not checked until
            // WriteTo casts it.
            _value = float.Parse(s, CULTURE);
        }

        /// <summary>
        /// Stream constructor.
        /// </summary>
        /// <param name="inStream">Stream containing bits to be put into fixed format.</param>
        private SlFixed8x8(Stream inStream)
            : this()
        {
            // The wire format is a signed byte integer part followed by an unsigned byte fraction,
            // read in that order.
            SlInt8 intPart = new SlInt8(inStream);
            SlUInt8 fraction = new SlUInt8(inStream);

            // The fraction is always added to the floored integer part, for example -2 and 192
            // give -2 + 0.75 = -1.25.
            _value = intPart.IntValue + fraction.IntValue / FRACTION_BITS;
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
            return other is SlFixed8x8 value && _value == value._value;
        }

        /// <summary>
        /// Take bits from this value and write them into the given stream.
        /// </summary>
        /// <param name="outStream">the stream to write bits to.</param>
        public override void WriteTo(Stream outStream)
        {
            // NOTE Code analysis assumes the given CULTURE uses '.' as a decimal separator  

            sbyte intPart = (sbyte)_value;
            // The cast truncates toward zero; for -1.25 this gives (byte)(-64), which wraps to 192
            // = 0.75 * 256, the fraction that belongs to -2.
            byte fraction = (byte)(int)((_value - intPart) * FRACTION_BITS);
            
            // If number is negative, the two's complement representation of int is calculated by subtracting 1 from int
            if (_value < 0.0 && fraction != 0)
            { 
                // Lowering the integer part makes it a floor, consistent with the wrapped
                // fraction, so -1.25 is sent as -2 and 192.
                intPart--;
            }

            // Integer byte first, then fraction byte, the same order the stream constructor reads
            // them.
            new SlInt8(intPart).WriteTo(outStream);
            new SlUInt8(fraction).WriteTo(outStream);
        }

        /// <summary>
        /// Builder class providing ways to set create slFixed8x8 Value.
        /// </summary>
        public class Builder : ValueBuilder
        {
            private Builder()
            {
            }

            public override Value CreateValue(string s)
            {
                return new SlFixed8x8(s);
            }

            public override Value CreateValue(Stream inStream)
            {
                return new SlFixed8x8(inStream);
            }

            public override int NumBytes
            {
                get { return NUM_BYTES; }
            }

            /// <summary>
            /// Global SlFixed8x8 builder object that can be called to set value instead of instantiating new one every time.
            /// </summary>
            public static readonly Builder SINGLETON = new Builder();
        }

        public override string ToString()
        {
            return _value.ToString(CULTURE);
        }
    }
}
