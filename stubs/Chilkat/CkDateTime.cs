// Stand-in for Chilkat.CkDateTime (the Chilkat library cannot be had here): a point in time held
// as a UTC System.DateTime.
using System;

namespace Chilkat
{
	public class CkDateTime
	{
		internal DateTime Utc { get; }

		internal CkDateTime(DateTime time) => Utc = time.ToUniversalTime();

		/// <summary>Ticks of the time in local time when bLocal is true, else in UTC.</summary>
		public long GetAsDateTimeTicks(bool bLocal) => bLocal ? Utc.ToLocalTime().Ticks : Utc.Ticks;
	}
}
