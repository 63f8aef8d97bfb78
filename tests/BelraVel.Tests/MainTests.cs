/*
 * xUnit tests that drive the shared booted app through the AppTest helpers. Each posts bridge or
 * console commands, then checks device lines, the front page URL, server lines, the database or
 * files. Tests that need a user sign in or out first, and several set shared settings or the
 * server back before they end.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelraVel.Models;
using File = System.IO.File;
using Xunit;

namespace BelraVel.Tests
{
	/// <summary>
	/// Launch, main start, login, settings, navigation, dialogs, URLs, device controls and logout.
	/// </summary>
	public class MainTests : AppTest
	{
		public MainTests(AppFixture app) : base(app)
		{
		}

		[Fact]
		public void Launch_downloads_the_system_html_with_progress_and_opens_main()
		{
			// Lines from the start of the boot: a progress line must come before the MainActivity
			// line, and FindIndex gives -1 if the activity line is missing, which fails the check.
			var boot = Device.Lines();
			Assert.Contains(boot, p => p.StartsWith("[progress]"));
			Assert.True(boot.ToList().FindIndex(p => p == "[activity] MainActivity") > boot.ToList().FindIndex(p => p.StartsWith("[progress]")));
			Assert.True(File.Exists(Path.Combine(Services.PathService.SystemFolder, "settings", "index.html")));
			Assert.False(File.Exists(Path.Combine(Services.PathService.RootFolder, "system-html.zip")));
		}

		[Fact]
		public async Task Launch_without_the_server_offers_to_try_again()
		{
			// Clearing SystemHtml lets the check below show that a successful retry fills it
			// again.
			ValueStorageService.DefaultService.SystemHtml = "";
			App.StopServer();
			var finished = new TaskCompletionSource<bool>();
			var mark = Device.LineCount;
			BelraVelService.DefaultService.CheckAndUpdateSystemFilesAsync(null, ok => finished.SetResult(ok));
			Device.WaitFor("[dialog] Failure / Error requesting the cloud website!", mark);
			Device.WaitFor("[dialog] buttons: 0 Please try again", mark);
			App.StartServer();
			// Button 0 is Please try again; the server is back before the tap, so the retry
			// succeeds and the callback gets true.
			Run("tap 0");
			Assert.True(await finished.Task);
			Assert.NotEqual("", ValueStorageService.DefaultService.SystemHtml);
			// The server answers the download URL, then the network is gone before the download.
			ValueStorageService.DefaultService.SystemHtml = "";
			// The real server's answer to the download URL request is fetched ahead, so a plain
			// listener on the same port can replay it once.
			var answer = await new HttpClient().GetStringAsync(string.Format("http://127.0.0.1:{0}/api/app/v2/systemfiles/{1}", App.Port, Defaults.SystemFilesGuid));
			App.StopServer();
			var listener = new TcpListener(IPAddress.Loopback, App.Port);
			listener.Start();
			finished = new TaskCompletionSource<bool>();
			mark = Device.LineCount;
			BelraVelService.DefaultService.CheckAndUpdateSystemFilesAsync(null, ok => finished.SetResult(ok));
			using (var client = await listener.AcceptTcpClientAsync())
			{
				var stream = client.GetStream();
				var request = new StreamReader(stream);
				// Reads request headers up to the empty line that ends them, then answers with the
				// saved JSON and closes; the stopped listener leaves nothing for the download that
				// follows, which brings the retry dialog.
				while (!string.IsNullOrEmpty(await request.ReadLineAsync()))
				{
				}
				await stream.WriteAsync(Encoding.UTF8.GetBytes(string.Format("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n{1}", Encoding.UTF8.GetByteCount(answer), answer)));
			}
			listener.Stop();
			Device.WaitFor("[dialog] buttons: 0 Please try again", mark);
			App.StartServer();
			Run("tap 0");
			Assert.True(await finished.Task);
		}

		[Fact]
		public void Main_start_shows_login_without_user_and_settings_without_start_content()
		{
			SignOut();
			Assert.EndsWith("login/index.html", FrontPage());
			SignIn("rep1");
			Assert.EndsWith("settings/index.html", FrontPage());
			Assert.Equal(0, Services.GuiService.ViewStackCount);
		}

		[Fact]
		public async Task Login_stores_user_and_tokens_registers_the_device_and_syncs()
		{
			SignOut();
			var server = App.ServerLines.Count;
			var mark = SignIn("rep2");
			var user = UserService.DefaultService.CurrentUser;
			Assert.Equal("demo-license-rep2", user.license);
			Assert.NotEqual("", UserService.DefaultService.CurrentUserAuthToken);
			// Only server lines after the count taken before the sign in are searched, so an
			// earlier login of rep2 can't match.
			App.WaitForServer("[login] rep2 signed in, device {\"AppVersion\":\"1.0.1\",\"InstallationId\":\"" + ValueStorageService.DefaultService.InstallationId, server);
			Assert.Contains(Device.Lines(mark), p => p.Contains("bridgeEvent('syncstatus', { status:'running', progress:0, text:'Download settings...' });"));
			var token = UserService.DefaultService.CurrentUserAuthToken;
			mark = Device.LineCount;
			// A second login of the same user gets a new token.
			Assert.True(await UserService.DefaultService.LoginAsync("belravel-demo", "rep2", "rep2pass"));
			Device.WaitFor("status:'finished'", mark);
			Assert.NotEqual(token, UserService.DefaultService.CurrentUserAuthToken);
		}

		[Fact]
		public void Login_refuses_wrong_credentials_and_pages_that_may_not_log_in()
		{
			SignOut();
			var mark = Post("login", "{\"repappname\":\"belravel-demo\",\"username\":\"rep1\",\"password\":\"wrong\"}", "l");
			Device.WaitFor("[dialog] Failure / Username or password incorrect.", mark);
			Run("tap 0");
			// The false result is waited for only after the failure dialog has been tapped.
			Device.WaitFor("bridgeResult('l', false);", mark);
			Assert.Null(User());
			SignIn("rep1");
			// Once signed in, the front page is settings, and a login posted from it answers null
			// and keeps rep1.
			Assert.Equal("null", Call("login", "{\"repappname\":\"belravel-demo\",\"username\":\"rep2\",\"password\":\"rep2pass\"}"));
			Assert.Equal("rep1", User());
		}

		[Fact]
		public void Settings_overlay_follows_menu_touch_back_and_close()
		{
			SignIn("rep1");
			Post("openurl", "{\"url\":\"https://example.com/\"}");
			Assert.EndsWith("settings/index.html", FrontPage());
			// The URL opened while settings are shown lies under them, so back reveals it.
			Run("back");
			Assert.Equal("https://example.com/", FrontPage());
			Assert.False(ViewService.DefaultView.IsVisibleOverlay);
			// Menu switches the settings overlay on and off.
			Run("menu");
			Assert.EndsWith("settings/index.html", FrontPage());
			Run("menu");
			Assert.Equal("https://example.com/", FrontPage());
			Run("twofingerdoubletap");
			Assert.EndsWith("settings/index.html", FrontPage());
			Post("close");
			Assert.Equal("https://example.com/", FrontPage());
			Run("menu");
			Post("showsettings");
			Assert.True(ViewService.DefaultView.IsVisibleOverlay);
			Services.GuiService.ClearViewStack();
			// With the stack cleared, nothing lies under the settings, so HideSettings answers
			// false and they stay in front.
			Assert.False(BelraVelService.DefaultService.HideSettings());
			Assert.EndsWith("settings/index.html", FrontPage());
		}

		[Fact]
		public void Settings_values_download_mode_and_start_content()
		{
			SignOut();
			SignIn("rep1");
			Post("showsettings");
			var values = Call("initvalues");
			// The values arrive as a JSON string wrapped in JSON.parse; syncmsg gives the size
			// still to download.
			Assert.StartsWith("JSON.parse('{\"device\":{\"version\":\"1.0.1\",\"license\":\"demo-license-rep1\"", values);
			Assert.Contains("\"user\":{\"repappname\":\"belravel-demo\",\"clientname\":\"Demo Client\",\"username\":\"rep1\"", values);
			Assert.Contains("\"betacontents\":[],\"startcontents\":[],\"isvisibleoverlay\":true,\"system\":{\"downloadmode\":\"wifi\"", values);
			Assert.EndsWith(",\"syncmsg\":\"New content available: 3kB\"}')", values);
			Post("setdownloadmode", "{\"mode\":\"cellular\"}");
			// The mode always leaves the stored mode at cellular, as the assert below expects.
			Post("setdownloadmode", "{\"mode\":\"always\"}");
			Post("setstartcontentid", "{\"id\":\"pricing\"}");
			var user = Database.db.Table<User>().Single(p => p.username == "rep1");
			Assert.Equal("cellular", user.downloadmode);
			Assert.Equal("pricing", user.laststartcontent);
			// Sets mode and start content back, since the user row outlives this test.
			Post("setdownloadmode", "{\"mode\":\"wifi\"}");
			Post("setstartcontentid", "{\"id\":null}");
			SignOut();
			Assert.Equal("null", Call("initvalues"));
		}

		[Fact]
		public void Navigation_goes_back_through_the_stack_and_leaves_on_the_second_back()
		{
			SignInAndSync("rep1");
			Post("showcontentid", "{\"id\":\"products\"}");
			foreach (var content in new[] { "Products#details", "Pricing", "Products" })
			{
				Post("showcontent", "{\"content\":\"" + content + "\"}");
			}
			// The stack holds products home, details, pricing and products; back drops products to
			// show pricing, close drops pricing to show details, and closetoroot keeps only the
			// first view.
			Run("back");
			Assert.EndsWith("pricing/pricing-overview/index.html", FrontPage());
			Post("close");
			Assert.EndsWith("products/products-details/index.html", FrontPage());
			Post("showcontent", "{\"content\":\"Pricing\"}");
			Post("closetoroot");
			Assert.EndsWith("products/products-home/index.html", FrontPage());
			Assert.Equal(1, Services.GuiService.ViewStackCount);
			Post("setstartcontentid", "{\"id\":\"pricing\"}");
			// MainActivity leaves at once on a back within 2 seconds of its start.
			Thread.Sleep(2100);
			var mark = Run("back");
			Device.WaitFor("[toast] Press back again to leave", mark);
			Run("back");
			Device.WaitFor("[app] closed", mark);
			mark = Run("launch");
			Device.WaitFor("[activity] MainActivity", mark);
			WaitForPage("pricing/pricing-overview/index.html");
		}

		[Fact]
		public void Dialogs_answer_the_tapped_button()
		{
			var mark = Post("message", "{\"title\":\"Hello\",\"message\":\"World\"}", "m");
			Device.WaitFor("[dialog] Hello / World", mark);
			Device.WaitFor("[dialog] buttons: 0 Ok", mark);
			Run("tap 0");
			Device.WaitFor("bridgeResult('m', null);", mark);
			// Button 0 is No and answers false; button 1 is Yes and answers true.
			foreach (var button in new[] { "0", "1" })
			{
				mark = Post("confirm", "{\"title\":\"Sure?\",\"text\":\"Really\",\"nobutton\":\"No\",\"yesbutton\":\"Yes\"}", "c");
				Device.WaitFor("[dialog] buttons: 0 No, 1 Yes", mark);
				Run("tap " + button);
				Device.WaitFor(button == "0" ? "bridgeResult('c', false);" : "bridgeResult('c', true);", mark);
			}
		}

		[Fact]
		public void Urls_open_in_the_browser()
		{
			var mark = Post("openurlexternal", "{\"url\":\"https://example.com/outside\"}");
			Device.WaitFor("[intent] android.intent.action.VIEW https://example.com/outside", mark);
		}

		[Fact]
		public void Device_controls_switch_keyboard_status_bar_and_screen_lock()
		{
			var mark = Post("showkeyboard");
			Post("hidekeyboard");
			Post("hidestatusbar");
			Post("showstatusbar");
			Post("disablescreenlock");
			Post("enablescreenlock");
			foreach (var line in new[] { "[keyboard] shown", "[keyboard] hidden", "[statusbar] hidden", "[statusbar] shown", "[screenlock] disabled", "[screenlock] enabled" })
			{
				// Each search starts at the previous match, so the lines must appear in this
				// order.
				mark = Device.Lines().ToList().FindIndex(mark, p => p.StartsWith(line));
				Assert.True(mark >= 0, line);
			}
		}

		[Fact]
		public void Logout_wipes_the_user_and_shows_login()
		{
			SignInAndSync("rep2");
			var id = UserService.DefaultService.CurrentUser.id;
			// The user's files lie in a folder named after the user ID under the root folder, and
			// logout removes it along with the user rows and the stored token.
			var folder = Path.Combine(Services.PathService.RootFolder, id);
			Assert.True(Directory.Exists(folder));
			Post("showsettings");
			var server = App.ServerLines.Count;
			Call("logout");
			App.WaitForServer("[logout] rep2 signed out", server);
			Assert.False(Directory.Exists(folder));
			Assert.Empty(Database.db.Table<User>().ToList());
			Assert.Equal("", ServiceContainer.Resolve<ISecureValueStorage>().GetString(id + "_auth_token"));
			Run("back");
			Assert.EndsWith("login/index.html", FrontPage());
		}
	}
}
