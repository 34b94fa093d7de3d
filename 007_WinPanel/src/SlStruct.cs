using System;
using System.IO;

namespace WinPanel
{
    //-----------------------------------------------------------------------
    // class SlStruct
    //-----------------------------------------------------------------------

    /// <summary>
    /// Class that represents a struct which is byte array wrapped in square brackets.
    /// </summary>
    public class SlStruct : Value
    {
        private const string DIVIDER = ",";

        /// <summary>
        /// Comma and space both split elements; empty tokens between them, as in "[1, 2]", are
        /// ignored.
        /// </summary>
        private static readonly char[] SEPARATORS = new char[] { ',', ' ' }; // CHANGED in V1.0-25: Support also space as element separator
        private static readonly char[] ENDS = new char[] { '[', ']' };

        private readonly byte[] _value;

        public int Size { get { return _value.Length; } }

        /// <summary>
        /// Size only constructor.
        /// </summary>
        /// <param name="size">Size of byte array to create.</param>
        private SlStruct(int size)
            : base(68, string.Empty)
        {
            _value = new byte[size];
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">String to fill the value of this.</param>
        /// <param name="size">int representing the size of array to be struct.</param>
        /// <exception cref="Exception">Thrown when the provided string is not a valid byte array.</exception>
        public SlStruct(string s, int size)
            : this(size)
        {
            // CHANGED in V1.0-25: Support also space as element separator

            string[] tokens = s.Trim().Trim(ENDS).Split(SEPARATORS, StringSplitOptions.RemoveEmptyEntries);

            // The number of elements must equal the struct size exactly.
            if (tokens.Length != size)
                throw new Exception("Invalid number of elements");

            for (int i = 0; i < Size; i++)
            {
                // byte.Parse limits each element to 0–255; larger or negative values throw.
                _value[i] = byte.Parse(tokens[i], CULTURE);
            }
        }

        /// <summary>
        /// Stream Constructor.
        /// </summary>
        /// <param name="inStream">Stream containing bits that are to be put into struct format.</param>
        /// <param name="size">int representing the size of the Struct to be created.</param>
        /// <exception cref="IOException">Thrown if the stream does not have enough bits to form the struct array.</exception>
        public SlStruct(Stream inStream, int size)
            : this(size)
        {
            // The remaining length is checked first so that a short reply fails instead of leaving
            // trailing zeros.
            if (inStream.Length - inStream.Position < size)
                throw new IOException("Stream too short for value");

            inStream.Read(_value, 0, size);
        }

        public override bool HasSameValueAs(Value other)
        {
            if (other is not SlStruct @struct)
                return false;

            if (_value.Length != @struct._value.Length)
                return false;

            for (int i = 0; i < _value.Length; i++)
            {
                if (_value[i] != @struct._value[i])
                    return false;
            }

            return true;
        }

        public override void WriteTo(Stream outStream)
        {
            // The raw bytes are written with no length prefix; the receiver must know the size.
            outStream.Write(_value, 0, _value.Length);
        }

        public override string ToString()
        {
            if (Size == 0)
                return string.Empty;

            // The text form uses commas only, which the string constructor reads back.
            return $"{ENDS[0]}{string.Join(DIVIDER,  Array.ConvertAll(_value, b => b.ToString(CULTURE)))}{ENDS[1]}";
        }
    }
}
