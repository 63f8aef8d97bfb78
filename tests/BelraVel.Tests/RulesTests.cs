/*
 * Tests that call the sync, user and API services directly, without the bridge, to pin down edge
 * cases: which zip entries get unpacked and what a failed unzip leaves behind, how the start
 * content follows the offered list, and how the pending download size is written.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using BelraVel.Models;
using File = System.IO.File;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BelraVel.Tests
{
	/// <summary>
	/// The rules that unzipping, the start content choice and InitValues rest on.
	/// </summary>
	public class RulesTests : AppTest
	{
		public RulesTests(AppFixture app) : base(app)
		{
		}

		[Fact]
		public async Task Unzip_skips_entries_whose_path_leaves_the_folder()
		{
			var folder = Path.Combine(App.DataDir, "unzip");
			Directory.CreateDirectory(folder);
			var zip = Path.Combine(folder, "a.zip");
			using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				// One entry stays inside, one climbs out with .., one has a rooted path, one a
				// drive letter and one is empty; only in/ok.txt may turn up anywhere under the
				// data folder.
				foreach (var name in new[] { "in/ok.txt", "../escaped.txt", Path.Combine(folder, "rooted.txt"), "c:/drive.txt", "in/empty.txt" })
				{
					using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
					{
						writer.Write(name.EndsWith("empty.txt") ? "" : "x");
					}
				}
			}
			Assert.True(await SyncService.DefaultService.UnzipAsync(null, zip, Path.Combine(folder, "out")));
			Assert.Equal(new[] { Path.Combine(folder, "out", "in", "ok.txt") }, Directory.GetFiles(App.DataDir, "*.txt", SearchOption.AllDirectories));
			// A successful unzip deletes the zip; with the two extra arguments set to true, a
			// failed one leaves it in place.
			Assert.False(File.Exists(zip));
			File.WriteAllText(zip, "no zip");
			Assert.False(await SyncService.DefaultService.UnzipAsync(null, zip, Path.Combine(folder, "broken"), true, true));
			Assert.True(File.Exists(zip));
			using (var archive = ZipFile.Open(Path.Combine(folder, "b.zip"), ZipArchiveMode.Create))
			{
				// in/ok.txt is both a file and a folder, so the unzip fails, and the partly
				// written target folder is removed.
				foreach (var name in new[] { "in/ok.txt", "in/ok.txt/sub.txt" })
				{
					using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
					{
						writer.Write("x");
					}
				}
			}
			Assert.False(await SyncService.DefaultService.UnzipAsync(null, Path.Combine(folder, "b.zip"), Path.Combine(folder, "partial"), true, true));
			Assert.False(Directory.Exists(Path.Combine(folder, "partial")));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void Settings_preselect_a_single_start_content_and_drop_one_no_longer_offered()
		{
			SignIn("rep1");
			var user = UserService.DefaultService.CurrentUser;
			var settings = ApiService.DefaultService.DownloadSettingsAsync().Result;
			// A single offered start content is preselected, a longer list keeps the current
			// choice, and a list without the current choice clears it in the database too.
			settings["startcontents"] = new JArray("products");
			user.laststartcontent = null;
			UserService.DefaultService.UpdateUserFromSettings(settings);
			Assert.Equal("products", user.laststartcontent);
			settings["startcontents"] = new JArray("pricing", "products");
			UserService.DefaultService.UpdateUserFromSettings(settings);
			Assert.Equal("products", user.laststartcontent);
			settings["startcontents"] = new JArray("pricing");
			UserService.DefaultService.UpdateUserFromSettings(settings);
			Assert.Null(Database.db.Table<User>().Single(p => p.id == user.id).laststartcontent);
		}

		[Fact]
		public void InitValues_gives_no_size_without_pending_files_and_whole_MB_above_one()
		{
			SignIn("rep1");
			Database.db.DeleteAll<SyncFile>();
			Assert.Contains("\"syncmsg\":\"\"", UserService.DefaultService.InitValues());
			// Two pending files of 200000 and 3300000 bytes, 3500000 in all, are shown as 3MB.
			Database.db.Insert(new SyncFile() { id = "a", length = 200000 });
			Database.db.Insert(new SyncFile() { id = "c", length = 3300000 });
			Assert.Contains("\"syncmsg\":\"New content available: 3MB\"", UserService.DefaultService.InitValues());
			Database.db.DeleteAll<SyncFile>();
		}
	}
}
