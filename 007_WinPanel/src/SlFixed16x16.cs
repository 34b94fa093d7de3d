using System;
using System.IO;

namespace WinPanel
{
    //-----------------------------------------------------------------------
    // class SlFixed16x16
    //-----------------------------------------------------------------------

    /// <summary>
    /// Class that represents a longer number to be used in fixed point format.
    /// </summary>
    public class SlFixed16x16 : Value
    {
        //  public constants
        //-------------------------------

        /// <summary>
        /// Number of bytes (bits?) this datatype takes up. 
        /// </summary>
        public const int NUM_BYTES = 4;

        //  private constants
        //-------------------------------

        private const float FRACTION_BITS = 65536.0f;
        /// <summary>
        /// There is no exponent character, so text such as "1e3" is refused here, unlike SlFloat32.
        /// </summary>
        private const string VALID_CHARS = "1234567890+-.";

        //  private data
        //-------------------------------

        private readonly float _value;

        //  private constructors
        //-------------------------------

        private SlFixed16x16()
            : base(48, VALID_CHARS)
        {
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">Value that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
        private SlFixed16x16(string s)
            : this()
        {
            // Any value float.Parse accepts is stored, and the range of a 16.16 number is not
            // checked until WriteTo casts it.
            _value = float.Parse(s, CULTURE);
        }

        /// <summary>
        /// Stream constructor.
        /// </summary>
        /// <param name="inStream">Stream containing bits to be put into fixed format.</param>
        private SlFixed16x16(Stream inStream)
            : this()
        {
            // The wire format is a signed 16-bit integer part followed by an unsigned 16-bit
            // fraction, read in that order.
            SlInt16 intPart = new SlInt16(inStream);
            SlUInt16 fraction = new SlUInt16(inStream);

            // The fraction is always added, which matches WriteTo's floor split: -1.25 arrives as
            // -2 and 49152, and -2 + 0.75 = -1.25.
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
            return other is SlFixed16x16 value && _value == value._value;
        }

        /// <summary>
        /// Take bits from this value and write them into the given stream.
        /// </summary>
        /// <param name="outStream">the stream to write bits to.</param>
        public override void WriteTo(Stream outStream)
        {
            // NOTE Code analysis assumes the given CULTURE uses '.' as a decimal separator  

            short intPart = (short)_value;
            // The cast truncates toward zero, so for -1.25 intPart is -1 and this gives
            // (ushort)(-16384), which wraps to 49152, the fraction of -2.
            ushort fraction = (ushort)(int)((_value - intPart) * FRACTION_BITS);
            
            // If number is negative, the two's complement representation of int is calculated by subtracting 1 from int
            if (_value < 0.0 && fraction != 0) 
            { 
                // Lowering the integer part turns the truncation into a floor, which is what the
                // fraction above expects: -1.25 is sent as -2 and 49152.
                intPart--; 
            }

            // Integer part first, then fraction, the same order the stream constructor reads them.
            new SlInt16(intPart).WriteTo(outStream);
            new SlUInt16(fraction).WriteTo(outStream);
        }

        /// <summary>
        /// Builder class providing ways to set create slFixed16x16 Value.
        /// </summary>
        public class Builder : ValueBuilder
        {
            private Builder()
            {
            }

            public override Value CreateValue(string s)
            {
                return new SlFixed16x16(s);
            }

            public override Value CreateValue(Stream inStream)
            {
                return new SlFixed16x16(inStream);
            }

            public override int NumBytes
            {
                get { return NUM_BYTES; }
            }

            /// <summary>
            /// Global SlFixed16x16 builder object that can be called to set value instead of instantiating new one every time.
            /// </summary>
            public static readonly Builder SINGLETON = new Builder();
        }

        public override string ToString()
        {
            return _value.ToString(CULTURE);
        }
    }
}
