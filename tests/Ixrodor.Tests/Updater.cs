using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrodor.Tests
{
	/// <summary>
	/// An install folder holding update.exe, the stub update server serving a folder, and ways to run the updater.
	/// </summary>
	public class Updater : IDisposable
	{
		static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Unique names keep runs from colliding with folders left behind.
		/// </summary>
		public readonly string Install = Path.Combine(Path.GetTempPath(), "ixrodor-install-" + Guid.NewGuid().ToString("N"));
		public readonly string Served = Path.Combine(Path.GetTempPath(), "ixrodor-served-" + Guid.NewGuid().ToString("N"));
		public readonly int Port;
		readonly Process server;

		public Updater()
		{
			Directory.CreateDirectory(Install);
			foreach (var file in new[] { "update.exe", "DotNetZip.dll" })
			{
				File.Copy(Path.Combine(Output, file), Path.Combine(Install, file));
			}
			// Climbs five folders from the test output to reach the stubs; this depends on the
			// output layout.
			var sample = Path.Combine(Output, "..", "..", "..", "..", "..", "stubs", "UpdateServer", "sample");
			foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
			{
				var target = Served + file.Substring(sample.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			Port = DownloadManagerTests.FreePort();
			server = Mono(Output, "UpdateServer.exe \"" + Served + "\" " + Port);
			// The server starts asynchronously, so poll until it accepts a TCP connection.
			Wait.Until(() =>
			{
				try
				{
					new TcpClient("127.0.0.1", Port).Close();
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			});
		}

		public void Dispose()
		{
			server.Kill();
			// Restores the process-wide state that RunCopy changes. Tests share the process and
			// run one at a time.
			Directory.SetCurrentDirectory(Output);
			Environment.SetEnvironmentVariable("http_proxy", null);
			foreach (var dir in new[] { Install, Served })
			{
				try
				{
					// A folder that is still in use is left behind rather than failing the test.
					Directory.Delete(dir, true);
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>
		/// The stub server also acts as the HTTP proxy, so every request from the updater reaches
		/// it.
		/// </summary>
		public string Proxy { get { return "http://127.0.0.1:" + Port; } }

		/// <summary>Starts mono with the arguments in the folder; "NAME=VALUE" sets a variable, "NAME=" removes it.</summary>
		public static Process Mono(string dir, string args, params string[] environment)
		{
			var info = new ProcessStartInfo("mono", args) { WorkingDirectory = dir, UseShellExecute = false };
			// Splitting at the first '=' keeps later '=' in the value. "NAME=" leaves an empty
			// value, so the variable is only removed.
			foreach (var pair in environment.Select(e => e.Split(new[] { '=' }, 2)))
			{
				info.EnvironmentVariables.Remove(pair[0]);
				if (pair[1].Length > 0)
				{
					info.EnvironmentVariables[pair[0]] = pair[1];
				}
			}
			return Process.Start(info);
		}

		/// <summary>
		/// Runs the relaunched copy in __update_tmp__ in this process, in an AppDomain whose base is that folder,
		/// with the install folder as the current folder, the stub server as the proxy and the stand-in browser engine beside it, as update.exe would run it.
		/// </summary>
		public FormDriver RunCopy(params string[] args)
		{
			var copy = Directory.CreateDirectory(Path.Combine(Install, "__update_tmp__")).FullName;
			foreach (var file in new[] { "update.exe", "DotNetZip.dll" })
			{
				// Overwrites the files, so RunCopy can be called again in the same test.
				File.Copy(Path.Combine(Install, file), Path.Combine(copy, file), true);
			}
			File.Copy(Path.Combine(Output, "mono-webkit.dll"), Path.Combine(copy, "mono-webkit.dll"), true);
			Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
			Directory.SetCurrentDirectory(Install);
			Environment.SetEnvironmentVariable("http_proxy", Proxy);
			// With the copy as the base, the updater resolves DotNetZip from __update_tmp__ and
			// sees itself running there.
			var domain = AppDomain.CreateDomain("update", null, new AppDomainSetup { ApplicationBase = copy });
			// The driver is created inside the update domain, so the Application.OpenForms it
			// reads is that domain's. Calls reach it through a proxy.
			var driver = (FormDriver)domain.CreateInstanceFromAndUnwrap(typeof(FormDriver).Assembly.Location, typeof(FormDriver).FullName);
			driver.Run(Path.Combine(copy, "update.exe"), args);
			return driver;
		}

	}

	public static class Wait
	{
		/// <summary>Waits up to 20 seconds for the condition.</summary>
		public static void Until(Func<bool> condition)
		{
			// 200 tries of 100 ms give 20 s. A timeout returns silently, so callers assert
			// afterwards.
			for (var i = 0; i < 200 && !condition(); ++i)
			{
				Thread.Sleep(100);
			}
		}
	}

	/// <summary>
	/// Runs update.exe inside its AppDomain and reads and presses the forms it shows (under Mono they are managed forms).
	/// </summary>
	public class FormDriver : MarshalByRefObject
	{
		Thread thread;

		public void Run(string exe, string[] args)
		{
			// The program runs on its own STA thread, so Run returns while its forms are showing.
			thread = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(exe, args));
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		public bool Join()
		{
			// Returns false if the program is still running after 30 s.
			return thread.Join(30000);
		}

		Form Find(string title)
		{
			// 300 tries of 100 ms give 30 s before TimeoutException.
			for (var i = 0; i < 300; ++i)
			{
				try
				{
					// OpenForms can change on the UI thread while this thread enumerates it. That
					// throws InvalidOperationException, which is swallowed so the search retries.
					var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
					if (form != null)
					{
						return form;
					}
				}
				catch (InvalidOperationException)
				{
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException("no form: " + title);
		}

		/// <summary>The message of the message box with the title, or the form's own text.</summary>
		public string Read(string title)
		{
			var form = Find(title);
			// Only a message box form has the private field msgbox_text. Other forms give their
			// title.
			var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			return message == null ? form.Text : (string)message.GetValue(form);
		}

		Control Button(Form form, string name)
		{
			// Looks up the control by Name first, then falls back to a top-level control whose
			// text equals the name.
			return form.Controls.Find(name, true).FirstOrDefault() ?? form.Controls.Cast<Control>().First(c => c.Text == name);
		}

		/// <summary>The text of the button when it is enabled, else null.</summary>
		public string EnabledText(string title, string name)
		{
			var form = Find(title);
			// The controls are read on the form's own thread.
			return (string)form.Invoke(new Func<string>(() => Button(form, name).Enabled ? Button(form, name).Text : null));
		}

		public void Press(string title, string name)
		{
			var form = Find(title);
			// BeginInvoke returns at once, so the caller is not blocked by a dialog the click
			// opens or by the form closing.
			form.BeginInvoke(new Action(() => ((Button)Button(form, name)).PerformClick()));
		}
	}
}
