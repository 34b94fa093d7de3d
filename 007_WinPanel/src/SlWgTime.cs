/*
 * Holds a time as whole seconds plus a sub-second part in microseconds, stored as two unsigned
 * 32-bit words and serialized as two consecutive 32-bit values. Text input is parsed as a
 * TimeSpan. Output text is a duration or, for very large values, a date counted from 1970 UTC.
 * Range checks and spinning compare whole seconds only, rounding a fractional minimum up to the
 * next second, and a spun value always loses its fraction.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;

namespace WinPanel
{
    public sealed class SlWgTime : Value
    {
        public const int NUM_BYTES = 2 * sizeof(uint);
        public static readonly DateTime BASE_WGTIME = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime BASE_TIME = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly string HMS_DIVIDER = ":";

        public class Builder : ValueBuilder
        {
            public static readonly Builder SINGLETON = new Builder();

            private Builder() { }

            public override Value CreateValue(string s)   => new SlWgTime(s);
            public override Value CreateValue(Stream inStream) => new SlWgTime(inStream);

            public override int NumBytes => NUM_BYTES;
        }

        private const string VALID_CHARS = "1234567890:.";

        /// <summary>
        /// Index 0 holds whole seconds and index 1 microseconds within the second; readonly only
        /// fixes the array reference, so the constructors fill the elements after this() runs.
        /// </summary>
        readonly uint[] _value = new uint[2];

        private SlWgTime() : base(SL_TIME_TYPE_ID, VALID_CHARS) { }

        private SlWgTime(uint totalSeconds) : this()
        {
            _value[0] = totalSeconds;
            _value[1] = 0;
        }

        public SlWgTime(string s) : this()
        {
            var tempDate = TimeSpan.Parse(s, Value.CULTURE);
            // The cast truncates: "01:02:03.5" gives TotalSeconds 3723.5, stored as 3723, and
            // Milliseconds 500 becomes 500000 microseconds.
            _value[0] =   ( uint )tempDate.TotalSeconds;
            _value[1] = ( uint )(tempDate.Milliseconds * 1000);
        }

        public SlWgTime(Stream inStream) : this()
        {
            // The seconds word must be read before the fraction word, matching the order WriteTo
            // uses.
            _value[0] = (new SlUInt32(inStream)).UIntValue;
            _value[1] = (new SlUInt32(inStream)).UIntValue;
        }

        public override bool HasSameValueAs(Value other)
        {
            return other is SlWgTime that && ( (_value[0] == that._value[0]) && (_value[1] == that._value[1]) );
        }

        public override void CheckValueRange(Value minimum, Value maximum)
        {
            if (minimum is SlWgTime that)
            {
                uint thatSeconds = that._value[0];

                // A minimum of 10 s plus any fraction is treated as 11 s, so a value of 10 s fails
                // even if its own fraction is larger.
                if (that._value[1] != 0) thatSeconds++;

                if (_value[0] < thatSeconds)
                {
                    throw new Exception("Value out of range (< " + ToTimeString(that._value) + ")");
                }
            }

            if (maximum is SlWgTime thatMax && _value[0] > thatMax._value[0])
            {
                throw new Exception("Value out of range (> " + ToTimeString(thatMax._value) + ")");
            }
        }

        public override bool CanSpin => true;

        public override bool CanSpinFast => true;

        public override Value SpinValue(bool up, bool fast, Value minimum, Value maximum)
        {
            var thisSeconds = _value[0];

            try
            {
                // Fast steps are one minute and normal steps one second.
                var delta = checked(( uint )( fast ? 60 : 1 ));

                if (up)
                 thisSeconds = checked(thisSeconds + delta);
                else
                 thisSeconds = checked(thisSeconds - delta);
            }
            catch (OverflowException)
            {
                // Overflow clamps instead of wrapping: 30 s spun fast downward gives 0, not a
                // value near uint.MaxValue.
                thisSeconds = (up) ? uint.MaxValue : 0;
            }

            if (minimum is SlWgTime that)
            {
                uint thatSeconds = that._value[0];

                if (that._value[1] != 0) thatSeconds++;

                if (thisSeconds < thatSeconds) thisSeconds = thatSeconds;
            }

            if (maximum is SlWgTime thatMax && thisSeconds > thatMax._value[0]) thisSeconds = thatMax._value[0];
            // The private constructor zeroes the fraction, so the result always falls on a whole
            // second.
            return ( new SlWgTime(thisSeconds) );
        }

        public override void WriteTo(Stream outStream)
        {
            new SlUInt32(_value[0]).WriteTo(outStream);
            new SlUInt32(_value[1]).WriteTo(outStream);
        }

        public static string ToTimeString(uint[] value)
        {
            var     s   = string.Empty;

            var t = value[0] * TimeSpan.TicksPerSecond;
            // Microseconds times 10 gives ticks, and a fraction of a million or more is ignored.
            // For example, {3723, 500000} yields 3723*10^7 + 5000000 ticks, shown as 01:02:03.500.
            if (value[1] > 0 && value[1] < 1_000_000) t += (value[1] * 10);
            var temp = new TimeSpan(t);

            if (temp.TotalHours >= 250000)
            {
                // Large values are shown as a date and time since the epoch.
                var dt = BASE_TIME + temp;
                s += $"{dt.Year}/{dt.Month}/{dt.Day} {dt.Hour.ToString("00", CULTURE)}{HMS_DIVIDER}{dt.Minute.ToString("00", CULTURE)}{HMS_DIVIDER}{dt.Second.ToString("00", CULTURE)}";
            }
            else
            {
                // Smaller values are shown as a duration only.
                s += $"{((temp.Days * 24) + temp.Hours).ToString("00", CULTURE)}{HMS_DIVIDER}{temp.Minutes.ToString("00", CULTURE)}{HMS_DIVIDER}{temp.Seconds.ToString("00", CULTURE)}";
            }

            // In the duration form, days are folded into the hour count, so 90000 s reads 25:00:00
            // rather than wrapping; the millisecond suffix is added in both forms.
            s += $".{temp.Milliseconds:000}";

            return (s);
        }

        public override string ToString() => ToTimeString(_value);
    }
}
