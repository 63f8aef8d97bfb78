// Stand-in for Xamarin.Android's Android.OS (Build and display facts of the stand-in tablet, StatFs on
// the real disk, Looper of the host's UI thread, ParcelFileDescriptor), Android.Net (Uri, the device's
// network state), Android.Util, Android.Resource and Google Play services' Android.Gms.Common.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Host;
using Android.OS;

namespace Android
{
	/// <summary>
	/// Gives fixed device facts for a 1920 by 1200 tablet on API 28, disk figures from the host
	/// drive, and a network state read from the device host.
	/// </summary>
	public sealed class Resource
	{
		public sealed class String
		{
			public const int Cancel = 17039360;
		}
	}
}

namespace Android.OS
{
	public sealed class Bundle : Java.Lang.Object
	{
	}

	public interface IParcelable
	{
	}

	public interface IBinder
	{
	}

	public enum BuildVersionCodes
	{
		JellyBeanMr2 = 18,
		P = 28
	}

	public static class Build
	{
		public static string Hardware => "standin";
		public static string Manufacturer => "BelraVel";
		public static string Model => "Stand-in Tablet";
		public static string Device => "standin_tablet";

		public static class VERSION
		{
			public static string Release => "9";
			public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
		}
	}

	public class StatFs : Java.Lang.Object
	{
		/// <summary>
		/// A fixed block size, where Android reports the file system's own.
		/// </summary>
		const long Block = 4096;
		readonly DriveInfo drive;

		public StatFs(string path)
		{
			drive = new DriveInfo(path);
		}

		public long BlockSizeLong => Block;
		public long BlockCountLong => drive.TotalSize / Block;
		public long AvailableBlocksLong => drive.AvailableFreeSpace / Block;
		public int BlockSize => (int)BlockSizeLong;
		public int BlockCount => (int)BlockCountLong;
		public int AvailableBlocks => (int)AvailableBlocksLong;
	}

	public sealed class Looper : Java.Lang.Object
	{
		public static Looper MainLooper { get; } = new Looper();

		public static Looper MyLooper()
		{
			return DeviceHost.Current != null && DeviceHost.Current.IsUiThread ? MainLooper : null;
		}
	}

	public enum ParcelFileMode
	{
		ReadOnly = 268435456
	}

	public class ParcelFileDescriptor : Java.Lang.Object
	{
		internal string path;

		public static ParcelFileDescriptor Open(Java.IO.File file, ParcelFileMode mode)
		{
			if (!System.IO.File.Exists(file.AbsolutePath))
			{
				throw new FileNotFoundException(file.AbsolutePath);
			}
			return new ParcelFileDescriptor { path = file.AbsolutePath };
		}
	}
}

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object, IParcelable
	{
		internal string scheme, authority, path;

		public static Uri Parse(string uriString)
		{
			var m = Regex.Match(uriString, "^(?:([^:/?#]+):)?(?://([^/?#]*))?([^?#]*)");
			return new Uri { value = uriString, scheme = m.Groups[1].Value, authority = m.Groups[2].Value, path = m.Groups[3].Value };
		}

		public string LastPathSegment
		{
			get
			{
				var last = path.Split('/').LastOrDefault(p => p.Length > 0);
				return last == null ? null : System.Uri.UnescapeDataString(last);
			}
		}
	}

	public enum ConnectivityType
	{
		Mobile = 0,
		Wifi = 1,
		MobileDun = 4
	}

	public class NetworkInfo : Java.Lang.Object
	{
		/// <summary>
		/// Always true here, unlike Android, where a network can be present but not connected.
		/// </summary>
		public bool IsConnected => true;
		public ConnectivityType Type { get; internal set; }
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		internal static readonly ConnectivityManager Instance = new ConnectivityManager();

		public NetworkInfo ActiveNetworkInfo
		{
			get
			{
				var network = DeviceHost.Current.Network;
				return network == "offline" ? null : new NetworkInfo { Type = network == "wifi" ? ConnectivityType.Wifi : ConnectivityType.Mobile };
			}
		}
	}
}

namespace Android.Util
{
	public interface IAttributeSet
	{
	}

	public enum DisplayMetricsDensity
	{
		High = 240
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels => 1920;
		public int HeightPixels => 1200;
		public DisplayMetricsDensity DensityDpi => DisplayMetricsDensity.High;
		public float Density => 1.5f;
	}
}

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		public const int Success = 0;
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		public virtual int IsGooglePlayServicesAvailable(Context context)
		{
			// Always Success, unlike Google Play services, which reports the device's real state.
			return ConnectionResult.Success;
		}

		public virtual bool IsUserResolvableError(int errorCode)
		{
			return false;
		}
	}
}
