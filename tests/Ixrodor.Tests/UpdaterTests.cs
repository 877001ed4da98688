/*
 * Tests of update.exe running under Mono in a scratch install folder that the Updater fixture
 * provides and disposes after each test. Each test first prepares files, such as the
 * __update_tmp__ folder or an edited version.xml or release page in the served tree. It then
 * starts the program, either directly through Updater.Mono or through RunCopy with a driver that
 * reads and presses dialogs by title and control. Finally it checks the dialog text, the exit and
 * the files left behind. FindProcess scans the Linux /proc tree, so the relaunch test needs one.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Ixrodor.Tests
{
	public class UpdaterTests
	{
		[Fact]
		public void RelaunchesItselfFromTheTemporaryFolderWithTheSameArguments()
		{
			using (var updater = new Updater())
			{
				var copy = Path.Combine(updater.Install, "__update_tmp__", "update.exe");
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				// A stale file is planted so that the exact two-name listing checked below proves
				// it did not survive.
				File.WriteAllText(Path.Combine(updater.Install, "__update_tmp__", "stale.txt"), "");
				var first = Updater.Mono(updater.Install, "update.exe --kick-ixrodor", "http_proxy=" + updater.Proxy);
				// WaitForExit(30000) returns false after 30 seconds, failing the test instead of
				// hanging it.
				Assert.True(first.WaitForExit(30000));

				Assert.Equal(new[] { "DotNetZip.dll", "update.exe" }, Directory.GetFiles(Path.GetDirectoryName(copy)).Select(Path.GetFileName).OrderBy(f => f));
				string[] relaunched = null;
				// The assignment inside the lambda keeps the last lookup for use after polling;
				// Assert.NotNull catches the case where it never succeeded.
				Wait.Until(() => (relaunched = FindProcess(copy)) != null);
				Assert.NotNull(relaunched);
				Assert.Equal("--kick-ixrodor", relaunched.Last());
				// Index 0 holds the pid that FindProcess puts first; the relaunched copy is killed
				// so it does not outlive the test.
				System.Diagnostics.Process.GetProcessById(int.Parse(relaunched[0])).Kill();
			}
		}

		/// <summary>The pid and the command line of the process running the file, or null.</summary>
		static string[] FindProcess(string file)
		{
			// Only all-digit entries are process folders: /proc/1234 qualifies, /proc/self does
			// not.
			foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
			{
				// A process can exit between listing and reading, and the failed read is then
				// skipped as an IOException.
				try
				{
					// cmdline separates arguments with NUL bytes; dropping empty pieces removes
					// the one after the trailing NUL, and a match needs an argument equal to the
					// full path.
					var args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0').Where(a => a.Length > 0).ToArray();
					if (args.Contains(file))
					{
						return new[] { Path.GetFileName(dir) }.Concat(args).ToArray();
					}
				}
				catch (IOException)
				{
				}
			}
			return null;
		}

		[Fact]
		public void ReportsUpToDateOrAMissingStableRelease()
		{
			using (var updater = new Updater())
			{
				// The test assembly is installed as ixrodor.exe, and its version is written into
				// version.xml so the served and installed versions match.
				File.Copy(typeof(Utility).Assembly.Location, Path.Combine(updater.Install, "ixrodor.exe"));
				var version = typeof(Utility).Assembly.GetName().Version.ToString();
				var xml = Path.Combine(updater.Served, "v4", "current", "version.xml");
				File.WriteAllText(xml, File.ReadAllText(xml).Replace("\"1.1.0.0\"", "\"" + version + "\""));
				var driver = updater.RunCopy();
				Assert.Equal("お使いのソフトウェアは最新です。", driver.Read("確認結果"));
				driver.Press("確認結果", "OK");
				Assert.True(driver.Join());

				// Removing "stable" from the "latest,stable" tag leaves no stable release, which
				// the second run must report as an error.
				File.WriteAllText(xml, File.ReadAllText(xml).Replace("latest,stable", "latest"));
				driver = updater.RunCopy();
				Assert.Equal("安定リリースが存在しません。", driver.Read("エラー"));
				driver.Press("エラー", "OK");
				Assert.True(driver.Join());
			}
		}

		[Fact]
		public void ConfirmDialogWaitsForTheAnnouncePageAndAsksAboutANewerRuntime()
		{
			using (var updater = new Updater())
			{
				var xml = Path.Combine(updater.Served, "v4", "current", "version.xml");
				// A platformVersion of 99.0 makes the runtime question appear.
				File.WriteAllText(xml, File.ReadAllText(xml).Replace("platformVersion=\"4.0\"", "platformVersion=\"99.0\""));
				var page = Path.Combine(updater.Served, "v4", "releases", "1.1.0.html");
				File.WriteAllText(page, File.ReadAllText(page).Replace("h1>", "h2>"));
				var driver = updater.RunCopy();
				Wait.Until(() => driver.EnabledText("バージョンアップの確認", "update") != null);
				driver.Press("バージョンアップの確認", "update");
				Assert.Contains(" 99.0 ", driver.Read("ランタイムバージョンの確認"));
				driver.Press("ランタイムバージョンの確認", "No");
				Assert.True(driver.Join());
				// Answering No must leave NGUrls.Default.txt uninstalled.
				Assert.False(File.Exists(Path.Combine(updater.Install, "NGUrls.Default.txt")));
			}
		}

		[Fact]
		public void InstallsTheStableReleaseOverTheInstallFolderAndRemovesTheCopy()
		{
			using (var updater = new Updater())
			{
				var driver = updater.RunCopy("--kick-tvtrec");
				Wait.Until(() => driver.EnabledText("バージョンアップの確認", "update") != null);
				Assert.Equal("1.1.0へアップデートする", driver.EnabledText("バージョンアップの確認", "update"));
				driver.Press("バージョンアップの確認", "update");
				Assert.Equal("アップデートしました。", driver.Read("正常終了"));
				driver.Press("正常終了", "OK");
				Assert.True(driver.Join());

				Assert.Contains("Fw *.exe", File.ReadAllText(Path.Combine(updater.Install, "NGUrls.Default.txt")));
				// The folder can still exist after Join returns, so it is polled before the
				// assertion.
				Wait.Until(() => !Directory.Exists(Path.Combine(updater.Install, "__update_tmp__")));
				Assert.False(Directory.Exists(Path.Combine(updater.Install, "__update_tmp__")));
			}
		}

		[Fact]
		public void DeleteTmpDirRemovesTheTemporaryFolder()
		{
			using (var updater = new Updater())
			{
				// Parent of "sub" is __update_tmp__ itself; the nested folder checks that deletion
				// is recursive.
				var tmp = Directory.CreateDirectory(Path.Combine(updater.Install, "__update_tmp__", "sub")).Parent.FullName;
				Assert.True(Updater.Mono(updater.Install, "update.exe --delete-tmp-dir").WaitForExit(30000));
				Assert.False(Directory.Exists(tmp));
			}
		}

		[Fact]
		public void AnUnhandledExceptionIsAppendedToTheLog()
		{
			using (var updater = new Updater())
			{
				var log = Path.Combine(updater.Install, "update.log");
				File.WriteAllText(log, "earlier\n");
				// The program runs from the temp folder by its quoted full path with an empty
				// DISPLAY, and the log must keep its earlier text ahead of the new crash section.
				Assert.True(Updater.Mono(Path.GetTempPath(), "\"" + Path.Combine(updater.Install, "update.exe") + "\"", "DISPLAY=").WaitForExit(30000));

				var text = File.ReadAllText(log);
				Assert.StartsWith("earlier\n===== クラッシュログ (", text);
				Assert.Contains("Type: System.TypeInitializationException", text);
			}
		}
	}
}
