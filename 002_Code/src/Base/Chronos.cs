/*
 * Gives the local and UTC clock, new threads and auto-reset wait handles through static members,
 * one place for callers to get them.
 */
using System;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// 時刻とスレッド、待機イベントの生成元
	/// </summary>
	public static class Chronos
	{
		/// <summary>
		/// 現在の時刻
		/// </summary>
		public static DateTime Now { get { return DateTime.Now; } }

		/// <summary>
		/// 現在の時刻(UTC)
		/// </summary>
		public static DateTime UtcNow { get { return DateTime.UtcNow; } }

		public static EventWaitHandle CreateAutoResetEvent(bool initialState)
		{
			return new AutoResetEvent(initialState);
		}

		public static Thread CreateThread(ThreadStart start)
		{
			// Returned unstarted; the caller must call Start.
			return new Thread(start);
		}
	}
}
