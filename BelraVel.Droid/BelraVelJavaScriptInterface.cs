/*
 * Exposes postMessage to JavaScript in a WebView. Each call merges the command and result tag into
 * the JSON parameter object and passes it to the default bridge service, along with the viewer
 * setting and web view id captured at construction.
 */
using System;

using Android.App;
using Android.Webkit;
using Android.Content;
using Android.Runtime;
using Android.Net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Java.Interop;

namespace BelraVel.Droid {
    public class BelraVelJavaScriptInterface : Java.Lang.Object {
        Context context;
        HtmlView htmlView;
        int webViewId;
        ViewerSetting setting;

        public BelraVelJavaScriptInterface(Context context, HtmlView htmlView) {
            this.context = context;
            this.htmlView = htmlView;
            webViewId = htmlView.WebViewId;
            setting = htmlView.Setting;
        }

        public BelraVelJavaScriptInterface(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) {
        }

        [JavascriptInterface]
        [Export("postMessage")]
        public void PostMessage(Java.Lang.String cmd, Java.Lang.String resulttag, Java.Lang.String parameter) {
            // The parameter must be the text of a JSON object, or JObject.Parse throws. The cmd
            // and resulttag keys overwrite any keys of the same name that the script sent.
            var j = JObject.Parse(parameter.ToString());
            j["cmd"] = cmd.ToString();
            j["resulttag"] = resulttag.ToString();
            BridgeService.DefaultService.CallBridgeAsync(j, setting, webViewId);
        }
    }
}
