/*
 * Runs HTTP downloads in the background, grouped by host. Each host gets its own Downloader: a
 * FIFO queue served by up to four worker threads that the queue starts itself. A preprocess
 * callback can skip a task just before it runs. A completion callback receives either the body
 * bytes or the exception. Failures that look like outages add the host to a shared set, and new
 * requests for that host are refused until ResetServerDownStatus clears the set. Cancelling only
 * flags tasks still queued for an owner; downloads already running finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;

namespace Ixrodor
{
	public static class DownloadManager
	{
		/// <summary>
		/// Return false to skip the task. serverDown is the host's state when the task is dequeued.
		/// If the handler throws, the task is also skipped.
		/// </summary>
		public delegate bool DownloadPreprocessHandler(Uri url, object userInfo, bool serverDown);
		/// <summary>
		/// On success data is set and ex is null. On failure ex is set, and response is null if no
		/// response was obtained at all.
		/// </summary>
		public delegate void DownloadCompleteHandler(Uri url, object userInfo, HttpWebResponse response, byte[] data, Exception ex);

		/// <summary>
		/// One Downloader per host, compared case-insensitively, so "Example.com" and "example.com"
		/// share a queue and its four-thread cap. Entries are never removed.
		/// </summary>
		private static readonly Dictionary<string, Downloader> dict = new Dictionary<string,Downloader>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Maps each host marked down to the UTC time it was first marked.
		/// </summary>
		private static readonly Dictionary<string, DateTime> down = new Dictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// The down and dict locks are taken one after the other, never nested, so no caller holds
		/// both.
		/// </summary>
		public static bool DownloadDataAsync(Uri url, object owner, DownloadPreprocessHandler preprocessHandler, DownloadCompleteHandler postprocessHandler, object userInfo)
		{
			Downloader downloader;
			lock (down) {
				if (down.ContainsKey(url.Host)) {
					return false;
				}
			}
			lock (dict) {
				if (!dict.TryGetValue(url.Host, out downloader)) {
					downloader = new Downloader(url.Host);
					dict[url.Host] = downloader;
				}
			}
			// Enqueue checks the down set again, because the host may be marked between this check
			// and the call.
			return downloader.Enqueue(url, owner, preprocessHandler, postprocessHandler, userInfo);
		}
		public static void CancelAsync(object owner)
		{
			Downloader[] dd;
			lock (dict) {
				// Copying the values lets each Downloader take its own lock without dict still
				// being locked.
				dd = dict.Values.ToArray();
			}
			foreach (Downloader d in dd) {
				d.CancelAsync(owner);
			}
		}
		public static void ResetServerDownStatus()
		{
			lock (down) {
				down.Clear();
			}
		}

		private class Downloader
		{
			private readonly string host;
			private readonly Queue<DownloadTask> queue = new Queue<DownloadTask>();
			/// <summary>
			/// Holds the workers that are alive. Both Enqueue and the exit path of DoDownload
			/// change it under the same lock. Either a worker still sees a new task, or Enqueue
			/// sees fewer than four threads and starts one, so a queued task always has a worker.
			/// </summary>
			private readonly List<Thread> threads = new List<Thread>();
			private class DownloadTask
			{
				public Uri Url;
				public object Owner;
				public object UserInfo;
				/// <summary>
				/// Read only when the task is dequeued. Setting it has no effect on a task that is
				/// already running.
				/// </summary>
				public bool CancelPending;
				public DownloadPreprocessHandler PreprocessHandler;
				public DownloadCompleteHandler PostprocessHandler;
			}

			public Downloader(string host)
			{
				this.host = host;
			}
			public bool Enqueue(Uri url, object owner, DownloadPreprocessHandler preprocessHandler, DownloadCompleteHandler postprocessHandler, object userInfo)
			{
				lock (down) {
					if (down.ContainsKey(url.Host)) {
						return false;
					}
				}
				DownloadTask t = new DownloadTask() {
					Url = url,
					Owner = owner,
					UserInfo = userInfo,
					PreprocessHandler = preprocessHandler,
					PostprocessHandler = postprocessHandler,
				};
				lock (this) {
					Interlocked.Increment(ref taskCount);
					queue.Enqueue(t);
					// With four workers alive, a fifth task only waits in the queue.
					if (threads.Count < 4) {
						Thread tt = new Thread(DoDownload);
						threads.Add(tt);
						tt.Start();
					}
				}
				return true;
			}
			private void DoDownload()
			{
				Thread thisThread = Thread.CurrentThread;
				thisThread.Name = "Downloader:" + host;
				thisThread.IsBackground = true;
				thisThread.Priority = ThreadPriority.BelowNormal;
				while (true) {
					DownloadTask t;
					lock (this) {
						if (queue.Count == 0) {
							threads.Remove(thisThread);
							break;
						}
						t = queue.Dequeue();
						// Counts queued tasks across all hosts. It is used only in the DOWN log
						// line.
						Interlocked.Decrement(ref taskCount);
					}
					if (!t.CancelPending) {
						ProcessDownload(t);
					}
				}
			}
			private void ProcessDownload(DownloadTask arg)
			{
				bool serverDown;
				lock (down) {
					serverDown = down.ContainsKey(arg.Url.Host);
				}
				try {
					// When the task is skipped, the worker pauses 30 ms before taking the next
					// task.
					if (!arg.PreprocessHandler(arg.Url, arg.UserInfo, serverDown)) {
						Thread.Sleep(30);
						return;
					}
				} catch {
					return;
				}
				try {
					HttpWebRequest req = NetUtility.CreateDefaultRequest(arg.Url, false);
					req.Timeout = 30 * 1000;
					req.ReadWriteTimeout = 20 * 1000;
					if (arg.Url.Host.EndsWith(".pixiv.net")) {
						req.Referer = "http://www.pixiv.net/member_illust.php";
					}

					req.UserAgent = NetUtility.USER_AGENT;

					// GetResponse throws WebException for error statuses. The outer catch then
					// reports the error with a null response.
					HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
					try {
						MemoryStream ms = new MemoryStream();
						// The body is copied in 4000-byte chunks until Read returns 0, which marks
						// the end of the stream.
						byte[] data = new byte[4000];
						Stream stream = resp.GetResponseStream();
						while (true) {
							int len = stream.Read(data, 0, data.Length);
							if (len == 0) {
								break;
							}
							ms.Write(data, 0, len);
						}
						// The handler's exceptions are swallowed here. Otherwise the catch below
						// would call the handler a second time with an error.
						try {
							arg.PostprocessHandler(arg.Url, arg.UserInfo, resp, ms.ToArray(), null);
							if (resp.IsFromCache) {
								Thread.Sleep(50);
							}
						} catch {
						}
					} catch (Exception ex) {
						// A read failure still passes the response to the handler, so it can
						// inspect the status code and headers.
						serverDown |= IsServerDownException(ex);
						try {
							arg.PostprocessHandler(arg.Url, arg.UserInfo, resp, null, ex);
						} catch {
						}
					} finally {
						try {
							resp.Close();
						} catch {
						}
					}
				} catch (Exception ex) {
					serverDown |= IsServerDownException(ex);
					try {
						arg.PostprocessHandler(arg.Url, arg.UserInfo, null, null, ex);
					} catch {
					}
				} finally {
					if (serverDown) {
						lock (down) {
							// A host already marked keeps its first timestamp. This is also the
							// case when serverDown was true on entry.
							if (!down.ContainsKey(arg.Url.Host)) {
								down[arg.Url.Host] = DateTime.UtcNow;
								Console.WriteLine("   DOWN: {0} ({1})", arg.Url.Host, taskCount);
							}
						}
					}
				}
			}

			/// <summary>
			/// Examples: ConnectFailure is true and Timeout is false. A 503 gives 503/100 = 5, so
			/// true. A 502 is excluded and gives false. A 404 gives 4, so false.
			/// </summary>
			private static bool IsServerDownException(Exception ex)
			{
				WebException wex = ex as WebException;
				if (wex != null) {
					switch (wex.Status) {
						case WebExceptionStatus.NameResolutionFailure:
						case WebExceptionStatus.ConnectFailure:
						case WebExceptionStatus.TrustFailure:
						case WebExceptionStatus.ProxyNameResolutionFailure:
							return true;

						case WebExceptionStatus.Timeout:
							return false;

						case WebExceptionStatus.ProtocolError: {
							HttpWebResponse resp = wex.Response as HttpWebResponse;
							if (resp != null) {
								HttpStatusCode code = resp.StatusCode;
								if (code == HttpStatusCode.BadGateway) {    // 502
									return false;
								}
								if (((int)code / 100) == 5) {               // 5xx
									return true;
								}
							}
							break;
						}
					}
				}
				return false;
			}
			public void CancelAsync(object owner)
			{
				lock (this) {
					foreach (DownloadTask t in queue) {
						// Owners are compared by reference.
						if (t.Owner == owner) {
							t.CancelPending = true;
						}
					}
				}
			}

		}

		private static int taskCount = 0;
	}
}
