/*
 * Holds an article's title and the key that names it.
 */
namespace Ixrodor
{
	public class Article
	{
		public ArticleKey Key { get; set; }
		public string Title { get; set; }
	}

	public class ArticleKey
	{
		public string Name { get; set; }
	}
}
