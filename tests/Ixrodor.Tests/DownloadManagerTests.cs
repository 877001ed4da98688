/*
 * Tests DownloadManager against a local HttpListener whose replies each test chooses by path.
 * DownloadManager keeps static state, such as which servers are down, so every test instance
 * resets it first, and tests run one at a time. Fetch turns the callback API into a blocking call
 * whose result tells the three outcomes apart.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class DownloadManagerTests : IDisposable
	{
		readonly HttpListener server = new HttpListener();
		readonly int port;
		string userAgent;

		/// <summary>A server on 127.0.0.1 that answers /NNN with status NNN and anything else with "image".</summary>
		public DownloadManagerTests()
		{
			// Clears the down marks left by earlier tests, since a host marked down makes Fetch
			// return null or "down".
			DownloadManager.ResetServerDownStatus();
			port = FreePort();
			server.Prefixes.Add("http://127.0.0.1:" + port + "/");
			server.Start();
			new Thread(() =>
			{
				while (server.IsListening)
				{
					var context = server.GetContext();
					userAgent = context.Request.UserAgent;
					int status;
					if (int.TryParse(context.Request.Url.AbsolutePath.Trim('/'), out status))
					{
						context.Response.StatusCode = status;
					}
					else
					{
						var body = Encoding.ASCII.GetBytes("image");
						context.Response.OutputStream.Write(body, 0, body.Length);
					}
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			server.Close();
		}

		internal static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Downloads the url and returns the data or the error; "down" when the preprocess handler is told that
		/// the server is down (the server is marked down just after the failing download reports, so tests wait for it), null when not queued.
		/// </summary>
		object Fetch(string url)
		{
			object result = null;
			var done = new ManualResetEvent(false);
			// Returning !down skips the download once the server is marked down; the completion
			// handler stores the exception, or the body decoded as ASCII.
			if (!DownloadManager.DownloadDataAsync(new Uri(url), this, (u, info, down) => { if (down) { result = "down"; done.Set(); } return !down; },
				(u, info, response, data, ex) => { result = (object)ex ?? Encoding.ASCII.GetString(data); done.Set(); }, null))
			{
				return null;
			}
			Assert.True(done.WaitOne(30000));
			return result;
		}

		[Fact]
		public void FetchesFromALocalServer()
		{
			Assert.Equal("image", Fetch("http://127.0.0.1:" + port + "/a.png"));
			Assert.Equal(NetUtility.USER_AGENT, userAgent);
		}

		[Fact]
		public void CancelAsyncDropsOnlyTheOwnersQueuedDownloads()
		{
			var url = new Uri("http://127.0.0.1:" + port + "/a.png");
			var gate = new ManualResetEvent(false);
			var entered = 0;
			var ran = "";
			for (var i = 0; i < 4; ++i)
			{
				// The four downloads block in their preprocess handler until the gate opens, so
				// the two added next are still queued when CancelAsync runs.
				DownloadManager.DownloadDataAsync(url, gate, (u, info, down) => { Interlocked.Increment(ref entered); return !gate.WaitOne(30000); }, null, null);
			}
			Wait.Until(() => entered == 4);
			// The second argument is the owner that CancelAsync matches; the last is passed to the
			// handler, which only records it and returns false, so nothing is fetched.
			DownloadManager.DownloadDataAsync(url, "a", (u, info, down) => { ran += info; return false; }, null, "a");
			DownloadManager.DownloadDataAsync(url, "b", (u, info, down) => { ran += info; return false; }, null, "b");
			DownloadManager.CancelAsync("a");
			gate.Set();
			Wait.Until(() => ran.Length > 0);
			Assert.Equal("b", ran);
		}

		[Fact]
		public void AServerIsDownAfterA5xxOtherThan502OrARefusedConnectionUntilReset()
		{
			var host = "http://127.0.0.1:" + port + "/";
			Assert.IsType<WebException>(Fetch(host + "502"));
			Assert.IsType<WebException>(Fetch(host + "404"));
			Assert.Equal("image", Fetch(host + "a.png"));
			Assert.IsType<WebException>(Fetch(host + "503"));
			object result = null;
			// 502 and 404 fail without marking the server down, as the successful fetch shows; 503
			// does mark it, and the next call is either refused or told down.
			Wait.Until(() => (result = Fetch(host + "a.png")) is null or "down");
			Assert.Contains(result, new object[] { null, "down" });

			// Refused on one port of localhost, then treated as down on the listener's port, so
			// the mark is kept per host name and not per port.
			Assert.Equal(WebExceptionStatus.ConnectFailure, ((WebException)Fetch("http://localhost:" + FreePort() + "/a.png")).Status);
			Wait.Until(() => (result = Fetch("http://localhost:" + port + "/a.png")) is null or "down");
			Assert.Contains(result, new object[] { null, "down" });

			DownloadManager.ResetServerDownStatus();
			Assert.Equal("image", Fetch(host + "a.png"));
		}
	}
}
