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

			var date = Chronos.Now.AddHours(-4.5).ToString("yyyy-MM-dd");
			Assert.Equal(Path.Combine(root, date, "news-flash", "12345 a-b", "x.png"), path);
			Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
			Assert.Equal(Path.Combine(root, date, "_unknown_", "_unknown_", "y.png"), ImageFileManager.GetStoreFilePath(null, null, "y.png"));
		}
	}
}
