/*
 * Dispatches commands sent from HTML pages in web views to the app's services and, when the page
 * asks for it, sends an answer back. CallBridgeAsync reads the lower-cased "cmd" field and checks
 * the calling page's ViewerSetting for commands limited to system pages or to pages with a given
 * name. It then awaits the matching service call and passes the outcome to SendResult. SendResult
 * turns the outcome into a script literal and hands it to GuiService with the page's "resulttag"
 * and web view id. Commands that never call SendResult send no answer; their failures are shown to
 * the user as a message.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelraVel.Models;
using static BelraVel.Services;

namespace BelraVel
{
    public class BridgeService
    {
		/// <summary>
		/// Created when the type is initialised; every caller shares this one instance through
		/// DefaultService.
		/// </summary>
		private static BridgeService instance = new BridgeService();

		public static BridgeService DefaultService 
		{
			get 
			{
				return instance;
			}
        }

		/// <summary>
		/// json carries the command and its arguments, setting describes the page that sent it, and
		/// webViewId addresses the reply. A command with no matching case does nothing.
		/// </summary>
		public async Task CallBridgeAsync(JObject json, ViewerSetting setting, int webViewId) 
        {
			// Matching is case-insensitive, so "Message" and "MESSAGE" both reach the "message"
			// case.
			String cmd = json.Value<string> ("cmd").ToLower ();

			switch(cmd) 
			{
				case "message":
				{
					String title = json.Value<string> ("title");
					String message = json.Value<string> ("message");
					String buttonLabel = json.Value<string> ("button");
					// A missing or empty "button" field gives the dialog an "Ok" button.
					if (String.IsNullOrEmpty (buttonLabel))
						buttonLabel = "Ok";
					await GuiService.ShowMessageAsync (title, message, buttonLabel);
					// Sent only after the awaited dialog returns, so the page learns when it was
					// dismissed; the reply has no value and arrives as null.
					SendResult (json, webViewId);
					break;
				}
				case "confirm":
				{
					String title = json.Value<string> ("title");
					String text = json.Value<string> ("text");
					String nobutton = json.Value<string> ("nobutton");
					String yesbutton = json.Value<string> ("yesbutton");
					bool result = await GuiService.ShowConfirmAsync (title, text, nobutton, yesbutton);
					SendResult (json, webViewId, result);
					break;
				}
				case "login":
				{
					// Only the page named "login" may log in; any other page gets a null reply and
					// no login is tried.
					if (setting.Name == "login")
					{
						String appName = json.Value<string> ("repappname");
						String username = json.Value<string> ("username");
						String password = json.Value<string> ("password");
						bool result = await UserService.DefaultService.LoginAsync (appName, username, password);
						SendResult (json, webViewId, result);
					}
					else 
						SendResult(json, webViewId);
					break;
				}
				case "initvalues":
				{
					// Values go only to the system page named "settings"; every other page gets
					// null.
					if (setting.SystemHtml) 
					{
						if (setting.Name == "settings")
						{
							var result = UserService.DefaultService.InitValues ();
							SendResult (json, webViewId, result);
						}
						else
							SendResult(json, webViewId);
					} 
					else 
						SendResult(json, webViewId);
					break;
				}
				case "close":
				{
					// A system page named "settings" hides the settings view, other system pages
					// do nothing, and content pages close the visible view.
					if (setting.SystemHtml) 
					{
						if (setting.Name == "settings")
							BelraVelService.DefaultService.HideSettings (false);
					} 
					else 
						GuiService.CloseVisible();
					break;
				}
				case "closetoroot":
				{
					// Unlike "close", this takes no account of the page's setting and passes true
					// to CloseVisible.
					GuiService.CloseVisible(true);
					break;
				}
				case "sync":
				{
					// Syncing is allowed only from system pages; content pages get null instead of
					// a result.
					if (setting.SystemHtml)
					{
						bool result = await SyncService.DefaultService.SyncAsync();
						SendResult (json, webViewId, result);
					}
					else 
						SendResult(json, webViewId);
					break;
				}
				case "cancelsync":
				{
					if (setting.SystemHtml)
					{
						bool result = SyncService.DefaultService.CancelSync();
						SendResult (json, webViewId, result);
					}
					else 
						SendResult(json, webViewId);
					break;
				}
				case "logout":
				{
					if (setting.SystemHtml)
					{
						await UserService.DefaultService.LogoutAsync ();
						SendResult (json, webViewId);
					}
					else 
						SendResult(json, webViewId);
					break;
				}
				case "showcontentid":
				{
					if (setting.SystemHtml) 
					{
						var id = json.Value<string> ("id");
						// A false return means the id did not open; the user sees the id in a
						// failure message, and the page gets no reply.
						if (!ContentService.DefaultService.ShowContentId (id)) 
							await GuiService.ShowMessageAsync (AppStrings.FAILURE, String.Format (AppStrings.UNKNOWN_CONTENTID, id), AppStrings.OK);
					}
					break;
				}
				case "showcontent":
				{
					// The content field holds a name and an optional module after a '#':
					// "guide#part2" gives content "guide" and module "part2", while "guide" alone
					// leaves the module null.
					var contentParts = json.Value<string> ("content").Split('#');
					String contentName = contentParts[0];
					String moduleName = contentParts.Length > 1 ? contentParts[1] : null;
					// The calling page's setting is passed on so ContentService can decide whether
					// beta content may be opened from this page.
					if (!ContentService.DefaultService.ShowContent (contentName, moduleName, setting))
					{
						// The failure message also names the module when one was given.
						if (String.IsNullOrEmpty(moduleName))
							await GuiService.ShowMessageAsync (AppStrings.FAILURE, String.Format (AppStrings.UNKNOWN_CONTENT, contentName), AppStrings.OK);
						else
							await GuiService.ShowMessageAsync (AppStrings.FAILURE, String.Format (AppStrings.UNKNOWN_CONTENT_MODULE, contentName, moduleName), AppStrings.OK);
					}
					break;
				}
				case "showmediafile":
				{
					var name = json.Value<string> ("name");
					if (!ContentService.DefaultService.ShowMediaFile (name))
						await GuiService.ShowMessageAsync (AppStrings.FAILURE, String.Format (AppStrings.UNKNOWN_MEDIAFILE, name), AppStrings.OK);
					break;
				}
				case "showstartcontent":
				{
					// False means no start content could be shown; this is reported only by
					// message, never to the page.
					var result = await BelraVelService.DefaultService.ShowStartContentAsync ();
					if (!result)
						await GuiService.ShowMessageAsync (AppStrings.FAILURE, AppStrings.NO_STARTCONTENT_FOUND, AppStrings.OK);
					break;
				}
				case "setdownloadmode":
				{
					var mode = json.Value<string> ("mode");
					UserService.DefaultService.SetDownloadMode (mode);
					break;
				}
				case "setstartcontentid":
				{
					var id = json.Value<string> ("id");
					UserService.DefaultService.SetStartContentId (id);
					break;
				}
				case "showkeyboard":
				{
					DeviceService.ShowKeyboard();

					break;
				}
				case "hidekeyboard":
				{
					DeviceService.HideKeyboard();

					break;
				}
				case "showsettings":
				{
					BelraVelService.DefaultService.ShowSettings ();

					break;
				}
				case "openurl":
				{
					String url = json.Value<string> ("url");
					ContentService.DefaultService.ShowUrl (url);
					break;
				}
				case "openurlexternal":
				{
					String url = json.Value<string> ("url");
					ContentService.DefaultService.OpenUrlExternal (url);
					break;
				}
				case "showstatusbar":
				{
					var style = json.Value<string> ("style");
					DeviceService.ShowStatusBar (style);
					break;
				}
				case "hidestatusbar":
				{
					DeviceService.HideStatusBar();
					break;
				}
				case "enablescreenlock":
				{
					DeviceService.EnableScreenLock();
					break;
				}
				case "disablescreenlock":
				{
					DeviceService.DisableScreenLock();
					break;
				}
		
				case "tracking":
				{
					var tag = json.Value<string>("tag");
					var data = json.Value<string>("data");

					// Without a tag nothing is tracked and no reply is sent; a false result from
					// the tracking call also leaves the page unanswered.
					if (String.IsNullOrEmpty(tag))
						break;

					var result = await ApiService.DefaultService.Tracking(tag, data);

					if (!result)
						break;

					SendResult(json, webViewId);
					break;
				}
				case "scanbarcode":
				{
					var result = await GuiService.ScanBarcode();

					SendResult(json, webViewId, result);

					break;
				}
				case "createbarcode":
				{
					var type = json.Value<string>("type");
					var text = json.Value<string>("text");

					var result = await GuiService.CreateBarcode(type, text);

					// Wrapped in an object so the page receives {"svg": ...} rather than a bare
					// string.
					SendResult(json, webViewId, new { svg = result });
					break;
				}
                case "sendmail":
                {
					var to = json.Value<string>("to");
					var subject = json.Value<string>("subject");
					var body = json.Value<string>("body");
					var isHtml = json.Value<bool>("isHtml");
					// A missing attachments field counts as an empty JSON array.
					var attachments = json.Value<string>("attachments") ?? "[]";

					// A single name such as a.pdf becomes the one-element array ["a.pdf"], so both
					// forms parse the same way.
					if (!attachments.StartsWith("["))
						attachments = "[\"" + attachments + "\"]";

                    JContainer attachmentsJson;

                    try
                    {
                        attachmentsJson = JsonConvert.DeserializeObject<JContainer>(attachments);
                    }
                    catch
                    {
                        // Unparsable attachments answer false and skip the mail; this break leaves
                        // the switch.
                        SendResult(json, webViewId, false);
                        break;
                    }

					var result =  await BelraVelService.DefaultService.SendMail(to, subject, body, isHtml, attachmentsJson);

					SendResult(json, webViewId, result);
					break;
                }
				case "database_open":
				{
					break;
				}
				case "database_create":
				{
					break;
				}
				case "database_count":
				{
					break;
				}
				case "database_update":
				{
					break;
				}
				case "database_select":
				{
					break;
				}
				case "database_selectall":
				{
					break;
				}
				case "database_delete":
				{
					break;
				}
				case "database_deleteall":
				{
					break;
				}
			}
		}

		/// <summary>
		/// Serialises without indentation, so true becomes "true" and an anonymous object becomes a
		/// JSON object literal; the string overload's rules then apply.
		/// </summary>
		private void SendResult(JObject json, int webViewId, object result)
		{
			SendResult (json, webViewId, JsonConvert.SerializeObject(result, Formatting.None));
		}

		private void SendResult(JObject json, int webViewId, string result = "")
		{
			// A page that sends no resulttag wants no answer, so nothing is sent, even though the
			// command has already run.
			if (String.IsNullOrEmpty (json.Value<string> ("resulttag")))
				return;

			// An empty result becomes the literal null. Text that already reads as script (true,
			// false, null, an object, an array or a JSON.parse call) passes unchanged. Anything
			// else is quoted as a string, with backslashes, single quotes and line breaks escaped,
			// so it's becomes 'it\'s'.
			if (String.IsNullOrEmpty (result))
				result = "null";
			else if (result != "true" && result != "false" && result != "null" && !result.Trim().StartsWith ("{") && !result.Trim().StartsWith ("[") && !result.Trim().StartsWith ("JSON.parse")) 
				result = String.Format ("'{0}'", result.Replace ("\\", "\\\\").Replace ("'", "\\'").Replace ("\r", "\\r").Replace ("\n", "\\n"));
			// The tag goes back with the result so the page can tell which request this answers.
			GuiService.SendResult (json.Value<string>("resulttag"), result, webViewId);
		}
    }
}
