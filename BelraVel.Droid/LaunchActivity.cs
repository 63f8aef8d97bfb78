/*
 * Launcher screen that starts the system-file check and update, showing the progress bar only once
 * progress is reported. It opens MainActivity only when the update reports success; on failure it
 * stays here. NoHistory removes it from the back stack, so pressing back in MainActivity does not
 * return to it.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;

using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;


using System.Net;
using Android.Gms.Common;

namespace BelraVel.Droid
{
    [Activity(Label = "@string/app_name", MainLauncher = true, NoHistory = true, Icon = "@mipmap/ic_launcher", Theme = "@style/MyTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class LaunchActivity : Activity
    {

        protected override void OnCreate(Bundle savedInstanceState)
        {

            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.launch_layout);
			progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
			progressBar.Progress = 0;
			progressBar.Visibility = ViewStates.Gone;
			// Both callbacks switch to the UI thread before touching views or starting an
			// activity. Progress is truncated to int for the bar.
			BelraVelService.DefaultService.CheckAndUpdateSystemFilesAsync(
				progress => {
					RunOnUiThread(() => {
						progressBar.Visibility = ViewStates.Visible;
						progressBar.Progress = (int)progress;
					});
				},
				ok => {
					if (ok)
					{ 
						RunOnUiThread(() => {
							this.StartActivity (typeof(MainActivity));
						});
					}

				}
			);

        }	
        
		/// <summary>
		/// Returns true only for ConnectionResult.Success; every other code gives false, whether or
		/// not the user could resolve it.
		/// </summary>
		public bool IsPlayServicesAvailable()
		{
			int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
			if (resultCode != ConnectionResult.Success)
			{
				if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
					return false;
				return false;
			}
			return true;
		}
        
       
		ProgressBar progressBar;
		WebClient webClient;
		string systemHtmlFolder;

    }
}
