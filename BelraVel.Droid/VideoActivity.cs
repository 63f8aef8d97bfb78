/*
 * Full-screen video player that reads a URI string from the "videofile" extra and starts playback
 * once the VideoView surface exists. OnPrepared records the video's aspect ratio and ResizeVideo
 * fits the view to the screen while keeping that ratio. Because ConfigChanges keeps the activity
 * alive on rotation, OnConfigurationChanged resizes again. Pause, stop and back all stop playback
 * that is running. VideoViewCustom is a VideoView that stores a width and height given to
 * SetDimensions.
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
using Android.Util;

namespace BelraVel.Droid
{
	[Activity(Label = "@string/app_name", Icon = "@mipmap/ic_launcher", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
	public class VideoActivity : Activity, ISurfaceHolderCallback,
		MediaPlayer.IOnPreparedListener
	{
		
		
		public void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height)
		{

		}

		public void SurfaceDestroyed(ISurfaceHolder holder)
		{

		}


		protected override void OnCreate(Android.OS.Bundle bundle)
		{
			// Window features must be requested before SetContentView.
			RequestWindowFeature(WindowFeatures.NoTitle);
			base.OnCreate(bundle);
			this.videoFile = Intent.GetStringExtra("videofile");
			SetContentView(Resource.Layout.Main);



			videoView = FindViewById<VideoView>(Resource.Id.videoView1);
			videoView.SetMediaController(new MediaController(this));
			videoView.SetOnPreparedListener(this);
			// Registering as the surface callback makes SurfaceCreated, not OnCreate, the point
			// where playback starts.
			videoView.Holder.AddCallback(this);

		}


		protected override void OnStart()
		{
			base.OnStart();
		}


		protected override void OnStop()
		{
			if (videoView != null && videoView.IsPlaying)
			{
				videoView.StopPlayback();
			}
			base.OnStop();
		}

		protected override void OnPause()
		{

			if (videoView != null && videoView.IsPlaying)
			{
				videoView.StopPlayback();
			}
			base.OnPause();
		}

		public override void OnBackPressed()
		{

			if (videoView != null && videoView.IsPlaying)
			{
				videoView.StopPlayback();
			}
			base.OnBackPressed();
		}

		public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);
			ResizeVideo();

		}

		public void SurfaceCreated(ISurfaceHolder holder)
		{
			// Playback starts each time the surface is created, loading the URI parsed from the
			// extra.
			var uri = Android.Net.Uri.Parse(this.videoFile);
			videoView.SetVideoURI(uri);
			videoView.Start();
		}

		private void ResizeVideo ()
		{
			int screenWidth = WindowManager.DefaultDisplay.Width;
			int screenHeight = WindowManager.DefaultDisplay.Height;
			float screenProportion = (float)screenWidth / screenHeight;

			ViewGroup.LayoutParams lp = videoView.LayoutParameters;

			// Fits to the tighter side. On a 1920x1080 screen (ratio 1.78), a 2.0 video becomes
			// 1920x960, while a 1.33 video becomes 1440x1080.
			if (this.videoProportion > screenProportion)
			{
				lp.Width = screenWidth;
				lp.Height = (int)(screenWidth / this.videoProportion);
			}
			else
			{
				lp.Width = (int)(this.videoProportion * screenHeight);
				lp.Height = screenHeight;
			}

			videoView.LayoutParameters = lp;
			videoView.Holder.SetFixedSize(lp.Width, lp.Height);
		}

		/// <summary>
		/// Stays at 1 until OnPrepared runs, so a resize before then produces a square view.
		/// </summary>
		private float videoProportion = 1f;

		public void OnPrepared(MediaPlayer mp)
		{
			videoWidth = mp.VideoWidth;
			videoHeight = mp.VideoHeight;
			// Float division; a zero video height gives infinity or NaN rather than an exception.
			this.videoProportion = (float)videoWidth / videoHeight;
			this.ResizeVideo();
		}

		private int videoWidth;
		private int videoHeight;

		string videoFile;

		VideoView videoView;

	}


	public class VideoViewCustom : VideoView
	{
		private int mForceHeight = 0;

		private int mForceWidth = 0;

		public VideoViewCustom(Context context)
			: base(context)
		{


		}

		public VideoViewCustom(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{
		}

		public VideoViewCustom(Context context, IAttributeSet attrs, int defStyle)
			: base(context, attrs, defStyle)
		{
		}

		/// <summary>
		/// Stores the height and width in mForceHeight and mForceWidth.
		/// </summary>
		public void SetDimensions(int w, int h)
		{
			mForceHeight = h;
			mForceWidth = w;
		}

	}
}
