/*
 * Lets other apps read files listed in the static TempDict through a private content provider,
 * using URIs granted with permission flags. A caller adds an entry under a key and builds a URI
 * whose last path segment is that key. Query then reports the display name and size, and OpenFile
 * returns a read-only descriptor. Insert, Update and Delete change nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Uri = Android.Net.Uri;

namespace BelraVel.Droid
{
	/// <summary>
	/// Not exported, so other apps can reach it only through URIs granted to them via
	/// GrantUriPermissions.
	/// </summary>
	[ContentProvider(new[] { AUTHORITY}, Exported = false, GrantUriPermissions = true)]
	public class CachedFileProvider : ContentProvider
	{
		private const int FILES = 1;

		public override bool OnCreate()
		{
			uriMatcher = new UriMatcher(UriMatcher.NoMatch);
			//for all files
			uriMatcher.AddURI(AUTHORITY, "*", FILES);
			return true;
		}

		public override ParcelFileDescriptor OpenFile(Uri uri, string mode)
		{
			if (uriMatcher.Match(uri) == FILES)
			{
				// An unknown key gives null. A known key whose file no longer exists throws
				// FileNotFoundException instead.
				if (TempDict.ContainsKey(uri.LastPathSegment))
				{
					var file = TempDict[uri.LastPathSegment].Item1;
					if (!System.IO.File.Exists(file))
						throw new FileNotFoundException();
					
					Java.IO.File jFile = new Java.IO.File(file);
					// Marks the file readable by everyone (ownerOnly false) before handing out a
					// read-only descriptor.
					jFile.SetReadable(true, false);
					return ParcelFileDescriptor.Open(jFile, ParcelFileMode.ReadOnly);

				}
				return null;
			}
			return null;
		}

		public override int Update(Uri uri, ContentValues values, string selection, string[] selectionArgs)
		{
			return 0;
		}

		public override int Delete(Uri uri, string selection, string[] selectionArgs)
		{
			return 0;
		}

		public override Uri Insert(Uri uri, ContentValues values)
		{
			return null;
		}

		public override string GetType(Uri uri)
		{
			return "application/octet-stream";

		}

		public override ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			if (uriMatcher.Match(uri) == FILES)
			{
				if (TempDict.ContainsKey(uri.LastPathSegment))
				{
					var displayName = TempDict[uri.LastPathSegment].Item2;
					var file = TempDict[uri.LastPathSegment].Item1;

					if (!System.IO.File.Exists(file))
						return null;
					// Columns follow the caller's projection, which must not be null because its
					// length sizes the row. Only DisplayName and Size get values; any other
					// requested column stays null in the single row.
					MatrixCursor mc = new MatrixCursor(projection);

					Java.Lang.Object[] values = new Java.Lang.Object[projection.Length];

					for (int k = 0; k < projection.Length; k++)
					{
						switch (projection[k])
						{
							case OpenableColumns.DisplayName:
									values[k] = displayName;
									break;
							case OpenableColumns.Size:
								values[k] = new FileInfo(file).Length;
								break;				 
						}

					}
					mc.AddRow(values);
					return mc;
				}
				return null;
			}
			return null;
		}

		private UriMatcher uriMatcher;
		public const string AUTHORITY = "com.belravel.fileProvider";

		// Maps the URI key to a pair: Item1 is the file path that is opened and measured, and
		// Item2 is the display name reported by Query.
		public static Dictionary<string, Tuple<string, string>> TempDict = new System.Collections.Generic.Dictionary<string, Tuple<string, string>>();
	}
}
