using System;
using System.IO;

namespace WinPanel
{
    //-----------------------------------------------------------------------
    // class SlUInt16
    //-----------------------------------------------------------------------

    /// <summary>
    /// Class that represents an 16bit unsigned integer.
    /// </summary>
    public sealed class SlUInt16 : Value
    {
        //  public constants
        //-------------------------------

        /// <summary>
        /// Number of bytes (bits?) this datatype takes up. 
        /// </summary>
        public const int NUM_BYTES = 2;

        //  private constants
        //-------------------------------

        private const string VALID_CHARS = "1234567890";

        //  private data
        //-------------------------------

        private readonly ushort _value = 0;

        //  private constructors
        //-------------------------------

        private SlUInt16()
            : base(131, VALID_CHARS)
        {
        }

        /// <summary>
        /// Ushort constructor.
        /// </summary>
        /// <param name="value">Ushort that determines the superclass value.</param>
        public SlUInt16(ushort value)
            : this()
        {
            _value = value;
        }

        /// <summary>
        /// Integer Constructor.
        /// </summary>
        /// <param name="value">Integer that determines the superclass value.</param>
        public SlUInt16(int value)
            : this()
        {
            // The cast keeps the low 16 bits, so 65536 becomes 0 and -1 becomes 65535.
            _value = (ushort)value;
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">String that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
        public SlUInt16(string s)
            : this()
        {
            // ushort.Parse only accepts 0–65535, so out-of-range text is refused rather than
            // wrapped.
            _value = ushort.Parse(s, CULTURE);
        }

        /// <summary>
        /// Stream constructor.
        /// </summary>
        /// <param name="inStream">Stream with bits that are to be converted to Ushort.</param>
        public SlUInt16(Stream inStream)
            : this()
        {
            // This is also used to read the fraction of SlFixed16x16, in machine byte order to
            // match WriteTo.
            _value = BitConverter.ToUInt16(ReadBytes(inStream, NUM_BYTES), 0);
        }

        /// <summary>
        /// These shared instances are immutable, so they can be reused anywhere as limits.
        /// </summary>
        public static readonly SlUInt16 ZERO = new SlUInt16(0);

        public static readonly SlUInt16 MAX = new SlUInt16(ushort.MaxValue);

        //  public methods
        //-------------------------------

        public override bool HasSameValueAs(Value other)
        {
            return other is SlUInt16 value && _value == value._value;
        }

        public ushort IntValue
        {
            get { return _value; }
        }

		public override void WriteTo(Stream outStream)
		{
			WriteTo(outStream, BitConverter.GetBytes(_value));
		}

		/// <summary>
		/// Builder class providing ways to set create SlUInt16 Value.
		/// </summary>
		public class Builder : ValueBuilder
        {
            private Builder()
            {
            }

            public override Value CreateValue(string s)
            {
                return new SlUInt16(s);
            }

            public override Value CreateValue(Stream inStream)
            {
                return new SlUInt16(inStream);
            }

            public override int NumBytes
            {
                get { return NUM_BYTES; }
            }

            public static readonly Builder SINGLETON = new Builder();
        }

		public override string ToString()
		{
			return _value.ToString(CULTURE);
		}
	}
}
