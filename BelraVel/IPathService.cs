/*
 * Declares the file-system layer built around a root folder, a system folder and a database file.
 * It covers creating and deleting folders, copying, moving and deleting files, text and stream
 * I/O, joining paths and measuring sizes.
 */
using System.Collections.Generic;
using System.IO;
using SQLite;

namespace BelraVel
{
    public interface IPathService
    {
        string DatabaseFile { get; }
        string RootFolder { get; }
        string SystemFolder { get; }

        void CreateFolder(string folder);
        void DeleteFolder(string folder, bool recursive = false);
        bool FolderExists(string folder);
        void DeleteFile(string file);
        bool FileExists(string file);
        void CopyFile(string srcFile, string dstFile);
        void CopyAllFilesInDirectory(string srcFolder, string dstFolder);
        void MoveFile(string srcFile, string dstFile);
        void DisableBackupForFile(string file);
        void MoveAllFilesInDirectory(string srcFolder, string dstFolder);
        void RenameFolder(string oldName, string newName);
        string Combine(string path1, string path2);
        string Combine(string path1, string path2, string path3);
        string Combine(string path1, string path2, string path3, string path4);
        /// <summary>
        /// FileAccess here resolves to BelraVel.FileAccess, not System.IO.FileAccess, because
        /// members of the enclosing namespace take precedence over using directives; FileMode still
        /// comes from System.IO.
        /// </summary>
        Stream GetFileStream(string file, FileMode mode, FileAccess access);
        string ReadAllText(string file);
        void WriteAllText(string file, string contents);
        long FileLength(string file);
        string FileExt(string file);
        List<string> GetFilesAndDirectories(string path);
        long GetFolderSize(string path);
        string GetDirectoryName(string path);
    }
}
