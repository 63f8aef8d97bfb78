/*
 * Declares the user interface the app drives: message, confirm and selection dialogs, a stack of
 * HTML, media and URL viewers, results and events sent back to web views, barcode creation and
 * scanning, and mail composition. The dialog methods are asynchronous, and each returns the user's
 * answer as a Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelraVel
{
    public interface IGuiService
    {
        int ViewStackCount { get; }

        Task ShowMessageAsync(string title, string message, string buttonTitle);

        Task<bool> ShowConfirmAsync(string title, string text, string nobutton, string yesbutton);

        Task<int> ShowSelectionAsync(string title, string[] options, bool showCancel = true);

        void ShowHtmlFile(string folder, string htmlFile, ViewerSetting setting);

        bool ShowMediaFile(string folder, string file, ViewerSetting setting);

        void ShowUrl(string url, ViewerSetting setting);

        void ClearViewStack();
        bool HideOverlay(string name, bool force = false);

        /// <summary>
        /// webViewId selects which web view receives the tagged result, while SendEventJson takes
        /// no such target.
        /// </summary>
        void SendResult(string resulttag, string result, int webViewId);

        void SendEventJson(string eventName, string resultJson);

        bool IsVisibleSystemHtml();

        void CloseVisible(bool toRoot = false);

        void RefreshHtml(string name, bool forceReload = false);

        Task<string> CreateBarcode(string type, string text);

        Task<object> ScanBarcode();

        Task<bool> SendMail(string to, string subject, string body = "", bool isHtml = false, Dictionary<string, string> attachments = null, string rootFolder = "");
    }
}
