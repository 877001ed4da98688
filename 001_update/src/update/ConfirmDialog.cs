/*
 * Shows the announcement page of one release in an embedded browser and asks the user to confirm
 * updating to it. The update button stays disabled until the page has finished loading. When the
 * page is done, it scrolls so the first h1 sits near the top. On confirm, the user is warned if
 * the installed runtime is older than the release's PlatformVersion, then asked before running
 * processes are ended. DialogResult OK tells the caller to go on. The two static process lookups
 * are also used by MainForm and Program.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ixrodor.Versioning;

public class ConfirmDialog : Form
{
	private readonly ReleaseInfo info;

	private IContainer components;

	private WebBrowser browser;

	private Panel panel1;

	private Label progressinfo;

	private Button update;

	/// <summary>
	/// Yields null when the runtime string can't be parsed, so the caller skips the runtime warning
	/// instead of failing; e.g. "v4.0.30319" trims to "4.0.30319" and parses.
	/// </summary>
	private static Version GetSystemVersion()
	{
		var runtimeVersion = System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion();
		if (runtimeVersion != null && System.Version.TryParse(runtimeVersion.TrimStart('v', 'V'), out Version result))
		{
			return result;
		}
		return null;
	}

	public ConfirmDialog(ReleaseInfo stable)
	{
		info = stable;
		InitializeComponent();
		// Prefixes the button caption with the target version, e.g. "1.2.3へアップデートする".
		update.Text = info.Version + "へ" + update.Text;
		browser.Navigate(info.AnnouncePagePath);
	}

	private void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
	{
		var h1s = browser.Document.Body.GetElementsByTagName("h1");
		if (h1s.Count > 0)
		{
			// Scrolling to Y minus Height leaves a gap of one heading height above the h1; e.g.
			// Y=300, Height=40 scrolls to 260. With no h1 the page stays at the top.
			var h1rect = h1s[0].OffsetRectangle;
			browser.Document.Window.ScrollTo(0, h1rect.Y - h1rect.Height);
		}
		progressinfo.Visible = false;
		browser.Visible = true;
		update.Enabled = true;
	}

	private void update_Click(object sender, System.EventArgs e)
	{
		// An unparsable PlatformVersion skips the runtime warning entirely.
		if (System.Version.TryParse(info.PlatformVersion, out var platformVersion))
		{
			var systemVersion = GetSystemVersion();
			if (systemVersion != null && systemVersion < platformVersion)
			{
				var message = "新しい Ixrodor は、動作に必要なランタイムライブラリのバージョンが " + platformVersion + " になっています。" + System.Environment.NewLine +
							  "コンピュータにインストールされていないと正常に動作しませんので、お時間のないときは更新を避けてください。" + System.Environment.NewLine +
							  System.Environment.NewLine +
							  "このまま更新を続行してよろしいですか？";
				// Button2 (No) is the default, so pressing Enter cancels the update.
				if (MessageBox.Show(this, message, "ランタイムバージョンの確認", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
				{
					DialogResult = DialogResult.Cancel;
					Close();
					return;
				}
			}
		}

		// The update button has DialogResult OK, which the form gets before this handler runs;
		// setting Cancel here overrides it and closes the modal dialog.
		try
		{
			var app = GetAppProcesses();
			var rec = GetRecProcesses();
			if (app.Length > 0 || rec.Length > 0)
			{
				if (MessageBox.Show(this, "Ixrodor または TvtRec が実行中です。強制終了しますか？", "終了確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
				{
					DialogResult = DialogResult.Cancel;
					return;
				}
			}
		}
		catch
		{
			// Any failure while listing processes lands here; choosing OK still goes on with the
			// update.
			if (MessageBox.Show(this, "Nicortの実行状態確認に失敗しました。アプリを終了させてください。", "エラー", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
			{
				DialogResult = DialogResult.Cancel;
				return;
			}
		}

		DialogResult = DialogResult.OK;
		Close();
	}

	public static System.Diagnostics.Process[] GetAppProcesses()
	{
		return System.Diagnostics.Process.GetProcessesByName("ixrodor");
	}

	public static System.Diagnostics.Process[] GetRecProcesses()
	{
		return System.Diagnostics.Process.GetProcessesByName("tvtrec");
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
		this.update = new System.Windows.Forms.Button();
		this.browser = new System.Windows.Forms.WebBrowser();
		this.panel1 = new System.Windows.Forms.Panel();
		this.progressinfo = new System.Windows.Forms.Label();
		var cancel = new System.Windows.Forms.Button();
		this.panel1.SuspendLayout();
		this.SuspendLayout();

		cancel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
		cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		cancel.Location = new System.Drawing.Point(499, 19);
		cancel.Name = "cancel";
		cancel.Size = new System.Drawing.Size(75, 23);
		cancel.TabIndex = 1;
		cancel.Text = "キャンセル";
		cancel.UseVisualStyleBackColor = true;

		this.update.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
		this.update.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.update.Enabled = false;
		this.update.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
		this.update.Location = new System.Drawing.Point(291, 9);
		this.update.Name = "update";
		this.update.Size = new System.Drawing.Size(202, 43);
		this.update.TabIndex = 0;
		this.update.Text = "アップデートする";
		this.update.UseVisualStyleBackColor = true;
		this.update.Click += new System.EventHandler(this.update_Click);

		this.browser.AllowWebBrowserDrop = false;
		this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
		this.browser.Location = new System.Drawing.Point(0, 0);
		this.browser.Margin = new System.Windows.Forms.Padding(0);
		this.browser.MinimumSize = new System.Drawing.Size(20, 20);
		this.browser.Name = "browser";
		this.browser.ScriptErrorsSuppressed = true;
		this.browser.Size = new System.Drawing.Size(784, 499);
		this.browser.TabIndex = 2;
		this.browser.Visible = false;
		this.browser.WebBrowserShortcutsEnabled = false;
		this.browser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.browser_DocumentCompleted);

		this.panel1.Controls.Add(this.update);
		this.panel1.Controls.Add(cancel);
		this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.panel1.Location = new System.Drawing.Point(0, 499);
		this.panel1.Name = "panel1";
		this.panel1.Padding = new System.Windows.Forms.Padding(6);
		this.panel1.Size = new System.Drawing.Size(784, 64);
		this.panel1.TabIndex = 3;

		this.progressinfo.AutoSize = true;
		this.progressinfo.Font = new System.Drawing.Font("MS UI Gothic", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
		this.progressinfo.Location = new System.Drawing.Point(301, 240);
		this.progressinfo.Name = "progressinfo";
		this.progressinfo.Size = new System.Drawing.Size(169, 19);
		this.progressinfo.TabIndex = 4;
		this.progressinfo.Text = "情報を取得中です…";
		this.progressinfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.CancelButton = cancel;
		this.ClientSize = new System.Drawing.Size(784, 563);
		this.Controls.Add(this.progressinfo);
		this.Controls.Add(this.browser);
		this.Controls.Add(this.panel1);
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "ConfirmDialog";
		this.ShowInTaskbar = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "バージョンアップの確認";
		this.panel1.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
