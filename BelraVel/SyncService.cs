/*
 * Brings the current user's contents, content files and media files in line with settings
 * downloaded from the server, using SQLite tables as staging. Settings are merged into SyncContent
 * and SyncFile rows. Files still missing become FileDownload rows, which receive URLs and are then
 * downloaded into the user's download folder and unpacked. Ready contents and downloaded media
 * then become Content and File rows and are placed in their content and media folders. Leftover
 * rows and orphaned download entries are then removed. SyncAsync runs these steps in order,
 * because each step reads the downloaded, unzipped and ready flags that earlier steps set. One
 * shared instance holds the running flag and the cancellation source.
 */
using System;
using Newtonsoft.Json.Linq;
using SQLite;
using BelraVel.Models;
using static BelraVel.Services;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using File = BelraVel.Models.File;

namespace BelraVel
{
	public class SyncService
	{
		/// <summary>
		/// The single shared instance returned by DefaultService. The fields below belong to it, so
		/// every caller shares one running flag and one token source.
		/// </summary>
		private static SyncService instance = new SyncService();

		/// <summary>
		/// Set at the start of SyncAsync and cleared at its end. While it is true, further
		/// SyncAsync calls return false at once.
		/// </summary>
		private bool syncRunning = false;

		/// <summary>
		/// Created for each run and set back to null when the run ends. CancelSync uses it only
		/// while a run is active.
		/// </summary>
		private CancellationTokenSource cts = null;

		public static SyncService DefaultService
		{
			get
			{
				return SyncService.instance;
			}
		}

		/// <summary>
		/// Returns false whenever a sync is already running, and true once the settings were
		/// downloaded and processed. Every step checks the token so CancelSync stops at the next
		/// step.
		/// </summary>
		public async Task<bool> SyncAsync(bool downloadContent = true)
		{
			if (syncRunning)
			{
				return false;
			}
				
			syncRunning = true;
			// A fresh source for each run, so a cancel sent during an earlier run does not stop
			// this one.
			cts = new CancellationTokenSource();

			bool result = false;

			// The status is read once. The same value later decides whether downloads may start,
			// so a network change during the run is not seen.
			var networkStatus = DeviceService.CurrentNetworkStatus;
			if (networkStatus == NetworkStatus.NoConnection)
			{
				await GuiService.ShowMessageAsync(AppStrings.FAILURE, AppStrings.NO_INTERNET, AppStrings.OK);
			}
			else
			{
				// Queued tracking rows are sent before the settings are fetched. The upload's
				// result does not affect the rest of the run.
				RefreshSyncStatus("running", 0, "Upload data queue...");
				//upload data queue
				await UploadTrackingQueue();

				//download settings
				RefreshSyncStatus("running", 0, "Download settings...");
				var settings = await ApiService.DefaultService.DownloadSettingsAsync();
				// With no settings, nothing is processed and the result stays false.
				if (settings != null)
				{
					try
					{
						RefreshSyncStatus("running", 0, "Process settings...");

						//update services
						UserService.DefaultService.UpdateUserFromSettings(settings);

						//contents and files
						UpdateContentAndFilesFromSettings(settings);

						// Read after the user was updated from the new settings, so the download
						// mode comes from this run's settings.
						string downloadmode = UserService.DefaultService.CurrentUser.downloadmode;

						// Runs even when downloadContent is false, so rows with an empty URL get
						// one for a later run.
						if (!cts.IsCancellationRequested)
						{
							//update file download url
							await UpdateDownloadUrlsAsync();
						}

						//download
						if (!cts.IsCancellationRequested && downloadContent &&
							((downloadmode == "wifi" && networkStatus == NetworkStatus.WiFi) ||
							(downloadmode == "cellular" && (networkStatus == NetworkStatus.Cellular || networkStatus == NetworkStatus.WiFi))))
						{
							// Reached only in "wifi" mode on WiFi, or in "cellular" mode on
							// cellular or WiFi. Any other mode value skips downloading.
							RefreshSyncStatus("running", 0, "Downloading files...");
							await DownloaderAsync(cts.Token);

							RefreshSyncStatus("running", 0, "Unpacking files...");
							// Runs after the downloader, so zips fetched in this run are unpacked
							// in the same run.
							await UnpackingDownloadsAsync(cts.Token);
						}
						else
						{
							// When nothing is downloaded, the folder is still created so the later
							// steps that read it find it.
							string downloadFolder = UserService.DefaultService.CurrentUserDownloadFolder;
							if (!PathService.FolderExists(downloadFolder))
							{
								PathService.CreateFolder(downloadFolder);
							}
						}

						//process files
						RefreshSyncStatus("running", 0, "Process files...");
						// Contents are moved into place only when every content is ready.
						// CheckContentDownloads stores the ready flags as a side effect. If a
						// cancel was requested, the && short-circuits and it is not called.
						if (!cts.IsCancellationRequested && CheckContentDownloads())
						{
							//process contents with files
							ProcessContentsWithFiles();
						}
						// Media processing does not depend on whether the contents are ready.
						if (!cts.IsCancellationRequested)
						{
							//process media files
							ProcessMediaFiles();
						}
						if (!cts.IsCancellationRequested)
						{
							//garbage selection for deletion
							GarbageCollection();
						}
						// The system files check below runs even after a cancel. A cancel between
						// steps skips only the remaining steps, and the run still returns true.
						RefreshSyncStatus("running", 0, "Finished");

						//update system
						bool updateWindow = await CheckAndUpdateSystemFilesAsync(settings);
						// The settings page is refreshed only when new system files were unpacked.
						if (updateWindow)
						{
							GuiService.RefreshHtml("settings", true);
						}
						result = true;
					}
					catch (Exception)
					{
						// Each step commits its own small transactions, so only the transaction
						// open at the failure is rolled back. Earlier commits stay. A cancel
						// during a file transfer also ends here, and the run returns false.
						if (Database.db.IsInTransaction)
						{
							Database.db.Rollback();
						}
					}
				}
			}

			// Reset on this path even when settings were missing or processing failed, so a new
			// sync can start.
			syncRunning = false;
			cts = null;
			RefreshSyncStatus("finished", 0, "");

			return result;
		}

		/// <summary>
		/// Returns true only when a run was active and its token was signalled. Steps stop at their
		/// next check of the token.
		/// </summary>
		public bool CancelSync()
		{
			if (syncRunning && cts != null)
			{
				cts.Cancel();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true only when the queue had rows and all of them were accepted. It returns
		/// false with no connection, with an empty queue, or at the first rejected row. Stopping at
		/// that row leaves it and every later row queued in order. Each accepted row is deleted in
		/// its own transaction right after upload, so rows already sent are not sent again.
		/// </summary>
		public async Task<bool> UploadTrackingQueue()
		{
			//check network and try data upload (exit tracking)
			if (DeviceService.CurrentNetworkStatus == NetworkStatus.NoConnection)
			{
				return false;
			}

			List<Tracking> trackings = Database.db.Table<Tracking>().ToList();
			if (trackings.Count > 0)
			{
				foreach (var tracking in trackings)
				{
					bool result = await ApiService.DefaultService.Tracking(tracking);
					if (result)
					{
						//delete
						Database.db.BeginTransaction();
						Database.db.Delete(tracking);
						Database.db.Commit();
					}
					else
					{
						return false;
					}
				}
				return true;
			}
				
			return false;
		}

		/// <summary>
		/// Runs on a pool thread. Progress adds the bytes of finished files to the current file's
		/// bytes. Example: two files of 100 and 300 bytes give a total of 400. After 150 bytes of
		/// the second, (100 + 150) / 400 shows 62%.
		/// </summary>
		private async Task DownloaderAsync(CancellationToken token)
		{
			await Task.Run(async () => 
			{
				string path = UserService.DefaultService.CurrentUserDownloadFolder;
				if (!PathService.FolderExists(path))
				{
					PathService.CreateFolder(path);
				}

				// Only rows that have a URL are downloaded. Rows are ordered by type and then by
				// size, so smaller files of a type come first.
				var _fileDownloads = Database.db.Table<FileDownload>().
					Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.downloadUrl != "").
					OrderBy(p => p.type).ThenBy(p => p.length).ToList();

				long totalBytes = _fileDownloads.Sum(p => p.length);
				long downloadedBytes = 0;

				RefreshSyncStatusDownload(downloadedBytes, totalBytes);

				foreach (FileDownload _fileDownload in _fileDownloads)
				{
					if (token.IsCancellationRequested)
					{
						break;
					}

					string file = PathService.Combine(path, _fileDownload.blobfileid);
					bool result = await DownloadFileAsync(_fileDownload.downloadUrl, file, 
						(downloaded, total) => RefreshSyncStatusDownload((downloadedBytes + downloaded), totalBytes), token);

					// Counted even when the download failed, so the progress keeps moving past the
					// file.
					downloadedBytes += _fileDownload.length;

					if (result)
					{
						//check length of file download
						if (PathService.FileExists(file) && PathService.FileLength(file) == _fileDownload.length)
						{
							//download ok - update syncfiles for this file download
							Database.db.BeginTransaction();
							// Several SyncFile rows can share one id under different contents or
							// modules. One download marks all of them.
							foreach (var syncFile in Database.db.Table<SyncFile>().Where(p => p.id == _fileDownload.fileid))
							{
								syncFile.downloaded = true;
								Database.db.Update(syncFile);
							}
							// Removing the row takes the file out of the download queue.
							Database.db.Delete(_fileDownload);
							Database.db.Commit();
						}
						else
						{
							result = false;
						}
					}

					if (!result)
					{
						//download failed or new download needed (empty url)
						if (PathService.FileExists(file))
						{
							PathService.DeleteFile(file);
						}
						// An empty URL makes UpdateDownloadUrlsAsync request a new one on the next
						// run. Until then the downloader skips the row.
						_fileDownload.downloadUrl = "";

						Database.db.BeginTransaction();
						Database.db.Update(_fileDownload);
						Database.db.Commit();
					}
				}
			});
		}

		/// <summary>
		/// Requests URLs for every row of the user that lacks one, in a single call listing each id
		/// and type. The reply is read as a map keyed by file id. Rows missing from it keep an
		/// empty URL and are skipped by the downloader.
		/// </summary>
		private async Task UpdateDownloadUrlsAsync()
		{
			var _fileDownloads = Database.db.Table<FileDownload>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.downloadUrl == "").ToList();
			if (_fileDownloads.Count > 0)
			{
				//update urls
				var urls = await ApiService.DefaultService.GetDownloadUrlsForFilesAsync(JObject.FromObject(new { fileids = _fileDownloads.Select(p => new { id = p.fileid, type = p.type }).ToArray() }));
				// All URL updates are written in one transaction.
				Database.db.BeginTransaction();
				foreach (FileDownload _fileDownload in _fileDownloads)
				{
					if (urls.ContainsKey(_fileDownload.fileid))
					{
						//url
						_fileDownload.downloadUrl = urls[_fileDownload.fileid];
						Database.db.Update(_fileDownload);
					}
				}
				Database.db.Commit();
			}
		}

		private async Task UnpackingDownloadsAsync(CancellationToken token)
		{
			await Task.Run(async () => 
				{
					// Only zip files that belong to a content and are not yet unzipped. Rows are
					// ordered so those not marked downloaded come first.
					var _syncFiles = Database.db.Table<SyncFile>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.contentid != "" && p.ext == ".zip" && p.unzipped == false).OrderBy(p => p.downloaded).ToList();

					string folder = UserService.DefaultService.CurrentUserDownloadFolder;
					foreach (SyncFile _syncFile in _syncFiles)
					{
						if (token.IsCancellationRequested)
						{
							break;
						}

						string file = PathService.Combine(folder,_syncFile.blobfileid);
						// The folder is named after the blob id plus "_unzip", with "_cache" added
						// for cacheable files, for example "<blobfileid>_unzip_cache".
						// UpdateFileDownloads and ProcessContentsWithFiles look for the same
						// names.
						string folderUnzip = PathService.Combine(folder, _syncFile.blobfileid + "_unzip");
						if (_syncFile.cacheable) 
						{
							folderUnzip += "_cache";
						}

						// Unpacks only when the zip is present and its folder is not. An existing
						// folder is taken as already unpacked and handled by the branch below.
						if (PathService.FileExists(file) && !PathService.FolderExists(folderUnzip))
						{
							//unpack
							if (!PathService.FolderExists(folderUnzip))
							{
								PathService.CreateFolder(folderUnzip);
							}

							// On success UnzipAsync deletes the zip. On failure it deletes the
							// folder, and the row is marked not downloaded, so the next run's
							// UpdateFileDownloads queues the file again.
							if (await UnzipAsync(null, file, folderUnzip, true, true))
							{
								_syncFile.unzipped = true;
							}
							else 
							{
								_syncFile.downloaded = false;
								_syncFile.unzipped = false;
							}
								
							Database.db.BeginTransaction();
							Database.db.Update(_syncFile);
							Database.db.Commit();
						}
						else if (PathService.FolderExists(folderUnzip))
						{
							_syncFile.downloaded = true;
							_syncFile.unzipped = true;
							Database.db.BeginTransaction();
							Database.db.Update(_syncFile);
							Database.db.Commit();
						}
					}
				});
		}
			
		/// <summary>
		/// A content is ready when all of its files are downloaded and, for zips, also unzipped.
		/// Example: with three files, one of them a downloaded zip that is not unzipped, 2 of 3
		/// count and the content is not ready. A content with no files gives 0 == 0 and is ready.
		/// Returns true only if every content is ready, and also when there are none.
		/// </summary>
		private bool CheckContentDownloads()
		{
			//update contents and files ready state
			var _syncContents = Database.db.Table<SyncContent>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id).ToList();
			var _syncFiles = Database.db.Table<SyncFile>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.contentid != "").ToList();
			bool result = true;
			Database.db.BeginTransaction();
			foreach (SyncContent _syncContent in _syncContents)
			{
				int countAllFiles = _syncFiles.Count(p => p.contentid == _syncContent.id);
				int countDownloadedOrUnzippedFiles = _syncFiles.Count(p => p.contentid == _syncContent.id && p.downloaded == true && (p.ext != ".zip" || p.unzipped == true));

				//update ready
				if (countDownloadedOrUnzippedFiles == countAllFiles)
				{
					_syncContent.ready = true;
				}
				else 
				{
					result = false;
					_syncContent.ready = false;
				}

				Database.db.Update(_syncContent);
			}
			Database.db.Commit();

			return result;
		}

		/// <summary>
		/// Contents are updated first, then files, then downloads. UpdateFileDownloads reads the
		/// SyncFile rows that UpdateFiles has just written.
		/// </summary>
		private void UpdateContentAndFilesFromSettings(JToken settings)
		{
			UpdateContents(settings.Value<JToken>("contents"));
			UpdateFiles(settings.Value<JToken>("files"));
			UpdateFileDownloads();
		}

		/// <summary>
		/// Merges the settings' content list into the user's SyncContent rows. New ids are inserted
		/// as not ready. Changes to name, beta or startid are written. Each matched row leaves the
		/// local list, so the rows still in it at the end are missing from the settings and are
		/// deleted. Returns whether anything changed.
		/// </summary>
		private bool UpdateContents(JToken contents)
		{
			bool changed = false;
			string userId = UserService.DefaultService.CurrentUser.id;
			var _syncContents = Database.db.Table<SyncContent>().Where(p => p.userid == userId).ToList();

			// With no contents list, nothing is matched and every SyncContent row of the user is
			// deleted below.
			if (contents == null)
			{
				changed = true;
			}
			else
			{
				foreach (JToken content in contents)
				{
					SyncContent _syncContent = _syncContents.Find(p => p.id == content.Value<string>("id"));
					if (_syncContent == null)
					{
						//insert new content
						_syncContent = new SyncContent();
						_syncContent.id = content.Value<string>("id");
						_syncContent.userid = userId;
						_syncContent.name = content.Value<string>("name");
						_syncContent.beta = content.Value<bool>("beta");
						_syncContent.startid = content.Value<string>("startid");
						_syncContent.ready = false;

						Database.db.BeginTransaction();
						Database.db.Insert(_syncContent);
						Database.db.Commit();
						changed = true;
					}
					else
					{
						// A matched row leaves the list so the deletion pass below keeps it.
						_syncContents.Remove(_syncContent);

						bool update = false;
						if (_syncContent.name != content.Value<string>("name"))
						{
							update = true;
							_syncContent.name = content.Value<string>("name");
						}
						if (_syncContent.beta != content.Value<bool>("beta"))
						{
							update = true;
							_syncContent.beta = content.Value<bool>("beta");
						}
						if (_syncContent.startid != content.Value<string>("startid"))
						{
							update = true;
							_syncContent.startid = content.Value<string>("startid");
						}

						if (update)
						{
							Database.db.BeginTransaction();
							Database.db.Update(_syncContent);
							Database.db.Commit();
							changed = true;
						}
					}
				}
			}

			//delete contents no longer in settings
			if (_syncContents.Count() > 0)
			{
				changed = true;
				Database.db.BeginTransaction();
				foreach (SyncContent _syncContent in _syncContents)
				{
					Database.db.Delete(_syncContent);
				}
				Database.db.Commit();
			}

			return changed;
		}

		/// <summary>
		/// Works like UpdateContents, but a row is matched by id, contentid and moduleid together.
		/// The same file id can therefore appear under several contents or modules as separate
		/// rows.
		/// </summary>
		private bool UpdateFiles(JToken files)
		{
			bool changed = false;
			string userId = UserService.DefaultService.CurrentUser.id;
			var _syncFiles = Database.db.Table<SyncFile>().Where(p => p.userid == userId).ToList();

			if (files == null)
			{
				changed = true;
			}
			else
			{
				foreach (JToken file in files)
				{
					SyncFile _syncFile = _syncFiles.SingleOrDefault(p => p.id == file.Value<string>("id") && p.contentid == file.Value<string>("contentid") && p.moduleid == file.Value<string>("moduleid"));
					if (_syncFile == null)
					{
						//insert new file
						_syncFile = new SyncFile();
						_syncFile.id = file.Value<string>("id");
						_syncFile.userid = userId;
						_syncFile.contentid = file.Value<string>("contentid");
						_syncFile.moduleid = file.Value<string>("moduleid");
						_syncFile.blobfileid = file.Value<string>("fileid");
						_syncFile.name = file.Value<string>("name");
						_syncFile.ext = file.Value<string>("ext");
						_syncFile.md5 = file.Value<string>("md5");
						_syncFile.length = file.Value<long>("length");
						_syncFile.downloaded = false;
						_syncFile.unzipped = false;
						_syncFile.type = file.Value<int>("type");
						_syncFile.cacheable = file.Value<bool>("cacheable");

						Database.db.BeginTransaction();
						Database.db.Insert(_syncFile);
						Database.db.Commit();
						changed = true;
					}
					else
					{
						_syncFiles.Remove(_syncFile);

						bool update = false;
						// A different fileid means a new version. Every field is replaced and both
						// flags are reset, so the file is fetched again. With the same fileid,
						// only a name change is taken over.
						if (_syncFile.blobfileid != file.Value<string>("fileid"))
						{
							//new file version
							update = true;
							_syncFile.contentid = file.Value<string>("contentid");
							_syncFile.moduleid = file.Value<string>("moduleid");
							_syncFile.blobfileid = file.Value<string>("fileid");
							_syncFile.name = file.Value<string>("name");
							_syncFile.ext = file.Value<string>("ext");
							_syncFile.md5 = file.Value<string>("md5");
							_syncFile.length = file.Value<long>("length");
							_syncFile.downloaded = false;
							_syncFile.unzipped = false;
							_syncFile.type = file.Value<int>("type");
							_syncFile.cacheable = file.Value<bool>("cacheable");
						}
						else if (_syncFile.name != file.Value<string>("name"))
						{
							//rename
							update = true;
							_syncFile.name = file.Value<string>("name");
						}

						if (update)
						{
							Database.db.BeginTransaction();
							Database.db.Update(_syncFile);
							Database.db.Commit();
							changed = true;
						}
					}
				}
			}

			//delete files no longer in settings
			if (_syncFiles.Count() > 0)
			{
				changed = true;
				Database.db.BeginTransaction();
				foreach (SyncFile _syncFile in _syncFiles)
				{
					Database.db.Delete(_syncFile);
				}
				Database.db.Commit();
			}

			return changed;
		}

		/// <summary>
		/// Decides for each SyncFile whether the file is already on disk or needs a FileDownload
		/// row. Rows that are found on disk are marked downloaded here without any transfer.
		/// </summary>
		private bool UpdateFileDownloads()
		{
			bool changed = false;
			string userId = UserService.DefaultService.CurrentUser.id;
			var _files = Database.db.Table<File>().Where(p => p.userid == userId).ToList();
			var _syncFiles = Database.db.Table<SyncFile>().Where(p => p.userid == userId).ToList();
			// Any download row of this user not claimed through AddOrKeepFileDownload or the
			// "download already queued" branch stays in this list and is deleted at the end.
			var _fileDownloads = Database.db.Table<FileDownload>().Where(p => p.userid == userId).ToList();
			// Ids of queued type-1 downloads. The list grows during the loop, so a cacheable file
			// shared by several SyncFile rows is queued only once.
			var cacheableFileIds = _fileDownloads.Where(p => p.type == 1).Select(p => p.fileid).ToList();

			foreach (SyncFile _syncFile in _syncFiles)
			{
				// A non-temporary file marked downloaded but with none of its four disk forms is
				// reset so it is handled again below. The forms are the raw blob, the "_unzip"
				// folder for zips, the "_cache" file, and the "_unzip_cache" folder for zips.
				string downloadFolder = UserService.DefaultService.CurrentUserDownloadFolder;
				bool isZip = _syncFile.ext == ".zip";

				//downloaded file missing in download folder
				if (_syncFile.downloaded && _syncFile.type != (int)BelraVel_File.Temporary
					&& !PathService.FileExists(PathService.Combine(downloadFolder, _syncFile.blobfileid))
					&& !(isZip && PathService.FolderExists(PathService.Combine(downloadFolder, _syncFile.blobfileid + "_unzip")))
					&& !PathService.FileExists(PathService.Combine(downloadFolder, _syncFile.blobfileid + "_cache"))
					&& !(isZip && PathService.FolderExists(PathService.Combine(downloadFolder, _syncFile.blobfileid + "_unzip_cache"))))
				{
					_syncFile.downloaded = false;
					_syncFile.unzipped = false;
					Database.db.BeginTransaction();
					Database.db.Update(_syncFile);
					Database.db.Commit();
				}

				if (!_syncFile.downloaded && _syncFile.type == (int)BelraVel_File.Temporary)
				{
					//temporary files are not downloaded
					_syncFile.downloaded = true;
					Database.db.BeginTransaction();
					Database.db.Update(_syncFile);
					Database.db.Commit();
				}
				else if (!_syncFile.downloaded && _syncFile.type != (int)BelraVel_File.Temporary)
				{
					// Cacheable type-1 files reuse a cached copy from an earlier run when one
					// exists. Otherwise they are queued once.
					if (_syncFile.cacheable && _syncFile.type == 1)
					{
						if (isZip && PathService.FolderExists(PathService.Combine(downloadFolder, _syncFile.blobfileid + "_unzip_cache")))
						{
							//cached zip
							_syncFile.downloaded = true;
							_syncFile.unzipped = true;
							Database.db.BeginTransaction();
							Database.db.Update(_syncFile);
							Database.db.Commit();
						}
						else if (!isZip && PathService.FileExists(PathService.Combine(downloadFolder, _syncFile.blobfileid + "_cache")))
						{
							//cached singlefile
							_syncFile.downloaded = true;
							Database.db.BeginTransaction();
							Database.db.Update(_syncFile);
							Database.db.Commit();
						}
						else if (!cacheableFileIds.Contains(_syncFile.id))
						{
							cacheableFileIds.Add(_syncFile.id);
							AddOrKeepFileDownload(_fileDownloads, _syncFile, userId);
						}
						else
						{
							//download already queued
							FileDownload _fileDownload = _fileDownloads.SingleOrDefault(p => p.fileid == _syncFile.id);
							if (_fileDownload != null)
							{
								_fileDownloads.Remove(_fileDownload);
							}
						}
					}
					else if (_files.Count(p => p.id == _syncFile.id && p.blobfileid == _syncFile.blobfileid) == 1)
					{
						//file already in place
						_syncFile.downloaded = true;
						// Exactly one File row with the same id and blob id means the file is
						// already in place. For zips, unzipped is set so that
						// CheckContentDownloads counts the file.
						_syncFile.unzipped = isZip;
						Database.db.BeginTransaction();
						Database.db.Update(_syncFile);
						Database.db.Commit();
					}
					else
					{
						AddOrKeepFileDownload(_fileDownloads, _syncFile, userId);
					}
				}
			}

			//delete unused file downloads
			if (_fileDownloads.Count() > 0)
			{
				changed = true;
				Database.db.BeginTransaction();
				foreach (FileDownload _fileDownload in _fileDownloads)
				{
					Database.db.Delete(_fileDownload);
				}
				Database.db.Commit();
			}

			return changed;
		}

		private void AddOrKeepFileDownload(List<FileDownload> fileDownloads, SyncFile syncFile, string userId)
		{
			// Three cases. With no row, a row is inserted with an empty URL, which
			// UpdateDownloadUrlsAsync fills later. With the same blob id, the row is kept by
			// taking it off the deletion list. With another blob id, the row is reset to the new
			// version and also kept.
			FileDownload _fileDownload = fileDownloads.SingleOrDefault(p => p.fileid == syncFile.id);
			if (_fileDownload == null)
			{
				//new download
				_fileDownload = new FileDownload();
				_fileDownload.userid = userId;
				_fileDownload.fileid = syncFile.id;
				_fileDownload.blobfileid = syncFile.blobfileid;
				_fileDownload.downloadUrl = "";
				_fileDownload.length = syncFile.length;
				_fileDownload.type = syncFile.type;

				Database.db.BeginTransaction();
				Database.db.Insert(_fileDownload);
				Database.db.Commit();
			}
			else if (_fileDownload.blobfileid == syncFile.blobfileid)
			{
				fileDownloads.Remove(_fileDownload);
			}
			else
			{
				//new file version
				fileDownloads.Remove(_fileDownload);
				_fileDownload.blobfileid = syncFile.blobfileid;
				_fileDownload.downloadUrl = "";
				_fileDownload.length = syncFile.length;
				_fileDownload.type = syncFile.type;

				Database.db.BeginTransaction();
				Database.db.Update(_fileDownload);
				Database.db.Commit();
			}
		}

		/// <summary>
		/// Totals up to 10 MiB are shown in kB, larger ones in MB, with integer division. Example:
		/// 5242880 of 20971520 bytes gives 25% and the text "25% (5/20MB)". The unit is appended to
		/// the total only.
		/// </summary>
		private void RefreshSyncStatusDownload(long downloadedBytes, long totalBytes)
		{
			//refresh status
			int div = 1024;
			string unit = "kB";
			if (totalBytes > 10 * 1024 * 1024)
			{				
				div = 1024 * 1024;
				unit = "MB";
			}
				
			// A zero total shows 0% instead of dividing by zero.
			int percentage = totalBytes > 0 ? (int)((double)downloadedBytes / totalBytes * 100) : 0;
			RefreshSyncStatus("running", percentage, $"{percentage}% ({downloadedBytes / div}/{totalBytes / div + unit})");
		}

		/// <summary>
		/// Turns SyncContent rows into Content rows and moves their SyncFiles into File rows and
		/// content folders. Each SyncContent row is deleted after its pass. Its SyncFiles are
		/// handled only when the content is ready. Contents without a SyncContent lose their folder
		/// and rows, and leftover non-media File rows lose their single files.
		/// </summary>
		private void ProcessContentsWithFiles()
		{
			//process syncContents (with syncFiles)
			var _contents = Database.db.Table<Content>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id).ToList();
			var _syncContents = Database.db.Table<SyncContent>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id).ToList();
			// Media files are left out here. ProcessMediaFiles handles them.
			var _files = Database.db.Table<File>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.type != (int)BelraVel_File.Media).ToList();

			string folderDownloads = UserService.DefaultService.CurrentUserDownloadFolder;

			string folderContents = UserService.DefaultService.CurrentUserContentFolder;
			if (!PathService.FolderExists(folderContents))
			{
				PathService.CreateFolder(folderContents);
			}

			foreach (SyncContent _syncContent in _syncContents)
			{
				// A matched content leaves the list so the cleanup below keeps it.
				Content _content = _contents.SingleOrDefault(p => p.id == _syncContent.id);
				if (_content != null)
				{
					_contents.Remove(_content);
				}

				if (_syncContent.ready)
				{
					if (_content == null)
					{
						_content = new Content();
						_content.id = _syncContent.id;
						_content.userid = UserService.DefaultService.CurrentUser.id;
						_content.name = _syncContent.name;
						_content.beta = _syncContent.beta;
						_content.startid = _syncContent.startid;

						Database.db.BeginTransaction();
						Database.db.Insert(_content);
						Database.db.Commit();
					}
					else if (_content.name != _syncContent.name || _content.beta != _syncContent.beta || _content.startid != _syncContent.startid)
					{
						_content.name = _syncContent.name;
						_content.beta = _syncContent.beta;
						_content.startid = _syncContent.startid;

						Database.db.BeginTransaction();
						Database.db.Update(_content);
						Database.db.Commit();
					}

					//process corresponding syncFiles
					var files = _files.Where(p => p.contentid == _content.id).ToList();
					var _syncFiles = Database.db.Table<SyncFile>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.contentid == _content.id).ToList();

					//create folder for contentid if not exists
					string folderContentId = PathService.Combine(folderContents, _content.id);
					if (!PathService.FolderExists(folderContentId))
					{
						PathService.CreateFolder(folderContentId);
					}
						
					foreach (SyncFile _syncFile in _syncFiles)
					{
						// A matched file leaves both lists, so neither cleanup below removes it.
						File file = files.SingleOrDefault(p => p.id == _syncFile.id && p.contentid == _syncFile.contentid && p.moduleid == _syncFile.moduleid);
						if (file != null)
						{
							files.Remove(file);
							_files.Remove(file);
						}

						// The target is contents/<contentid>, or contents/<contentid>/<moduleid>
						// when a module is set.
						string folder = folderContentId;
						if (!string.IsNullOrEmpty(_syncFile.moduleid))
						{
							//module
							folder = PathService.Combine(folderContentId, _syncFile.moduleid);
							if (!PathService.FolderExists(folder))
							{
								PathService.CreateFolder(folder);
							}
						}

						if (file == null)
						{
							//insert new file
							file = new File();
							file.id = _syncFile.id;
							file.userid = UserService.DefaultService.CurrentUser.id;
							file.contentid = _syncFile.contentid;
							file.moduleid = _syncFile.moduleid;
							file.blobfileid = _syncFile.blobfileid;
							file.name = _syncFile.name;
							file.ext = _syncFile.ext;
							file.md5 = _syncFile.md5;
							file.length = _syncFile.length;
							file.unzipped = _syncFile.unzipped;
							file.type = _syncFile.type;

							Database.db.BeginTransaction();
							Database.db.Insert(file);
							Database.db.Commit();

							//file operation ok - all except temporary files (onlyfordownload and android)
							if (_syncFile.type != (int)BelraVel_File.Temporary)
							{
								//file operation
								if (_syncFile.unzipped)
								{
									//zipfile
									string unzippedFile = PathService.Combine(folderDownloads, file.blobfileid + "_unzip");
									// A cacheable zip's folder is copied, so "_unzip_cache" stays
									// for other contents or modules using the same file. Otherwise
									// the unpacked files are moved out of the download folder.
									if (_syncFile.cacheable) 
									{
										unzippedFile += "_cache";
										PathService.CopyAllFilesInDirectory(unzippedFile, folder);
									} 
									else
									{
										PathService.MoveAllFilesInDirectory(unzippedFile, folder);
									}
								}
								else
								{
									//singlefile
									string downloadedFile = PathService.Combine(folderDownloads, file.blobfileid);
									string newFile = PathService.Combine(folder, file.name + file.ext);
									if (_syncFile.cacheable) 
									{
										// A new download is kept under the cache name, from which it is copied.
										if (PathService.FileExists(downloadedFile))
										{
											PathService.MoveFile(downloadedFile, downloadedFile + "_cache");
										}
										downloadedFile += "_cache";
										PathService.CopyFile(downloadedFile, newFile);
										PathService.DisableBackupForFile(newFile);
									}
									else 
									{
										PathService.MoveFile(downloadedFile, newFile);
										PathService.DisableBackupForFile(newFile);
									}
								}
							}
						}
						else if (file.name != _syncFile.name || file.ext != _syncFile.ext || file.blobfileid != _syncFile.blobfileid)
						{
							if (_syncFile.type != (int)BelraVel_File.Temporary)
							{
								//update file (name, ext)
								//file operation
								if (file.blobfileid != _syncFile.blobfileid)
								{
									// Only a single file is deleted here. The files of an old
									// unpacked zip are not removed.
									if (!file.unzipped)
									{
										string removeFile = PathService.Combine(folder, file.name + file.ext);
										PathService.DeleteFile(removeFile);
									}

									if (_syncFile.unzipped)
									{
										//zipfile
										string unzippedFile = PathService.Combine(folderDownloads, _syncFile.blobfileid + "_unzip");
										if (_syncFile.cacheable) 
										{
											unzippedFile += "_cache";
											PathService.CopyAllFilesInDirectory(unzippedFile, folder);
										}
										else
										{
											PathService.MoveAllFilesInDirectory(unzippedFile, folder);
										}
									}
									else
									{
										//singlefile
										string downloadedFile = PathService.Combine(folderDownloads, _syncFile.blobfileid);
										string newFile = PathService.Combine(folder, _syncFile.name + _syncFile.ext);
										if (_syncFile.cacheable) 
										{
											// A new download is kept under the cache name, from which it is copied.
											if (PathService.FileExists(downloadedFile))
											{
												PathService.MoveFile(downloadedFile, downloadedFile + "_cache");
											}
											downloadedFile += "_cache";
											PathService.CopyFile(downloadedFile, newFile);
											PathService.DisableBackupForFile(newFile);
										}
										else
										{
											PathService.MoveFile(downloadedFile, newFile);
											PathService.DisableBackupForFile(newFile);
										}
									}
								}
								else if (file.name != _syncFile.name || file.ext != _syncFile.ext)
								{
									// Only a single file is renamed on disk. For an unpacked zip
									// the names come from the archive, so only the row changes.
									if (!file.unzipped)
									{
										//only rename singlefile (+ ext)
										string oldFile = PathService.Combine(folder, file.name + file.ext);
										string newFile = PathService.Combine(folder, _syncFile.name + _syncFile.ext);
										PathService.MoveFile(oldFile, newFile);
										PathService.DisableBackupForFile(newFile);
									}
								}
							}

							// The row is updated for temporary files as well, but without any file
							// operations.
							file.name = _syncFile.name;
							file.ext = _syncFile.ext;
							file.blobfileid = _syncFile.blobfileid;

							Database.db.BeginTransaction();
							Database.db.Update(file);
							Database.db.Commit();
						}

						//delete syncFile
						Database.db.BeginTransaction();
						// Deleted once applied, so the SyncFile table keeps only files still
						// waiting.
						Database.db.Delete(_syncFile);
						Database.db.Commit();
					}
				}
											
				//delete syncContent
				Database.db.BeginTransaction();
				Database.db.Delete(_syncContent);
				Database.db.Commit();
			}

			//delete unused content folders
			Database.db.BeginTransaction();
			// Contents that no longer come with the settings lose their whole folder, their File
			// rows and their Content row, in one transaction.
			foreach (var _content in _contents)
			{
				string folderContentId = PathService.Combine(folderContents, _content.id);
				PathService.DeleteFolder(folderContentId, true);
					
				var files = _files.Where(p => p.contentid == _content.id).ToList();
				foreach (var _file in files)
				{
					_files.Remove(_file);
					Database.db.Delete(_file);
				}

				Database.db.Delete(_content);
			}
			Database.db.Commit();

			//delete unused remaining files
			Database.db.BeginTransaction();
			// What remains are File rows not matched by any SyncFile of a processed content. Their
			// single files are deleted, while unpacked zip files stay on disk.
			foreach (var _file in _files)
			{
				string folder = PathService.Combine(folderContents, _file.contentid);
				if (!string.IsNullOrEmpty(_file.moduleid))
				{
					//module
					folder = PathService.Combine(folder, _file.moduleid);
				}

				if (!_file.unzipped)
				{
					string removeFile = PathService.Combine(folder, _file.name + _file.ext);
					PathService.DeleteFile(removeFile);
				}
				Database.db.Delete(_file);
			}
			Database.db.Commit();
		}

		/// <summary>
		/// Handles only media SyncFiles already downloaded. Media go into one flat folder as name +
		/// ext and are always moved out of the download folder, even when cacheable.
		/// </summary>
		private void ProcessMediaFiles()
		{
			//process syncfiles (type=media)
			var _files = Database.db.Table<File>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.type == (int)BelraVel_File.Media).ToList();
			var _syncFiles = Database.db.Table<SyncFile>().Where(p => p.userid == UserService.DefaultService.CurrentUser.id && p.type == (int)BelraVel_File.Media && p.downloaded == true).ToList();

			string downloadFolder = UserService.DefaultService.CurrentUserDownloadFolder;

			string mediaFolder = UserService.DefaultService.CurrentUserMediaFolder;
			if (!PathService.FolderExists(mediaFolder))
			{
				PathService.CreateFolder(mediaFolder);
			}

			foreach (SyncFile _syncFile in _syncFiles)
			{
				// Matched by id alone, unlike content files. A matched file leaves the list so the
				// cleanup below keeps it.
				File _file = _files.SingleOrDefault(p => p.id == _syncFile.id);
				if (_file != null)
				{
					_files.Remove(_file);
				}

				if (_file == null)
				{
					//insert new file
					_file = new File();
					_file.id = _syncFile.id;
					_file.userid = UserService.DefaultService.CurrentUser.id;
					_file.blobfileid = _syncFile.blobfileid;
					_file.name = _syncFile.name;
					_file.ext = _syncFile.ext;
					_file.md5 = _syncFile.md5;
					_file.length = _syncFile.length;
					_file.type = _syncFile.type;
					_file.cacheable = _syncFile.cacheable;

					Database.db.BeginTransaction();
					Database.db.Insert(_file);
					Database.db.Commit();

					//file operation
					string downloadedFile = PathService.Combine(downloadFolder, _file.blobfileid);
					string newFile = PathService.Combine(mediaFolder, _file.name + _file.ext);
					PathService.MoveFile(downloadedFile, newFile);
					PathService.DisableBackupForFile(newFile);
				}
				else if (_file.name != _syncFile.name || _file.ext != _syncFile.ext || _file.blobfileid != _syncFile.blobfileid || _file.cacheable != _syncFile.cacheable)
				{
					//file operation
					if (_file.blobfileid != _syncFile.blobfileid)
					{
						//new file
						string removeFile = PathService.Combine(mediaFolder, _file.name + _file.ext);
						PathService.DeleteFile(removeFile);

						string downloadedFile = PathService.Combine(downloadFolder, _syncFile.blobfileid);
						string newFile = PathService.Combine(mediaFolder, _syncFile.name + _syncFile.ext);
						PathService.MoveFile(downloadedFile, newFile);
						PathService.DisableBackupForFile(newFile);
					}
					else if (_file.name != _syncFile.name || _file.ext != _syncFile.ext)
					{
						//rename
						string oldFile = PathService.Combine(mediaFolder, _file.name + _file.ext);
						string newFile = PathService.Combine(mediaFolder, _syncFile.name + _syncFile.ext);
						PathService.MoveFile(oldFile, newFile);
						PathService.DisableBackupForFile(newFile);
					}

					_file.name = _syncFile.name;
					_file.ext = _syncFile.ext;
					_file.blobfileid = _syncFile.blobfileid;
					_file.cacheable = _syncFile.cacheable;

					Database.db.BeginTransaction();
					Database.db.Update(_file);
					Database.db.Commit();
				}

				//delete syncFile
				Database.db.BeginTransaction();
				Database.db.Delete(_syncFile);
				Database.db.Commit();
			}
				
			//delete unused remaining files
			Database.db.BeginTransaction();
			// Any media File not matched by a downloaded SyncFile this run is removed from disk
			// and from the database, unless its new version is still waiting for its download.
			foreach (File _file in _files)
			{
				if (Database.db.Table<SyncFile>().Count(p => p.userid == _file.userid && p.id == _file.id) > 0)
				{
					continue;
				}
				string removeFile = PathService.Combine(mediaFolder, _file.name + _file.ext);
				PathService.DeleteFile(removeFile);

				Database.db.Delete(_file);
			}
			Database.db.Commit();
		}
			
		/// <summary>
		/// Deletes download folder entries that no row refers to. The first 32 characters of an
		/// entry name are taken as the blob id. When no File or SyncFile row of any user has that
		/// blob id, the entry is deleted. Names containing "_unzip" are deleted as folders,
		/// covering "_unzip_cache"; all others are deleted as files, covering "_cache". Entries
		/// shorter than 32 characters are skipped.
		/// </summary>
		private void GarbageCollection()
		{
			foreach (var entry in PathService.GetFilesAndDirectories(UserService.DefaultService.CurrentUserDownloadFolder))
			{
				if (entry.Length >= 32)
				{
					string id = entry.Substring(0, 32);
					int countFiles = Database.db.Table<File>().Count(p => p.blobfileid == id);
					int countSyncFiles = Database.db.Table<SyncFile>().Count(p => p.blobfileid == id);

					if ((countFiles + countSyncFiles) == 0)
					{
						//file orphaned - delete
						if (entry.Contains("_unzip"))
						{
							string folder = PathService.Combine(UserService.DefaultService.CurrentUserDownloadFolder, entry);
							PathService.DeleteFolder(folder, true);
						}
						else
						{
							string file = PathService.Combine(UserService.DefaultService.CurrentUserDownloadFolder, entry);
							PathService.DeleteFile(file);
						}
					}
				}
			}
		}

		private void RefreshSyncStatus(string state = "running", int progress = 0, string text = "")
		{
			// The text is inserted between single quotes unchanged.
			GuiService.SendEventJson("syncstatus", $"{{ status:'{state}', progress:{progress}, text:'{text}' }}");
		}
			
		private async Task<bool> DownloadFileAsync(string url, string file, Action<long, long> progress, CancellationToken token)
		{
			// Reads headers first so the body streams straight to disk; a failed request or transfer
			// returns false, while cancellation through the token throws.
			try
			{
				var response = await new HttpClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);

				if (!response.IsSuccessStatusCode)
				{
					// response error
					return false;
				}

				// Without a Content-Length header, -1 is passed to the progress callback as the
				// total.
				var total = response.Content.Headers.ContentLength.HasValue ? response.Content.Headers.ContentLength.Value : -1L;
				var canReportProgress = progress != null;

				using (Stream stream = await response.Content.ReadAsStreamAsync())
				{
					var totalRead = 0L;
					var buffer = new byte[4096];
					var isMoreToRead = true;

					using (var output = PathService.GetFileStream(file, FileMode.Create, FileAccess.ReadWrite))
					{
						do
						{
							// Cancellation is checked before each 4 KiB read as well as inside
							// ReadAsync.
							token.ThrowIfCancellationRequested();
							var read = await stream.ReadAsync(buffer, 0, buffer.Length, token);

							if (read == 0)
							{
								isMoreToRead = false;
							}
							else
							{
								await output.WriteAsync(buffer, 0, read);

								totalRead += read;

								if (canReportProgress)
								{
									progress(totalRead, total);
								}
							}

						} while (isMoreToRead);
					}

					PathService.DisableBackupForFile(file);
				}

				return true;
			}
			catch (Exception) when (!token.IsCancellationRequested)
			{
				// Only reached when the token is not cancelled. After a cancel the exception
				// propagates to the caller.
				return false;
			}
		}

		/// <summary>
		/// Retries without limit, showing a message before each new try, until both the URL and the
		/// download succeed. It therefore returns only true. The systemHtml value is stored only
		/// after the file arrived, and CheckAndUpdateSystemFilesAsync compares against it.
		/// </summary>
		public async Task<bool> DownloadSystemFilesAsync(Action<double> progress)
		{
			var result = await ApiService.DefaultService.GetDownloadUrlForSystemFilesAsync();
			while (result == null)
			{
				await GuiService.ShowMessageAsync(AppStrings.FAILURE, AppStrings.ERROR_CONNECTING_BELRAVEL_CLOUD, AppStrings.TRY_AGAIN);
				result = await ApiService.DefaultService.GetDownloadUrlForSystemFilesAsync();
			}

			var url = result.Item1;
			var systemHtml = result.Item2;
			// CheckAndUpdateSystemFilesAsync unpacks the archive from this path.
			var file = PathService.Combine(PathService.RootFolder, "system-html.zip");

			var fileDownloaded = await DownloadFileAsync(url, file, 
				(downloaded, total) => 
				{
					if (progress != null)
					{
						progress((double)downloaded / total * 100);
					}
				}, CancellationToken.None);
			while (!fileDownloaded)
			{
				await GuiService.ShowMessageAsync(AppStrings.FAILURE, AppStrings.ERROR_CONNECTING_BELRAVEL_CLOUD, AppStrings.TRY_AGAIN);
				fileDownloaded = await DownloadFileAsync(url, file,
					(downloaded, total) => 
					{
						if (progress != null)
						{
							progress((double)downloaded / total * 100);
						}
					}, CancellationToken.None);
			}

			ValueStorageService.DefaultService.SystemHtml = systemHtml;

			return true;
		}

		/// <summary>
		/// Acts only when the settings' "systemhtml" value differs from the stored one. The current
		/// folder is renamed aside and the new zip is unpacked into a fresh one. On success the old
		/// folder is deleted and the method returns true. On failure the partial folder is deleted
		/// and the old one is renamed back.
		/// </summary>
		public async Task<bool> CheckAndUpdateSystemFilesAsync(JToken settings)
		{
			if (settings.Value<string>("systemhtml") != ValueStorageService.DefaultService.SystemHtml)
			{
				if (await DefaultService.DownloadSystemFilesAsync(null))
				{
					// The name is derived by text replacement, for example ".../system-html"
					// becomes ".../system-html-old".
					PathService.RenameFolder(PathService.SystemFolder, PathService.SystemFolder.Replace("system-html", "system-html-old"));

					if (await UnzipAsync(null, PathService.Combine(PathService.RootFolder, "system-html.zip"), PathService.SystemFolder, true, true))
					{
						PathService.DeleteFolder(PathService.SystemFolder.Replace("system-html", "system-html-old"), true);
						return true;
					}
					else
					{
						PathService.DeleteFolder(PathService.SystemFolder, true);
						PathService.RenameFolder(PathService.SystemFolder.Replace("system-html", "system-html-old"), PathService.SystemFolder);
						return false;
					}
				}
				else
				{
					return false;
				}
			}

			return false;
		}

		/// <summary>
		/// Extracts each entry with a relative path into destFolder. Folder entries create folders,
		/// and non-empty file entries are written fresh. Any exception returns false and leaves the
		/// zip in place, and deleteCorruptFiles also removes destFolder. The zip is deleted only
		/// after a full success, and only when deleteZipFile is set.
		/// </summary>
		public async Task<bool> UnzipAsync(File file, string zipFile, string destFolder, bool deleteZipFile = true, bool deleteCorruptFiles = false)
		{
			try
			{
				using (var stream = PathService.GetFileStream(zipFile, FileMode.Open, FileAccess.Read))
				{
					using (var zip = new ZipArchive(stream))
					{
						foreach (ZipArchiveEntry entry in zip.Entries)
						{							
							// Entries with absolute, drive or ".." paths are skipped, so nothing
							// is written outside destFolder.
							if (!IsRelativeEntryPath(entry.FullName))
							{
								continue;
							}

							var folder = Path.GetDirectoryName(entry.FullName);
							var name = Path.GetFileName(entry.FullName);

							if (name == null || name == "")
							{
								//Folder
								if (folder != null && folder.Length > 0)
								{
									var folderComplete = string.IsNullOrEmpty(folder) ? destFolder : Path.Combine(destFolder, folder);
									PathService.CreateFolder(folderComplete);
								}
							}	

							// Zero-length file entries are not created.
							if (name != null && name.Length > 0 && entry.Length > 0)
							{
								//File
								var folderComplete = string.IsNullOrEmpty(folder) ? destFolder : Path.Combine(destFolder, folder);
								PathService.CreateFolder(folderComplete);

								var zipEntryFile = Path.Combine(folderComplete, entry.Name);
								// The old file is removed first because FileMode.CreateNew fails
								// when the file exists.
								PathService.DeleteFile(zipEntryFile);

								using (var outputStream = PathService.GetFileStream(zipEntryFile, FileMode.CreateNew, FileAccess.ReadWrite))
								using (var entryStream = entry.Open())
								{
									await entryStream.CopyToAsync(outputStream);
								}
								PathService.DisableBackupForFile(zipEntryFile);
							}
						}
					}
				}
			}
			catch
			{
				if (deleteCorruptFiles)
				{
					PathService.DeleteFolder(destFolder, true);
				}
				return false;
			}
		
			if (deleteZipFile)
			{
				PathService.DeleteFile(zipFile);
			}

			return true;
		}

		/// <summary>
		/// Returns true for an empty path. Returns false for a rooted path, a path containing ':',
		/// or any ".." segment split on '/' or '\'. Examples: "a/b.txt" is true, "a/../b" is false,
		/// "C:x" is false.
		/// </summary>
		private static bool IsRelativeEntryPath(string entryPath)
		{
			if (string.IsNullOrEmpty(entryPath))
			{
				return true;
			}
			if (Path.IsPathRooted(entryPath) || entryPath.Contains(":"))
			{
				return false;
			}
			foreach (var segment in entryPath.Split('/', '\\'))
			{
				if (segment == "..")
				{
					return false;
				}
			}
			return true;
		}
	}
}
