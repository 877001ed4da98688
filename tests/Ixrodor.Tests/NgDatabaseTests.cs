using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Ixrodor.Tests
{
	public class NgDatabaseTests
	{
		[Fact]
		public void NgFilesAppendWritesALineThatIsReadBackAndMatched()
		{
			File.Delete("NGFiles.txt");
			var data = new byte[] { 1, 2, 3, 4, 5 };
			var db = new NgFilesDatabase();
			db.Append(data, "*spam");

			Assert.Equal("spam", db.IsMatch(data));
			Assert.Null(db.IsMatch(new byte[] { 9 }));
			var line = File.ReadAllLines("NGFiles.txt").Single();
			Assert.Equal(26, line.IndexOf("=*spam"));
			var record = NgFileRecord.ParseLine(line);
			Assert.True(record.Marked);
			Assert.Equal("spam", record.Comment);
			Assert.Equal(line, record.ToString());
		}

		static bool Matches(string rule, string url)
		{
			return NgUrlsRecord.ParseLine(rule).IsMatch(new NgUrlsValue(new Uri(url)));
		}

		[Fact]
		public void NgUrlsWildcardRuleMatchesTheWholePart()
		{
			Assert.True(Matches("Fw *.GIF", "http://img.example/a/spam.gif"));
			Assert.True(Matches("Hw ?.example", "http://x.example/a.png"));
			Assert.False(Matches("Fw *.gif", "http://img.example/a/spam.gif.png"));
			Assert.False(Matches("Hw ?.example", "http://xy.example/a.png"));
		}
	}
}
