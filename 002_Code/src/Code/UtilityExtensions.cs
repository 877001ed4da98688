/*
 * Small helpers: invariant-culture date formatting, lookups with fallbacks for dictionaries and
 * nullables, draining collections, and blank-string tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrodor
{
	public static class DateTimeExtensions
	{
		public static string ToInvariantString(this DateTime self, string format)
		{
			return self.ToString(format, DateTimeFormatInfo.InvariantInfo);
		}
	}
}

namespace System.Collections.Generic
{
	public static class DictionaryExtensions
	{
		public static TValue GetValueOr<TKey,TValue>(this Dictionary<TKey, TValue> self, TKey key, TValue defaultValue)
		{
			TValue value;
			if (self.TryGetValue(key, out value))
				return value;

			return defaultValue;
		}

		public static TValue GetValueOr<TKey, TValue>(this Dictionary<TKey, TValue> self, TKey key)
		{
			return self.GetValueOr(key, default(TValue));
		}

		/// <summary>
		/// Snapshots and clears under a lock on the dictionary itself, so it only excludes code
		/// that locks the same instance.
		/// </summary>
		public static KeyValuePair<TKey,TValue>[] FlushLocked<TKey,TValue>(this Dictionary<TKey, TValue> self)
		{
			lock (self)
			{
				var pairs = self.ToArray();
				self.Clear();
				return pairs;
			}
		}
	}
}

namespace System
{
	public static class NullableExtensions
	{
		public static T GetValueOr<T>(this Nullable<T> self, T alternative)
			where T : struct
		{
			if (self.HasValue)
				return self.Value;

			return alternative;
		}
		/// <summary>
		/// Returns object, so a present value is boxed and the alternative can be of any type.
		/// </summary>
		public static object GetValueOr<T>(this Nullable<T> self, object alternative)
			where T : struct
		{
			if (self.HasValue)
				return self.Value;

			return alternative;
		}
	}
}

namespace Ixrodor
{
	public static class QueueExtensions
	{
		/// <summary>
		/// Dequeues lazily as the result is enumerated; stopping early leaves the remaining items
		/// in the queue.
		/// </summary>
		public static IEnumerable<T> Flush<T>(this ConcurrentQueue<T> self)
		{
			T t;
			while (self.TryDequeue(out t))
			{
				yield return t;
			}
		}
	}
}

namespace System
{
	public static class StringExtensions
	{
		public static bool IsBlank(this string self)
		{
			// An empty string has no characters and counts as blank. A null self throws
			// NullReferenceException here, so use IsNullOrBlank when null is possible.
			for (var i = 0; i < self.Length; ++i)
			{
				switch (self[i])
				{
					case '\t':
					case '\n':
					case '\r':
					case ' ':
					// This is the full-width ideographic space, treated as blank alongside tab,
					// LF, CR and the ASCII space.
					case '　':
						continue;
					default:
						return false;
				}
			}
			return true;
		}

		public static bool IsNotBlank(this string self)
		{
			return !self.IsBlank();
		}

		public static bool IsNullOrBlank(this string self)
		{
			if (self == null)
				return true;
			return self.IsBlank();
		}
	}
}
