/*
 * Android application class that registers platform implementations of the shared service
 * interfaces in ServiceContainer at startup and listens to its own activity lifecycle events.
 * Whenever an activity is created, started or resumed, it is registered in the container under the
 * Activity type; the other callbacks do nothing.
 */
using System;
using Android.App;
using Android.Runtime;
using Android.OS;

namespace BelraVel.Droid
{
	//You can specify additional application information in this attribute
	[Application (Enabled = true,
		Debuggable=false, 
		Theme="@style/MyTheme", 
		Label="BelraVel",
		Icon="@mipmap/ic_launcher",
		HardwareAccelerated = true,
		AllowBackup = false,
		AllowClearUserData = false)]
	public class BelraVelApplication : Application, Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// JNI constructor the Android runtime uses to wrap the Java-side application object.
		/// </summary>
		public BelraVelApplication (IntPtr javaReference, JniHandleOwnership transfer)
			: base (javaReference, transfer)
		{
		}
	
		public override void OnCreate()
		{
		    base.OnCreate();

		    RegisterActivityLifecycleCallbacks(this);

		    // Android runs Application.OnCreate before any activity callback, so these services
		    // are registered before the first activity is created.
		    ServiceContainer.Register(typeof(IPathService), new DroidPathService());
		    ServiceContainer.Register(typeof(IGuiService), new DroidGuiService());
		    ServiceContainer.Register(typeof(IValueStorage), new DroidValueStorage());
		    // Gets the application context rather than an activity, so it is not tied to one
		    // activity's lifetime.
		    ServiceContainer.Register(typeof(ISecureValueStorage), new DroidSecureValueStorage(this.ApplicationContext));
		    ServiceContainer.Register(typeof(IDeviceService), new DroidDeviceService());
		    ServiceContainer.Register(typeof(IDownloadService), new DroidDownloadService());
		}

		public override void OnTerminate()
		{
		    base.OnTerminate();

		    UnregisterActivityLifecycleCallbacks(this);
		}

	    public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
	    {
	        ServiceContainer.Register<Activity>(activity);
	    }

	    public void OnActivityDestroyed(Activity activity)
	    {
	    }

	    public void OnActivityPaused(Activity activity)
	    {
	    }

	    public void OnActivityResumed(Activity activity)
	    {
	        // Also registering on start and resume means an activity coming back to the foreground
	        // is registered again, even though it was created earlier.
	        ServiceContainer.Register<Activity>(activity);
	    }

	    public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
	    {
	    }

	    public void OnActivityStarted(Activity activity)
	    {
	        ServiceContainer.Register<Activity>(activity);
	    }

	    public void OnActivityStopped(Activity activity)
	    {
	    }
	}
}
