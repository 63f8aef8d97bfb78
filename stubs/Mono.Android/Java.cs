// Stand-in for Xamarin.Android's Java.Lang, Java.IO, Java.Util and Java.Interop: the Java objects the
// app holds (handles kept in JNIEnv's table), java.io.File, the default Locale and [Export].
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Java.Lang
{
	/// <summary>
	/// Plain .NET objects stand for the Java ones, and Handle adds a JNIEnv table entry on first
	/// read.
	/// </summary>
	public class Object
	{
		internal object value;
		IntPtr handle;

		public Object()
		{
		}

		/// <summary>
		/// Ignores both arguments, unlike Xamarin.Android, which binds the object to the given Java
		/// reference.
		/// </summary>
		public Object(IntPtr handle, JniHandleOwnership transfer)
		{
		}

		public IntPtr Handle
		{
			get
			{
				lock (this)
				{
					return handle == IntPtr.Zero ? handle = JNIEnv.NewRef(this) : handle;
				}
			}
		}

		public Class Class
		{
			get { return Class.Of(GetType()); }
		}

		public override string ToString()
		{
			return value != null ? value.ToString() : GetType().FullName + "@" + Handle.ToString("x");
		}

		public static implicit operator Object(string value)
		{
			return value == null ? null : new String(value);
		}

		public static implicit operator Object(long value)
		{
			return new Object { value = value };
		}
	}

	public sealed class String : Object
	{
		public String(string value)
		{
			this.value = value;
		}
	}

	public sealed class Class : Object
	{
		static readonly Dictionary<Type, Class> classes = new Dictionary<Type, Class>();

		internal static Class Of(Type type)
		{
			lock (classes)
			{
				if (!classes.TryGetValue(type, out var c))
				{
					classes[type] = c = new Class();
				}
				return c;
			}
		}
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		readonly string path;

		public File(string pathname)
		{
			path = pathname;
		}

		public string AbsolutePath
		{
			get { return System.IO.Path.GetFullPath(path); }
		}

		public bool SetReadable(bool readable, bool ownerOnly)
		{
			if (OperatingSystem.IsWindows())
			{
				return true;
			}
			try
			{
				var bits = ownerOnly ? System.IO.UnixFileMode.UserRead : System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.GroupRead | System.IO.UnixFileMode.OtherRead;
				var mode = System.IO.File.GetUnixFileMode(path);
				System.IO.File.SetUnixFileMode(path, readable ? mode | bits : mode & ~bits);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}

namespace Java.Util
{
	public sealed class Locale : Java.Lang.Object
	{
		/// <summary>
		/// Fixed at en_US, whereas Java takes it from the system.
		/// </summary>
		public static Locale Default { get; } = new Locale { value = "en_US" };
	}
}

namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
