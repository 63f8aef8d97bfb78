/*
 * Main screen that stacks views in a ViewFlipper, registering itself in ServiceContainer from its
 * constructor so services can reach it. A two-finger double tap on the flipper or the Menu key
 * opens settings. Back first closes settings, then pops the top flipper view, then needs a second
 * press within two seconds to exit. OnActivityResult records the mail-intent result and signals
 * CurrentEvent for a thread waiting on it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace BelraVel.Droid
{
	[Activity(Label = "@string/app_name", MainLauncher = false, Icon = "@mipmap/ic_launcher", Theme = "@style/MyTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
	public class MainActivity : Activity, View.IOnTouchListener
	{
		public static int SEND_MAIL_INTENT = 1;
		
		DateTime lastTime = DateTime.Now;
		/// <summary>
		/// Both two-finger taps must finish within the double-tap timeout plus 100 ms, measured
		/// from the first down.
		/// </summary>
		static int timeout = ViewConfiguration.DoubleTapTimeout + 100;

		public MainActivity()
		{
			// Registration happens at construction, before OnCreate, so ViewFlipper and
			// FrameLayout are null until OnCreate runs.
			ServiceContainer.Register<MainActivity> (this);
		}

		public bool OnTouch(View v, MotionEvent e)
		{
			switch (e.ActionMasked) {

				case MotionEventActions.Down:
					// A Down starts a new gesture when none is running or the last one began more
					// than timeout ago; otherwise it continues the current gesture.
					if (mFirstDownTime == 0 || e.EventTime - mFirstDownTime > timeout) {
						mFirstDownTime = e.DownTime;
						mSeparateTouches = false;
						mTwoFingerTapCount = 0;
					}
					break;
				case MotionEventActions.PointerUp:
					// PointerCount still includes the lifting finger, so 2 means one two-finger
					// lift. Three or more fingers reset the gesture.
					if (e.PointerCount == 2) {
						mTwoFingerTapCount++;
					}
					else {
						mFirstDownTime = 0; // cancel this test if more than two fingers
					}
					break;
				case MotionEventActions.Up:
					// The first Up only marks the first tap done. The second Up fires when two
					// two-finger lifts were counted inside timeout: down, lift (count 1), up,
					// down, lift (count 2), up, then settings open.
					if (!mSeparateTouches) {
						mSeparateTouches = true;
					}
					else if (mTwoFingerTapCount == 2 && e.EventTime - mFirstDownTime < timeout) {
						OnTwoFingerDoubleTap();
						mFirstDownTime = 0;
						return (true);
					}
					break;
			}

			// Events not consumed as a double tap go on to the view's own handling.
			return (v.OnTouchEvent(e));
		}


		private void OnTwoFingerDoubleTap()
		{
			BelraVelService.DefaultService.ShowSettings();
		}

		public override bool OnKeyUp ([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			
			if (keyCode == Keycode.Menu) {
				// HideSettings returns true when it closed settings, so Menu acts as a toggle.
				if (!BelraVelService.DefaultService.HideSettings()) {
					BelraVelService.DefaultService.ShowSettings();
				}
				return true;
			}
			return base.OnKeyUp (keyCode, e);

		}

		public override void OnBackPressed()
		{

			if (BelraVelService.DefaultService.HideSettings()) {
				return;
			}

			// The first child is the base view; anything above it is popped. Because this runs on
			// the UI thread, RunOnUiThread executes at once, so ShowPrevious happens before the
			// last child is removed.
			if (this.viewFlipper.ChildCount > 1)
			{
				this.RunOnUiThread(() =>
				{
					this.viewFlipper.SetOutAnimation(this, Resource.Animation.hyperspace_out);
					this.viewFlipper.SetInAnimation(this, Resource.Animation.hyperspace_in);
					this.viewFlipper.ShowPrevious();
				});
				this.viewFlipper.RemoveViewAt(this.viewFlipper.ChildCount - 1);
			} else {
				// The first press shows a toast and stamps the time, and a second press within two
				// seconds exits. lastTime starts at construction, so a back press within two
				// seconds of creation exits immediately.
				if (DateTime.Now > this.lastTime.AddSeconds(2)) {
					this.lastTime = DateTime.Now;
					Toast.MakeText (this, Resource.String.backAgainToEnd, ToastLength.Short).Show ();
				} 
				else {
					base.OnBackPressed ();
				}
			}
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{

			base.OnCreate(savedInstanceState);
			this.SetContentView(Resource.Layout.MainActivity);
			
			this.frameLayout = FindViewById<FrameLayout> (Resource.Id.frameLayout);
			this.viewFlipper = FindViewById<ViewFlipper> (Resource.Id.viewFlipper);
			this.viewFlipper.SetOnTouchListener (this);

			BelraVelService.DefaultService.MainStart();
		}



		protected override void OnActivityResult (int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);
			if (requestCode == SEND_MAIL_INTENT) {
				// LastResult is written before Set, so the thread released by CurrentEvent reads
				// the new value.
				this.LastResult = resultCode == Result.Ok;
				if (this.CurrentEvent != null) {
					this.CurrentEvent.Set ();
				}
			}

		}
				

		public ViewFlipper ViewFlipper
		{
			get
			{
				return this.viewFlipper;
			}
		}

		public FrameLayout FrameLayout
		{
			get
			{
				return this.frameLayout;
			}
		}

		private FrameLayout frameLayout;
		private ViewFlipper viewFlipper;

		long mFirstDownTime = 0;
		bool mSeparateTouches = false;
		int mTwoFingerTapCount = 0;

		/// <summary>
		/// Set by whoever starts the mail intent; when it is null, the result is stored but nobody
		/// is signalled.
		/// </summary>
		public System.Threading.ManualResetEvent CurrentEvent;
		public bool LastResult;
	}
}
