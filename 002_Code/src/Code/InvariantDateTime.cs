/*
 * Thin wrappers over DateTime parsing that always pass the invariant culture's format info.
 * Results then do not depend on the current thread culture.
 */
using System;
using System.Globalization;

namespace Ixrodor
{
	public static class InvariantDateTime
	{
		public static DateTime Parse(string s, DateTimeStyles style = DateTimeStyles.None)
		{
			return DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo, style);
		}

		public static bool TryParse(string s, out DateTime result)
		{
			// The style is fixed to DateTimeStyles.None; use the overload below to pass one.
			return DateTime.TryParse(s, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out result);
		}

		public static bool TryParse(string s, DateTimeStyles style, out DateTime result)
		{
			return DateTime.TryParse(s, DateTimeFormatInfo.InvariantInfo, style, out result);
		}

		public static DateTime ParseExact(string s, string format, DateTimeStyles style = DateTimeStyles.None)
		{
			return DateTime.ParseExact(s, format, DateTimeFormatInfo.InvariantInfo, style);
		}

		public static DateTime ParseExact(string s, string[] formats, DateTimeStyles style = DateTimeStyles.None)
		{
			return DateTime.ParseExact(s, formats, DateTimeFormatInfo.InvariantInfo, style);
		}

		public static bool TryParseExact(string s, string format, out DateTime result)
		{
			return DateTime.TryParseExact(s, format, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out result);
		}

		/// <summary>
		/// Despite the TryParse name, this overload matches s exactly against the single format by
		/// calling TryParseExact.
		/// </summary>
		public static bool TryParse(string s, string format, DateTimeStyles style, out DateTime result)
		{
			return DateTime.TryParseExact(s, format, DateTimeFormatInfo.InvariantInfo, style, out result);
		}
	}
}
