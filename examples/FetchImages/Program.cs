// Example: fetches images the way the main program does.
// Usage: mono FetchImages.exe URL...
// Skips URLs that NGUrls.txt rules out and data listed in NGFiles.txt, saves the rest under images/ by date,
// and remembers the URLs already done.
using System;
using System.Threading;

namespace Ixrodor
{
	internal static class FetchImages
	{
		private static void Main(string[] args)
		{
			ImageFileManager.SaveImagePath = "images";
			ImageFileManager.GroupImagesByDate = true;
			var ngFiles = new NgFilesDatabase();
			using (var done = new CacheList<string>(TimeSpan.FromHours(1), "done"))
			using (var pending = new CountdownEvent(1)) {
				foreach (var url in args) {
					if (!done.Add(url, false)) {
						Console.WriteLine("already done: {0}", url);
					} else if (NgUrlsDatabase.IsMatch(url)) {
						Console.WriteLine("NG URL: {0}", url);
					} else {
						pending.AddCount();
						if (!DownloadManager.DownloadDataAsync(new Uri(url), null, (u, info, down) => true, (u, info, response, data, ex) => {
							if (ex != null) {
								Console.WriteLine("failed: {0} ({1})", u, ex.Message);
							} else if (ngFiles.IsMatch(data) != null) {
								Console.WriteLine("NG image: {0}", u);
							} else {
								string fileName = ImageFileManager.ExtractFileNameFromUrl(u);
								ImageFileManager.Save(null, null, fileName, data);
								Console.WriteLine("saved: {0} -> {1}", u, ImageFileManager.GetStoreFilePath(null, null, fileName));
							}
							pending.Signal();
						}, null)) {
							Console.WriteLine("server down: {0}", url);
							pending.Signal();
						}
					}
				}
				pending.Signal();
				pending.Wait();
			}
		}
	}
}
