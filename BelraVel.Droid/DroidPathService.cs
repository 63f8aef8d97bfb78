using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;

namespace BelraVel.Droid
{
	/// <summary>
	/// Files and folders under the app's private files folder (Context.FilesDir).
	/// </summary>
	public class DroidPathService : IPathService
	{
		public string RootFolder
		{
			get
			{
				return Application.Context.FilesDir.AbsolutePath;
			}
		}

		public string DatabaseFile
		{
			get
			{
				return Combine(RootFolder, "belravel.db3");
			}
		}

		/// <summary>
		/// SyncService renames it to system-html-old while a new system HTML is unpacked.
		/// </summary>
		public string SystemFolder
		{
			get
			{
				return Combine(RootFolder, "system-html");
			}
		}

		public void CreateFolder(string folder)
		{
			Directory.CreateDirectory(folder);
		}

		/// <summary>
		/// Without recursive only an empty folder is removed.
		/// </summary>
		public void DeleteFolder(string folder, bool recursive = false)
		{
			if (Directory.Exists(folder) && (recursive || !Directory.EnumerateFileSystemEntries(folder).Any()))
			{
				Directory.Delete(folder, recursive);
			}
		}

		public bool FolderExists(string folder)
		{
			return Directory.Exists(folder);
		}

		public void DeleteFile(string file)
		{
			if (File.Exists(file))
			{
				File.Delete(file);
			}
		}

		public bool FileExists(string file)
		{
			return File.Exists(file);
		}

		public void CopyFile(string srcFile, string dstFile)
		{
			File.Copy(srcFile, dstFile, true);
		}

		public void MoveFile(string srcFile, string dstFile)
		{
			File.Move(srcFile, dstFile, true);
		}

		/// <summary>
		/// Keeps the sub-folders; files already in dstFolder are overwritten.
		/// </summary>
		public void CopyAllFilesInDirectory(string srcFolder, string dstFolder)
		{
			foreach (var file in Directory.GetFiles(srcFolder, "*", SearchOption.AllDirectories))
			{
				var dstFile = Path.Combine(dstFolder, Path.GetRelativePath(srcFolder, file));
				Directory.CreateDirectory(Path.GetDirectoryName(dstFile));
				File.Copy(file, dstFile, true);
			}
		}

		/// <summary>
		/// Like CopyAllFilesInDirectory, but moves the files and removes srcFolder afterwards.
		/// </summary>
		public void MoveAllFilesInDirectory(string srcFolder, string dstFolder)
		{
			foreach (var file in Directory.GetFiles(srcFolder, "*", SearchOption.AllDirectories))
			{
				var dstFile = Path.Combine(dstFolder, Path.GetRelativePath(srcFolder, file));
				Directory.CreateDirectory(Path.GetDirectoryName(dstFile));
				File.Move(file, dstFile, true);
			}
			Directory.Delete(srcFolder, true);
		}

		/// <summary>
		/// Nothing to do on Android: the application sets AllowBackup = false.
		/// </summary>
		public void DisableBackupForFile(string file)
		{
		}

		public void RenameFolder(string oldName, string newName)
		{
			Directory.Move(oldName, newName);
		}

		public string Combine(string path1, string path2)
		{
			return Path.Combine(path1, path2);
		}

		public string Combine(string path1, string path2, string path3)
		{
			return Path.Combine(path1, path2, path3);
		}

		public string Combine(string path1, string path2, string path3, string path4)
		{
			return Path.Combine(path1, path2, path3, path4);
		}

		public Stream GetFileStream(string file, FileMode mode, FileAccess access)
		{
			return new FileStream(file, mode, (System.IO.FileAccess)access);
		}

		public string ReadAllText(string file)
		{
			return File.ReadAllText(file);
		}

		public void WriteAllText(string file, string contents)
		{
			File.WriteAllText(file, contents);
		}

		public long FileLength(string file)
		{
			return new FileInfo(file).Length;
		}

		public string FileExt(string file)
		{
			return Path.GetExtension(file);
		}

		/// <summary>
		/// The names of the entries, not their paths.
		/// </summary>
		public List<string> GetFilesAndDirectories(string path)
		{
			return Directory.EnumerateFileSystemEntries(path).Select(Path.GetFileName).ToList();
		}

		public long GetFolderSize(string path)
		{
			return Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(p => new FileInfo(p).Length);
		}

		public string GetDirectoryName(string path)
		{
			return Path.GetDirectoryName(path);
		}
	}
}
