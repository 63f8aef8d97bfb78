/*
 * Implements IDeviceService on Android by resolving the current Activity from ServiceContainer on
 * every use and acting through it. CreateDeviceJson combines the app version, stored ids,
 * hardware, display metrics and storage figures into one JSON object. The keyboard, status bar,
 * screen-lock and URL methods post their changes to the UI thread, and CurrentNetworkStatus maps
 * the active network to NetworkStatus. An Activity must be registered in ServiceContainer before
 * any of these members run.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Java.Util;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelraVel.Droid
{
    public class DroidDeviceService : IDeviceService
    {
        public DroidDeviceService()
        {
        }

        /// <summary>
        /// Not cached: each access resolves again, so it always follows the Activity registered at
        /// that moment.
        /// </summary>
        public Android.App.Activity Activity
        {
            get
            {
                return ServiceContainer.Resolve<Activity>();
            }
        }

        public JObject CreateDeviceJson()
        {
            // Storage totals describe the file system that holds IPathService.RootFolder, not
            // every volume on the device.
            var statSD = new StatFs(ServiceContainer.Resolve<IPathService>().RootFolder);

            long total = 0;
            long free = 0;

            // The long-returning block methods exist only from API 18 (JellyBeanMr2). Older
            // versions use the int methods, casting to long before multiplying so the product
            // cannot overflow int. For example, 3,000,000 blocks of 4096 bytes is about 12 GB.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr2)
            {
                total = statSD.BlockCountLong * statSD.BlockSizeLong;
                free = statSD.AvailableBlocksLong * statSD.BlockSizeLong;
            }
            else
            {
                total = (long)statSD.BlockCount * statSD.BlockSize;
                free = (long)statSD.AvailableBlocks * statSD.BlockSize;
            }
            // Anonymous property names become the JSON keys. DeviceInfo joins manufacturer and
            // model, collapses a double space and trims, so an empty model leaves just the
            // manufacturer. DisplayDensity is the dpi as an int, while DensityRatio is the scale
            // factor.
            return JObject.FromObject(new
            {
                AppVersion,
                InstallationId = ValueStorageService.DefaultService.InstallationId,
                PushToken = ValueStorageService.DefaultService.PushToken,
                Platform = Android.OS.Build.Hardware,
                DeviceInfo = String.Format("{0} {1}", Android.OS.Build.Manufacturer, Android.OS.Build.Model).Replace("  ", " ").Trim(),
                OsVersion = Android.OS.Build.VERSION.Release,
                Idiom = Android.OS.Build.Device, 
                Culture = Java.Util.Locale.Default.ToString(),
                DisplayWidth = Activity.Resources.DisplayMetrics.WidthPixels,
                DisplayHeight = Activity.Resources.DisplayMetrics.HeightPixels,
                DisplayDensity = (int)Activity.Resources.DisplayMetrics.DensityDpi,
                DensityRatio = Activity.Resources.DisplayMetrics.Density,
                TotalStorage = total,
                FreeStorage = free
            });
        }

        public string AppVersion
        {
            get
            {
                // Gives "VersionName.VersionCode", so name 2.1 with code 37 becomes "2.1.37".
                // Package info is looked up once for each part.
                return string.Format("{0}.{1}", Activity.PackageManager.GetPackageInfo(Activity.PackageName, 0).VersionName, Activity.PackageManager.GetPackageInfo(Activity.PackageName, 0).VersionCode);
            }
        }

        public void ShowKeyboard()
        {
            // ToggleSoftInput with Forced flips the keyboard state: it shows the keyboard when
            // hidden, but can hide it when it is already showing.
            Activity.RunOnUiThread(() =>
            {
                (Activity.GetSystemService(Context.InputMethodService) as InputMethodManager).ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
            });
        }

        public void HideKeyboard()
        {
            // Uses the decor view's window token, so the keyboard is hidden whichever view
            // currently has focus.
            Activity.RunOnUiThread(() =>
            {
                (Activity.GetSystemService(Context.InputMethodService) as InputMethodManager).HideSoftInputFromWindow(Activity.Window.DecorView.WindowToken, HideSoftInputFlags.None);
            });
        }

        /// <summary>
        /// Clearing Fullscreen brings the status bar back; the style argument does not affect what
        /// happens.
        /// </summary>
        public void ShowStatusBar(string style = "")
        {
            Activity.RunOnUiThread(() =>
            {
                Activity.Window.ClearFlags(WindowManagerFlags.Fullscreen);
            });
        }

        public void HideStatusBar()
        {
            Activity.RunOnUiThread(() =>
            {
                Activity.Window.AddFlags(WindowManagerFlags.Fullscreen);
            });
        }

        public void OpenUrlExternal(string url)
        {
            // The intent is built on the calling thread; only StartActivity is posted to the UI
            // thread.
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
            Activity.RunOnUiThread(() =>
            {
                Activity.StartActivity(intent);
            });
        }

        /// <summary>
        /// Clearing KeepScreenOn lets the device lock again; DisableScreenLock sets the same flag
        /// to keep the screen on.
        /// </summary>
        public void EnableScreenLock()
        {
            Activity.RunOnUiThread(() =>
            {
                Activity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            });
        }

        public void DisableScreenLock()
        {
            Activity.RunOnUiThread(() =>
            {
                Activity.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            });
        }

        public NetworkStatus CurrentNetworkStatus
        {
            get
            {
                // A null ActiveNetworkInfo means there is no default network, which is reported as
                // NoConnection just like a network that is present but not connected.
                var ni = (Activity.GetSystemService(Context.ConnectivityService) as ConnectivityManager).ActiveNetworkInfo;
                if (ni != null)   /* there is default network */
                {
                    if (ni.IsConnected)  /* and it's connected! */
                    {
                        // MobileDun counts as cellular. Any other connected type, such as
                        // Ethernet, reports the generic Online.
                        switch (ni.Type)
                        {
                            case ConnectivityType.Wifi:
                                return NetworkStatus.WiFi;
                            case ConnectivityType.MobileDun:
                            case ConnectivityType.Mobile:
                                return NetworkStatus.Cellular;
                            default:
                                return NetworkStatus.Online;
                        }
                    }
                    else
                    {
                        return NetworkStatus.NoConnection;
                    }
                }
                return NetworkStatus.NoConnection;
            }
        }

    }
}
