// Stand-in for Xamarin.Android's Android.App: Application, Activity with its lifecycle (driven by the
// device host), the [Application]/[Activity] attributes and AlertDialog (shown through the host).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public bool Enabled { get; set; }
		public bool Debuggable { get; set; }
		public string Theme { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public bool HardwareAccelerated { get; set; }
		public bool AllowBackup { get; set; }
		public bool AllowClearUserData { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1
	}

	public class Application : Context
	{
		internal readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

		protected Application(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		public static Context Context { get; internal set; }

		public virtual void OnCreate()
		{
		}

		public virtual void OnTerminate()
		{
		}

		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
		{
			callbacks.Add(callback);
		}

		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
		{
			callbacks.Remove(callback);
		}

		public interface IActivityLifecycleCallbacks
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityDestroyed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityStarted(Activity activity);
			void OnActivityStopped(Activity activity);
		}
	}

	public class Activity : Context
	{
		internal readonly FrameLayout content;
		internal int state;
		internal Activity caller;
		internal int requestCode = -1;
		Window window;

		public Activity()
		{
			content = new FrameLayout(this) { owner = this };
		}

		public virtual Intent Intent { get; set; }

		public Application Application
		{
			get { return (Application)Application.Context; }
		}

		public Window Window
		{
			get { return window ?? (window = new Window(this)); }
		}

		public virtual IWindowManager WindowManager
		{
			get { return Window.manager; }
		}

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
			Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
		}

		protected virtual void OnStart()
		{
			Dispatch(c => c.OnActivityStarted(this));
		}

		protected virtual void OnResume()
		{
			Dispatch(c => c.OnActivityResumed(this));
		}

		protected virtual void OnPause()
		{
			Dispatch(c => c.OnActivityPaused(this));
		}

		protected virtual void OnStop()
		{
			Dispatch(c => c.OnActivityStopped(this));
		}

		protected virtual void OnDestroy()
		{
			Dispatch(c => c.OnActivityDestroyed(this));
		}

		protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
		}

		public virtual void OnBackPressed()
		{
			Finish();
		}

		public virtual bool OnKeyUp([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			return false;
		}

		public virtual void OnConfigurationChanged(Configuration newConfig)
		{
		}

		public virtual void Finish()
		{
			DeviceHost.Current.Finish(this);
		}

		public void RunOnUiThread(Action action)
		{
			DeviceHost.Current.RunOnUiThread(action);
		}

		public virtual void SetContentView(int layoutResID)
		{
			content.RemoveAllViews();
			View.Inflate(this, layoutResID, content);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return content.FindViewById<T>(id);
		}

		public bool RequestWindowFeature(WindowFeatures featureId)
		{
			// Always true in this stub, whatever the feature. Android returns false for a feature
			// it does not support and throws if content was already added.
			return true;
		}

		public virtual void StartActivityForResult(Intent intent, int requestCode)
		{
			DeviceHost.Current.StartActivity(this, intent, requestCode);
		}

		/// <summary>The host moves the activity to a state: 3 resumed, 2 started, 1 created (stopped), 0 destroyed.</summary>
		internal void MoveTo(int target)
		{
			while (state < target)
			{
				state++;
				if (state == 1)
				{
					// OnCreate always gets a null bundle in this stub. Android passes the state
					// saved by OnSaveInstanceState when it recreates an activity.
					OnCreate(null);
				}
				else if (state == 2)
				{
					OnStart();
				}
				else
				{
					OnResume();
				}
			}
			while (state > target)
			{
				if (state == 3)
				{
					OnPause();
				}
				else if (state == 2)
				{
					OnStop();
				}
				else
				{
					OnDestroy();
				}
				state--;
			}
		}

		internal void Deliver(int code, Result result, Intent data)
		{
			OnActivityResult(code, result, data);
		}

		void Dispatch(Action<Application.IActivityLifecycleCallbacks> call)
		{
			foreach (var c in ((Application)Application.Context).callbacks.ToList())
			{
				call(c);
			}
		}
	}

	public class AlertDialog : Java.Lang.Object
	{
		internal string title, message;
		internal bool cancelable = true;
		internal Activity owner;
		internal string[] items;
		internal EventHandler<DialogClickEventArgs> itemsHandler;
		internal Tuple<string, EventHandler<DialogClickEventArgs>> negative, positive;

		AlertDialog()
		{
		}

		/// <summary>What the user can tap, numbered in this order: the items, then the negative and the positive button.</summary>
		internal List<Tuple<string, int, EventHandler<DialogClickEventArgs>>> Choices()
		{
			var choices = (items ?? new string[0]).Select((p, i) => Tuple.Create(p, i, itemsHandler)).ToList();
			if (negative != null)
			{
				choices.Add(Tuple.Create(negative.Item1, -2, negative.Item2));
			}
			if (positive != null)
			{
				choices.Add(Tuple.Create(positive.Item1, -1, positive.Item2));
			}
			return choices;
		}

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog dialog = new AlertDialog();

			/// <summary>
			/// The context is ignored here, and the host attaches the dialog to the activity in
			/// front when it is shown. Android takes the dialog's owner and theme from this
			/// context.
			/// </summary>
			public Builder(Context context)
			{
			}

			public Builder SetTitle(string title)
			{
				dialog.title = title;
				return this;
			}

			public Builder SetMessage(string message)
			{
				dialog.message = message;
				return this;
			}

			public Builder SetCancelable(bool cancelable)
			{
				dialog.cancelable = cancelable;
				return this;
			}

			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.items = items;
				dialog.itemsHandler = handler;
				return this;
			}

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.negative = Tuple.Create(text, handler);
				return this;
			}

			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetNegativeButton(DeviceHost.Current.Package.GetString(textId), handler);
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				dialog.positive = Tuple.Create(text, handler);
				return this;
			}

			public AlertDialog Show()
			{
				DeviceHost.Current.ShowDialog(dialog);
				return dialog;
			}
		}
	}
}
