using System;
using System.IO;

namespace WinPanel
{
	//-----------------------------------------------------------------------
	// class SlInt16
	//-----------------------------------------------------------------------

	/// <summary>
	/// Class that represents a 16bit signed integer.
	/// </summary>
	public sealed class SlInt16 : Value
	{
		//  public constants
		//-------------------------------

		/// <summary>
		/// Number of bytes (bits?) this datatype takes up. 
		/// </summary>
		public const int NUM_BYTES = 2;

		/// <summary>
		/// There is no '+' or '.', so only plain whole numbers, optionally negative, can be typed.
		/// </summary>
		private const string VALID_CHARS = "1234567890-";

		//  private data
		//-------------------------------

		private readonly short _value;

		//  private constructors
		//-------------------------------

		private SlInt16()
			: base(3, VALID_CHARS)
		{
		}

		/// <summary>
		/// short constructor.
		/// </summary>
		/// <param name="value">Short that determines the superclass value.</param>
		public SlInt16(short value)
			: this()
		{
			_value = value;
		}

		/// <summary>
		/// String constructor.
		/// </summary>
		/// <param name="s">String that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
		private SlInt16(string s)
			: this()
		{
			// short.Parse throws on values outside -32768 to 32767, so an out-of-range entry is
			// refused rather than wrapped.
			_value = short.Parse(s, CULTURE);
		}

		/// <summary>
		/// Stream Constructor used to create SlInt16 from a stream.
		/// </summary>
		/// <param name="inStream">Stream containing bits to be converted to a SlInt16.</param>
		public SlInt16(Stream inStream)
			: this()
		{
			// Two bytes are decoded in machine byte order, matching WriteTo, and also read as the
			// integer part of SlFixed16x16.
			_value = BitConverter.ToInt16(ReadBytes(inStream, NUM_BYTES), 0);
		}

		//  public methods
		//-------------------------------

		public override bool HasSameValueAs(Value other)
		{
			return other is SlInt16 value && _value == value._value;
		}

		/// <summary>
		/// Gets the value of the slint16.
		/// </summary>
		public short IntValue
		{
			get { return _value; }
		}

		public override void WriteTo(Stream outStream)
		{
			// BitConverter writes the two bytes in machine byte order, the order the stream
			// constructor expects.
			WriteTo(outStream, BitConverter.GetBytes(_value));
		}

		/// <summary>
		/// Builder class providing ways to set create SlInt16 Value.
		/// </summary>
		public class Builder : ValueBuilder
		{
			private Builder()
			{
			}

            public override Value CreateValue(string s)
			{
				return new SlInt16(s);
			}

			public override Value CreateValue(Stream inStream)
			{
				return new SlInt16(inStream);
			}

			public override int NumBytes
			{
				get { return NUM_BYTES; }
			}

			/// <summary>
			/// Global SlInt16 builder object that can be called to set value instead of instantiating new one every time.
			/// </summary>
			public static readonly Builder SINGLETON = new Builder();
		}

		public override string ToString()
		{
			return _value.ToString(CULTURE);
		}
	}
}
