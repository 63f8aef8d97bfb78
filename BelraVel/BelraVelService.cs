/*
 * Decides what the app shows at launch and after login or logout. Without a stored user and auth
 * token it shows the login page; otherwise it shows the user's start content, or the settings
 * overlay when none can be shown. ShowStartContentAsync takes that content from the persisted
 * laststartcontent or from the startcontents list, asks the user when several exist, and saves the
 * choice on the User row. The service also downloads and unzips the system HTML files when they
 * are missing, and sends mail with the user's media files attached.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using BelraVel;
using BelraVel.Models;
using static BelraVel.Services;
using SQLite;

namespace BelraVel
{
    public class BelraVelService
    {
        private static BelraVelService instance = new BelraVelService();

        public static BelraVelService DefaultService
		{
			get
			{
				return instance;
			}
		}

        /// <summary>
        /// Callers cannot await this method, so the login, start content or settings view appears
        /// after it has already returned to them.
        /// </summary>
        public async void MainStart()
        {
            // clear viewstack
            GuiService.ClearViewStack ();
            // Both a stored user and a non-empty auth token are needed; a user row whose token is
            // gone still lands on the login page.
            if (UserService.DefaultService.CurrentUser == null || string.IsNullOrEmpty(UserService.DefaultService.CurrentUserAuthToken))
            {
                // show login
                DefaultService.ShowLogin();
            }
            else
            {
				// try to show start content
                var ok = await ShowStartContentAsync ();
                // False when no start content is chosen or ShowContentId could not show it, so the
                // user lands in settings to choose one.
                if (!ok)
                {
					// else show settings
					DefaultService.ShowSettings();
                }
            }
        }

        public async Task<bool> ShowStartContentAsync()
        {
            bool ok = false;
            // check last start content
			if (!string.IsNullOrEmpty (UserService.DefaultService.CurrentUser.laststartcontent))
			{
                // A remembered start content that no longer matches a non-beta Content row of this
                // user is cleared and saved, so the branch below falls through to the
                // startcontents list instead of trying a missing id.
                var content = Database.db.Table<Content> ().SingleOrDefault (p => p.userid == UserService.DefaultService.CurrentUser.id && p.beta == false && p.id == UserService.DefaultService.CurrentUser.laststartcontent);
				if (content == null)
				{
					UserService.DefaultService.CurrentUser.laststartcontent = null;
                    Database.db.BeginTransaction();
                    Database.db.Update (UserService.DefaultService.CurrentUser);
                    Database.db.Commit ();
				}
			}
            // show last start content, if exists, or
            // show dialog to select start content, if more than one is defined
            // and show last selected content
			if (!string.IsNullOrEmpty (UserService.DefaultService.CurrentUser.laststartcontent))
			{
                ok = ContentService.DefaultService.ShowContentId(UserService.DefaultService.CurrentUser.laststartcontent, null, true, true);
			}
			else
			{
				if (!string.IsNullOrEmpty (UserService.DefaultService.CurrentUser.startcontents))
				{
					// startcontents holds a JSON array of content ids, as written by
					// UserService.UpdateUserFromSettings.
					var startcontents = JsonConvert.DeserializeObject<List<string>> (UserService.DefaultService.CurrentUser.startcontents);
					if (startcontents.Count () > 0)
					{
						var index = 0;
						// With several ids, only those that still exist as non-beta content of
						// this user are offered; a single id is stored below without this check.
						if (startcontents.Count () > 1)
						{
							// get available contents
							var contents = new Dictionary<string, string> ();
							foreach (var sc in startcontents)
							{
                                var entry = Database.db.Table<Content> ().SingleOrDefault (p => p.userid == UserService.DefaultService.CurrentUser.id && p.beta == false && p.id == sc);
								if (entry != null)
								{
									contents.Add (sc, entry.name);
								}
							}
							// Keys and Values of one dictionary enumerate in the same order, so
							// the index picked from the names maps back to its id; e.g. ids [a, b,
							// c] where only a and c exist show two names, and picking 1 stores c.
							if (contents.Count () > 1)
							{
								// show dialog to select start content
								index = await GuiService.ShowSelectionAsync (AppStrings.SELECT_STARTCONTENT, contents.Values.ToArray (),  false);
							}
							else
							{
								// there is only one content available
								index = 0;
							}
							// An index outside the list, including 0 when none of the ids exist,
							// stores null, so no content is shown and ok stays false.
							if (index < contents.Count())
							{
								UserService.DefaultService.CurrentUser.laststartcontent = contents.Keys.ToArray ()[index];
							}
							else
							{
								UserService.DefaultService.CurrentUser.laststartcontent = null;
							}
						}
						else
						{
							UserService.DefaultService.CurrentUser.laststartcontent = startcontents[0];
						}
                        // The choice, or null, is saved even if showing it fails, so a stored id
                        // is reused on the next start through the first branch.
                        Database.db.BeginTransaction();
                        Database.db.Update (UserService.DefaultService.CurrentUser);
                        Database.db.Commit ();
						if (!string.IsNullOrEmpty (UserService.DefaultService.CurrentUser.laststartcontent))
						{
                            ok = ContentService.DefaultService.ShowContentId(UserService.DefaultService.CurrentUser.laststartcontent, null, true, true);
						}
					}
				}
			}
            return ok;
        }


        /// <summary>
        /// finished is called once on every path: true when the files were already present or were
        /// downloaded and unzipped, false after the failure message; progress only goes to the
        /// download.
        /// </summary>
        public async void CheckAndUpdateSystemFilesAsync(Action<double> progress, Action<bool> finished)
        {
            // check whether system files exist
			PathService.CreateFolder (PathService.SystemFolder);
			// Downloads when the login folder is missing under SystemFolder or no systemhtml value
			// is stored; nothing in this method sets that value.
			if (!PathService.FolderExists (PathService.Combine (PathService.SystemFolder, "login")) ||
				string.IsNullOrEmpty(ValueStorageService.DefaultService.SystemHtml))
			{
				var ok = await SyncService.DefaultService.DownloadSystemFilesAsync (progress);
				if (ok)
				{
					ok = await SyncService.DefaultService.UnzipAsync (null, PathService.Combine(PathService.RootFolder, "system-html.zip"), PathService.SystemFolder, true, true);
					if (ok)
					{
						finished (true);
						return;
					}
				}
				await GuiService.ShowMessageAsync (AppStrings.FAILURE, AppStrings.ERROR_CONNECTING_BELRAVEL_CLOUD_RESTART, AppStrings.OK);
				finished (false);
			}
			else
			{
				finished (true);
			}
        }

		public void ShowLogin()
		{
			GuiService.ShowHtmlFile (PathService.SystemFolder, "login/index.html", new ViewerSetting(){ Name = "login", AsRoot = true });
		}

		public void ShowSettings()
		{
			// Skips opening while any system HTML view is visible, so repeated calls do not open a
			// second settings overlay.
			if (!GuiService.IsVisibleSystemHtml ())
			{
				GuiService.ShowHtmlFile (PathService.SystemFolder, "settings/index.html", new ViewerSetting (){ Name = "settings", SystemHtml = true, Overlay = true, Recycle = true, AutoRefresh = true });
			}
		}

		public bool HideSettings(bool force = false)
		{
            return GuiService.HideOverlay ("settings", force);
		}


        public async Task<bool> SendMail(string to, string subject, string body = "", bool isHtml = false, JContainer attachmentsJson = null)
        {
            var attachments = new Dictionary<string, string>();
            var basepath = UserService.DefaultService.CurrentUserMediaFolder;
            var userId = UserService.DefaultService.CurrentUser.id;
            // A null attachment list counts as empty. Each entry is a media file name of the
            // current user; the file is keyed by name plus extension and added only when it exists
            // in the media folder, so unknown or missing files are dropped without error.
            foreach (var attachment in attachmentsJson ?? new JArray())
            {
                var entry = Database.db.Table<Models.File> ().SingleOrDefault (p => p.userid == userId && p.type == (int)BelraVel_File.Media && p.name == attachment.Value<string>());
                if (entry != null)
                {
                    var name = entry.name + entry.ext;
                    var file = PathService.Combine(basepath, name);
                    if (PathService.FileExists(file))
                    {
                        attachments.Add(name, file);
                    }
                }
            }
            return await GuiService.SendMail(to, subject, body, isHtml, attachments, PathService.RootFolder);
        }

    }
}
