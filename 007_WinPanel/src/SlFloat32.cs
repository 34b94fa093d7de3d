using System;
using System.IO;

namespace WinPanel
{
    /// <summary>
    /// Class that represents a 32bit value.
    /// </summary>
    public class SlFloat32 : Value
    {
        /// <summary>
        ///  Number of bytes (bits?) this datatype takes up. 
        /// </summary>
        public const int NUM_BYTES = 4;
        /// <summary>
        /// "E" and "e" are included so that exponent notation such as "1.5e3" can be typed.
        /// </summary>
        private const string VALID_CHARS = "1234567890+-.Ee";

        private readonly float _value;

        private SlFloat32()
            : base(32, VALID_CHARS)
        {
        }

        /// <summary>
        /// Float constructor.
        /// </summary>
        /// <param name="value">Float that determines the superclass value. </param>
        private SlFloat32(float value)
            : this()
        {
            _value = value;
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">String that determines the superclass value. Must follow the standard CULTURE or parse will fail. </param>
        private SlFloat32(string s)
            : this()
        {
            _value = float.Parse(s, CULTURE);
        }

        /// <summary>
        /// Stream constructor.
        /// </summary>
        /// <param name="inStream">Stream containing bits to be converted to the float32 format.</param>
        private SlFloat32(Stream inStream)
            : this()
        {
            // The bytes are decoded in the machine's byte order by BitConverter, the same order
            // WriteTo uses.
            _value = BitConverter.ToSingle(ReadBytes(inStream, 4), 0);
        }

        /// <summary>
        /// Compares given value to this value to see if they are the same.
        /// </summary>
        /// <param name="other">Value to compare to this value.</param>
        /// <returns>Boolean representing whether the two values are the same or not.</returns>
        public override bool HasSameValueAs(Value other)
        {
            return other is SlFloat32 float32 && _value == float32._value;
        }

        public override void CheckValueRange(Value minimum, Value maximum)
        {
            // A limit of another type is ignored, so a missing or mistyped minimum or maximum does
            // no checking.
            if (minimum is SlFloat32 minimum32 && _value < minimum32._value)
            {
                throw new Exception($"Value out of range (< {minimum32._value})");
            }

            if (maximum is SlFloat32 maximum32 && _value > maximum32._value)
            {
                throw new Exception($"Value out of range (> {maximum32._value})");
            }
        }

        public override void CheckIncrement(Value newValue)
        {
            if (newValue is not SlFloat32 newValue32)
                return;

            // Allowed change: the fast increment, about 10 percent of the value, at least 0.01

            float increment = Increment(above: _value > 0, fast: true);
            // The check is symmetric and uses the larger step away from zero: from 50 the change
            // may be up to 5 either way; from 0 only up to 0.01.
            if (Math.Abs(newValue32._value - _value) > increment)
            {
                throw new Exception("Value change too large (> " + increment + ")");
            }
        }

        /// <summary>
        /// Checks if value can be modified by incrementation or decrementation of datatype.
        /// </summary>
        public override bool CanSpin => true;

        /// <summary>
        /// Checks if value can be modified by incrementation or decrementation of datatype faster.
        /// </summary>
        public override bool CanSpinFast => true;

        /// <summary>
        /// Increment value by small amounts up or down depending on the input
        /// Use about 1% of the value (10% if fast), at least 0.001 (0.01 if fast). A step towards zero is smaller, so that a step up and a step down cancel out
        /// </summary>
        /// <param name="above">Boolean determining whether to increment up or down.</param>
        /// <param name="fast">Boolean determining whether to increement at a faster rate.</param>
        /// <returns>Float that represents the increment based off this original value.</returns>
        private float Increment(bool above, bool fast)
        {
            // Default increment is about 1% of the value, 10% if fast
            double percentage = fast ? 10.0 / 100.0 : 1.0 / 100.0;

            // a step towards zero is reduced so that it cancels a step away from zero
            float increment = above ^ _value < 0.0
                ? (float)(Math.Abs(_value) * percentage)
                : (float)(Math.Abs(_value) * percentage / (1.0 + percentage));

            // Without a floor the step would be zero at value 0 and spinning would never leave it.
            increment = Math.Max(increment, fast ? 0.01f : 0.001f);

            return increment;
        }

        /// <summary>
        /// Creates a new value by either increasing or decreasing this value, limited by minimum and maximum. 
        /// </summary>
        /// <param name="up">Boolean value determining whether value is to be increased or decreased.</param>
        /// <param name="fast">Boolean value determining whether the incrementation is to be done at a fast rate or not</param>
        /// <param name="minimum">minimum value to be changed by</param>
        /// <param name="maximum">maximum value to be changed by</param>
        /// <returns>A Value with the changed value.</returns>
        public override Value SpinValue(bool up, bool fast, Value minimum, Value maximum)
        {
            // The step is taken from the current value before clamping, so spinning always moves
            // toward or stops at a limit.
            float value = up
                ? _value + Increment(above: true, fast)
                : _value - Increment(above: false, fast);

            // A result below the minimum or above the maximum is clamped to the limit rather than
            // rejected.
            if (minimum is SlFloat32 minimum32 && value < minimum32._value)
            {
                value = minimum32._value;
            }

            if (maximum is SlFloat32 maximum32 && value > maximum32._value)
            {
                value = maximum32._value;
            }

            return new SlFloat32(value);
        }

        /// <summary>
        /// Takes the value of data type and  fills given outStream with bits.
        /// </summary>
        /// <param name="outStream">Stream containing that is to be filled with the bytes within datatype.</param>
        public override void WriteTo(Stream outStream)
        {
            WriteTo(outStream, BitConverter.GetBytes(_value));
        }

        /// <summary>
        /// ToString converts value of superclass to a string.
        /// </summary>
        /// <returns>A string that represents the value, of SlFloat32.</returns>
        public override string ToString()
        {
            return _value.ToString(CULTURE);
        }

        public float FloatValue
        {
            get { return _value; }
        }

        /// <summary>
        /// Builder class providing ways to set create slFloat32 Value.
        /// </summary>
        public class Builder : ValueBuilder
        {
            private Builder()
            {
            }

            public override Value CreateValue(string s)
            {
                return new SlFloat32(s);
            }

            public override Value CreateValue(Stream inStream)
            {
                return new SlFloat32(inStream);
            }

            public override int NumBytes
            {
                get { return NUM_BYTES; }
            }

            /// <summary>
            /// Global SlFloat32 builder object that can be called to set value instead of instantiating new one every time.
            /// </summary>
            public static readonly Builder SINGLETON = new Builder();
        }
    }
}
