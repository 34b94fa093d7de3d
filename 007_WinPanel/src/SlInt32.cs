using System;
using System.IO;

namespace WinPanel
{
	//-----------------------------------------------------------------------
	// class SlInt32
	//-----------------------------------------------------------------------

	/// <summary>
	/// Class that represents a 32bit integer.
	/// </summary>
	public sealed class SlInt32 : Value
	{
		//  public constants
		//-------------------------------

		/// <summary>
		/// Number of bytes (bits?) this datatype takes up. 
		/// </summary>
		public const int NUM_BYTES = 4;

		//  private constants
		//-------------------------------

		private const string VALID_CHARS = "1234567890-";

		//  private data
		//-------------------------------

		private readonly int _value;

		//  private constructors
		//-------------------------------

		private SlInt32()
			: base(4, VALID_CHARS)
		{
		}

		/// <summary>
		/// Integer constructor.
		/// </summary>
		/// <param name="value">Integer that determines the superclass value.</param>
		public SlInt32(int value)
			: this()
		{
			_value = value;
		}

		/// <summary>
		/// String constructor.
		/// </summary>
		/// <param name="s">String that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
		public SlInt32(string s)
			: this()
		{
			// int.Parse throws on text outside the int range, so no value wraps silently.
			_value = int.Parse(s, CULTURE);
		}

		/// <summary>
		/// Stream constructor.
		/// </summary>
		/// <param name="inStream">Stream with bits that are to be converted to int32 value.</param>
		public SlInt32(Stream inStream)
			: this()
		{
			_value = BitConverter.ToInt32(ReadBytes(inStream, NUM_BYTES), 0);
		}

		//  public methods
		//-------------------------------

		public override bool HasSameValueAs(Value other)
		{
			return other is SlInt32 value && _value == value._value;
		}

		public override void CheckValueRange(Value minimum, Value maximum)
		{
			// A limit of another type is ignored, so a missing or mistyped limit checks nothing.
			if (minimum is SlInt32 minimum32 && _value < minimum32._value)
			{
				throw new Exception($"Value out of range (< {minimum32._value})");
			}

			if (maximum is SlInt32 maximum32 && _value > maximum32._value)
			{
				throw new Exception($"Value out of range (> {maximum32._value})");
			}
		}

		/// <summary>
		/// Checks if value can be modified by incrementation or decrementation of datatype.
		/// </summary>
		public override bool CanSpin => true;

		/// <summary>
		/// Checks if value can be modified by incrementation or decrementation of datatype faster.
		/// </summary>
		public override bool CanSpinFast => false;

		/// <summary>
		/// Creates a new value by either increasing or decreasing this value, limited by minimum and maximum. 
		/// </summary>
		/// <param name="up">Boolean value determining whether value is to be increased or decreased.</param>
		/// <param name="fast">Boolean value determining whether the incrementation is to be done at a fast rate or not.</param>
		/// <param name="minimum">minimum value to be changed by.</param>
		/// <param name="maximum">maximum value to be changed by.</param>
		/// <returns>A Value with the changed value.</returns>
		public override Value SpinValue(bool up, bool fast, Value minimum, Value maximum)
		{
			int saturatedValue = _value;

			try
			{
				// Default increment is about 1% (10% if fast), at least 1
				double percentage = fast ? 10.0 / 100.0 : 1.0 / 100.0;

				// a step towards zero is reduced so that it cancels a step away from zero
				int increment = up ^ _value < 0
					? checked((int)(Math.Abs(_value) * percentage))
					: checked((int)(Math.Abs(_value) * percentage / (1.0 + percentage)));

				// The floor of 1 keeps small values moving, since 1% of anything under 100
				// truncates to 0.
				increment = Math.Max(increment, 1);

				if (up)
				{
					saturatedValue = checked(saturatedValue + increment);
				}
				else
				{
					saturatedValue = checked(saturatedValue - increment);
				}
			}
			catch (OverflowException)
			{
				// Overflow saturates at the int limit in the spin direction; the min and max
				// limits below can still bring it back.
				saturatedValue = up ? int.MaxValue : int.MinValue;
			}

			// Limits apply after saturation, so the result always stays inside any SlInt32 minimum
			// and maximum.
			if (minimum is SlInt32 minimum32 && saturatedValue < minimum32._value)
			{
				saturatedValue = minimum32._value;
			}

			if (maximum is SlInt32 maximum32 && saturatedValue > maximum32._value)
			{
				saturatedValue = maximum32._value;
			}

			return new SlInt32(saturatedValue);
		}

		public override void WriteTo(Stream outStream)
		{
			WriteTo(outStream, BitConverter.GetBytes(_value));
		}

		/// <summary>
		/// Builder class providing ways to set create slint32 Value.
		/// </summary>
		public class Builder : ValueBuilder
		{
			private Builder()
			{
			}

			public override Value CreateValue(string s)
			{
				return new SlInt32(s);
			}

			public override Value CreateValue(Stream inStream)
			{
				return new SlInt32(inStream);
			}

			public override int NumBytes
			{
				get { return NUM_BYTES; }
			}

			/// <summary>
			/// Global SlInt32 builder object that can be called to set value instead of instantiating new one every time.
			/// </summary>
			public static readonly Builder SINGLETON = new Builder();
		}

		public override string ToString()
		{
			return _value.ToString(CULTURE);
		}
	}
}
