// Stand-in for Xamarin.Android's Android.Views (View trees, touch events, keys, the activity's Window
// whose flags print "[statusbar]"/"[screenlock]", surfaces), Android.Views.InputMethods (the soft
// keyboard prints "[keyboard]") and Android.Graphics.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
	/// <summary>
	/// Views form a tree through parent and children. A tree counts as attached only while its
	/// root's owning activity has a state above zero, and only then must changes happen on the UI
	/// thread. Window, keyboard and surface calls mostly print a line or do nothing.
	/// </summary>
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8
	}

	public class View : Java.Lang.Object
	{
		internal ViewGroup parent;
		internal Activity owner;
		internal int id;
		internal IOnTouchListener touchListener;
		ViewStates visibility;

		public View(Context context)
		{
			Context = context;
		}

		public View(Context context, IAttributeSet attrs)
			: this(context)
		{
		}

		public View(Context context, IAttributeSet attrs, int defStyleAttr)
			: this(context)
		{
		}

		protected View(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		public Context Context { get; }

		public virtual ViewStates Visibility
		{
			get { return visibility; }
			set
			{
				CheckThread();
				visibility = value;
			}
		}

		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		public bool IsShown
		{
			get
			{
				var v = this;
				for (; v.parent != null; v = v.parent)
				{
					if (v.visibility != ViewStates.Visible)
					{
						return false;
					}
				}
				return v.visibility == ViewStates.Visible && IsAttachedToWindow;
			}
		}

		public bool IsAttachedToWindow
		{
			get
			{
				var root = this;
				while (root.parent != null)
				{
					root = root.parent;
				}
				return root.owner != null && root.owner.state > 0;
			}
		}

		public IBinder WindowToken
		{
			get
			{
				var root = this;
				while (root.parent != null)
				{
					root = root.parent;
				}
				return IsAttachedToWindow ? root.owner.Window.token : null;
			}
		}

		public virtual void SetOnTouchListener(IOnTouchListener l)
		{
			touchListener = l;
		}

		public virtual bool OnTouchEvent(MotionEvent e)
		{
			return false;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)Find(id);
		}

		internal virtual View Find(int id)
		{
			return this.id == id ? this : null;
		}

		/// <summary>Android allows view changes of a shown view tree on the UI thread only.</summary>
		internal void CheckThread()
		{
			if (IsAttachedToWindow && !DeviceHost.Current.IsUiThread)
			{
				throw new InvalidOperationException("CalledFromWrongThreadException: Only the original thread that created a view hierarchy can touch its views.");
			}
		}

		public static View Inflate(Context context, int resource, ViewGroup root)
		{
			return DeviceHost.Current.Package.Inflate(context, resource, root);
		}

		public interface IOnTouchListener
		{
			bool OnTouch(View v, MotionEvent e);
		}
	}

	public abstract class ViewGroup : View
	{
		internal readonly List<View> children = new List<View>();

		protected ViewGroup(Context context)
			: base(context)
		{
		}

		protected ViewGroup(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{
		}

		protected ViewGroup(Context context, IAttributeSet attrs, int defStyle)
			: base(context, attrs, defStyle)
		{
		}

		protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		public int ChildCount => children.Count;

		public View GetChildAt(int index)
		{
			return index >= 0 && index < children.Count ? children[index] : null;
		}

		public virtual void AddView(View child)
		{
			CheckThread();
			if (child.parent != null)
			{
				throw new InvalidOperationException("IllegalStateException: The specified child already has a parent.");
			}
			child.parent = this;
			children.Add(child);
		}

		public virtual void RemoveViewAt(int index)
		{
			CheckThread();
			children[index].parent = null;
			children.RemoveAt(index);
		}

		public virtual void RemoveAllViews()
		{
			while (children.Count > 0)
			{
				RemoveViewAt(children.Count - 1);
			}
		}

		public virtual void BringChildToFront(View child)
		{
			CheckThread();
			if (children.Remove(child))
			{
				children.Add(child);
			}
		}

		internal override View Find(int id)
		{
			return base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
		}

		public class LayoutParams : Java.Lang.Object
		{
			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }
			public int Height { get; set; }
		}
	}

	public class SurfaceView : View
	{
		internal readonly SurfaceHolder holder = new SurfaceHolder();

		public SurfaceView(Context context)
			: base(context)
		{
		}

		public SurfaceView(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{
		}

		public SurfaceView(Context context, IAttributeSet attrs, int defStyle)
			: base(context, attrs, defStyle)
		{
		}

		public ISurfaceHolder Holder => holder;

		internal sealed class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
		{
			internal readonly List<ISurfaceHolderCallback> callbacks = new List<ISurfaceHolderCallback>();
			internal bool created;

			public void AddCallback(ISurfaceHolderCallback callback)
			{
				callbacks.Add(callback);
			}

			/// <summary>
			/// Ignores the size, unlike Android, where it sets the surface size.
			/// </summary>
			public void SetFixedSize(int width, int height)
			{
			}
		}
	}

	public interface ISurfaceHolder
	{
		void AddCallback(ISurfaceHolderCallback callback);
		void SetFixedSize(int width, int height);
	}

	public interface ISurfaceHolderCallback
	{
		void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height);
		void SurfaceCreated(ISurfaceHolder holder);
		void SurfaceDestroyed(ISurfaceHolder holder);
	}

	[Flags]
	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		PointerUp = 6
	}

	public sealed class MotionEvent : Java.Lang.Object
	{
		internal MotionEvent(long downTime, long eventTime, MotionEventActions action, int pointerCount)
		{
			DownTime = downTime;
			EventTime = eventTime;
			ActionMasked = action;
			PointerCount = pointerCount;
		}

		public MotionEventActions ActionMasked { get; }
		public long DownTime { get; }
		public long EventTime { get; }
		public int PointerCount { get; }
	}

	public class ViewConfiguration : Java.Lang.Object
	{
		public static int DoubleTapTimeout => 300;
	}

	public enum Keycode
	{
		Menu = 82
	}

	public class KeyEvent : Java.Lang.Object
	{
		internal KeyEvent()
		{
		}
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 128,
		Fullscreen = 1024
	}

	public enum WindowFeatures
	{
		NoTitle = 1
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	public class Display : Java.Lang.Object
	{
		public int Width => Resources.Instance.DisplayMetrics.WidthPixels;
		public int Height => Resources.Instance.DisplayMetrics.HeightPixels;
	}

	public class Window : Java.Lang.Object
	{
		internal readonly IBinder token = new Token();
		internal readonly IWindowManager manager = new Manager();

		internal Window(Activity activity)
		{
			DecorView = activity.content;
		}

		public View DecorView { get; }

		public void AddFlags(WindowManagerFlags flags)
		{
			Flags(flags, true);
		}

		public void ClearFlags(WindowManagerFlags flags)
		{
			Flags(flags, false);
		}

		/// <summary>
		/// Only prints what the flags would change and keeps no flag state, unlike Android, where
		/// the window holds its flags.
		/// </summary>
		void Flags(WindowManagerFlags flags, bool add)
		{
			if (flags.HasFlag(WindowManagerFlags.Fullscreen))
			{
				DeviceHost.Current.Print(add ? "[statusbar] hidden" : "[statusbar] shown");
			}
			if (flags.HasFlag(WindowManagerFlags.KeepScreenOn))
			{
				DeviceHost.Current.Print(add ? "[screenlock] disabled" : "[screenlock] enabled");
			}
		}

		sealed class Token : Java.Lang.Object, IBinder
		{
		}

		sealed class Manager : Java.Lang.Object, IWindowManager
		{
			public Display DefaultDisplay { get; } = new Display();
		}
	}
}

namespace Android.Views.InputMethods
{
	[Flags]
	public enum ShowFlags
	{
		Forced = 2
	}

	[Flags]
	public enum HideSoftInputFlags
	{
		None = 0,
		ImplicitOnly = 1
	}

	public class InputMethodManager : Java.Lang.Object
	{
		internal static readonly InputMethodManager Instance = new InputMethodManager();
		bool shown;

		/// <summary>
		/// Both flag arguments are ignored, and the stub just flips and prints a shown state.
		/// </summary>
		public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
		{
			shown = !shown;
			DeviceHost.Current.Print(shown ? "[keyboard] shown" : "[keyboard] hidden");
		}

		/// <summary>
		/// Ignores the window token and the flags, and always marks the keyboard hidden.
		/// </summary>
		public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
		{
			var was = shown;
			shown = false;
			DeviceHost.Current.Print("[keyboard] hidden");
			return was;
		}
	}
}

namespace Android.Graphics
{
	public enum Format
	{
	}
}
