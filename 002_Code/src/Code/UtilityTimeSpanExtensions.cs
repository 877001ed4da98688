/*
 * Scales or takes the absolute value of a TimeSpan by going through its TotalSeconds as a double.
 */
using System;

namespace Ixrodor
{
	public static class TimeSpanExtensions
	{
		public static TimeSpan Multiply(this TimeSpan time, double scale)
		{
			return TimeSpan.FromSeconds(time.TotalSeconds * scale);
		}

		public static TimeSpan Divide(this TimeSpan time, double scale)
		{
			// A zero scale gives infinite seconds, which TimeSpan.FromSeconds rejects with an
			// OverflowException.
			return TimeSpan.FromSeconds(time.TotalSeconds / scale);
		}

		public static TimeSpan Abs(this TimeSpan time)
		{
			return TimeSpan.FromSeconds(Math.Abs(time.TotalSeconds));
		}
	}
}
