using System;
using System.IO;

namespace WinPanel
{
	//-----------------------------------------------------------------------
	// class SlTimer
	//-----------------------------------------------------------------------

	/// <summary>
	/// Class that represents a timer value.
	/// </summary>
	public sealed class SlTimer : Value
	{
		//  public constants
		//-------------------------------

		/// <summary>
		/// Number of bytes (bits?) this datatype takes up. 
		/// </summary>
		public const int NUM_BYTES = 4;
		/// <summary>
		/// The text form is a plain count; the string constructor does not split on this divider.
		/// </summary>
		public static readonly string HMS_DIVIDER = ":";

		//  private constants
		//-------------------------------

		private const string VALID_CHARS = "1234567890:.";

		//  private data
		//-------------------------------

		private readonly UInt32 _value = 0;

		//  private constructors
		//-------------------------------

		private SlTimer()
			: base(66, VALID_CHARS)
		{
		}

		/// <summary>
		/// String constructor.
		/// </summary>
		/// <param name="s">String that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
		public SlTimer(string s)
			: this()
		{
			// Only whole unsigned numbers parse; ':' and '.' are valid characters when typed but
			// make uint.Parse throw.
			_value = uint.Parse(s, CULTURE);
		}

		/// <summary>
		/// Stream constructor.
		/// </summary>
		/// <param name="inStream">Stream containing bits to be put into timer format.</param>
		public SlTimer(Stream inStream)
			: this()
		{
			// The timer is carried on the wire as a 32-bit unsigned integer, the same layout
			// SlUInt32 reads.
			_value = new SlUInt32(inStream).UIntValue;
		}

		//  public methods
		//-------------------------------

		public override bool HasSameValueAs(Value other)
		{
			return other is SlTimer value && _value == value._value;
		}

		public override void WriteTo(Stream outStream)
		{
			new SlUInt32(_value).WriteTo(outStream);
		}

		/// <summary>
		/// Builder class providing ways to set create SlTimer Value.
		/// </summary>
		public class Builder : ValueBuilder
		{
			private Builder()
			{
			}

			public override Value CreateValue(string s)
			{
				return new SlTimer(s);
			}

			public override Value CreateValue(Stream inStream)
			{
				return new SlTimer(inStream);
			}

			public override int NumBytes
			{
				get { return NUM_BYTES; }
			}

			/// <summary>
			/// Global SlTimer builder object that can be called to set value instead of instantiating new one every time.
			/// </summary>
			public static readonly Builder SINGLETON = new Builder();
		}

		public override string ToString()
		{
			// This does not pass CULTURE, unlike the other types, but for an unsigned whole number
			// the text contains only digits.
			return _value.ToString();
		}
	}
}
