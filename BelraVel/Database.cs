/*
 * Holds one lazily opened SQLite connection shared by all services: the first read of db opens the
 * database file, excludes it from backup and creates the seven model tables. ResetDatabase wipes
 * everything by closing the connection, deleting the file and reopening it empty.
 */
using System.IO;
using Newtonsoft.Json;
using SQLite;
using BelraVel.Models;
using BelraVel;
using static BelraVel.Services;

namespace BelraVel
{
    public static class Database
    {
        private static SQLite.SQLiteConnection _db;
		public static SQLite.SQLiteConnection db
        {
            get
            {
                if (_db == null)
                {
                    OpenDatabase ();
                }
                return _db;
            }
        }

        private static void OpenDatabase()
        {
            _db = new SQLite.SQLiteConnection (PathService.DatabaseFile, true);
            PathService.DisableBackupForFile (PathService.DatabaseFile);
            _db.CreateTable<User>();
            _db.CreateTable<Content>();
			_db.CreateTable<Models.File>();
			_db.CreateTable<SyncContent>();
			_db.CreateTable<SyncFile>();
			_db.CreateTable<FileDownload>();
			_db.CreateTable<Tracking>();
        }

		public static void ResetDatabase()
		{
			if (_db != null)
			{
				_db.Close ();
				_db.Dispose ();
				_db = null;
				// Does nothing when the connection was never opened, so the file is left in place
				// in that case.
				PathService.DeleteFile (PathService.DatabaseFile);
				OpenDatabase ();
			}
		}

    }
}
