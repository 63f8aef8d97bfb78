using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;
using ZXing;
using ZXing.Common;
using ZXing.Mobile;

namespace BelraVel.Droid
{
	/// <summary>
	/// MainActivity's ViewFlipper is the view stack and its FrameLayout holds the overlays above it;
	/// dialogs and new activities start from the current Activity. View work runs on the UI thread,
	/// and the methods that answer a value wait for it when called from another thread.
	/// </summary>
	public class DroidGuiService : IGuiService
	{
		Dictionary<int, WebView> webViews = new Dictionary<int, WebView>();

		MainActivity Main
		{
			get
			{
				return ServiceContainer.Resolve<MainActivity>();
			}
		}

		Activity Activity
		{
			get
			{
				return ServiceContainer.Resolve<Activity>();
			}
		}

		IEnumerable<HtmlView> Overlays
		{
			get
			{
				return Enumerable.Range(0, Main.FrameLayout.ChildCount).Select(p => Main.FrameLayout.GetChildAt(p)).OfType<HtmlView>();
			}
		}

		public int ViewStackCount
		{
			get
			{
				return OnUiThread(() => Main.ViewFlipper.ChildCount);
			}
		}

		public Task ShowMessageAsync(string title, string message, string buttonTitle)
		{
			var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			Activity.RunOnUiThread(() => Builder(title).SetMessage(message).SetPositiveButton(buttonTitle, (s, e) => tcs.TrySetResult(true)).Show());
			return tcs.Task;
		}

		public Task<bool> ShowConfirmAsync(string title, string text, string nobutton, string yesbutton)
		{
			var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			Activity.RunOnUiThread(() => Builder(title).SetMessage(text)
				.SetNegativeButton(nobutton, (s, e) => tcs.TrySetResult(false))
				.SetPositiveButton(yesbutton, (s, e) => tcs.TrySetResult(true)).Show());
			return tcs.Task;
		}

		/// <summary>
		/// The cancel button lies outside the list and answers options.Length.
		/// </summary>
		public Task<int> ShowSelectionAsync(string title, string[] options, bool showCancel = true)
		{
			var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
			Activity.RunOnUiThread(() =>
			{
				var builder = Builder(title).SetItems(options, (s, e) => tcs.TrySetResult(e.Which));
				if (showCancel)
				{
					builder.SetNegativeButton(Android.Resource.String.Cancel, (s, e) => tcs.TrySetResult(options.Length));
				}
				builder.Show();
			});
			return tcs.Task;
		}

		/// <summary>
		/// An overlay goes into the FrameLayout above the stack, a recycled one of the same name is
		/// shown again; any other view goes on the stack, which AsRoot clears first.
		/// </summary>
		public void ShowHtmlFile(string folder, string htmlFile, ViewerSetting setting)
		{
			Activity.RunOnUiThread(() =>
			{
				if (setting.Overlay)
				{
					var view = setting.Recycle ? Overlays.FirstOrDefault(p => p.Setting.Name == setting.Name) : null;
					if (view == null)
					{
						view = new HtmlView(Main, folder, htmlFile, setting);
						view.SetOnTouchListener(Main);
						Main.FrameLayout.AddView(view);
					}
					else
					{
						view.Visibility = ViewStates.Visible;
						Main.FrameLayout.BringChildToFront(view);
						if (setting.AutoRefresh)
						{
							view.Reload();
						}
					}
					ViewService.DefaultView.IsVisibleOverlay = true;
				}
				else
				{
					if (setting.AsRoot)
					{
						Main.ViewFlipper.RemoveAllViews();
					}
					var view = new HtmlView(Main, folder, htmlFile, setting);
					view.SetOnTouchListener(Main);
					PushView(view, setting.Animated);
				}
			});
		}

		/// <summary>
		/// Videos play in VideoActivity; other files go to an outside viewer through
		/// CachedFileProvider.
		/// </summary>
		public bool ShowMediaFile(string folder, string file, ViewerSetting setting)
		{
			var path = Path.Combine(folder, file);
			var mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(file).TrimStart('.').ToLower()) ?? "application/octet-stream";
			Intent intent;
			if (mimeType.StartsWith("video/"))
			{
				intent = new Intent(Activity, typeof(VideoActivity));
				intent.PutExtra("videofile", path);
			}
			else
			{
				intent = new Intent(Intent.ActionView);
				intent.SetDataAndType(CachedFileUri(file, path), mimeType);
				intent.AddFlags(ActivityFlags.GrantReadUriPermission);
			}
			Activity.RunOnUiThread(() => Activity.StartActivity(intent));
			return true;
		}

		public void ShowUrl(string url, ViewerSetting setting)
		{
			Activity.RunOnUiThread(() =>
			{
				var webView = new WebView(Main);
				webView.Settings.JavaScriptEnabled = true;
				webView.SetWebViewClient(new WebViewClient());
				webView.SetOnTouchListener(Main);
				webView.LoadUrl(url);
				PushView(webView, setting.Animated);
			});
		}

		public void ClearViewStack()
		{
			Activity.RunOnUiThread(() => Main.ViewFlipper.RemoveAllViews());
		}

		/// <summary>
		/// Without force the overlay stays while the stack beneath is empty, as there is nothing to
		/// go back to.
		/// </summary>
		public bool HideOverlay(string name, bool force = false)
		{
			return OnUiThread(() =>
			{
				var view = Overlays.FirstOrDefault(p => p.Setting.Name == name && p.Visibility == ViewStates.Visible);
				if (view == null || (!force && Main.ViewFlipper.ChildCount == 0))
				{
					return false;
				}
				view.Visibility = ViewStates.Gone;
				ViewService.DefaultView.IsVisibleOverlay = Overlays.Any(p => p.Visibility == ViewStates.Visible);
				return true;
			});
		}

		/// <summary>
		/// result is a JavaScript expression already; the page receives it in bridgeResult.
		/// </summary>
		public void SendResult(string resulttag, string result, int webViewId)
		{
			Activity.RunOnUiThread(() => webViews[webViewId].EvaluateJavascript(string.Format("bridgeResult('{0}', {1});", resulttag, result), null));
		}

		/// <summary>
		/// Every page on screen receives the event in bridgeEvent.
		/// </summary>
		public void SendEventJson(string eventName, string resultJson)
		{
			Activity.RunOnUiThread(() =>
			{
				foreach (var webView in webViews.Values.Where(p => p.IsAttachedToWindow))
				{
					webView.EvaluateJavascript(string.Format("bridgeEvent('{0}', {1});", eventName, resultJson), null);
				}
			});
		}

		public bool IsVisibleSystemHtml()
		{
			return OnUiThread(() => Overlays.Any(p => p.Setting.SystemHtml && p.Visibility == ViewStates.Visible));
		}

		/// <summary>
		/// Closes the shown view, or with toRoot every view but the first.
		/// </summary>
		public void CloseVisible(bool toRoot = false)
		{
			Activity.RunOnUiThread(() =>
			{
				var viewFlipper = Main.ViewFlipper;
				while (viewFlipper.ChildCount > 1)
				{
					viewFlipper.RemoveViewAt(viewFlipper.ChildCount - 1);
					viewFlipper.DisplayedChild = viewFlipper.ChildCount - 1;
					if (!toRoot)
					{
						break;
					}
				}
			});
		}

		/// <summary>
		/// Without forceReload only the views on screen are reloaded.
		/// </summary>
		public void RefreshHtml(string name, bool forceReload = false)
		{
			Activity.RunOnUiThread(() =>
			{
				var views = Overlays.Concat(Enumerable.Range(0, Main.ViewFlipper.ChildCount).Select(p => Main.ViewFlipper.GetChildAt(p)).OfType<HtmlView>());
				foreach (var view in views.Where(p => p.Setting.Name == name && (forceReload || p.IsShown)).ToList())
				{
					view.Reload();
				}
			});
		}

		public Task<string> CreateBarcode(string type, string text)
		{
			var writer = new BarcodeWriterSvg()
			{
				Format = (BarcodeFormat)Enum.Parse(typeof(BarcodeFormat), type, true),
				Options = new EncodingOptions() { Width = 300, Height = 300 }
			};
			return Task.FromResult(writer.Write(text).Content);
		}

		/// <summary>
		/// Answers the scanned text and format, or null when the scan is cancelled.
		/// </summary>
		public async Task<object> ScanBarcode()
		{
			MobileBarcodeScanner.Initialize(Activity.Application);
			var result = await new MobileBarcodeScanner().Scan();
			return result == null ? null : new { text = result.Text, format = result.BarcodeFormat.ToString() };
		}

		/// <summary>
		/// Starts the mail app for result and waits, off the UI thread, until MainActivity hears
		/// back.
		/// </summary>
		public async Task<bool> SendMail(string to, string subject, string body = "", bool isHtml = false, Dictionary<string, string> attachments = null, string rootFolder = "")
		{
			var uris = (attachments ?? new Dictionary<string, string>()).Select(p => (IParcelable)CachedFileUri(p.Key, p.Value)).ToList();
			var intent = new Intent(uris.Count > 1 ? Intent.ActionSendMultiple : Intent.ActionSend);
			intent.SetType(isHtml ? "text/html" : "text/plain");
			intent.PutExtra(Intent.ExtraEmail, new string[] { to });
			intent.PutExtra(Intent.ExtraSubject, subject);
			intent.PutExtra(Intent.ExtraText, body);
			if (uris.Count == 1)
			{
				intent.PutExtra(Intent.ExtraStream, uris[0]);
			}
			else if (uris.Count > 1)
			{
				intent.PutParcelableArrayListExtra(Intent.ExtraStream, uris);
			}
			intent.AddFlags(ActivityFlags.GrantReadUriPermission);
			var main = Main;
			main.CurrentEvent = new ManualResetEvent(false);
			main.RunOnUiThread(() => main.StartActivityForResult(intent, MainActivity.SEND_MAIL_INTENT));
			await Task.Run(() => main.CurrentEvent.WaitOne());
			return main.LastResult;
		}

		public int RegisterWebView(WebView webView)
		{
			lock (webViews)
			{
				webViews.Add(webViews.Count + 1, webView);
				return webViews.Count;
			}
		}

		AlertDialog.Builder Builder(string title)
		{
			return new AlertDialog.Builder(Activity).SetTitle(title).SetCancelable(false);
		}

		void PushView(View view, bool animated)
		{
			if (animated)
			{
				Main.ViewFlipper.SetInAnimation(Main, Resource.Animation.hyperspace_in);
				Main.ViewFlipper.SetOutAnimation(Main, Resource.Animation.hyperspace_out);
			}
			Main.ViewFlipper.AddView(view);
			Main.ViewFlipper.DisplayedChild = Main.ViewFlipper.ChildCount - 1;
		}

		/// <summary>
		/// A content:// URI under which CachedFileProvider serves the file to other apps.
		/// </summary>
		Android.Net.Uri CachedFileUri(string name, string file)
		{
			CachedFileProvider.TempDict[name] = new Tuple<string, string>(file, name);
			return Android.Net.Uri.Parse(string.Format("content://{0}/{1}", CachedFileProvider.AUTHORITY, name));
		}

		T OnUiThread<T>(Func<T> func)
		{
			if (Looper.MyLooper() == Looper.MainLooper)
			{
				return func();
			}
			var tcs = new TaskCompletionSource<T>();
			Activity.RunOnUiThread(() =>
			{
				try
				{
					tcs.SetResult(func());
				}
				catch (Exception e)
				{
					tcs.SetException(e);
				}
			});
			return tcs.Task.Result;
		}
	}
}
