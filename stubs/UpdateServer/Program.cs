// Replacement for the Ixrodor update server (MainForm.ApiUrl), which cannot be reached here.
// Usage: mono UpdateServer.exe FOLDER PORT
// Serves the files of FOLDER by URL path on this machine's PORT, to plain requests and to requests
// that reach it as an HTTP proxy (http_proxy=http://127.0.0.1:PORT); 404 for a missing file.
using System;
using System.IO;
using System.Net;

namespace Ixrodor.Versioning
{
	internal static class UpdateServer
	{
		private static void Main(string[] args)
		{
			var root = Path.GetFullPath(args[0]);
			var listener = new HttpListener();
			listener.Prefixes.Add("http://*:" + args[1] + "/");
			listener.Start();
			Console.WriteLine("Serving {0} on port {1}", root, args[1]);
			while (true)
			{
				var context = listener.GetContext();
				var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
				Console.WriteLine("{0} {1}", context.Request.HttpMethod, context.Request.Url);
				if (File.Exists(path))
				{
					var data = File.ReadAllBytes(path);
					context.Response.ContentLength64 = data.Length;
					context.Response.OutputStream.Write(data, 0, data.Length);
				}
				else
				{
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}
	}
}
