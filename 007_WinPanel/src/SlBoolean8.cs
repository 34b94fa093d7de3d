using System;
using System.IO;

namespace WinPanel
{
    /// <summary>
    /// Class that represents a data type that can be either true or false and takes up 8 bits of space.
    /// </summary>
    public sealed class SlBoolean8 : Value
    {
        /// <summary>
        /// Number of bytes (bits?) this datatype takes up. 
        /// </summary>
        public const int NUM_BYTES = 1;

        /// <summary>
        /// These are the characters allowed while typing, which covers every letter of "true" and
        /// "false" in either case.
        /// </summary>
        private const string VALID_CHARS = "FALSEfalseTRUtru";
        private const string FALSE = "False";
        private const string TRUE = "True";
        private const string FALSE_TOLOWER = "false";
        private const string TRUE_TOLOWER = "true";
        private const string F_TOLOWER = "f";
        private const string T_TOLOWER = "t";

        private readonly bool _value = false;

        private SlBoolean8()
            : base(1, VALID_CHARS)
        {
        }

        /// <summary>
        /// Boolean constructor.
        /// </summary>
        /// <param name="value">Boolean value determining superclass value.</param>
        private SlBoolean8(bool value)
            : this()
        {
            _value = value;
        }

        /// <summary>
        /// String constructor.
        /// </summary>
        /// <param name="s">String value determining superclass value. Takes in "true", "1" (ignoring capitalization) as well as "false", "0".</param>
        /// <exception cref="Exception">Thrown when provided string is not a valid boolean string.</exception>
        private SlBoolean8(string s)
            : this()
        {
            // Only "true", "false", "1" and "0" are accepted, in any case; a single letter is
            // handled by Validate, not here.
            _value = s.ToLowerInvariant() switch
            {
                FALSE_TOLOWER or "0" => false,
                TRUE_TOLOWER or "1" => true,
                _ => throw new Exception("Not a valid boolean (" + s + ")"),
            };
        }

        /// <summary>
        /// Stream constructor.
        /// </summary>
        /// <param name="inStream">Stream containing bits to force into byte format. </param>
        private SlBoolean8(Stream inStream)
            : this()
        {
            // Any non-zero byte from the controller is read as true.
            _value = ReadBytes(inStream, 1)[0] != 0;
        }

        public override bool HasSameValueAs(Value other)
        {
            return other is SlBoolean8 boolean && _value == boolean._value;
        }

        public override void WriteTo(Stream outStream)
        {
            // BitConverter writes a bool as one byte, 1 or 0, matching NUM_BYTES.
            WriteTo(outStream, BitConverter.GetBytes(_value));
        }

        public override string Validate(string text, out bool replace)
        {
            // CHANGED in V1.0-25: Check for single letters, convert to "true" and "false"

            switch (text.ToLowerInvariant())
            {
                // A lone "t" or "f" is replaced with the full word, so the parse that follows
                // succeeds.
                case T_TOLOWER:
                    replace = true;
                    return TRUE;
                case F_TOLOWER:
                    replace = true;
                    return FALSE;
                default:
                    return base.Validate(text, out replace);
            }
        }

        public override bool CanSpin
        {
            get { return true; }
        }

        public override Value SpinValue(bool up, bool fast, Value minimum, Value maximum)
        {
            // Spinning either way simply flips the value; direction and limits play no part.
            return new SlBoolean8(_value == false);
        }

        public bool BoolValue
        {
            get { return _value; }
        }

        public override string ToString()
        {
            return _value ? TRUE : FALSE;
        }

        public class Builder : ValueBuilder
        {
            private Builder()
            {
            }

            public override Value CreateValue(string s)
            {
                return new SlBoolean8(s);
            }

            public override Value CreateValue(Stream inStream)
            {
                return new SlBoolean8(inStream);
            }

            public override int NumBytes
            {
                get { return NUM_BYTES; }
            }

            public static readonly Builder SINGLETON = new Builder();
        }
    }
}
