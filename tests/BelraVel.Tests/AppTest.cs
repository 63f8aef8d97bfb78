using System.Linq;
using System.Threading;
using Android.Host;
using Xunit;

namespace BelraVel.Tests
{
	/// <summary>
	/// Drives the booted app as the device user does; each test brings the app into the state it
	/// needs first.
	/// </summary>
	[Collection("app")]
	public abstract class AppTest
	{
		protected readonly AppFixture App;
		static int tags;

		/// <summary>
		/// Every test starts on a fresh screen: the login page, or the settings over an empty stack.
		/// </summary>
		protected AppTest(AppFixture app)
		{
			App = app;
			Device.Idle();
			Services.GuiService.ClearViewStack();
			if (User() == null)
			{
				BelraVelService.DefaultService.ShowLogin();
			}
			else
			{
				BelraVelService.DefaultService.ShowSettings();
			}
			Device.Idle();
		}

		protected DeviceHost Device
		{
			get
			{
				return App.Device;
			}
		}

		/// <summary>
		/// Runs console commands one after another and answers the line count before the first.
		/// </summary>
		protected int Run(params string[] commands)
		{
			var mark = Device.LineCount;
			foreach (var command in commands)
			{
				Device.Run(command);
			}
			return mark;
		}

		/// <summary>
		/// The front page posts cmd; answers the line count before the call.
		/// </summary>
		protected int Post(string cmd, string json = "{}", string tag = "")
		{
			return Run(string.Format("js repappbridge.postMessage {0} {1} {2}", cmd, tag == "" ? "none" : tag, json));
		}

		/// <summary>
		/// The front page posts cmd and waits for the answer; answers the JavaScript value.
		/// </summary>
		protected string Call(string cmd, string json = "{}")
		{
			var tag = "t" + (++tags);
			var line = Device.WaitFor(string.Format("bridgeResult('{0}', ", tag), Post(cmd, json, tag));
			var value = line.Substring(line.IndexOf(tag) + tag.Length + 3);
			return value.Substring(0, value.Length - 2);
		}

		/// <summary>
		/// The URL of the front page, as the screen shows it.
		/// </summary>
		protected string FrontPage()
		{
			return Device.Lines(Run("screen")).Last(p => p.Contains("[js ")).Split(' ').Last();
		}

		/// <summary>
		/// Waits until the front page's URL ends with end.
		/// </summary>
		protected void WaitForPage(string end)
		{
			for (var i = 0; i < 50 && !FrontPage().EndsWith(end); i++)
			{
				Thread.Sleep(100);
			}
			Assert.EndsWith(end, FrontPage());
		}

		/// <summary>
		/// Taps button n of the dialog that shows text; answers the line count before the call.
		/// </summary>
		protected int Tap(int mark, string text, int n = 0)
		{
			Device.WaitFor(text, mark);
			return Run("tap " + n);
		}

		protected string User()
		{
			return UserService.DefaultService.CurrentUser?.username;
		}

		/// <summary>
		/// Logs out from the settings page and closes it over the login page.
		/// </summary>
		protected void SignOut()
		{
			if (User() != null)
			{
				Post("showsettings");
				Call("logout");
				Run("back");
			}
		}

		/// <summary>
		/// Signs in from the login page and waits for the background sync; answers the line count
		/// before the login.
		/// </summary>
		protected int SignIn(string user)
		{
			if (User() == user)
			{
				return Device.LineCount;
			}
			SignOut();
			var mark = Device.LineCount;
			Assert.Equal("true", Call("login", "{\"repappname\":\"belravel-demo\",\"username\":\"" + user + "\",\"password\":\"" + user + "pass\"}"));
			Device.WaitFor("status:'finished'", mark);
			return mark;
		}

		/// <summary>
		/// Signs in and syncs everything from the settings page.
		/// </summary>
		protected void SignInAndSync(string user)
		{
			SignIn(user);
			if (Database.db.Table<Models.Content>().Count() == 0)
			{
				Post("showsettings");
				Assert.Equal("true", Call("sync"));
			}
		}
	}
}
