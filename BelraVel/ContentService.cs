/*
 * Opens content packages, media files and URLs for the current user in the app's viewers. Content
 * and file records are looked up in the database by the current user's id. Their folders are built
 * under the user's content or media folder, and a page is shown only when its index.html or media
 * file exists on disk. Each Show method returns whether anything was opened, and BridgeService
 * turns a false result into a failure message.
 */
using System;
using System.Linq;
using BelraVel.Models;
using static BelraVel.Services;

namespace BelraVel
{
	public class ContentService
	{
		private static ContentService instance = new ContentService();

		public static ContentService DefaultService 
		{
			get 
			{
				return instance;
			}
        }

		public bool ShowUrl(String url)
		{
			GuiService.ShowUrl(url, new ViewerSetting() { Animated = true });
				
			return true;
		}

		public bool OpenUrlExternal(String url)
		{
			DeviceService.OpenUrlExternal(url);

			return true;
		}

        /// <summary>
        /// moduleid picks a folder other than the content's start folder, asRoot clears the view
        /// stack first, and asStartContent refuses beta content. Two records with the same user and
        /// id make SingleOrDefault throw.
        /// </summary>
        public bool ShowContentId(String id, String moduleid = null, bool asRoot = true, bool asStartContent = false)
		{
            var userId = UserService.DefaultService.CurrentUser.id;

			var content = Database.db.Table<Content>().SingleOrDefault(p => p.userid == userId && p.id == id );
			
			if (content != null)
			{
				if (!asStartContent || !content.beta)
				{
					var userFolder = UserService.DefaultService.CurrentUserContentFolder;
					// The page folder is the user's content folder, then the content id, then the
					// module id or the start id.
					var contentFolder = PathService.Combine(userFolder, content.id, moduleid == null ? content.startid : moduleid);

					var indexFile = "index.html";

					if (PathService.FileExists(PathService.Combine(contentFolder, indexFile)))
					{
						if (asRoot)
							GuiService.ClearViewStack ();
						
						// With no module, the viewer name is just the content name, because
						// concatenating null adds nothing.
						GuiService.ShowHtmlFile(contentFolder, indexFile, new ViewerSetting() { Content = content, Name = content.name + moduleid });
                        BelraVelService.DefaultService.HideSettings(true);

						return true;
					}
				}
			}

			return false;
		}

		public bool ShowMediaFile(string name)
		{
            var userId = UserService.DefaultService.CurrentUser.id;
            var file = Database.db.Table<BelraVel.Models.File>().SingleOrDefault(p => p.userid == userId && p.type == (int)BelraVel_File.Media && p.name == name);
			
			if (file != null)
			{
				var mediaFolder = UserService.DefaultService.CurrentUserMediaFolder;
				// The stored name and extension are joined, so "clip" and ".mp4" give clip.mp4.
				var path = file.name + file.ext;

				if (PathService.FileExists(PathService.Combine(mediaFolder, path)))
				{
					return GuiService.ShowMediaFile(mediaFolder, path, new ViewerSetting ());		
				}
			}

			return false;
		}

        public bool ShowContent(string contentName, string moduleName, ViewerSetting currentSetting)
        {
            var userId = UserService.DefaultService.CurrentUser.id;
            var content = Database.db.Table<Content>().SingleOrDefault(p => p.userid == userId && p.name == contentName);
			
			if (content != null)
			{
				// Beta content opens only from a page that itself shows beta content; non-beta
				// content opens from any page.
				if (
                    !content.beta || (
                    content.beta && currentSetting.Content.beta))
				{
                    var contentFile = "";

    				if (String.IsNullOrEmpty (moduleName)) 
                        contentFile = content.startid;
                    else 
                    { 
                        // A module is a file record of type 3 belonging to this content, and its
                        // id names the folder to open. An unknown module leaves contentFile empty,
                        // so the method returns false.
                        var file = Database.db.Table<BelraVel.Models.File> ().SingleOrDefault (p => p.userid == userId && p.contentid == content.id && p.type == 3 && p.name == moduleName);

					    if (file != null)
						    contentFile = file.id;
                    }

                    if (!String.IsNullOrEmpty(contentFile))
                    {
					    var userFolder = UserService.DefaultService.CurrentUserContentFolder;
					    var contentFolder = PathService.Combine(userFolder, content.id, contentFile);

					    var indexFile = "index.html";

					    if (PathService.FileExists (PathService.Combine (contentFolder, indexFile))) 
					    { 						
						    GuiService.ShowHtmlFile (contentFolder, indexFile, new ViewerSetting () { Content = content, Name = content.name + contentFile });

						    return true;
					    }
                    }
				}
			}

			return false;
        }
    }
}
