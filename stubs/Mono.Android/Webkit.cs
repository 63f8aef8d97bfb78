// Stand-in for Xamarin.Android's Android.Webkit: a WebView that loads no page content (no browser
// engine here) but tells its client when a file page exists, prints the scripts the app evaluates as
// "[js <n>] ..." and keeps its JavaScript interfaces for the device user to call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Content;
using Android.Host;
using Android.Views;

namespace Android.Webkit
{
	/// <summary>
	/// Each WebView takes a number from a shared counter, which tags its printed lines.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptInterfaceAttribute : Attribute
	{
	}

	public interface IValueCallback
	{
		void OnReceiveValue(Java.Lang.Object value);
	}

	public class WebSettings : Java.Lang.Object
	{
		/// <summary>
		/// These settings are stored but change nothing here.
		/// </summary>
		public bool JavaScriptEnabled { get; set; }
		public bool AllowUniversalAccessFromFileURLs { get; set; }
		public bool MediaPlaybackRequiresUserGesture { get; set; } = true;
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual void OnPageFinished(WebView view, string url)
		{
		}
	}

	public class WebChromeClient : Java.Lang.Object
	{
	}

	public class MimeTypeMap : Java.Lang.Object
	{
		static readonly Dictionary<string, string> types = new Dictionary<string, string>
		{
			["pdf"] = "application/pdf", ["mp4"] = "video/mp4", ["m4v"] = "video/x-m4v", ["mov"] = "video/quicktime",
			["png"] = "image/png", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["gif"] = "image/gif",
			["html"] = "text/html", ["txt"] = "text/plain", ["zip"] = "application/zip"
		};

		public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

		public string GetMimeTypeFromExtension(string extension)
		{
			return extension != null && types.TryGetValue(extension, out var type) ? type : null;
		}
	}

	public class WebView : View
	{
		static int count;
		internal readonly int number = Interlocked.Increment(ref count);
		internal readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();
		internal string url;
		WebViewClient client;

		public WebView(Context context)
			: base(context)
		{
		}

		public WebSettings Settings { get; } = new WebSettings();

		public void SetWebViewClient(WebViewClient client)
		{
			this.client = client;
		}

		/// <summary>
		/// Ignores the client, unlike Android, which uses it for browser events.
		/// </summary>
		public void SetWebChromeClient(WebChromeClient client)
		{
		}

		public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
		{
			interfaces[interfaceName] = obj;
		}

		public void LoadUrl(string url)
		{
			this.url = url;
			Reload();
		}

		/// <summary>A file page that exists is "loaded": its client hears OnPageFinished on the UI thread.</summary>
		public void Reload()
		{
			var loading = url;
			if (loading == null)
			{
				return;
			}
			if (!loading.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
			{
				DeviceHost.Current.Print(string.Format("[js {0}] load {1} (not fetched)", number, loading));
				return;
			}
			var path = "/" + Uri.UnescapeDataString(loading.Substring(5).Split('?', '#')[0]).TrimStart('/');
			if (!File.Exists(path))
			{
				DeviceHost.Current.Print(string.Format("[error] [js {0}] page not found: {1}", number, loading));
				return;
			}
			DeviceHost.Current.Post(() =>
			{
				DeviceHost.Current.Print(string.Format("[js {0}] load {1}", number, loading));
				client?.OnPageFinished(this, loading);
			});
		}

		public void EvaluateJavascript(string script, IValueCallback resultCallback)
		{
			// Never calls resultCallback, unlike Android, which passes it the script's result.
			DeviceHost.Current.Print(string.Format("[js {0}] {1}", number, script));
		}
	}
}
