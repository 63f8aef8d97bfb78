// Stand-in for Xamarin.Android's Android.Widget (layouts, ViewFlipper, ProgressBar printing
// "[progress]", Toast printing "[toast]", VideoView printing "[video]") and Android.Media.
using System;
using Android.Content;
using Android.Host;
using Android.Media;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context)
			: base(context)
		{
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context)
			: base(context)
		{
		}

		public RelativeLayout(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{
		}

		public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr)
			: base(context, attrs, defStyleAttr)
		{
		}

		protected RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}
	}

	/// <summary>Shows one child at a time, as Android's ViewAnimator does: the others are Gone.</summary>
	public class ViewFlipper : FrameLayout
	{
		int which;

		public ViewFlipper(Context context)
			: base(context)
		{
		}

		public int DisplayedChild
		{
			get { return which; }
			set
			{
				which = value >= ChildCount ? 0 : value < 0 ? ChildCount - 1 : value;
				for (int i = 0; i < ChildCount; i++)
				{
					GetChildAt(i).Visibility = i == which ? ViewStates.Visible : ViewStates.Gone;
				}
			}
		}

		public override void AddView(View child)
		{
			base.AddView(child);
			child.Visibility = ChildCount == 1 ? ViewStates.Visible : ViewStates.Gone;
		}

		public override void RemoveViewAt(int index)
		{
			base.RemoveViewAt(index);
			if (ChildCount == 0)
			{
				which = 0;
			}
			else if (which >= ChildCount)
			{
				DisplayedChild = ChildCount - 1;
			}
			else if (which == index)
			{
				DisplayedChild = which;
			}
		}

		public void ShowPrevious()
		{
			DisplayedChild = which - 1;
		}

		/// <summary>
		/// Passes the ID to the host's NameOf and keeps nothing, unlike Android, where this sets
		/// the animation a child plays when it comes in.
		/// </summary>
		public void SetInAnimation(Context context, int resourceID)
		{
			DeviceHost.Current.Package.NameOf(resourceID, "Animation");
		}

		public void SetOutAnimation(Context context, int resourceID)
		{
			DeviceHost.Current.Package.NameOf(resourceID, "Animation");
		}
	}

	public class ProgressBar : View
	{
		int progress;

		public ProgressBar(Context context)
			: base(context)
		{
		}

		public int Progress
		{
			get { return progress; }
			set
			{
				var changed = value != progress;
				progress = value;
				if (changed && Visibility == ViewStates.Visible)
				{
					DeviceHost.Current.Print("[progress] " + progress);
				}
			}
		}

		public override ViewStates Visibility
		{
			get { return base.Visibility; }
			set
			{
				var shows = value == ViewStates.Visible && base.Visibility != ViewStates.Visible;
				base.Visibility = value;
				if (shows)
				{
					DeviceHost.Current.Print("[progress] " + progress);
				}
			}
		}
	}

	public enum ToastLength
	{
		Short = 0
	}

	public class Toast : Java.Lang.Object
	{
		string text;

		public static Toast MakeText(Context context, int resId, ToastLength duration)
		{
			return new Toast { text = DeviceHost.Current.Package.GetString(resId) };
		}

		public virtual void Show()
		{
			DeviceHost.Current.Print("[toast] " + text);
		}
	}

	public class MediaController : FrameLayout
	{
		public MediaController(Context context)
			: base(context)
		{
		}
	}

	public class VideoView : SurfaceView
	{
		Android.Net.Uri uri;
		MediaPlayer.IOnPreparedListener preparedListener;

		public VideoView(Context context)
			: base(context)
		{
		}

		public VideoView(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{
		}

		public VideoView(Context context, IAttributeSet attrs, int defStyleAttr)
			: base(context, attrs, defStyleAttr)
		{
		}

		public bool IsPlaying { get; private set; }

		/// <summary>
		/// Empty body: the controller is never attached, unlike Android's VideoView, which shows it
		/// over the video.
		/// </summary>
		public void SetMediaController(MediaController controller)
		{
		}

		public void SetOnPreparedListener(MediaPlayer.IOnPreparedListener l)
		{
			preparedListener = l;
		}

		public void SetVideoURI(Android.Net.Uri uri)
		{
			this.uri = uri;
			var listener = preparedListener;
			if (listener != null)
			{
				DeviceHost.Current.Post(() => listener.OnPrepared(new MediaPlayer()));
			}
		}

		/// <summary>Reads the file as a player does: its size, or that it can't be played.</summary>
		public void Start()
		{
			if (!System.IO.File.Exists(uri.path))
			{
				DeviceHost.Current.Print("[video] can't play " + uri);
				return;
			}
			IsPlaying = true;
			DeviceHost.Current.Print(string.Format("[video] playing {0} {1} bytes read", uri, System.IO.File.ReadAllBytes(uri.path).Length));
		}

		public void StopPlayback()
		{
			IsPlaying = false;
			DeviceHost.Current.Print("[video] stopped");
		}
	}
}

namespace Android.Media
{
	public class MediaPlayer : Java.Lang.Object
	{
		/// <summary>
		/// Fixed for every video, unlike Android, where these give the loaded video's dimensions.
		/// </summary>
		public int VideoWidth => 1280;
		public int VideoHeight => 720;

		public interface IOnPreparedListener
		{
			void OnPrepared(MediaPlayer mp);
		}
	}
}
