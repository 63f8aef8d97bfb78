/*
 * Keeps track of the signed-in user. The current user's id lives in secure storage under
 * currentuser, and the User row, auth token and per-user folder paths are loaded on first read and
 * cached in fields. LoginAsync stores the new id and tokens, resets the user and token caches,
 * creates or updates the User row and restarts the UI through BelraVelService.MainStart.
 * LogoutAsync removes every user's tokens and folders, resets the database and clears all caches
 * before restarting. InitValues packs user and device data into a JSON.parse expression for the
 * HTML views.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using SQLite;
using BelraVel.Models;
using BelraVel;
using static BelraVel.Services;

namespace BelraVel
{
    public class UserService
    {
        private static UserService instance = new UserService();

        ISecureValueStorage secureValueStorage;
        User _user;
        string _token = "";
        string _contentfolder = "";
        string _mediafolder = "";
        string _downloadfolder = "";

        private UserService()
        {
            secureValueStorage = ServiceContainer.Resolve<ISecureValueStorage>();
        }

        public static UserService DefaultService
        {
            get
            {
                return instance;
            }
        }

		/// <summary>
		/// Ids of every User row; LogoutAsync reads them before ResetDatabase because the reset
		/// empties the table.
		/// </summary>
		private List<string> Users
		{
			get
			{
                return Database.db.Table<User>().ToList().Select(p => p.id).ToList();
			}
		}

        public User CurrentUser
        {
            get
            {
                // A null result is not cached, so each read retries until a stored id matches a
                // User row.
                if (_user == null)
                {
                    var currentuser = secureValueStorage.GetString("currentuser");
                    if (!string.IsNullOrEmpty(currentuser))
                    {
                        _user = Database.db.Table<User>().FirstOrDefault(p => p.id == currentuser);
                    }
                }
                return _user;
            }
        }

        public string CurrentUserAuthToken
        {
            get
            {
                // Only a non-empty token is cached; with no user the empty string is returned.
                if (string.IsNullOrEmpty(_token) && CurrentUser != null)
                {
                    _token = secureValueStorage.GetString(string.Format("{0}_auth_token", CurrentUser.id));
                }
                return _token;
            }
        }

        public string CurrentUserContentFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_contentfolder) && CurrentUser != null)
                {
                    // Paths are RootFolder/<user id>/contents, mediafiles and downloads; they stay
                    // empty while no user is set.
                    _contentfolder = PathService.Combine (PathService.RootFolder, CurrentUser.id, "contents");
                }
                return _contentfolder;
            }
        }

        public string CurrentUserMediaFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_mediafolder) && CurrentUser != null)
                {
                    _mediafolder = PathService.Combine (PathService.RootFolder, CurrentUser.id, "mediafiles");
                }
                return _mediafolder;
            }
        }

        public string CurrentUserDownloadFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_downloadfolder) && CurrentUser != null)
                {
                    _downloadfolder = PathService.Combine (PathService.RootFolder, CurrentUser.id, "downloads");
                }
                return _downloadfolder;
            }
        }

        public async Task<bool> LoginAsync(string repappname, string username, string password)
        {
            // A null result means the login failed and nothing is stored.
            var res = await ApiService.DefaultService.LoginAndRegisterDeviceAsync(repappname, username, password);
            if (res != null)
            {
                secureValueStorage.SetString("currentuser", res.UserId);
                // Drops the cached user and token so the getters reload them for the new id
                // instead of returning a previous user's.
                _user = null;
                _token = "";
                var user = CurrentUser;
                // The first login for this id inserts a row with download mode wifi; a returning
                // user only gets the app and user names refreshed.
                if (user == null)
                {
                    user = new User ();
                    user.id = res.UserId;
                    user.repappname = repappname;
                    user.username = username;
                    user.downloadmode = "wifi";
                    Database.db.BeginTransaction();
                    Database.db.Insert (user);
                    Database.db.Commit ();
                }
                else
                {
                    user.repappname = repappname;
                    user.username = username;
                    Database.db.BeginTransaction();
                    Database.db.Update (user);
                    Database.db.Commit ();
                }
                // Tokens are stored before MainStart, which shows the login page again unless
                // CurrentUserAuthToken is non-empty.
                secureValueStorage.SetString(string.Format("{0}_auth_token", res.UserId), res.AuthToken);
                secureValueStorage.SetString(string.Format("{0}_refresh_token", res.UserId), res.RefreshToken);
                // Neither MainStart nor the following SyncAsync is awaited, so true is returned
                // while the start view and the sync may still be running.
                BelraVelService.DefaultService.MainStart();
                // try to sync in background
                #pragma warning disable 4014
                SyncService.DefaultService.SyncAsync(false);
                #pragma warning restore 4014
                return true;
            }
            else
            {
                return false;
            }
        }

        public void UpdateUserFromSettings(JToken settings)
        {
            var user = CurrentUser;
            if (user != null)
            {
                // Copies the settings fields into the row; startcontents is kept as a JSON string
                // of the array's items.
                user.license = settings.Value<string>("license");
                user.repappname = settings.Value<string>("repappname");
                user.clientname = settings.Value<string>("clientname");
                user.username = settings.Value<string>("username");
                user.email = settings.Value<string>("email");
                user.startcontents = JsonConvert.SerializeObject(settings.Value<JArray>("startcontents").Children());
                var startcontents = JsonConvert.DeserializeObject<List<string>>(user.startcontents);
                // Keeps laststartcontent in line with the new list: e.g. list [x] with nothing
                // chosen selects x, and list [x, y] while z was chosen clears it.
                if (string.IsNullOrEmpty(user.laststartcontent) && startcontents.Count() == 1)
                {
                    user.laststartcontent = startcontents[0];
                }
                else if (!string.IsNullOrEmpty(user.laststartcontent) && !startcontents.Contains(user.laststartcontent))
                {
                    user.laststartcontent = null;
                }
                user.lastSync = DateTime.UtcNow;
                Database.db.BeginTransaction();
                Database.db.Update (user);
                Database.db.Commit ();
            }
        }

        public async Task<bool> LogoutAsync(bool force = false)
        {
            var res = await ApiService.DefaultService.LogoutAsync ();
            // force wipes local data even when the server logout failed, yet the server result is
            // still what gets returned.
            if (res || force)
            {
                // Every stored user, not only the current one, loses its tokens and its folder
                // under RootFolder.
                foreach (var user in this.Users)
                {
                    secureValueStorage.DeleteString (string.Format("{0}_auth_token", user));
                    secureValueStorage.DeleteString (string.Format("{0}_refresh_token", user));
                    var userfolder = PathService.Combine(PathService.RootFolder, user);
                    PathService.DeleteFolder (userfolder, true);
                }
                secureValueStorage.DeleteString("currentuser");
                // Caches are cleared after the reset so later getters read the now empty storage
                // and return null or empty values; MainStart then finds no user and shows the
                // login page.
                Database.ResetDatabase ();
                _user = null;
                _token = "";
                _contentfolder = "";
                _mediafolder = "";
                _downloadfolder = "";
                // refresh settings
                GuiService.RefreshHtml("settings", true);
                BelraVelService.DefaultService.MainStart();
            }
            return res;
        }

		public void SetDownloadMode(string mode)
		{
			var user = CurrentUser;
			// Values other than off, wifi and cellular are ignored without error, as is a call
			// made with no user.
			if (user != null && new string[]{ "off", "wifi", "cellular" }.Contains (mode))
            {
                user.downloadmode = mode;
                Database.db.BeginTransaction();
                Database.db.Update (user);
                Database.db.Commit ();
			}
		}

		public void SetStartContentId(string id)
		{
			var user = CurrentUser;
			if (user != null)
			{
				user.laststartcontent = id;
                Database.db.BeginTransaction();
                Database.db.Update (user);
                Database.db.Commit ();
			}
		}

        /// <summary>
        /// Returns a JavaScript expression rather than plain JSON, for evaluation inside an HTML
        /// view; it reads CurrentUser directly and expects a user to be signed in.
        /// </summary>
        public string InitValues()
        {
			var device = new {
				version = DeviceService.AppVersion,
                license = CurrentUser.license,
				installationid = ValueStorageService.DefaultService.InstallationId,
			};
			var user = new {
				repappname = CurrentUser.repappname,
				clientname = CurrentUser.clientname,
				username = CurrentUser.username,
				email = CurrentUser.email
			};
            // Every beta content of this user is listed with remove set to true.
            var betacontents = Database.db.Table<Content>().Where (p => p.userid == CurrentUser.id && p.beta == true).ToList().Select (p => new {
				id = p.id,
				name = p.name,
                remove = true
			}).ToList();
            var startcontentList = new List<contentListEntry>();
            if (!String.IsNullOrEmpty (UserService.DefaultService.CurrentUser.startcontents))
            {
                var startcontents = JsonConvert.DeserializeObject<List<string>>(UserService.DefaultService.CurrentUser.startcontents);
                // The start content list is filled only when more than one id is configured. It
                // then holds the matching non-beta contents sorted by name; otherwise it stays
                // empty.
                if (startcontents.Count () > 1)
                {
                    startcontentList = Database.db.Table<Content> ().Where (p => p.userid == UserService.DefaultService.CurrentUser.id && p.beta == false && startcontents.Contains(p.id)).ToList().Select (p => new contentListEntry {
                        id = p.id,
                        name = p.name
                    }).OrderBy(p => p.name).ToList();
                }
            }
            // issyncing and hasstartcontent are fixed to false here; an empty download mode is
            // reported as off.
            var system = new {
                downloadmode = string.IsNullOrEmpty(CurrentUser.downloadmode) ? "off" : CurrentUser.downloadmode,
                issyncing = false,
                hasstartcontent = false,
                laststartcontent = UserService.DefaultService.CurrentUser.laststartcontent,
                startcontentlist = startcontentList,
            };
            var sizeMsg = "";
            // Sums the bytes of all SyncFile rows not yet downloaded. Above 1048576 bytes the
            // total is shown in MB, otherwise in kB; e.g. 3,500,000 bytes gives 3MB and 500,000
            // gives 488kB.
            var totalSize = Database.db.Table<SyncFile> ().Where (p => p.downloaded == false).Sum (p => p.length);
            if (totalSize > 0)
            {
                if (totalSize > 1048576)
                {
                    sizeMsg = string.Format ("New content available: {0}MB", Math.Round(totalSize / 1048576.0));
                }
                else
                {
                    sizeMsg = string.Format ("New content available: {0}kB", Math.Round(totalSize / 1024.0));
                }
            }
			var values = new {
                device = device,
				user = user,
				betacontents = betacontents,
                startcontents = startcontentList,
                isvisibleoverlay = ViewService.DefaultView.IsVisibleOverlay,
				system = system,
                syncmsg = sizeMsg
			};
            // Backslashes are doubled before single quotes are escaped so the JSON survives inside
            // a single-quoted JavaScript string; the reverse order would double the backslash
            // added for each quote. E.g. a name O'Neil becomes O\'Neil inside JSON.parse('...').
            var json = JsonConvert.SerializeObject (values, Formatting.None).Replace ("\\", "\\\\").Replace ("'", "\\'");
            return string.Format ("JSON.parse('{0}')", json);
        }

        /// <summary>
        /// A named type, so startcontentList can be declared as an empty list before the query
        /// fills it.
        /// </summary>
        class contentListEntry
        {
            public string id { get; set; }
            public string name { get; set; }
        }
    }
}
