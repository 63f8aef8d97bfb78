// Stand-in for Xamarin.Android's Android.Content (Context with the app's private storage under the
// device's data folder, SharedPreferences persisted as JSON, Intent, ContentProvider, UriMatcher),
// Android.Content.PM, Android.Content.Res, Android.Database and Android.Provider.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Host;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.InputMethods;

namespace Android.Content
{
	public enum FileCreationMode
	{
		Private = 0
	}

	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 1
	}

	public class Context : Java.Lang.Object
	{
		public const string InputMethodService = "input_method";
		public const string ConnectivityService = "connectivity";

		public Context()
		{
		}

		protected Context(IntPtr javaReference, JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		public Context ApplicationContext
		{
			get { return Application.Context; }
		}

		public virtual Resources Resources
		{
			get { return Resources.Instance; }
		}

		public virtual PackageManager PackageManager
		{
			get { return PackageManager.Instance; }
		}

		public virtual string PackageName
		{
			get { return DeviceHost.Current.Package.Name; }
		}

		public Java.IO.File FilesDir
		{
			get { return new Java.IO.File(Directory.CreateDirectory(DeviceHost.Current.DataPath("files")).FullName); }
		}

		public Stream OpenFileInput(string name)
		{
			return new FileStream(Path.Combine(FilesDir.AbsolutePath, name), FileMode.Open, FileAccess.Read);
		}

		public Stream OpenFileOutput(string name, FileCreationMode mode)
		{
			return new FileStream(Path.Combine(FilesDir.AbsolutePath, name), FileMode.Create, FileAccess.Write);
		}

		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
		{
			return SharedPreferences.Get(DeviceHost.Current.DataPath("shared_prefs", name + ".json"));
		}

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			switch (name)
			{
				case InputMethodService:
					return InputMethodManager.Instance;
				case ConnectivityService:
					return ConnectivityManager.Instance;
				default:
					return null;
			}
		}

		public void StartActivity(Type type)
		{
			StartActivity(new Intent(this, type));
		}

		public virtual void StartActivity(Intent intent)
		{
			DeviceHost.Current.StartActivity(this, intent, -1);
		}
	}

	public interface ISharedPreferences
	{
		string GetString(string key, string defValue);
		int GetInt(string key, int defValue);
		bool GetBoolean(string key, bool defValue);
		float GetFloat(string key, float defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		bool Commit();
	}

	sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		static readonly Dictionary<string, SharedPreferences> all = new Dictionary<string, SharedPreferences>();
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly string file;

		SharedPreferences(string file)
		{
			this.file = file;
			if (File.Exists(file))
			{
				foreach (var p in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
				{
					var v = p.Value;
					values[p.Name] = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? (object)v.GetDouble() : v.GetBoolean();
				}
			}
		}

		internal static SharedPreferences Get(string file)
		{
			lock (all)
			{
				if (!all.TryGetValue(file, out var p))
				{
					all[file] = p = new SharedPreferences(file);
				}
				return p;
			}
		}

		T Get<T>(string key, T defValue)
		{
			lock (values)
			{
				// Stored values are converted to the requested type here, so a string "5" read
				// with GetInt gives 5, and every stored number comes back from a double. Android
				// throws ClassCastException when the stored type differs from the one requested.
				return values.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defValue;
			}
		}

		public string GetString(string key, string defValue) => Get(key, defValue);
		public int GetInt(string key, int defValue) => Get(key, defValue);
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public float GetFloat(string key, float defValue) => Get(key, defValue);

		public ISharedPreferencesEditor Edit()
		{
			return new Editor { prefs = this };
		}

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			internal SharedPreferences prefs;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();

			ISharedPreferencesEditor Put(string key, object value)
			{
				changes[key] = value;
				return this;
			}

			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);

			public bool Commit()
			{
				lock (prefs.values)
				{
					foreach (var c in changes)
					{
						if (c.Value == null)
						{
							prefs.values.Remove(c.Key);
						}
						else
						{
							prefs.values[c.Key] = c.Value;
						}
					}
					Directory.CreateDirectory(Path.GetDirectoryName(prefs.file));
					File.WriteAllText(prefs.file, JsonSerializer.Serialize(prefs.values));
				}
				// Commit here either returns true or lets the write's exception through. Android's
				// Commit returns false when it cannot write the file.
				return true;
			}
		}
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraStream = "android.intent.extra.STREAM";

		internal readonly Type component;
		internal readonly string action;
		internal string type;
		internal Android.Net.Uri data;
		internal readonly Dictionary<string, object> extras = new Dictionary<string, object>();

		public Intent(Context packageContext, Type type)
		{
			component = type;
		}

		public Intent(string action)
		{
			this.action = action;
		}

		public Intent(string action, Android.Net.Uri uri)
		{
			this.action = action;
			data = uri;
		}

		Intent Extra(string name, object value)
		{
			extras[name] = value;
			return this;
		}

		public Intent PutExtra(string name, string value) => Extra(name, value);
		public Intent PutExtra(string name, string[] value) => Extra(name, value);
		public Intent PutExtra(string name, IParcelable value) => Extra(name, value);
		public Intent PutParcelableArrayListExtra(string name, IList<IParcelable> value) => Extra(name, value);

		public string GetStringExtra(string name)
		{
			return extras.TryGetValue(name, out var v) ? v as string : null;
		}

		public Intent SetType(string type)
		{
			this.type = type;
			data = null;
			return this;
		}

		public Intent SetDataAndType(Android.Net.Uri data, string type)
		{
			this.data = data;
			this.type = type;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags)
		{
			return this;
		}
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		public int Which { get; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ContentProviderAttribute : Attribute
	{
		public ContentProviderAttribute(string[] authorities)
		{
			Authorities = authorities;
		}

		public string[] Authorities { get; }
		public bool Exported { get; set; }
		public bool GrantUriPermissions { get; set; }
	}

	public sealed class ContentValues : Java.Lang.Object
	{
	}

	public abstract class ContentProvider : Java.Lang.Object
	{
		public abstract bool OnCreate();
		public abstract ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder);
		public abstract string GetType(Android.Net.Uri uri);
		public abstract Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values);
		public abstract int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs);
		public abstract int Update(Android.Net.Uri uri, ContentValues values, string selection, string[] selectionArgs);

		public virtual ParcelFileDescriptor OpenFile(Android.Net.Uri uri, string mode)
		{
			throw new FileNotFoundException("No files supported by provider at " + uri);
		}
	}

	public class UriMatcher : Java.Lang.Object
	{
		public const int NoMatch = -1;
		readonly int code;
		readonly List<Tuple<string, string[], int>> patterns = new List<Tuple<string, string[], int>>();

		public UriMatcher(int code)
		{
			this.code = code;
		}

		public void AddURI(string authority, string path, int code)
		{
			patterns.Add(Tuple.Create(authority, Segments(path), code));
		}

		public int Match(Android.Net.Uri uri)
		{
			var segments = Segments(uri.path);
			foreach (var p in patterns)
			{
				if (p.Item1 == uri.authority && p.Item2.Length == segments.Length
					&& p.Item2.Zip(segments, (a, b) => a == "*" || (a == "#" && b.All(char.IsDigit)) || a == b).All(x => x))
				{
					return p.Item3;
				}
			}
			// A URI that no pattern matches gives the constructor's code here. Android returns
			// that code only for a URI with neither authority nor path, and NoMatch for any other
			// unmatched URI.
			return code;
		}

		static string[] Segments(string path)
		{
			return (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
		}
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 128,
		ScreenSize = 1024
	}

	public enum PackageInfoFlags
	{
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; internal set; }
		public int VersionCode { get; internal set; }
	}

	public class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();

		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			var package = DeviceHost.Current.Package;
			if (packageName != package.Name)
			{
				// An unknown package throws InvalidOperationException with the name in its
				// message. Android throws PackageManager.NameNotFoundException.
				throw new InvalidOperationException("NameNotFoundException: " + packageName);
			}
			return new PackageInfo { VersionName = package.VersionName, VersionCode = package.VersionCode };
		}
	}
}

namespace Android.Content.Res
{
	public sealed class Configuration : Java.Lang.Object
	{
	}

	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources Instance = new Resources();

		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

		public class NotFoundException : Exception
		{
			public NotFoundException(string name)
				: base(name)
			{
			}
		}
	}
}

namespace Android.Database
{
	public interface ICursor
	{
		bool MoveToFirst();
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
	}

	public class MatrixCursor : Java.Lang.Object, ICursor
	{
		readonly string[] columns;
		readonly List<Java.Lang.Object[]> rows = new List<Java.Lang.Object[]>();
		int position = -1;

		public MatrixCursor(string[] columnNames)
		{
			columns = columnNames;
		}

		public void AddRow(Java.Lang.Object[] columnValues)
		{
			rows.Add(columnValues);
		}

		public bool MoveToFirst()
		{
			position = 0;
			return rows.Count > 0;
		}

		public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
		public string GetString(int columnIndex) => rows[position][columnIndex]?.ToString();
	}
}

namespace Android.Provider
{
	public static class OpenableColumns
	{
		public const string DisplayName = "_display_name";
		public const string Size = "_size";
	}
}
