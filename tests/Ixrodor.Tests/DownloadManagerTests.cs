using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class DownloadManagerTests
	{
		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public void FetchesFromALocalServer()
		{
			var port = FreePort();
			using (var server = new HttpListener())
			{
				server.Prefixes.Add("http://127.0.0.1:" + port + "/");
				server.Start();
				string userAgent = null;
				server.BeginGetContext(ar =>
				{
					var context = server.EndGetContext(ar);
					userAgent = context.Request.UserAgent;
					var body = Encoding.ASCII.GetBytes("image");
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}, null);

				byte[] received = null;
				var done = new ManualResetEvent(false);
				var url = new Uri("http://127.0.0.1:" + port + "/a.png");
				Assert.True(DownloadManager.DownloadDataAsync(url, this, (u, info, down) => !down,
					(u, info, response, data, ex) => { received = data; done.Set(); }, null));

				Assert.True(done.WaitOne(20000));
				Assert.Equal("image", Encoding.ASCII.GetString(received));
				Assert.Equal(NetUtility.USER_AGENT, userAgent);
			}
		}
	}
}
