/*
 * Shows a local HTML file in a WebView, keeping a progress bar up until each page finishes
 * loading. The full constructor inflates webview_layout, enables JavaScript and registers the
 * WebView with DroidGuiService to get its id. It then exposes a BelraVelJavaScriptInterface to
 * page scripts as "repappbridge" and finally loads the file URL. The other constructors do none of
 * this and leave webView null, which is why the public methods use null-conditional calls.
 */
using System;
using Android.Webkit;
using Android.Widget;
using Android.Content;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Android.OS;
using Android.Runtime;
using Android;
using Android.Views;
using Newtonsoft.Json;
using System.IO;
using Android.Util;

namespace BelraVel.Droid
{
	public class HtmlView : RelativeLayout, IViewer
	{
		public HtmlView(Android.Content.Context context, string folder, string htmlFile, ViewerSetting setting) : base(context)
		{
			this.setting = setting;
			this.startUrl = String.Format("file:///{0}", System.IO.Path.Combine(folder,htmlFile));

			Inflate(base.Context, Resource.Layout.webview_layout, this);
			this.webView = FindViewById<WebView>(Resource.Id.webView);
			this.webView.SetWebViewClient(new HtmlWebViewClient(this));
			this.webView.Settings.JavaScriptEnabled = true;
			this.webView.SetWebChromeClient(new WebChromeClient());
			// The registered IGuiService must be a DroidGuiService for this call to work. The id
			// it returns is what WebViewId exposes.
			this.webViewId = (ServiceContainer.Resolve<IGuiService>() as DroidGuiService).RegisterWebView(this.webView);
			this.scriptHandler = new BelraVelJavaScriptInterface(base.Context, this);
			// Added before LoadUrl so page scripts can reach repappbridge from the very first
			// load.
			this.webView.AddJavascriptInterface(this.scriptHandler, "repappbridge");
			this.webView.Settings.AllowUniversalAccessFromFileURLs = false;

			// Lets audio and video start from script without a user tap.
			this.webView.Settings.MediaPlaybackRequiresUserGesture = false;
			this.progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
			// Loading starts last, after progressBar is assigned, because OnPageFinished reads
			// progressBar.
			this.webView.LoadUrl(this.startUrl);


		}

		public HtmlView(Android.Content.Context context) : base(context)
		{
            
		}

		public HtmlView(Android.Content.Context context, IAttributeSet attrs) : base(context, attrs)
		{
            
		}

		public HtmlView(Android.Content.Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
            
		}

		protected HtmlView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
        
		}

        
		public void Reload()
		{
			this.webView?.Reload();
		}

		public void EvaluateJavaScript(string script)
		{
			this.webView?.EvaluateJavascript(script, null);
		}

		/// <summary>
		/// Sets the listener on both the inner WebView and this layout, so touches reach it
		/// whichever view receives them.
		/// </summary>
		public override void SetOnTouchListener(IOnTouchListener l)
		{
			this.webView?.SetOnTouchListener(l);
			base.SetOnTouchListener(l);
		}

		public int WebViewId
		{
			get
			{
				return this.webViewId;
			} 
		}

		public ViewerSetting Setting
		{
			get
			{
				return this.setting;
			}
		}

		private int webViewId;
		private BelraVelJavaScriptInterface scriptHandler;
		private string startUrl = "";
		private WebView webView;
		private ProgressBar progressBar;
		private ViewerSetting setting;



		class HtmlWebViewClient : WebViewClient
		{
			HtmlView htmlView;

			public HtmlWebViewClient(HtmlView htmlView)
			{
				this.htmlView = htmlView;
			}


			/// <summary>
			/// Runs after every finished page, including reloads: it hides the progress bar and
			/// makes the WebView visible.
			/// </summary>
			public override void OnPageFinished(WebView view, string url)
			{
				base.OnPageFinished(view, url);
				this.htmlView.progressBar.Visibility = ViewStates.Gone;
				view.Visibility = ViewStates.Visible;
			}

		}

	}

}
