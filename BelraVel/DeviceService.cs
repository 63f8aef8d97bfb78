/*
 * Declares device-level operations: a JSON device description, keyboard, status bar and
 * screen-lock control, external links and network state.
 */
using Newtonsoft.Json.Linq;

namespace BelraVel
{
    public interface IDeviceService
    {
        JObject CreateDeviceJson();
        string AppVersion { get; }
        void ShowKeyboard();
        void HideKeyboard();
        void ShowStatusBar(string style = "");
        void HideStatusBar();
        void OpenUrlExternal(string url);
        void EnableScreenLock();
        void DisableScreenLock();
        NetworkStatus CurrentNetworkStatus { get; }
    }

    /// <summary>
    /// Explicit values keep each member's number stable if members are reordered.
    /// </summary>
    public enum NetworkStatus { NoConnection = 0, Online = 1, Cellular = 2, WiFi = 3 }
}
