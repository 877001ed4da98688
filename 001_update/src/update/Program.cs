/*
 * Launches in two stages so the updater never overwrites its own files. Started from the install
 * directory, it copies update.exe and DotNetZip.dll into a temporary subdirectory, starts that
 * copy with the same arguments, and exits. The copy sees the temporary name in its base directory
 * and runs MainForm. It then restarts the applications that were running or named by flags. Last,
 * it starts the original update.exe with --delete-tmp-dir to remove the temporary directory. The
 * named mutex makes each stage wait for the previous one to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Ixrodor.Versioning;

internal static class Program
{
	private static readonly Mutex mutex = new Mutex(false, "jp.ixrodor.update");

	private static readonly string TempDir = "__update_tmp__";

	[STAThread]
	private static void Main(string[] args)
	{
		AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		try
		{
			// The mutex is held until the process exits; the next stage then gets
			// AbandonedMutexException here, which is ignored, so it starts only once the earlier
			// stage's files are unlocked.
			mutex.WaitOne();
		}
		catch (AbandonedMutexException)
		{
		}
		// A substring test on the full base path.
		if (AppDomain.CurrentDomain.BaseDirectory.Contains(TempDir))
		{
			// Captured before MainForm runs, because the update kills these processes; the flags
			// decide what to restart afterwards.
			var ixrodorProcessExist = ConfirmDialog.GetAppProcesses().Length > 0;
			var tvtRecExist = ConfirmDialog.GetRecProcesses().Length > 0;

			Application.Run(new MainForm());

			if (args.Contains("--kick-ixrodor") || ixrodorProcessExist)
			{
				var ixrodor = GetRelativeFile(Path.Combine("..", "ixrodor.exe"));
				if (File.Exists(ixrodor))
				{
					Process.Start(ixrodor);
				}
			}
			if (args.Contains("--kick-tvtrec") || tvtRecExist)
			{
				var tvtrec = GetRelativeFile(Path.Combine("..", "tvtrec.exe"));
				if (File.Exists(tvtrec))
				{
					Process.Start(tvtrec);
				}
			}
			// Runs whether or not the update succeeded.
			Process.Start(GetRelativeFile(Path.Combine("..", "update.exe")), "--delete-tmp-dir");
		}
		else
		{
			if (args.Contains("--delete-tmp-dir"))
			{
				// Up to ten attempts one second apart; after the last failure it gives up without
				// a message.
				for (var i = 0; i < 10; ++i)
				{
					try
					{
						Directory.Delete(GetRelativeFile(TempDir), true);
						break;
					}
					catch
					{
						Thread.Sleep(1000);
					}
				}
				return;
			}

			var tempPath = GetRelativeFile(TempDir);
			try
			{
				// Removes a temporary directory left from an earlier run; other delete errors
				// reach the unhandled-exception handler.
				if (Directory.Exists(tempPath))
				{
					Directory.Delete(tempPath, true);
				}
			}
			catch (DirectoryNotFoundException)
			{
			}
			System.IO.DirectoryInfo di;
			try
			{
				di = Directory.CreateDirectory(tempPath);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "一時ディレクトリの作成に失敗", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}

			var filenames = new[] { "update.exe", "DotNetZip.dll" };
			var srcPaths = filenames.Select(f => GetRelativeFile(f)).ToArray();
			var dstPaths = filenames.Select(f => Path.Combine(di.FullName, f)).ToArray();

			try
			{
				for (int i = 0; i < filenames.Length; ++i)
				{
					File.Copy(srcPaths[i], dstPaths[i], true);
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "アップデータのコピーに失敗", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			try
			{
				// Forwards flags such as --kick-tvtrec to the copy, joined with spaces.
				Process.Start(dstPaths[0], string.Join(" ", args));
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "アップデータの再起動に失敗", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}
	}

	/// <summary>
	/// Resolves against the executable's directory, not the working directory; "..\\x.exe" from
	/// inside the temporary subdirectory points into the install directory.
	/// </summary>
	private static string GetRelativeFile(string path)
	{
		return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
	}

	/// <summary>
	/// Appends a crash report to update.log; Application.Exit runs in finally even if writing the
	/// log fails.
	/// </summary>
	private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		try
		{
			using (TextWriter w = new StreamWriter(GetRelativeFile("update.log"), true))
			{
				w.WriteLine("===== クラッシュログ ({0}) =====", System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff", System.Globalization.DateTimeFormatInfo.InvariantInfo));
				w.WriteLine("プログラムが例外から回復しませんでした。(UnhandledException)");
				if (e.IsTerminating)
				{
					w.WriteLine("CLR は終了状態です。");
				}
				else
				{
					w.WriteLine("CLR は実行状態です。");
				}
				try
				{
					w.WriteLine("sendar: {0}", sender);
				}
				catch
				{
				}
				if (e.ExceptionObject == null)
				{
					w.WriteLine("ExceptionObject is null");
				}
				else if (e.ExceptionObject is Exception)
				{
					var ex = (Exception)e.ExceptionObject;
					w.WriteLine("Type: {0}", ex.GetType().FullName);
					w.WriteLine("Message: {0}", ex.Message);
					w.WriteLine("StaceTrace:");
					w.WriteLine(ex.StackTrace);
					w.WriteLine("InnerException: {0}", ex.InnerException);
				}
				else
				{
					w.WriteLine("ExceptionObject: {0}", e.ExceptionObject);
				}
				w.WriteLine();
			}
		}
		catch
		{
		}
		finally
		{
			Application.Exit();
		}
	}
}
