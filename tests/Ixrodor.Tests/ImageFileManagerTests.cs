/*
 * Tests ImageFileManager's folder layout, expiry, saving and file naming. Its settings are static,
 * so each instance points SaveImagePath at a fresh temp folder, turns every grouping on and
 * deletes the folder afterwards; tests that need other settings change them first.
 */
using System;
using System.IO;
using Xunit;

namespace Ixrodor.Tests
{
	public class ImageFileManagerTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "ixrodor-images-" + Guid.NewGuid().ToString("N"));

		public ImageFileManagerTests()
		{
			ImageFileManager.SaveImagePath = root;
			ImageFileManager.GroupImagesByDate = true;
			ImageFileManager.GroupImagesByBoard = true;
			ImageFileManager.GroupImagesByArticle = true;
		}

		public void Dispose()
		{
			if (Directory.Exists(root))
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void StoreFilePathIsGroupedByDateBoardAndArticle()
		{
			var board = new Board { Name = "news/flash" };
			var article = new Article { Key = new ArticleKey { Name = "12345" }, Title = " a/b " };
			var path = ImageFileManager.GetStoreFilePath(board, article, "x.png");

			// The day folder is based on the time 4.5 hours ago, so an image saved at 03:00 goes
			// into the previous day's folder.
			var date = Chronos.Now.AddHours(-4.5).ToString("yyyy-MM-dd");
			// '/' in the board name and the trimmed article title becomes '-', and the article
			// folder joins the key name and title with a space.
			Assert.Equal(Path.Combine(root, date, "news-flash", "12345 a-b", "x.png"), path);
			Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
			// A missing board or article falls back to "_unknown_" folders.
			Assert.Equal(Path.Combine(root, date, "_unknown_", "_unknown_", "y.png"), ImageFileManager.GetStoreFilePath(null, null, "y.png"));
		}

		[Fact]
		public void ExpiredDateFoldersAreDeletedOrMovedToTheTrash()
		{
			var today = Chronos.Now.ToString("yyyy-MM-dd");
			foreach (var name in new[] { "2020-01-01", "2020-01-02", today })
			{
				Directory.CreateDirectory(Path.Combine(root, name, "board"));
			}
			// A negative count selects no folders; with 3, the two old date folders are expired
			// and today's is kept. The result has no set order, hence the sort.
			Assert.Empty(ImageFileManager.GetExpiredDirectories(-1));
			var expired = ImageFileManager.GetExpiredDirectories(3);
			Array.Sort(expired);
			Assert.Equal(new[] { Path.Combine(root, "2020-01-01"), Path.Combine(root, "2020-01-02") }, expired);

			var trash = Path.Combine(root, "data");
			// The trash is placed inside root, so Dispose removes it along with the images.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
			// True deletes the 2020-01-01 folder outright, false moves 2020-01-02 into the trash,
			// as the asserts below show; the test waits for them instead of assuming the work is
			// done on return.
			ImageFileManager.DeleteExpiredDirectories(new[] { expired[0] }, true);
			ImageFileManager.DeleteExpiredDirectories(new[] { expired[1] }, false);
			Wait.Until(() => ImageFileManager.GetExpiredDirectories(3).Length == 0);

			Assert.Empty(ImageFileManager.GetExpiredDirectories(3));
			Assert.True(Directory.Exists(Path.Combine(root, today)));
			Assert.True(Directory.Exists(Path.Combine(trash, "Trash", "files", "2020-01-02", "board")));
			Assert.False(Directory.Exists(Path.Combine(trash, "Trash", "files", "2020-01-01")));
			Assert.Contains("Path=" + expired[1], File.ReadAllText(Path.Combine(trash, "Trash", "info", "2020-01-02.trashinfo")));
		}

		[Fact]
		public void SavedImagesAreReadBackFromTheirFolder()
		{
			ImageFileManager.GroupImagesByDate = false;
			var board = new Board { Name = ".." };
			ImageFileManager.Save(board, null, "a.png", new byte[] { 1, 2 });
			// The board ".." becomes "--", so the path stays inside root.
			var path = Path.Combine(root, "--", "_unknown_", "a.png");
			Assert.Equal(new byte[] { 1, 2 }, ImageFileManager.ReadCacheFile(path));
			File.WriteAllBytes(path, new byte[0]);
			// An empty file reads as null, the same as a missing one.
			Assert.Null(ImageFileManager.ReadCacheFile(path));
			Assert.Null(ImageFileManager.ReadCacheFile(Path.Combine(root, "none.png")));
		}

		[Fact]
		public void FileNamesAndExtensionsComeFromTheUrlAndTheImageFormat()
		{
			Assert.Equal("c.jpg", ImageFileManager.ExtractFileNameFromUrl(new Uri("http://h.example/a/b/c.jpg?size=1")));
			// A file name in the query wins over the path; of the two query values, "pic(1).png"
			// is chosen, not "x.gif".
			Assert.Equal("pic(1).png", ImageFileManager.ExtractFileNameFromUrl(new Uri("http://h.example/view?file=x.gif&name=pic(1).png")));
			Assert.Equal("view", ImageFileManager.ExtractFileNameFromUrl(new Uri("http://h.example/view")));

			Assert.Equal("a.png", ImageFileManager.SupplyProperExtention("a.img", System.Drawing.Imaging.ImageFormat.Png.Guid));
			Assert.Equal("a.jpg", ImageFileManager.SupplyProperExtention("a", System.Drawing.Imaging.ImageFormat.Jpeg.Guid));
			// An unknown format GUID leaves the name as it is.
			Assert.Equal("a.img", ImageFileManager.SupplyProperExtention("a.img", Guid.NewGuid()));

			// The check ignores case and also looks at the query and fragment.
			Assert.True(ImageFileManager.HasImageFileExtension(new Uri("http://h.example/a.JPEG")));
			Assert.True(ImageFileManager.HasImageFileExtension(new Uri("http://h.example/view?a.gif")));
			Assert.True(ImageFileManager.HasImageFileExtension(new Uri("http://h.example/view#a.png")));
			Assert.False(ImageFileManager.HasImageFileExtension(new Uri("http://h.example/a.html")));
			Assert.True(ImageFileManager.IsImageFileExtension(".Tif"));
			Assert.False(ImageFileManager.IsImageFileExtension(".wmf"));
		}
	}
}
