// Part of the stand-in device host (not Android API): the installed app package as Android would
// read it, i.e. the manifest and the resources that lie beside the app assembly (Properties/ and
// Resources/), with the ids of the app's Resource class; it inflates the layouts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Views;

namespace Android.Host
{
	/// <summary>
	/// Reads the app package that sits beside the app assembly: the name and versions from
	/// Properties/AndroidManifest.xml, a map from each int constant in the nested types of the
	/// resource designer class to its kind and name, and the strings in
	/// Resources/values/strings.xml. NameOf, GetString and Inflate all resolve ids through that
	/// map. Inflate builds views from Resources/layout/&lt;name&gt;.axml and gives each view only
	/// an id, a visibility, and a width and height, reading no other attributes.
	/// </summary>
	internal sealed class Package
	{
		static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
		internal readonly string Name, VersionName;
		internal readonly int VersionCode;
		readonly Assembly app;
		readonly string dir;
		readonly Dictionary<int, Tuple<string, string>> names = new Dictionary<int, Tuple<string, string>>();
		readonly Dictionary<string, string> strings;

		internal Package(Assembly app)
		{
			this.app = app;
			dir = Path.GetDirectoryName(app.Location);
			var manifest = XDocument.Load(Path.Combine(dir, "Properties", "AndroidManifest.xml")).Root;
			Name = (string)manifest.Attribute("package");
			VersionName = (string)manifest.Attribute(A + "versionName");
			VersionCode = (int?)manifest.Attribute(A + "versionCode") ?? 0;
			var designer = app.GetCustomAttribute<ResourceDesignerAttribute>();
			foreach (var kind in app.GetType(designer.FullName, true).GetNestedTypes())
			{
				foreach (var f in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral && f.FieldType == typeof(int)))
				{
					names[(int)f.GetRawConstantValue()] = Tuple.Create(kind.Name, f.Name);
				}
			}
			var values = Path.Combine(dir, "Resources", "values", "strings.xml");
			strings = File.Exists(values) ? XDocument.Load(values).Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value) : new Dictionary<string, string>();
		}

		/// <summary>The name of a resource id of the given kind (Layout, Id, String, Animation...).</summary>
		internal string NameOf(int id, string kind)
		{
			return names.TryGetValue(id, out var n) && n.Item1 == kind ? n.Item2 : throw new Resources.NotFoundException(string.Format("Resource ID #0x{0:x} ({1})", id, kind));
		}

		internal string GetString(int id)
		{
			if (id == Android.Resource.String.Cancel)
			{
				return "Cancel";
			}
			return strings.TryGetValue(NameOf(id, "String"), out var s) ? s : throw new Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
		}

		internal View Inflate(Context context, int layout, ViewGroup root)
		{
			var name = NameOf(layout, "Layout");
			var file = Path.Combine(dir, "Resources", "layout", name + ".axml");
			if (!File.Exists(file))
			{
				throw new Resources.NotFoundException("layout/" + name);
			}
			var xml = XDocument.Load(file).Root;
			if (xml.Name.LocalName == "merge")
			{
				foreach (var e in xml.Elements())
				{
					root.AddView(Create(context, e));
				}
				return root;
			}
			var view = Create(context, xml);
			if (root == null)
			{
				return view;
			}
			root.AddView(view);
			return root;
		}

		View Create(Context context, XElement e)
		{
			var tag = e.Name.LocalName;
			var android = typeof(View).Assembly;
			var type = tag.Contains('.') ? app.GetType(tag) : android.GetType("Android.Widget." + tag) ?? android.GetType("Android.Webkit." + tag) ?? android.GetType("Android.Views." + tag);
			if (type == null || !typeof(View).IsAssignableFrom(type))
			{
				throw new InvalidOperationException("InflateException: Error inflating class " + tag);
			}
			var view = (View)Activator.CreateInstance(type, context);
			var id = (string)e.Attribute(A + "id");
			if (id != null)
			{
				var idName = id.Substring(id.IndexOf('/') + 1);
				view.id = names.FirstOrDefault(p => p.Value.Item1 == "Id" && p.Value.Item2 == idName).Key;
				if (view.id == 0)
				{
					throw new Resources.NotFoundException("id/" + idName);
				}
			}
			var visibility = (string)e.Attribute(A + "visibility");
			view.Visibility = visibility == "invisible" ? ViewStates.Invisible : visibility == "gone" ? ViewStates.Gone : ViewStates.Visible;
			view.LayoutParameters = new ViewGroup.LayoutParams(Size((string)e.Attribute(A + "layout_width")), Size((string)e.Attribute(A + "layout_height")));
			foreach (var child in e.Elements())
			{
				((ViewGroup)view).AddView(Create(context, child));
			}
			return view;
		}

		static int Size(string size)
		{
			return size == "match_parent" || size == "fill_parent" ? -1 : size == "wrap_content" || size == null ? -2 : int.Parse(new string(size.TakeWhile(char.IsDigit).ToArray()));
		}

		/// <summary>The id's name for the screen listing.</summary>
		internal string IdName(int id)
		{
			return names.TryGetValue(id, out var n) ? n.Item2 : id.ToString();
		}
	}
}
