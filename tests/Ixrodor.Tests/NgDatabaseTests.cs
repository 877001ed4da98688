/*
 * Tests the two NG lists: file records stored as MD5 hashes in NGFiles.txt, and URL rules read
 * from NGUrls.txt. Both files are in the current folder, so the tests write them fresh. One test
 * runs a renamed copy of the example program in a separate AppDomain to check the paths, version
 * and default records it loads.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Ixrodor.Tests
{
	public class NgDatabaseTests
	{
		[Fact]
		public void NgFilesAppendWritesALineThatIsReadBackAndMatched()
		{
			// Starts from no file, so the appended line is the only record.
			File.Delete("NGFiles.txt");
			var data = new byte[] { 1, 2, 3, 4, 5 };
			var db = new NgFilesDatabase();
			db.Append(data, "*spam");

			Assert.Equal("spam", db.IsMatch(data));
			Assert.Null(db.IsMatch(new byte[] { 9 }));
			var line = File.ReadAllLines("NGFiles.txt").Single();
			// A 16-byte MD5 hash takes 26 Base32 hex characters with no padding, so "=" follows at
			// index 26.
			Assert.Equal(26, line.IndexOf("=*spam"));
			var record = NgFileRecord.ParseLine(line);
			// The leading '*' sets Marked and is left out of Comment, yet ToString writes the line
			// back unchanged.
			Assert.True(record.Marked);
			Assert.Equal("spam", record.Comment);
			Assert.Equal(line, record.ToString());
			Assert.Throws<FormatException>(() => NgFileRecord.ParseLine("0123"));
		}

		static void ReadProgramState()
		{
			var domain = AppDomain.CurrentDomain;
			// Runs inside the other AppDomain; a callback can return nothing, so the values are
			// handed back through SetData.
			domain.SetData("state", new object[] { Utility.AppPath, Utility.AppFile, Utility.ProgramVersion, NgFilesDatabase.RecordCount, new NgFilesDatabase().IsMatch((byte[])domain.GetData("data")) });
		}

		[Fact]
		public void TheProgramFindsItselfAndLoadsTheNgFilesBesideIt()
		{
			var output = AppDomain.CurrentDomain.BaseDirectory;
			var app = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixrodor-app-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				foreach (var dll in Directory.GetFiles(output, "*.dll"))
				{
					File.Copy(dll, Path.Combine(app, Path.GetFileName(dll)));
				}
				File.Copy(Path.Combine(output, "FetchImages.exe"), Path.Combine(app, "ixrodor.exe"));
				var data = new byte[] { 7, 7, 7 };
				// The blank line and "not a record" are skipped, leaving one record whose comment
				// is "sevens".
				File.WriteAllLines(Path.Combine(app, "NGFiles.Default.txt"), new[] { "", "not a record", Base32.ToBase32HexString(MD5.Create().ComputeHash(data)) + "=sevens" });

				var domain = AppDomain.CreateDomain("ixrodor", null, new AppDomainSetup { ApplicationBase = app });
				domain.ExecuteAssembly(Path.Combine(app, "ixrodor.exe"));
				domain.SetData("data", data);
				domain.DoCallBack(ReadProgramState);
				var state = (object[])domain.GetData("state");
				AppDomain.Unload(domain);

				// The program reports the copy's folder and renamed exe, the same version as the
				// library loaded here, and a match found through the default file beside it.
				Assert.Equal(new object[] { app, Path.Combine(app, "ixrodor.exe"), typeof(NgFilesDatabase).Assembly.GetName().Version, 1, "sevens" }, state);
			}
			finally
			{
				Directory.Delete(app, true);
			}
		}

		[Fact]
		public void NgUrlsRulesFromTheFileMatchTheirPartOfTheUrl()
		{
			File.WriteAllLines("NGUrls.txt", new[]
			{
				"# rules of every part and type",
				"Hs img.",
				"Pr [unclosed /// an invalid pattern skips only its rule",
				"He .test /// hosts ending in .test",
				"Nq 8080",
				"Sq a.example:81",
				"Pc /ads/",
				"Fq spam.jpg",
				"Dq /x/y/",
				"Wr ^https://[a-z]+\\.example/\\d+$",
				"Fw *.bmp",
				"banner",
				"   # indented comment",
				"/// only a comment",
				"",
			});
			// Comments, the blank line, the "///"-only line and the rule whose regex fails to
			// parse are skipped, which leaves 10 of the 15 lines.
			Assert.Equal(10, NgUrlsDatabase.RecordCount);
			foreach (var url in new[] { "http://img.example/a.png", "http://b.test/a.png", "http://a.example:8080/a.png", "http://a.example:81/a.png",
				"http://a.example/ads/b.png", "http://a.example/p/SPAM.JPG", "http://a.example/x/y/z.png", "https://c.example/123", "http://a.example/a.BMP", "http://a.example/banner.png" })
			{
				Assert.True(NgUrlsDatabase.IsMatch(url), url);
			}
			// Each rule matches only its own part and kind: "Hs img." catches img.example but not
			// a.img.example, and ".bmp" must end the file name, so a.bmp.png passes.
			foreach (var url in new[] { "http://a.img.example/a.png", "http://a.example:82/a.png", "http://b.example:81/a.png", "http://a.example/ads.png",
				"http://a.example/x/y/z/a.png", "https://c.example/123/4", "http://a.example/a.bmp.png", "http://a.example/comment" })
			{
				Assert.False(NgUrlsDatabase.IsMatch(url), url);
			}
			// A string that is not a URL counts as a match unless false is passed.
			Assert.True(NgUrlsDatabase.IsMatch("not a url"));
			Assert.False(NgUrlsDatabase.IsMatch("not a url", false));
			Assert.Equal("?q=1", new NgUrlsValue(new Uri("http://a.example/?q=1")).GetPart(NgUrlsPart.Query));
		}
	}
}
