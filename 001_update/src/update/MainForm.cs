/*
 * Runs the update as a chain of three BackgroundWorkers, each started from the previous one's
 * completion handler on the UI thread. workerCheckCurrent downloads and deserializes the version
 * XML. Its handler picks the newest stable release and compares it with the local executable's
 * assembly version. It then shows ConfirmDialog. workerKill ends the running processes and passes
 * the chosen ReleaseInfo on through e.Result. workerDownload fetches the zip into memory, and its
 * handler extracts it over the parent of the base directory. Every path ends by closing the form,
 * which returns control to Program.Main.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Ixrodor.Versioning;

public class MainForm : Form
{
	public static readonly string ApiUrl = "http://api.updates.example/v4/";

	private VersionStatus status;

	private IContainer components;

	private Label info;

	private BackgroundWorker workerCheckCurrent;

	private BackgroundWorker workerDownload;

	private BackgroundWorker workerKill;

	public MainForm()
	{
		InitializeComponent();
	}

	private void MainForm_Load(object sender, System.EventArgs e)
	{
		workerCheckCurrent.RunWorkerAsync();
	}

	/// <summary>
	/// status is written on the worker thread and read only after DoWork finishes. If OpenRead or
	/// deserialization throws, status stays null, and the completion handler reports that as a
	/// communication failure.
	/// </summary>
	private void workerCheckCurrent_DoWork(object sender, DoWorkEventArgs e)
	{
		using (var client = new System.Net.WebClient())
		{
			var stream = client.OpenRead(ApiUrl + "current/version.xml");
			if (stream == null)
			{
				return;
			}
			var xs = new System.Xml.Serialization.XmlSerializer(typeof(VersionStatus));
			status = (VersionStatus)xs.Deserialize(stream);
		}
	}

	private void workerCheckCurrent_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		try
		{
			if (status == null)
			{
				throw new System.ApplicationException("通信に失敗しました。");
			}
			if (status.Releases.Length == 0)
			{
				throw new System.ApplicationException("リリースエントリが存在しません。");
			}
			// Ordering by Version compares numerically, so 1.10.0 sorts above 1.9.2; only entries
			// tagged "stable" that have both version strings are kept.
			var stables = (from rel in status.Releases
						   where rel.Tags.Contains("stable")
						   where rel.Version != null && rel.StrictVersion != null
						   orderby new Version(rel.Version) descending
						   select rel).ToArray();
			if (stables.Length == 0)
			{
				throw new System.ApplicationException("安定リリースが存在しません。");
			}
			var stable = stables[0];
			// 0.0 when the executable is absent, so any stable release counts as newer; the
			// relative path resolves against the working directory.
			var current = new Version(0, 0);
			if (System.IO.File.Exists("ixrodor.exe"))
			{
				current = System.Reflection.AssemblyName.GetAssemblyName("ixrodor.exe").Version;
			}
			// StrictVersion, not Version, is what gets compared with the assembly version.
			if (new Version(stable.StrictVersion) <= current)
			{
				MessageBox.Show(this, "お使いのソフトウェアは最新です。", "確認結果");
				Close();
				return;
			}
			else
			{
				var dlg = new ConfirmDialog(stable);
				if (dlg.ShowDialog(this) != DialogResult.OK)
				{
					Close();
					return;
				}
			}
			info.Text = "プロセスの終了を待機しています… （5秒後に強制終了）";
			// The release travels as the worker argument and comes back through workerKill's
			// e.Result to reach workerDownload.
			workerKill.RunWorkerAsync(stable);
		}
		catch (System.ApplicationException error)
		{
			MessageBox.Show(this, error.Message, "エラー");
			Close();
			return;
		}
	}

	/// <summary>
	/// Asks each process to close its main window, then polls up to five times, one second apart,
	/// until all have exited. It then calls Kill on every one, swallowing errors from processes
	/// that are already gone. Returns true whenever the array was non-empty, whatever the outcome.
	/// </summary>
	private static bool KillProcesses(System.Diagnostics.Process[] processes)
	{
		foreach (var process in processes)
		{
			try
			{
				process.CloseMainWindow();
			}
			catch
			{
			}
		}
		for (int i = 0; i < 5; ++i)
		{
			try
			{
				if (processes.All(p => p.HasExited))
				{
					break;
				}
			}
			catch
			{
				// If HasExited throws, waiting stops and the Kill pass runs at once.
				break;
			}
			System.Threading.Thread.Sleep(1000);
		}
		foreach (var process in processes)
		{
			try
			{
				process.Kill();
			}
			catch
			{
			}
		}
		return processes.Length > 0;
	}

	private void workerKill_DoWork(object sender, DoWorkEventArgs e)
	{
		KillProcesses(ConfirmDialog.GetAppProcesses());
		KillProcesses(ConfirmDialog.GetRecProcesses());
		e.Result = e.Argument;
	}

	private void workerKill_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		try
		{
			// Reading e.Result throws a TargetInvocationException when workerKill_DoWork failed,
			// so the first catch covers errors in the kill step.
			var stable = e.Result;
			info.Text = "ダウンロードしています…";
			workerDownload.RunWorkerAsync(stable);
		}
		catch (System.Reflection.TargetInvocationException)
		{
			MessageBox.Show(this, "Nicortの実行状態確認に失敗しました。手動で更新してください。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			Close();
		}
		catch (System.Exception error)
		{
			MessageBox.Show(this, error.Message + "手動で更新してください。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			Close();
		}
	}

	private void workerDownload_DoWork(object sender, DoWorkEventArgs e)
	{
		var stable = (ReleaseInfo)e.Argument;
		using (var client = new System.Net.WebClient())
		{
			var buf = client.DownloadData(stable.DownloadFilePath);
			// The whole archive is held in memory; nothing is written to disk until extraction.
			e.Result = Ionic.Zip.ZipFile.Read(new System.IO.MemoryStream(buf));
		}
	}

	private void workerDownload_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
	{
		// Error is checked first because reading e.Result would throw when Error is set.
		if (e.Error != null)
		{
			MessageBox.Show(this, "ダウンロード中にエラーが発生しました:" + System.Environment.NewLine + e.Error.Message, "エラー");
		}
		else if (e.Result == null)
		{
			MessageBox.Show(this, "データをダウンロードできませんでした。", "エラー");
		}
		else
		{
			var zip = (Ionic.Zip.ZipFile)e.Result;
			info.Text = "更新しています…";
			try
			{
				// The running updater is the copy inside the temporary subdirectory, so ".." is
				// the install directory that gets overwritten.
				var update = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, ".."));
				zip.ExtractAll(update, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
				MessageBox.Show(this, "アップデートしました。", "正常終了");
			}
			catch (System.Exception error)
			{
				MessageBox.Show(this, "ファイルの更新中にエラーが発生しました:" + System.Environment.NewLine + error.Message, "エラー");
			}
		}
		// Closing in every branch ends Application.Run in Program.Main, which then restarts
		// applications.
		Close();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}

		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.info = new System.Windows.Forms.Label();
		this.workerCheckCurrent = new System.ComponentModel.BackgroundWorker();
		this.workerDownload = new System.ComponentModel.BackgroundWorker();
		this.workerKill = new System.ComponentModel.BackgroundWorker();
		this.SuspendLayout();

		this.info.AutoSize = true;
		this.info.Location = new System.Drawing.Point(12, 24);
		this.info.Name = "info";
		this.info.Size = new System.Drawing.Size(218, 12);
		this.info.TabIndex = 1;
		this.info.Text = "ソフトウェアが更新されているか調べています…";

		this.workerCheckCurrent.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerCheckCurrent_DoWork);
		this.workerCheckCurrent.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerCheckCurrent_RunWorkerCompleted);
		this.workerDownload.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerDownload_DoWork);
		this.workerDownload.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerDownload_RunWorkerCompleted);
		this.workerKill.DoWork += new System.ComponentModel.DoWorkEventHandler(this.workerKill_DoWork);
		this.workerKill.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerKill_RunWorkerCompleted);

		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(353, 60);
		this.Controls.Add(this.info);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "MainForm";
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "Ixrodor アップデータ";
		this.Load += new System.EventHandler(this.MainForm_Load);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
