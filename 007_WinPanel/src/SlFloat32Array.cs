using System;
using System.IO;

namespace WinPanel
{
    /// <summary>
    /// Class that represents a value as a string of 32 bit Floats separated by "," 
    /// </summary>
    public sealed class SlFloat32Array : Value
    {
        /// <summary>
        ///  Number of bytes (bits?) this datatype takes up. 
        /// </summary>
        public const int NUM_BYTES = SlFloat32.NUM_BYTES; 

        /// <summary>
        /// Brackets, comma and space are allowed so the text form from ToString can be typed back
        /// in.
        /// </summary>
        private const string VALID_CHARS = "1234567890+-.Ee[], ";

        /// <summary>
        /// Comma and space both separate elements; empty tokens between them are dropped, so
        /// "[1, 2]" gives two elements.
        /// </summary>
        private static readonly char[] SEPARATORS  = new char[] { ',', ' ' }; // CHANGED in V1.0-25: Support also space as element separator
        private static readonly char[] ENDS = new char[] { '[', ']' };
        private const char DIVIDER = ',';

        private readonly float[] _value;

        public int Size { get { return _value.Length; } }
        private readonly bool _isMonotonic = false;

        /// <summary>
        /// Private constructor to instantiate private objects of this.
        /// </summary>
        /// <param name="size">Value that determines the size of the float array.</param>
        private SlFloat32Array(int size, bool isMonotonic)
            : base(32, VALID_CHARS)
        {
            _value = new float[size];
            // The monotonic flag is only set through this constructor; arrays made by GetRange
            // keep it false.
            _isMonotonic = isMonotonic;
        }

        private SlFloat32Array(float[] value)
            : base(32, VALID_CHARS)
        {
            _value = value;
        }

        /// <summary>
        /// Constructor used to create this become an array of SlFloat32.
        /// </summary>
        /// <param name="s">A string of Floats that represent value of array.</param>
        /// <param name="size">The integer that determines the size of the array.</param>
        /// <param name="isMonotonic">monotonic put restriction if array must be increasing</param>
        private SlFloat32Array(string s, int size, bool isMonotonic)
            : this(size, isMonotonic)
        {
            // CHANGED in V1.0-25: Support also space as element separator

            string[] tokens = s.Trim().Trim(ENDS).Split(SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

            // The element count must match the builder's size exactly; a longer or shorter list is
            // refused, not padded.
            if (tokens.Length != size)
                throw new Exception("Invalid number of elements");

            for (int i = 0; i < Size; i++)
            {
                _value[i] = float.Parse(tokens[i], CULTURE);
            }
        }

        /// <summary>
        /// Constructor to build a value of this using bits from a given stream.
        /// </summary>
        /// <param name="inStream">Stream containing bits which are to be represented by a float array.</param>
        /// <param name="size">Int determining the size of float array.</param>
        private SlFloat32Array(Stream inStream, int size, bool isMonotonic) 
            : this(size, isMonotonic)
        {
            // Checking the remaining length first means a short reply fails before any element is
            // read.
            if (inStream.Length - inStream.Position < NUM_BYTES * size)
                throw new IOException("Stream too short for value");

            for (int i = 0; i < Size; i++)
            {
                _value[i] = BitConverter.ToSingle(ReadBytes(inStream, SlFloat32.NUM_BYTES), 0);
            }
        }

        /// <summary>
        /// Function to check whether a passed in value is the same as this.
        /// </summary>
        /// <param name="other">Value to compare with this.</param>
        /// <returns>Boolean representing whether the value of this Object is the same as the one passed in.</returns>
        public override bool HasSameValueAs(Value other)
        {
            if (other is not SlFloat32Array array)
                return false;

            if (_value.Length != array._value.Length)
                return false;

            for (int i = 0; i < _value.Length; i++)
            {
                if (_value[i] != array._value[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the values of this to outStream as bits.
        /// </summary>
        /// <param name="outStream">Stream to have the bits of this added to it.</param>
        public override void WriteTo(Stream outStream)
        {
            for (int i = 0; i < _value.Length; i++)
            {
                WriteTo(outStream, BitConverter.GetBytes(_value[i]));
            }
        }

        /// <summary>
        /// ToString function returns a string that represents the array of values wrapped in square brackets.
        /// </summary>
        /// <returns>A string that represents the float array.</returns>
        public override string ToString()
        {
            // An empty array gives an empty string, not "[]".
            return _value.Length == 0 ? string.Empty : $"{ENDS[0]}{string.Join(DIVIDER, Array.ConvertAll(_value, fVal => fVal.ToString(CULTURE)))}{ENDS[1]}";
        }

        /// <summary>
        /// GetRange returns a subset of the value as a new float array based of the inputted index and size.
        /// </summary>
        /// <param name="firstIndex">Int representing the first index for the range or subset.</param>
        /// <param name="requestedSize">Int representing the number of elements for the range or subset.</param>
        /// <returns>Subarray of the values of this.</returns>
        public SlFloat32Array GetRange(int firstIndex, int requestedSize)
        {
            try
            {
                // The result is cut short at the end of the array: with Size 10, GetRange(8, 5)
                // returns two values.
                var values = new float[Math.Min(requestedSize, Size - firstIndex)];

                for (int a = 0, b = firstIndex; b < firstIndex + requestedSize && b < Size; a++, b++)
                {
                    values[a] = _value[b];
                }
                return new SlFloat32Array(values);
            }
            catch
            {
                // A firstIndex beyond Size makes the length negative; that exception is caught and
                // an empty array is returned.
                return new SlFloat32Array(0, false);
            }
        }

        /// <summary>
        /// Makes sure each value in this is within the ranges of the inputted min and max values.
        /// </summary>
        /// <param name="minimum">Min value that acts as limit in value checker. </param>
        /// <param name="maximum">Max value that acts as limit in value checker. </param>
        public override void CheckValueRange(Value minimum, Value maximum)
        {
            for (int i = 0; i < Size; i++)
            {
                // Each element is checked against the scalar SlFloat32 limits, as RangeValueBuiler
                // in the builder supplies.
                if (minimum is SlFloat32 min && _value[i] < min.FloatValue)
                {
                    throw new Exception($"Value out of range at index {i} (< {min.FloatValue})");
                }

                if (maximum is SlFloat32 max && _value[i] > max.FloatValue)
                {
                    throw new Exception($"Value out of range at index {i} (> {max.FloatValue})");
                }
            }
        }

        public override void CheckMonotone()
        {
            if (!_isMonotonic)
                return;

            // Each element must be strictly greater than the one before; equal neighbours fail.
            for (int i = 0; i < Size - 1; i++)
            {
                if (_value[i + 1] <= _value[i])
                {
                    throw new Exception($"Array is not monotonically increasing at index {i + 1} ({_value[i + 1]})");
                }
            }
        }


        /// <summary>
        /// Builder class providing ways to set create slFloat32Array Value.
        /// </summary>
        public class Builder : ValueBuilder
        {
            private readonly int _size = 0;
            private readonly bool _isMonoTonic = false;

            public Builder(int size, bool isMonotonic)
            {
                _size = size;
                _isMonoTonic = isMonotonic;
            }

            /// <summary>
            /// Minimum and maximum for arrays are scalar SlFloat32 values, built with this builder.
            /// </summary>
            public override ValueBuilder RangeValueBuiler => SlFloat32.Builder.SINGLETON;

            public override Value CreateValue(string s)
            {
                return new SlFloat32Array(s, _size, _isMonoTonic);
            }

            public override Value CreateValue(Stream inStream)
            {
                return new SlFloat32Array(inStream, _size, _isMonoTonic);
            }

            public int Size
            {
                get { return _size; }
            }

            public override int NumBytes
            {
                // The wire size is four bytes per element, for example 40 bytes for a size of 10.
                get { return NUM_BYTES * _size; }
            }
        }
    }
}
