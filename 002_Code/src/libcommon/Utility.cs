/*
 * Static helpers for date text in one fixed layout, creating a list or dictionary on first use,
 * taking locked snapshots of shared collections, stopping a thread and closing its event, reading
 * streams fully, disposing objects that may be null, and comparing arrays item by item. The lock
 * helpers lock either the collection itself or an object the caller passes in, so they only keep
 * out other code that locks that same object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ixrodor {
	/// <summary>ユーティリティメソッドを集めた静的クラス。</summary>
	public static partial class Utility {
		/// <summary>文字列化した日付の標準フォーマットを取得する。</summary>
		private const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss.ff";

		/// <summary>指定された文字列を <see cref="DateTime"/> 型に変換する。</summary>
		/// <param name="dt">文字列化された日時。</param>
		/// <returns>日時を格納した<see cref="DateTime"/>型。</returns>
		public static DateTime GetDateTime(string dt) {
			// Expects exactly the layout that Serialize writes, including the two fractional
			// digits.
			return InvariantDateTime.ParseExact(dt, DateTimeFormat, DateTimeStyles.None);
		}

		/// <summary>日時を文字列としてシリアライズする。</summary>
		/// <param name="dt">日時を取り出す<see cref="DateTime"/>型。</param>
		/// <returns>文字列化された日時</returns>
		public static string Serialize(DateTime dt) {
			return dt.ToInvariantString(DateTimeFormat);
		}

		/// <summary>リストを初期化しつつ項目を追加する。</summary>
		/// <typeparam name="TValue">対象のリストの要素型。</typeparam>
		/// <param name="list">対象のリスト。</param>
		/// <param name="value">要素に追加する値。</param>
		/// <remarks>ロックの取得は行わない。</remarks>
		public static void Add<TValue>(ref List<TValue> list, TValue value) {
			if(list == null) {
				// CompareExchange stores the new list only if the reference is still null, so a
				// list that another thread put there in the meantime is kept, not replaced; the
				// Add that follows takes no lock.
				Interlocked.CompareExchange(ref list, new List<TValue>(), null);
			}

			list.Add(value);
		}

		/// <summary>指定されたディクショナリを初期化しつつ項目を追加する。</summary>
		/// <typeparam name="TKey">対象のディクショナリのキー。</typeparam>
		/// <typeparam name="TValue">対象のディクショナリの要素型。</typeparam>
		/// <param name="dict">対象のディクショナリ。</param>
		/// <param name="key">キー。</param>
		/// <param name="value">要素に追加する値。</param>
		/// <remarks>ロックの取得は行わない。</remarks>
		public static void Add<TKey,TValue>(ref Dictionary<TKey,TValue> dict, TKey key, TValue value) {
			if(dict == null) {
				// Same lazy creation as the list overload; Dictionary.Add throws on a duplicate
				// key.
				Interlocked.CompareExchange(ref dict, new Dictionary<TKey,TValue>(), null);
			}

			dict.Add(key, value);
		}

		public static T[] FlushLocked<T>(this List<T> list) {
			// Copying and clearing inside one lock means an item added by code that also locks the
			// list either lands in the returned array or waits for the next flush, and is never
			// lost between the two steps.
			lock(list) {
				var v = list.ToArray();
				list.Clear();
				return v;
			}
		}

		/// <summary>要素をロックしながら配列にクローンする。</summary>
		/// <typeparam name="T">要素の型。</typeparam>
		/// <param name="list">リスト。</param>
		/// <returns>要素を含む配列。</returns>
		public static T[] ToArrayLocked<T>(this List<T> list) {
			lock(list) {
				return list.ToArray();
			}
		}

		/// <summary>要素をロックしながら配列にクローンする。</summary>
		/// <typeparam name="T">要素の型。</typeparam>
		/// <param name="list">列挙型。</param>
		/// <returns>要素を含む配列。</returns>
		public static T[] ToArrayLocked<T>(this IEnumerable<T> list) {
			// Locks on the enumerable object itself; a List<T> argument binds to the more specific
			// overload above.
			lock(list) {
				return list.ToArray();
			}
		}

		/// <summary>要素をロックしながら配列にクローンする。</summary>
		/// <typeparam name="T">要素の型。</typeparam>
		/// <param name="list">リスト。</param>
		/// <param name="lockobj">ロックオブジェクト。</param>
		/// <returns>要素を含む配列。</returns>
		public static T[] ToArrayLockedWith<T>(this List<T> list, object lockobj) {
			lock(lockobj) {
				return list.ToArray();
			}
		}

		/// <summary>要素をロックしながら配列にクローンする。</summary>
		/// <typeparam name="T">要素の型。</typeparam>
		/// <param name="list">列挙型。</param>
		/// <param name="lockobj">ロックオブジェクト。</param>
		/// <returns>要素を含む配列。</returns>
		public static T[] ToArrayLockedWith<T>(this IEnumerable<T> list, object lockobj) {
			lock(lockobj) {
				return list.ToArray();
			}
		}

		/// <summary>要素をロックしながら配列にクローンする。</summary>
		/// <typeparam name="TElement">要素の型。</typeparam>
		/// <typeparam name="TResult">変換後の要素の型。</typeparam>
		/// <param name="list">列挙型。</param>
		/// <param name="selector">変換関数。</param>
		/// <returns>要素を含む配列。</returns>
		public static TResult[] ToArrayLocked<TElement, TResult>(this IEnumerable<TElement> list, Func<TElement, TResult> selector) {
			// Select is lazy, so the selector runs for every element inside the lock, when ToArray
			// enumerates.
			lock(list) {
				return list.Select(selector).ToArray();
			}
		}

		/// <summary>要素をロックしながら配列にクローンする。</summary>
		/// <typeparam name="TElement">要素の型。</typeparam>
		/// <typeparam name="TResult">変換後の要素の型。</typeparam>
		/// <param name="list">列挙型。</param>
		/// <param name="selector">変換関数。</param>
		/// <param name="lockobj">ロックオブジェクト。</param>
		/// <returns>要素を含む配列。</returns>
		public static TResult[] ToArrayLockedWith<TElement, TResult>(this IEnumerable<TElement> list, Func<TElement, TResult> selector, object lockobj) {
			lock(lockobj) {
				return list.Select(selector).ToArray();
			}
		}

		/// <summary>リストから指定した項目を検索し、最初に検出した項目を削除する。</summary>
		/// <typeparam name="T">要素の型。</typeparam>
		/// <param name="list">リスト。</param>
		/// <param name="item">検索する項目。</param>
		/// <returns>検出して削除できたら true、見つからなかったら false。</returns>
		/// <remarks>ロックをしてから処理を実行する。</remarks>
		public static bool RemoveLocked<T>(this IList<T> list, T item) {
			lock(list) {
				return list.Remove(item);
			}
		}

		/// <summary>スレッドを停止し、イベントを破棄する破壊的メソッド。</summary>
		/// <param name="self">自身。</param>
		/// <param name="handle">イベント。</param>
		/// <param name="locker">イベントを破棄する際にロックを取得するオブジェクト。</param>
		public static void JoinSafely(this Thread self, EventWaitHandle handle, object locker) {
			// Sets the event first, so a thread waiting on it can wake up and exit before the
			// join.
			handle.Set();
			// Join is skipped for a null thread, for the calling thread itself, which could never
			// finish while it waits on itself, and for a thread not yet started, on which Join
			// throws.
			if(self != null && self != Thread.CurrentThread && self.ThreadState != ThreadState.Unstarted) {
				// After the 15000 ms timeout only a message is printed; the handle is closed
				// either way.
				if(!self.Join(15000)) { //１５秒間待機してもダメな場合はデッドロック判定して終了
					Console.WriteLine("===== JoinSafety Detected DEADLOCK: {0} =====", self.Name);
				}
			}

			if(locker == null) {
				handle.Close();
				return;
			}

			// Closing under the given lock keeps the close from happening while other code that
			// holds that lock is using the handle.
			lock(locker) {
				handle.Close();
			}
		}

		/// <summary>指定してストリームにバイナリを書き込む。</summary>
		/// <param name="stream">書き込みストリーム。</param>
		/// <param name="data">書き込むデータ。</param>
		public static void WriteBytes(this Stream stream, byte[] data) {
			stream.Write(data, 0, data.Length);
		}

		/// <summary>指定してストリームから指定した長さまでを読み込む。</summary>
		/// <param name="stream">読み込みストリーム。</param>
		/// <param name="length">読み込みたい長さ。</param>
		/// <returns>読み込んだデータ。</returns>
		public static byte[] ReadBytes(this Stream stream, int length) {
			if(length < 0) {
				throw new ArgumentOutOfRangeException("length must be 0 or more");
			}

			byte[] data = new byte[length];
			int read = 0;
			// Read may return fewer bytes than asked for, so the loop goes on until length is
			// reached or the stream ends; if the stream ends early the array keeps its full size,
			// e.g. length 10 with 4 bytes left gives those 4 bytes followed by 6 zeros.
			while(read < length) {
				int r = stream.Read(data, read, length - read);
				if(r == 0) {
					break;
				}
				read += r;
			}
			return data;
		}

		/// <summary>ストリームのすべてのデータを読み込んで、<see cref="byte"/> 配列で返す。</summary>
		/// <param name="stream">対象のストリーム。</param>
		/// <returns>対象のファイルからすべてを読み込んだ結果。</returns>
		public static byte[] ReadToEnd(this Stream stream) {
			var queue = new List<byte[]>();
			var buffer = new byte[2048];
			while(true) {
				var read = stream.Read(buffer, 0, buffer.Length);
				if(read == 0) {
					break;
				} else if(read < 0) {
					throw new IOException("read length is less than 0");
				}

				// The next Read overwrites the shared buffer, so each chunk is copied into its own
				// array holding exactly the bytes read.
				var data = new byte[read];
				Array.Copy(buffer, data, data.Length);
				queue.Add(data);
			}

			// Joins the chunks in order; e.g. 5000 bytes read as 2048, 2048 and 904 give a
			// 5000-byte result, and an empty stream gives an empty array.
			var ret = new byte[queue.Sum(e => e.Length)];
			var pos = 0;
			foreach(var ba in queue) {
				ba.CopyTo(ret, pos);
				pos += ba.Length;
			}
			return ret;
		}

		/// <summary>例外を捕捉しながら破棄処理を実行する。</summary>
		/// <param name="obj">対象のオブジェクト。</param>
		public static Exception DisposeWithoutException(this IDisposable obj) {
			// Returns the exception thrown by Dispose instead of passing it on; null means the
			// object was null or was disposed without error.
			if(obj != null) {
				try {
					obj.Dispose();
				} catch(Exception ex) {
					return ex;
				}
			}
			return null;
		}

		public static void DisposeIfNotNull(this IDisposable obj) {
			if(obj != null) {
				obj.Dispose();
			}
		}

		/// <summary>対象のオブジェクトを破棄し、nullで上書きする。</summary>
		/// <typeparam name="T">対象のクラス。</typeparam>
		/// <param name="obj">対象のオブジェクト。</param>
		public static void DisposeAndNull<T>(ref T obj) where T : class, IDisposable {
			var t = obj;
			if(t != null) {
				// The reference is cleared before Dispose, so it is already null if Dispose throws
				// or if Dispose reaches this same reference again.
				obj = default(T);
				t.Dispose();
			}
		}

		/// <summary>指定された配列に格納されている項目の内容がすべて等しいか調べる。</summary>
		/// <param name="arr1">比較する配列1。</param>
		/// <param name="arr2">比較する配列2。</param>
		/// <returns>
		/// 指定された配列に格納されている項目の内容がすべて等しい場合は true。
		/// それ以外は false。
		/// </returns>
		public static bool AreEqual(string[] arr1, string[] arr2) {
			// Two null arrays count as equal; one null and one non-null array do not.
			if(arr1 == null && arr2 == null) {
				return true;
			}

			if(arr1 == null || arr2 == null) {
				return false;
			}

			if(arr1.Length != arr2.Length) {
				return false;
			}

			for(var i = 0; i < arr1.Length; i++) {
				// String != compares the text of the two strings, not their references, so equal
				// text held in two different string instances still matches.
				if(arr1[i] != arr2[i]) {
					return false;
				}
			}


			return true;
		}

		/// <summary>指定された配列に格納されている項目の内容がすべて等しいか調べる。</summary>
		/// <param name="arr1">比較する配列1。</param>
		/// <param name="arr2">比較する配列2。</param>
		/// <returns>
		/// 指定された配列に格納されている項目の内容がすべて等しい場合は true。
		/// それ以外は false。
		/// </returns>
		public static bool AreEqual(byte[] arr1, byte[] arr2) {
			if(arr1 == null && arr2 == null) {
				return true;
			}

			if(arr1 == null || arr2 == null) {
				return false;
			}

			if(arr1.Length != arr2.Length) {
				return false;
			}

			for(var i = 0; i < arr1.Length; i++) {
				if(arr1[i] != arr2[i]) {
					return false;
				}
			}


			return true;
		}
	}

	/// <summary>戻り値や引数を持たない、<see cref="Action" /> と同じ形のメソッドを表します。</summary>
	/// <seealso cref="Action" />
	public delegate void Lambda();
}   //namespace
