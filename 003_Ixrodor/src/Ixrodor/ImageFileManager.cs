/*
 * Decides where downloaded images are stored, and handles file naming, cache reads, saving and
 * expiry cleanup. A store path is the root from SaveImagePath plus optional date, board and
 * article folders, switched by the three flags. Every store call recomputes that folder from the
 * current shifted time and creates it if needed. File names come from the URL, and the image
 * format can then correct the extension. The yyyy-MM-dd date folders are what the expiry lookup
 * enumerates. A BackgroundWorker deletes them either permanently or to the recycle bin.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace Ixrodor
{
	public static class ImageFileManager
	{
		public static string SaveImagePath;
		public static bool GroupImagesByDate;
		public static bool GroupImagesByBoard;
		public static bool GroupImagesByArticle;

		/// <summary>
		/// Used as a set. Distinct is required because the separators also appear in
		/// GetInvalidFileNameChars, and ToDictionary throws on duplicate keys.
		/// </summary>
		private static readonly IDictionary<char, char> InvalidPathChars = new[] { Path.VolumeSeparatorChar, Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }.Concat(Path.GetInvalidFileNameChars()).Concat(Path.GetInvalidPathChars()).Distinct().ToDictionary(ch => ch, ch => ch);
		private static string RootPath
		{
			get { return Path.GetFullPath(SaveImagePath); }
		}

		private static DateTime GetPerceptiveDateTime()
		{
			// Shifts the time back 4.5 hours before choosing a date folder. For example, 02:00
			// becomes 21:30 of the previous day, so late-night images share that day's folder.
			return Chronos.Now.AddHours(-4.5);
		}
		/// <summary>
		/// Replaces each forbidden character with '-', so a board named "a/b" becomes "a-b".
		/// </summary>
		private static string SanitizePathName(string pathName)
		{
			StringBuilder sb = new StringBuilder(pathName.Length);
			foreach (char ch in pathName) {
				if (!InvalidPathChars.ContainsKey(ch)) {
					sb.Append(ch);
				} else {
					sb.Append('-');
				}
			}
			return sb.ToString();
		}
		private static string SanitizeDirectoryName(string name)
		{
			string sanitized = SanitizePathName(name);
			// A name made only of dots and spaces, such as "..", would not make a usable directory
			// name, so ".." becomes "--".
			if (sanitized.Trim('.', ' ').Length == 0) {
				sanitized = sanitized.Replace('.', '-');
			}
			return sanitized;
		}
		private static string GetContainerPath(DateTime time, Board board, Article article)
		{
			string path = RootPath;
			if (GroupImagesByDate) {
				// The folder is named with the yyyy-MM-dd pattern, the same shape EnumContainers
				// and GetDateOfContainer rely on.
				path = Path.Combine(path, time.ToInvariantString("yyyy-MM-dd"));
			}
			if (GroupImagesByBoard) {
				if (board == null || string.IsNullOrEmpty(board.Name)) {
					path = Path.Combine(path, "_unknown_");
				} else {
					path = Path.Combine(path, SanitizeDirectoryName(board.Name));
				}
			}
			if (GroupImagesByArticle) {
				if (article == null || string.IsNullOrEmpty(article.Key.Name)) {
					path = Path.Combine(path, "_unknown_");
				} else {
					path = Path.Combine(path, SanitizeDirectoryName(article.Key.Name));
					string title = (article.Title ?? string.Empty).Trim();
					if (!string.IsNullOrEmpty(title)) {
						title = SanitizePathName(title);
						// The title is appended to the key directory's name rather than added as a
						// subfolder, giving "key title".
						path = path + " " + title;
					}
				} 
			}
			return path;
		}
		private static DateTime GetDateOfContainer(string path)
		{
			return InvariantDateTime.ParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd", System.Globalization.DateTimeStyles.None);
		}
		private static string[] EnumContainers()
		{
			if (!Directory.Exists(RootPath)) {
				return new string[0];
			}
			// The "????-??-??" pattern picks out date folders only. Board and article folders
			// under the root are ignored when grouping by date is off.
			return Directory.GetDirectories(RootPath, "????-??-??");
		}
		private static string PrepareStoreDirectory(Board board, Article article)
		{
			string dirPath = GetContainerPath(GetPerceptiveDateTime(), board, article);
			if (!Directory.Exists(dirPath)) {
				Directory.CreateDirectory(dirPath);
			}
			return dirPath;
		}

		private static Regex reFileName = new Regex(@"[-+!#\(\)\[\]\w]+\.(bmp|png|gif|tif|jpe?g|emf|wmf)", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

		public static string ExtractFileNameFromUrl(Uri url)
		{
			string fileName = Path.GetFileName(url.PathAndQuery);
			// The last image-looking name in the path or query wins. "/img.php?f=a.jpg" gives
			// "a.jpg", because "img.php" has no image extension.
			MatchCollection mc = reFileName.Matches(url.PathAndQuery);
			if (mc.Count > 0) {
				fileName = mc[mc.Count - 1].Value;
			} else if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
				char[] invalidChars = Path.GetInvalidFileNameChars();
				StringBuilder sb = new StringBuilder(fileName);
				for (int i = 0; i < sb.Length; i++) {
					if (invalidChars.Contains(sb[i])) {
						sb[i] = '_';
					}
				}
				fileName = string.Format("{0}-{1}.{2}", url.Host, sb, "img");
			}
			return fileName;
		}
		public static string SupplyProperExtention(string fileName, Guid imgGuid)
		{
			string ext = null;
			if (imgGuid == System.Drawing.Imaging.ImageFormat.Bmp.Guid) {
				ext = "bmp";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Emf.Guid) {
				ext = "emf";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Exif.Guid) {
				ext = "exif";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Gif.Guid) {
				ext = "gif";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Icon.Guid) {
				ext = "ico";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) {
				ext = "jpg";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Png.Guid) {
				ext = "png";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Tiff.Guid) {
				ext = "tif";
			} else if (imgGuid == System.Drawing.Imaging.ImageFormat.Wmf.Guid) {
				ext = "wmf";
			}
			// An unknown GUID leaves the name unchanged. A JPEG GUID turns "x.img" into "x.jpg".
			if (ext == null) {
				return fileName;
			}
			return Path.ChangeExtension(fileName, ext);
		}

		public static bool HasImageFileExtension(Uri url)
		{
			// Path, then path with query, then fragment. "/x.php?f=a.png" fails the first check
			// but passes on PathAndQuery.
			if (IsImageFileExtension(Path.GetExtension(url.AbsolutePath))) {
				return true;
			}
			if (IsImageFileExtension(Path.GetExtension(url.PathAndQuery))) {
				return true;
			}
			if (IsImageFileExtension(Path.GetExtension(url.Fragment))) {
				return true;
			}
			return false;
		}
		public static bool IsImageFileExtension(string extension)
		{
			switch (extension.ToLower()) {
				case ".bmp":
				case ".gif":
				case ".png":
				case ".jpg":
				case ".jpeg":
				case ".tif":
				case ".emf":
					return true;
				default:
					return false;
			}
		}

		public static string GetStoreFilePath(Board board, Article article, string filename)
		{
			// Creates the date, board and article folder as a side effect. Because it uses the
			// current time, a path computed just before the day boundary can differ from one
			// computed in a later Save.
			string dirPath = PrepareStoreDirectory(board, article);
			return Path.Combine(dirPath, filename);
		}
		public static byte[] ReadCacheFile(string filePath)
		{
			// A missing, empty or unreadable file all yield null, so callers can treat null as
			// "not cached".
			if (!File.Exists(filePath)) {
				return null;
			}
			try {
				byte[] data = File.ReadAllBytes(filePath);
				if (data == null || data.Length == 0) {
					return null;
				}
				return data;
			} catch {
				return null;
			}
		}
		public static void Save(Board board, Article article, string filename, byte[] data)
		{
			string dirPath = PrepareStoreDirectory(board, article);
			string filePath = Path.Combine(dirPath, filename);
			// FileMode.Create overwrites an existing file with the same name.
			using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write)) {
				fs.Write(data, 0, data.Length);
				fs.Flush();
			}
		}
		public static string[] GetExpiredDirectories(int daysToHoldSavedImages)
		{
			// A negative day count turns expiry off, and nothing is returned.
			if (daysToHoldSavedImages < 0) {
				return new string[0];
			}
			DateTime threshold = Chronos.Now.AddDays(-daysToHoldSavedImages);
			return EnumContainers().Where(dir => GetDateOfContainer(dir) < threshold).ToArray();
		}
		public static void DeleteExpiredDirectories(string[] dirs, bool deleteCompletely)
		{
			BackgroundWorker worker = new BackgroundWorker();
			worker.DoWork += worker_DoWork;
			worker.RunWorkerAsync(new DeleteArgument() { Directories = dirs, DeleteCompletely = deleteCompletely });
		}
		private static void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = (BackgroundWorker)sender;
			// This is set before the first ReportProgress. That call throws
			// InvalidOperationException when reporting is disabled.
			worker.WorkerReportsProgress = true;
			DeleteArgument arg = (DeleteArgument)e.Argument;
			for (int i = 0; i < arg.Directories.Length; i++) {
				if (arg.DeleteCompletely) {
					Directory.Delete(arg.Directories[i], true);
				} else {
					FileSystem.DeleteDirectory(arg.Directories[i], UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
				}
				// With three directories, the reported progress is 33, 66 and 100. An empty array
				// runs no iteration and no division.
				worker.ReportProgress(100 * (i + 1) / arg.Directories.Length);
			}
		}
		class DeleteArgument
		{
			public string[] Directories;
			public bool DeleteCompletely;
		}
	}
}
