/*
 * Keeps distinct values, each stamped with a time, in a linked list ordered newest first, plus a
 * dictionary from each value to its list node for direct lookup. Adds insert by time, Search moves
 * a hit to the head, and a dedicated cleaner thread evicts from the tail once entries outlive the
 * duration or the count reaches the maximum, but never below the minimum count. Clear, Search,
 * Add, Remove, PopLatest and each eviction step change the list and dictionary together under lock
 * (this). Evicted and cleared values that implement IDisposable are disposed, while removed or
 * popped ones are handed back undisposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixrodor
{
	public static class CacheList
	{
		/// <summary>
		/// Shared by every CacheList&lt;T&gt; instance: setting it true makes each cleaner loop
		/// exit once its current wait ends.
		/// </summary>
		public static volatile bool Terminate;
	}

	/// <summary>
	/// Cache List
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class CacheList<T> : DisposableImpl
	{
		/// <summary>
		/// 内部状態
		/// </summary>
		private struct CacheEntry
		{
			/// <summary>
			/// The cached value, which is also the dictionary key.
			/// </summary>
			public T Value;
			/// <summary>
			/// Time used both for ordering (newest at the head) and for expiry (Time + duration).
			/// </summary>
			public DateTime Time;

			public CacheEntry(T value, DateTime time)
			{
				Value = value;
				Time = time;
			}
		}

		/// <summary>
		/// クリーナー
		/// </summary>
		private readonly Thread cleaner;
		/// <summary>
		/// Set by Add to wake the cleaner early from its timed wait.
		/// </summary>
		private readonly EventWaitHandle signal = Chronos.CreateAutoResetEvent(false);

		/// <summary>
		/// 最小数
		/// </summary>
		private readonly int minsize;

		/// <summary>
		/// 最大数 
		/// </summary>
		private readonly int maxsize = int.MaxValue;

		/// <summary>
		/// 有効期間
		/// </summary>
		private readonly TimeSpan duration = TimeSpan.FromDays(365);

		/// <summary>
		/// データ列
		/// </summary>
		private readonly LinkedList<CacheEntry> list = new LinkedList<CacheEntry>();

		/// <summary>
		/// 辞書
		/// </summary>
		private readonly Dictionary<T, LinkedListNode<CacheEntry>> dict = new Dictionary<T, LinkedListNode<CacheEntry>>();

		/// <summary>
		/// Creates the cleaner without starting it, so each public constructor can set its limits
		/// first and the thread never sees default limits.
		/// </summary>
		private CacheList(string title)
		{
			cleaner = Chronos.CreateThread(DoClean);
			cleaner.Name = "CACHE/" + GetHashCode().ToString("X8") + ":" + title;
		}

		public CacheList(int maxsize, string title) : this(title) { this.maxsize = maxsize; cleaner.Start(); }
		public CacheList(TimeSpan duration, string title) : this(title) { this.duration = duration; cleaner.Start(); }
		public CacheList(TimeSpan duration, int minSize, string title) : this(title) { this.duration = duration; this.minsize = minSize; cleaner.Start(); }

		/// <summary>
		/// Replaces the default dictionary with one that matches keys through the given comparer.
		/// </summary>
		public CacheList(TimeSpan duration, string title, IEqualityComparer<T> comparer) : this(duration, title)
		{
			dict = new Dictionary<T, LinkedListNode<CacheEntry>>(comparer);
		}

		/// <summary>
		/// 終了時の処理
		/// </summary>
		protected override void DisposeImpl()
		{
			Utility.JoinSafely(cleaner, signal, this);
			ClearWithoutLock();
		}

		private void ClearWithoutLock()
		{
			foreach (var pair in list)
			{
				// Only values that implement IDisposable are disposed; others are just dropped.
				var value = pair.Value as IDisposable;
				if (value != null)
					value.Dispose();
			}

			list.Clear();
			dict.Clear();
		}

		/// <summary>
		/// 掃除処理
		/// </summary>
		private void DoClean()
		{
			// A background thread does not keep the process alive at shutdown.
			Thread.CurrentThread.IsBackground = true;

			while (!Disposed && !CacheList.Terminate)
			{
				var wait = TimeSpan.FromMinutes(5);

				// Counted without the lock, so the count is checked again inside it.
				while (list.Count > minsize)
				{
					IDisposable value = null;
					lock (this)
					{
						var time = Chronos.UtcNow;
						// The tail holds the oldest time, so it is always the first candidate for
						// eviction.
						var pair = list.Last;
						if (list.Count <= minsize)
							break;

						// この要素はまだ有効中である
						if (pair.Value.Time + duration > time && list.Count < maxsize)
						{
							// 次に有効になるまで待機する
							wait = pair.Value.Time + duration - time;
							break;
						}

						dict.Remove(pair.Value.Value);
						list.RemoveLast();
						value = pair.Value.Value as IDisposable;
					}
					// Dispose runs after the lock is released, so a slow Dispose does not block
					// Add or Search.
					if (value != null)
						value.Dispose();
				}

				if (wait > TimeSpan.Zero)
				{
					// Caps every sleep at one minute, including the 5-minute default, so Terminate
					// and Disposed are checked again at least once a minute.
					if (wait > TimeSpan.FromMinutes(1)) wait = TimeSpan.FromMinutes(1);
					signal.WaitOne(wait);		// ここでシグナル待ちし、新規Add、Dispose で解除する
				}
			}
		}

		/// <summary>
		/// バックグラウンド処理かどうかを返す
		/// </summary>
		public bool IsBackground
		{
			get { return cleaner.IsBackground; }
			set { cleaner.IsBackground = value; }
		}

		/// <summary>
		/// 現在の管理項目数を返す
		/// </summary>
		public int Count { get { return list.Count; } }

		/// <summary>
		/// 内部データをクリアする
		/// </summary>
		public void Clear()
		{
			lock (this)
			{
				ClearWithoutLock();
			}
		}

		/// <summary>
		/// 同じ値が存在するか確認する。存在すれば先頭へ移動する
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool Search(T value)
		{
			lock (this)
			{
				LinkedListNode<CacheEntry> node;
				// The node is copied to the head and the old one removed; its stored time stays
				// unchanged.
				if (dict.TryGetValue(value, out node))
				{
					dict[value] = list.AddFirst(node.Value);
					list.Remove(node);
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// 新しい値を登録する
		/// </summary>
		/// <param name="value"></param>
		/// <returns>
		/// 新しいデータが登録できればtrue、既にあるのでfalse
		/// </returns>
		public bool Add(T value, DateTime time, bool refresh)
		{
			lock (this)
			{
				if (Disposed)
					return false;

				LinkedListNode<CacheEntry> node;
				bool newdata;

				// 古いデータを再設定する
				if ((newdata = dict.TryGetValue(value, out node)))
				{
					// Without refresh, or when the new time is not later, the existing entry is
					// left as it was.
					if (refresh == false || time <= node.Value.Time)
						return false;

					// Taken out so it can be put back at the position that matches its new time.
					list.Remove(node);
				}
				else
				{
					// 数を超えそう「だった」場合は掃除させる
					signal.Set();
				}

				var cache = new CacheEntry(value, time);
				if (list.Count == 0)
				{
					node = list.AddFirst(cache);
				}
				else
				{
					node = list.First;
					// Walks past every entry newer than the new time; example: times 10, 8, 5 with
					// a new 7 stops at 5 and gives 10, 8, 7, 5, while a new 3 runs off the end and
					// is appended.
					while (node.Value.Time > time)
					{
						node = node.Next;
						if (node == null)
							break;
					}

					if (node != null)
						node = list.AddBefore(node, cache);
					else
						node = list.AddLast(cache);
				}
				dict[value] = node;

				// 数を超えた場合は掃除させる
				if (list.Count > maxsize)
					signal.Set();

				// True only for a value that was not present before; a refreshed existing value
				// also returns false.
				return !newdata;
			}
		}

		/// <summary>
		/// 時間指定付きで、新しい値を登録する。
		/// 古いデータは上書きされる
		/// </summary>
		/// <param name="value"></param>
		/// <param name="time"></param>
		/// <returns></returns>
		public bool Add(T value, DateTime time)
		{
			return Add(value, time, true);
		}

		/// <summary>
		/// 現在の時間を指定して追加する
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool Add(T value, bool refresh)
		{
			return Add(value, Chronos.UtcNow, refresh);
		}

		/// <summary>
		/// 現在の時間を設定して、追加する
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool Add(T value)
		{
			return Add(value, true);
		}

		/// <summary>
		/// 指定した値を解放する。値が存在しなくても失敗しない
		/// </summary>
		/// <param name="value"></param>
		public void Remove(T value)
		{
			lock (this)
			{
				LinkedListNode<CacheEntry> node;
				// The value is not disposed here, even if it implements IDisposable.
				if (dict.TryGetValue(value, out node))
				{
					dict.Remove(value);
					list.Remove(node);
				}
			}
		}

		/// <summary>
		/// 条件にマッチした値があれば自身から取り除いて返します
		/// </summary>
		/// <param name="pred"></param>
		/// <param name="hit"></param>
		/// <returns></returns>
		public bool PopLatest(Predicate<T> pred, out T hit)
		{
			lock (this)
			{
				// Scans from the head, so the match with the newest time wins; the caller owns the
				// returned value.
				for (var node = list.First; node != null; node = node.Next)
				{
					if (pred(node.Value.Value))
					{
						list.Remove(node);
						dict.Remove(node.Value.Value);
						hit = node.Value.Value;
						return true;
					}
				}
			}
			hit = default(T);
			return false;
		}

		/// <summary>
		/// 指定したノードの最終アクセス時間を返す
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public DateTime GetLastUpdatedTime(T value)
		{
			lock (this)
			{
				// The dictionary indexer throws KeyNotFoundException when the value is not cached.
				return dict[value].Value.Time;
			}
		}

		/// <summary>
		/// 保持しているデータを配列として入手する
		/// </summary>
		/// <param name="limit"></param>
		/// <returns></returns>
		public T[] ToArray(int limit)
		{
			lock (this)
			{
				// The length is clamped: a negative limit gives an empty array, and a limit of 5
				// with 3 entries gives 3.
				var array = new T[Math.Max(0, Math.Min(limit, list.Count))];
				var i = 0;
				var current = list.First;
				for (; current != null && i < array.Length && limit-- > 0; current = current.Next)
					array[i++] = current.Value.Value;

				return array;
			}
		}

		/// <summary>
		/// 保持しているデータを配列として入手する
		/// </summary>
		/// <returns></returns>
		public T[] ToArray()
		{
			lock (this)
			{
				// Values come out head first, so newest first.
				var array = new T[list.Count];

				var i = 0;
				var current = list.First;
				while (current != null)
				{
					array[i++] = current.Value.Value;
					current = current.Next;
				}
				return array;
			}
		}
	}
}
