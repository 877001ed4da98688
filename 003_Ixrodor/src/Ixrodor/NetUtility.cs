/*
 * Builds HTTP requests that share one user-agent string, with keep-alive chosen by the caller.
 */
using System;
using System.Net;

namespace Ixrodor
{
	public static class NetUtility
	{
		public const string USER_AGENT = "Mozilla/5.0 (compatible; Ixrodor)";

		public static HttpWebRequest CreateDefaultRequest(Uri url, bool keepAlive)
		{
			// The cast throws for URLs whose scheme is not HTTP or HTTPS, such as file or ftp.
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			req.UserAgent = USER_AGENT;
			req.KeepAlive = keepAlive;
			return req;
		}
	}
}
