/*
 * Common base for typed values. Each subclass passes a one-byte type id and the characters its
 * text form may contain, and implements equality and serialization. Stream helpers read and write
 * raw bytes through the endian conversions. Validation, range checks and spinning have permissive
 * defaults that subclasses override.
 */
using System;
using System.Globalization;
using System.IO;
using Obtanix.Sid.Descriptors;
using System.Text.RegularExpressions;

namespace WinPanel
{
    public abstract class Value
    {
        /// <summary>
        /// Setting useUserOverride to false keeps parsing and formatting independent of the user's
        /// regional settings.
        /// </summary>
        public static readonly CultureInfo CULTURE = new CultureInfo("en-US", false);

        public const byte SL_BOOLEAN8_TYPE_ID = 1;

        public const byte SL_UINT8_TYPE_ID  =   2;
        public const byte SL_INT16_TYPE_ID  =   3;
        public const byte SL_INT32_TYPE_ID  =   4;

        public const byte SL_FLOAT32_TYPE_ID = 32;

        public const byte SL_FIXED16X16_TYPE_ID = 48;

        public const byte SL_FIXED8X8_TYPE_ID = 50;

        public const byte SL_TIME_TYPE_ID = 64;

        public const byte SL_TIMER_TYPE_ID = 66;

        public const byte SL_STRUCT_TYPE_ID = 68;

        public const byte SL_STRING_TYPE_ID = 80;

        public const byte SL_INT8_TYPE_ID      = 130;
        public const byte SL_UINT16_TYPE_ID    = 131;
		public const byte SL_UINT32_TYPE_ID    = 132;

        private readonly byte   TypeID;
        private readonly string INVALID_CHARS_REGEX;

        public abstract bool HasSameValueAs(Value other);

        public abstract void WriteTo(Stream outStream);

        protected Value(byte type_id, string validChars)
        {
            TypeID = type_id;
            // The allowed characters become a negated character class, for example
            // "[^1234567890]"; a null or empty set means no filtering.
            INVALID_CHARS_REGEX = string.IsNullOrEmpty(validChars) ? null : "[^" + validChars + "]";
        }

        protected static byte[] ReadBytes(Stream stream, int numBytes)
        {
            // Uses Length and Position, so the stream must support seeking; short input throws
            // before anything is read.
            if (stream.Length - stream.Position < numBytes) throw new IOException("Stream too short for value");

            var bytes = new byte[numBytes];

            stream.Read(bytes, 0, bytes.Length);

            return (EndianConversions.BigEndianToHost(bytes));
        }

        protected static void WriteTo(Stream stream, byte[] bytes) =>
            stream.Write(EndianConversions.HostToBigEndian(bytes));

        public void WriteTypeIdTo(Stream outStream) => outStream.WriteByte(TypeID);

        public virtual string Validate(string text, out bool replace)
        {
            replace = false;
            // Disallowed characters are removed, so "12a3" becomes "123" for a digits-only type;
            // replace is always false in this base version.
            return (INVALID_CHARS_REGEX is null)
                ? text
                : Regex.Replace(text, INVALID_CHARS_REGEX, string.Empty);
        }

        public virtual void CheckValueRange(Value minimum, Value maximum) { }

        public virtual void CheckMonotone() { }

        public virtual void CheckIncrement(Value newValue) { }

        public virtual bool CanSpin => false;

        public virtual bool CanSpinFast => false;

        /// <summary>
        /// Null is returned here, matching CanSpin being false in the base class.
        /// </summary>
        public virtual Value SpinValue(bool up, bool fast, Value minimum, Value maximum) => null;
    }
}
