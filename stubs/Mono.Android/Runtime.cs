// Stand-in for Xamarin.Android's Android.Runtime: handle ownership, [GeneratedEnum],
// [ResourceDesigner], and JNIEnv with a table that maps handles to objects, for exactly the calls
// the app makes (GetMethodID, NewArray, CallVoidMethod of KeyStore.load, CopyArray, DeleteLocalRef).
using System;
using System.Collections.Generic;
using Java.Security;

namespace Android.Runtime
{
	/// <summary>
	/// A JNIEnv handle is a counter key into one shared table of .NET objects.
	/// </summary>
	public enum JniHandleOwnership
	{
		DoNotTransfer = 0
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; }

		public bool IsApplication { get; set; }
	}

	public struct JValue
	{
		internal readonly IntPtr l;

		public JValue(IntPtr l)
		{
			this.l = l;
		}
	}

	public static class JNIEnv
	{
		static readonly Dictionary<IntPtr, object> refs = new Dictionary<IntPtr, object>();
		static long last;

		internal static IntPtr NewRef(object target)
		{
			lock (refs)
			{
				var handle = new IntPtr(++last);
				refs[handle] = target;
				return handle;
			}
		}

		static object Get(IntPtr handle)
		{
			lock (refs)
			{
				return refs.TryGetValue(handle, out var o) ? o : throw new ArgumentException("JNI: invalid handle 0x" + handle.ToString("x"));
			}
		}

		/// <summary>
		/// The id is a table entry holding the name plus the signature.
		/// </summary>
		public static IntPtr GetMethodID(IntPtr kls, string name, string signature)
		{
			Get(kls);
			return NewRef(name + signature);
		}

		public static IntPtr NewArray(char[] array)
		{
			return array == null ? IntPtr.Zero : NewRef((char[])array.Clone());
		}

		public static void CopyArray(IntPtr src, char[] dest)
		{
			((char[])Get(src)).CopyTo(dest, 0);
		}

		public static void DeleteLocalRef(IntPtr jobject)
		{
			lock (refs)
			{
				refs.Remove(jobject);
			}
		}

		public static void CallVoidMethod(IntPtr jobject, IntPtr jmethod, JValue[] parms)
		{
			var target = Get(jobject);
			var method = (string)Get(jmethod);
			if (target is KeyStore ks && method == "load(Ljava/io/InputStream;[C)V" && parms[0].l == IntPtr.Zero)
			{
				ks.Load(null, parms[1].l == IntPtr.Zero ? null : (char[])Get(parms[1].l));
				return;
			}
			// Any other call throws, where real JNI would invoke the Java method.
			throw new NotSupportedException("JNI: " + method + " on " + target.GetType().FullName);
		}
	}
}
