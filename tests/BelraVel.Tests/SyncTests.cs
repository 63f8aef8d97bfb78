/*
 * xUnit tests for syncing and for what synced data serves: opening contents and media, choosing
 * the start content, tracking, mail and barcodes. They run on the shared app. Several sign out
 * first so the sync starts from no data, and those that change the download mode, network or
 * server set them back at the end.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BelraVel.Models;
using File = System.IO.File;
using Xunit;

namespace BelraVel.Tests
{
	/// <summary>
	/// Sync, start content, contents, media, tracking, mail and barcodes.
	/// </summary>
	public class SyncTests : AppTest
	{
		public SyncTests(AppFixture app) : base(app)
		{
		}

		[Fact]
		public void Sync_places_contents_and_media_and_removes_orphaned_downloads()
		{
			SignOut();
			SignIn("rep1");
			var downloads = UserService.DefaultService.CurrentUserDownloadFolder;
			// A 32 character name and a 32 character name with _unzip are removed by the sync as
			// orphaned downloads, while a file named short is kept.
			File.WriteAllText(Path.Combine(downloads, new string('a', 32)), "orphan");
			Directory.CreateDirectory(Path.Combine(downloads, new string('b', 32) + "_unzip"));
			File.WriteAllText(Path.Combine(downloads, "short"), "kept");
			Post("showsettings");
			var mark = Device.LineCount;
			Assert.Equal("true", Call("sync"));
			var contents = UserService.DefaultService.CurrentUserContentFolder;
			Assert.True(File.Exists(Path.Combine(contents, "products", "products-home", "index.html")));
			Assert.True(File.Exists(Path.Combine(contents, "products", "products-details", "index.html")));
			Assert.True(File.Exists(Path.Combine(contents, "preview", "preview-start", "index.html")));
			Assert.True(File.Exists(Path.Combine(UserService.DefaultService.CurrentUserMediaFolder, "brochure.pdf")));
			Assert.Equal(new[] { "short" }, Directory.GetFileSystemEntries(downloads).Select(Path.GetFileName));
			Assert.Equal(3, Database.db.Table<Content>().Count());
			// The first sync downloads all 3kB; the second finds nothing pending.
			Assert.Contains(Device.Lines(mark), p => p.Contains("text:'100% (3/3kB)'"));
			mark = Device.LineCount;
			Assert.Equal("true", Call("sync"));
			Assert.Contains(Device.Lines(mark), p => p.Contains("text:'0% (0/0kB)'"));
			Assert.Contains(Device.Lines(mark), p => p.Contains("bridgeEvent('syncstatus', { status:'finished', progress:0, text:'' });"));
			// A new version of the brochure that is not downloaded yet leaves the old one in place.
			var brochure = Database.db.Table<Models.File>().Single(p => p.name == "brochure");
			// A different blob ID marks a new brochure version. With downloads off the sync
			// fetches nothing and the old PDF stays; the sync with wifi then replaces the ID with
			// the server's, so it no longer matches the one set here.
			brochure.blobfileid = new string('c', 32);
			Database.db.Update(brochure);
			Post("setdownloadmode", "{\"mode\":\"off\"}");
			Assert.Equal("true", Call("sync"));
			Assert.True(File.Exists(Path.Combine(UserService.DefaultService.CurrentUserMediaFolder, "brochure.pdf")));
			Post("setdownloadmode", "{\"mode\":\"wifi\"}");
			Assert.Equal("true", Call("sync"));
			Assert.NotEqual(brochure.blobfileid, Database.db.Table<Models.File>().Single(p => p.name == "brochure").blobfileid);
		}

		[Fact]
		public void Sync_downloads_only_where_the_download_mode_allows_the_network()
		{
			SignIn("rep2");
			Post("showsettings");
			// Each case is a download mode, the network and whether files download: wifi mode
			// skips cellular, cellular mode downloads on cellular and on wifi, and off skips wifi.
			foreach (var (mode, network, downloads) in new[] { ("wifi", "cellular", false), ("cellular", "cellular", true), ("off", "wifi", false), ("cellular", "wifi", true) })
			{
				Post("setdownloadmode", "{\"mode\":\"" + mode + "\"}");
				var mark = Run("network " + network);
				Assert.Equal("true", Call("sync"));
				Assert.Equal(downloads, Device.Lines(mark).Any(p => p.Contains("Downloading files...")));
			}
			// Offline, the sync shows a failure dialog; a cancel while it is up answers true, and
			// the tap then gives the sync's false result.
			var offline = Run("network offline");
			Post("sync", "{}", "o");
			Device.WaitFor("[dialog] Failure / No connection to the internet!", offline);
			Assert.Equal("true", Call("cancelsync"));
			Run("tap 0");
			Device.WaitFor("bridgeResult('o', false);", offline);
			// Sets network and mode back for later tests.
			Run("network wifi");
			Post("setdownloadmode", "{\"mode\":\"wifi\"}");
		}

		[Fact]
		public void Sync_refuses_a_second_run_and_cancel_stops_it_at_its_next_step()
		{
			SignOut();
			SignIn("rep2");
			Post("showsettings");
			// The first sync is started and not awaited; a second one while it runs answers false,
			// and the cancel answers true. The first still answers true but stops after the two
			// SyncContent rows are stored and before any Content row, and with no sync running
			// cancelsync answers false.
			var sync = SyncService.DefaultService.SyncAsync();
			Assert.False(SyncService.DefaultService.SyncAsync().Result);
			Assert.True(SyncService.DefaultService.CancelSync());
			Assert.True(sync.Result);
			Assert.Equal(2, Database.db.Table<SyncContent>().Count());
			Assert.Empty(Database.db.Table<Content>().ToList());
			Assert.Equal("false", Call("cancelsync"));
		}

		[Fact]
		public void Start_content_is_chosen_among_several_and_remembered()
		{
			SignOut();
			SignIn("rep1");
			var mark = Post("showstartcontent");
			// Before a sync rep1 has no start content and gets a failure dialog; after it, the two
			// start contents are offered, the choice of item 1 is stored, and a later call opens
			// it without a dialog.
			Tap(mark, "[dialog] Failure / No startcontent found!");
			SignInAndSync("rep1");
			mark = Post("showstartcontent");
			Device.WaitFor("[dialog] Please select a start content!", mark);
			Tap(mark, "[dialog] items: 0 Products, 1 Pricing", 1);
			WaitForPage("pricing/pricing-overview/index.html");
			Assert.Equal("pricing", UserService.DefaultService.CurrentUser.laststartcontent);
			Post("showcontent", "{\"content\":\"Products\"}");
			mark = Post("showstartcontent");
			Assert.EndsWith("pricing/pricing-overview/index.html", FrontPage());
			Assert.DoesNotContain(Device.Lines(mark), p => p.StartsWith("[dialog]"));
		}

		[Fact]
		public void Contents_open_by_id_name_and_module_and_beta_only_from_beta()
		{
			SignInAndSync("rep1");
			Post("showsettings");
			Post("showcontentid", "{\"id\":\"products\"}");
			Assert.EndsWith("products/products-home/index.html", FrontPage());
			Assert.False(ViewService.DefaultView.IsVisibleOverlay);
			Post("showcontent", "{\"content\":\"Products#details\"}");
			Assert.EndsWith("products/products-details/index.html", FrontPage());
			// Preview doesn't open by name from a normal page, and neither does an unknown module;
			// the failed opens leave the stack at two views. Once the preview content is open,
			// Preview and then Pricing open from it.
			var mark = Post("showcontent", "{\"content\":\"Preview\"}");
			Tap(mark, "[dialog] Failure / Unknown content!");
			mark = Post("showcontent", "{\"content\":\"Products#nothing\"}");
			Tap(mark, "[dialog] Failure / Unknown content module!");
			Assert.Equal(2, Services.GuiService.ViewStackCount);
			Post("showsettings");
			mark = Post("showcontentid", "{\"id\":\"nothing\"}");
			Tap(mark, "[dialog] Failure / Unknown content id from loaded content");
			Post("showcontentid", "{\"id\":\"preview\"}");
			Post("showcontent", "{\"content\":\"Preview\"}");
			Post("showcontent", "{\"content\":\"Pricing\"}");
			Assert.EndsWith("pricing/pricing-overview/index.html", FrontPage());
			Assert.Equal(3, Services.GuiService.ViewStackCount);
		}

		[Fact]
		public void Media_play_in_the_video_activity_or_go_to_an_outside_viewer()
		{
			SignInAndSync("rep1");
			var mark = Post("showmediafile", "{\"name\":\"intro\"}");
			Device.WaitFor("[activity] VideoActivity", mark);
			// The video plays in VideoActivity and the byte count comes from reading intro.mp4;
			// the PDF goes to the outside viewer instead.
			Assert.EndsWith("intro.mp4 424 bytes read", Device.WaitFor("[video] playing", mark));
			mark = Run("back");
			Device.WaitFor("[activity] MainActivity", mark);
			mark = Post("showmediafile", "{\"name\":\"brochure\"}");
			Device.WaitFor("[viewer] brochure.pdf 597 bytes read", mark);
			mark = Post("showmediafile", "{\"name\":\"nothing\"}");
			Tap(mark, "[dialog] Failure / Unknown mediafile in cache!");
		}

		[Fact]
		public void Tracking_is_sent_at_once_or_queued_for_the_next_sync()
		{
			SignIn("rep1");
			var server = App.ServerLines.Count;
			// With the server up the event is sent at once. With it stopped, the event is queued
			// in the Tracking table, polled for up to about 5 seconds, and the next sync sends it
			// and empties the table.
			var mark = Post("tracking", "{\"tag\":\"view\",\"data\":\"sent\"}", "k");
			Device.WaitFor("bridgeResult('k', null);", mark);
			App.WaitForServer("[tracking] rep1 view sent", server);
			App.StopServer();
			Post("tracking", "{\"tag\":\"view\",\"data\":\"queued\"}", "q");
			for (var i = 0; i < 50 && Database.db.Table<Tracking>().Count() == 0; i++)
			{
				Thread.Sleep(100);
			}
			Assert.Equal("queued", Database.db.Table<Tracking>().Single().data);
			App.StartServer();
			Post("showsettings");
			Assert.Equal("true", Call("sync"));
			Assert.Empty(Database.db.Table<Tracking>().ToList());
			App.WaitForServer("[tracking] rep1 view queued", server);
		}

		[Fact]
		public void Mail_hands_attachments_to_the_mail_app_and_answers_its_result()
		{
			SignInAndSync("rep1");
			// Attachments come as one name or as a JSON array in a string; a broken array answers
			// false at once, no attachments print none, and the mail app's result ok or cancel
			// becomes true or false.
			var mark = Post("sendmail", "{\"to\":\"a@example.com\",\"subject\":\"Hi\",\"body\":\"Text\",\"attachments\":\"brochure\"}", "s1");
			Device.WaitFor("[mail] to=a@example.com subject=Hi attachments: brochure.pdf (597 bytes)", mark);
			Run("result ok");
			Device.WaitFor("bridgeResult('s1', true);", mark);
			mark = Post("sendmail", "{\"to\":\"a@example.com\",\"subject\":\"Two\",\"attachments\":\"[\\\"brochure\\\",\\\"intro\\\"]\"}", "s2");
			Device.WaitFor("attachments: brochure.pdf (597 bytes), intro.mp4 (424 bytes)", mark);
			Run("result cancel");
			Device.WaitFor("bridgeResult('s2', false);", mark);
			Assert.Equal("false", Call("sendmail", "{\"to\":\"a@example.com\",\"subject\":\"Hi\",\"attachments\":\"[broken\"}"));
			mark = Post("sendmail", "{\"to\":\"a@example.com\",\"subject\":\"None\"}", "s3");
			Device.WaitFor("[mail] to=a@example.com subject=None attachments: none", mark);
			Run("result ok");
			Device.WaitFor("bridgeResult('s3', true);", mark);
		}

		[Fact]
		public void Barcodes_are_created_as_svg_and_read_by_the_camera()
		{
			// The SVG changes with the text and with the barcode type. The scan console command
			// gives what the camera sees: a format and text become the result, and cancel gives
			// null.
			var qr = Call("createbarcode", "{\"type\":\"QR_CODE\",\"text\":\"BelraVel\"}");
			Assert.Contains("<svg", qr);
			Assert.NotEqual(qr, Call("createbarcode", "{\"type\":\"QR_CODE\",\"text\":\"Other\"}"));
			Assert.NotEqual(qr, Call("createbarcode", "{\"type\":\"CODE_128\",\"text\":\"BelraVel\"}"));
			var mark = Post("scanbarcode", "{}", "b1");
			Device.WaitFor("[camera] scanning", mark);
			Run("scan QR_CODE hello world");
			Device.WaitFor("bridgeResult('b1', {\"text\":\"hello world\",\"format\":\"QR_CODE\"});", mark);
			mark = Post("scanbarcode", "{}", "b2");
			Device.WaitFor("[camera] scanning", mark);
			Run("scan cancel");
			Device.WaitFor("bridgeResult('b2', null);", mark);
		}
	}
}
