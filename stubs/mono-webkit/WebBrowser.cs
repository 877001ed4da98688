// Stand-in for the browser engine behind Mono's WebBrowser control (a renderer, not rebuilt): Debian's Mono
// has no Gecko engine. Mono's WebBrowser loads this assembly when MONO_BROWSER_ENGINE=webkit (found beside
// the exe or through MONO_PATH). It downloads the page it is sent to with WebClient (so through http_proxy),
// raises LoadFinished on the UI thread, and answers the DOM calls that ConfirmDialog makes: it finds the
// page's elements by tag name. It draws nothing, its layout numbers are zero, other members return defaults.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
	public class WebBrowser : IWebBrowser
	{
		private string html = string.Empty;

		public bool Load(IntPtr handle, int width, int height) { return true; }
		public void Shutdown() { }
		public void FocusIn(FocusOption focus) { }
		public void FocusOut() { }
		public void Activate() { }
		public void Deactivate() { }
		public void Resize(int width, int height) { }
		public void Render(byte[] data) { }
		public void Render(string html) { }
		public void Render(string html, string uri, string contentType) { }
		public void ExecuteScript(string script) { }
		public bool Initialized { get { return true; } }
		public bool Offline { get; set; }
		public IWindow Window { get { return Dom.Create<IWindow>(this, 0); } }
		public IDocument Document { get { return Dom.Create<IDocument>(this, 0); } }
		public INavigation Navigation { get { return Dom.Create<INavigation>(this, 0); } }

		public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
		public event EventHandler Focus;
		public event CreateNewWindowEventHandler CreateNewWindow;
		public event AlertEventHandler Alert;
		public event LoadStartedEventHandler LoadStarted;
		public event LoadCommitedEventHandler LoadCommited;
		public event ProgressChangedEventHandler ProgressChanged;
		public event LoadFinishedEventHandler LoadFinished;
		public event StatusChangedEventHandler StatusChanged;
		public event SecurityChangedEventHandler SecurityChanged;
		public event ContextMenuEventHandler ContextMenuShown;
		public event NavigationRequestedEventHandler NavigationRequested;

		/// <summary>Downloads the page; WebClient reports back on the thread that called, the UI thread.</summary>
		internal void Go(string url)
		{
			var client = new WebClient();
			client.DownloadStringCompleted += (sender, e) =>
			{
				if (e.Error == null)
				{
					html = e.Result;
					LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
				}
			};
			client.DownloadStringAsync(new Uri(url));
		}

		internal int CountElements(string tag)
		{
			return Regex.Matches(html, "<" + Regex.Escape(tag) + @"[\s/>]", RegexOptions.IgnoreCase).Count;
		}
	}

	/// <summary>The document, its elements and collections, the window and the navigation, answered by method name.</summary>
	internal class Dom : RealProxy, IRemotingTypeInfo
	{
		private readonly WebBrowser browser;
		private readonly int count;

		private Dom(WebBrowser browser, Type type, int count) : base(type)
		{
			this.browser = browser;
			this.count = count;
		}

		public static T Create<T>(WebBrowser browser, int count)
		{
			return (T)new Dom(browser, typeof(T), count).GetTransparentProxy();
		}

		public string TypeName { get; set; }

		public bool CanCastTo(Type fromType, object o) { return true; }

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			var type = ((MethodInfo)call.MethodBase).ReturnType;
			object result = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
			switch (call.MethodName)
			{
				case "Go":
					if (call.Args[0] is string)
					{
						browser.Go((string)call.Args[0]);
					}
					break;
				case "get_Body":
				case "get_Item":
					result = Create<IElement>(browser, 0);
					break;
				case "get_Window":
					result = Create<IWindow>(browser, 0);
					break;
				case "GetElementsByTagName":
					result = Create<IElementCollection>(browser, browser.CountElements((string)call.Args[0]));
					break;
				case "get_Count":
					result = count;
					break;
				case "GetEnumerator":
					result = Enumerable.Range(0, count).Select(i => Create<IElement>(browser, 0)).ToArray().GetEnumerator();
					break;
			}
			return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
		}
	}
}
