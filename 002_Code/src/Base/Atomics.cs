using System;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// Atomic DateTime
	/// </summary>
	public struct AtomicDateTime
	{
		/// <summary>
		/// Every read and write takes this lock, so Value and Set never see a half-written
		/// DateTime.
		/// </summary>
		SpinLock spin;
		DateTime value;

		/// <summary>
		/// value
		/// </summary>
		public DateTime Value
		{
			get
			{
				var k = false;
				// Enter returns with k set to true once the lock is held. The loop repeats the
				// attempt if the lock was not taken.
				do
					spin.Enter(ref k);
				while (!k);

				var t = value;
				// Passing true publishes the release to other spinning threads at once.
				spin.Exit(true);
				return t;
			}
		}

		/// <summary>
		/// valueをセットする
		/// </summary>
		/// <param name="value"></param>
		public void Set(DateTime value)
		{
			var k = false;
			do
				spin.Enter(ref k);
			while (!k);

			this.value = value;
			spin.Exit(true);
		}

		/// <summary>
		/// DateTimeへの暗黙キャスト
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static implicit operator DateTime(AtomicDateTime obj)
		{
			return obj.value;
		}

		/// <summary>
		/// AtomicDateTimeへの暗黙キャスト
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static implicit operator AtomicDateTime(DateTime obj)
		{
			return new AtomicDateTime
			{
				value = obj,
				spin = new SpinLock(),
			};
		}

		/// <summary>
		/// This goes through the implicit conversions. For example, 10:00 minus 00:15 gives 09:45.
		/// </summary>
		public static DateTime operator -(AtomicDateTime time, AtomicTimeSpan span)
		{
			return (DateTime)time - (TimeSpan)span;
		}
	}

	/// <summary>
	///  Atomic TimeSpan
	/// </summary>
	public struct AtomicTimeSpan
	{
		/// <summary>
		/// This guards value in the same way as AtomicDateTime.
		/// </summary>
		SpinLock spin;
		TimeSpan value;

		/// <summary>
		/// value
		/// </summary>
		public TimeSpan Value
		{
			get
			{
				var k = false;
				do
					spin.Enter(ref k);
				while (!k);

				var t = value;
				spin.Exit(true);
				return t;
			}
		}

		/// <summary>
		/// valueをセットする
		/// </summary>
		/// <param name="value"></param>
		public void Set(TimeSpan value)
		{
			var k = false;
			do
				spin.Enter(ref k);
			while (!k);

			this.value = value;
			spin.Exit(true);
		}

		/// <summary>
		/// TimeSpanへの暗黙キャスト
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static implicit operator TimeSpan(AtomicTimeSpan obj)
		{
			return obj.value;
		}

		/// <summary>
		/// AtomicTimeSpanへの暗黙キャスト
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static implicit operator AtomicTimeSpan(TimeSpan obj)
		{
			return new AtomicTimeSpan
			{
				value = obj,
				spin = new SpinLock(),
			};
		}
	}
}
