using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static BelraVel.Services;

namespace BelraVel
{
	/// <summary>
	/// Client of the content-sync server at BELRAVEL_API_URL, else Defaults.ApiUrl. Paths are
	/// relative to that base URL, bodies are UTF-8 JSON; calls marked (auth) carry the header
	/// "Authorization: Bearer {authtoken}" and are answered 401 without a valid token.
	///   POST login {repappname, username, password, device} -> {userid, authtoken, refreshtoken};
	///        401 for wrong credentials; the device object registers this device.
	///   POST logout (auth) -> {}; the token is dropped.
	///   GET  settings (auth) -> {license, repappname, clientname, username, email, startcontents: [id],
	///        contents: [{id, name, beta, startid}], files: [{id, contentid, moduleid, fileid, name, ext,
	///        md5, length, type, cacheable}], systemhtml}
	///   POST downloadurls (auth) {fileids: [{id, type}]} -> {"{file id}": "{blob url}", ...}
	///   GET  systemfiles/{Defaults.SystemFilesGuid} -> {url, systemhtml}; asked before anyone signs in.
	///   POST tracking (auth) {date (unix milliseconds), tag, data} -> {}
	/// A blob URL answers the blob's bytes to a plain GET, with Content-Length.
	/// </summary>
	public class ApiService
	{
		private static ApiService instance = new ApiService();

		HttpClient client;

		private ApiService()
		{
			client = new HttpClient();
			client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BELRAVEL_API_URL") ?? Defaults.ApiUrl);
		}

		public static ApiService DefaultService
		{
			get
			{
				return instance;
			}
		}

		public class LoginResult
		{
			public string UserId { get; set; }
			public string AuthToken { get; set; }
			public string RefreshToken { get; set; }
		}

		/// <summary>
		/// Returns null when the server refuses or cannot be reached, after telling the user why.
		/// </summary>
		public async Task<LoginResult> LoginAndRegisterDeviceAsync(string repappname, string username, string password)
		{
			var json = new JObject();
			json["repappname"] = repappname;
			json["username"] = username;
			json["password"] = password;
			json["device"] = DeviceService.CreateDeviceJson();
			var response = await SendAsync("login", json, false);
			var res = await ReadJsonAsync(response);
			if (res != null)
			{
				return new LoginResult() { UserId = res.Value<string>("userid"), AuthToken = res.Value<string>("authtoken"), RefreshToken = res.Value<string>("refreshtoken") };
			}
			var message = response != null && response.StatusCode == HttpStatusCode.Unauthorized ? AppStrings.INVALID_CREDENTIALS : AppStrings.API_LOGIN_FAILURE;
			await GuiService.ShowMessageAsync(AppStrings.FAILURE, message, AppStrings.OK);
			return null;
		}

		public async Task<bool> LogoutAsync()
		{
			var response = await SendAsync("logout", new JObject());
			return response != null && response.IsSuccessStatusCode;
		}

		public async Task<JToken> DownloadSettingsAsync()
		{
			return await ReadJsonAsync(await SendAsync("settings"));
		}

		/// <summary>
		/// Maps file ids to download URLs; ids the server does not know are left out, and a failed
		/// call gives an empty dictionary.
		/// </summary>
		public async Task<Dictionary<string, string>> GetDownloadUrlsForFilesAsync(JObject fileIds)
		{
			var res = await ReadJsonAsync(await SendAsync("downloadurls", fileIds));
			return res == null ? new Dictionary<string, string>() : res.ToObject<Dictionary<string, string>>();
		}

		/// <summary>
		/// Returns the URL of the system HTML zip and its version, or null.
		/// </summary>
		public async Task<Tuple<string, string>> GetDownloadUrlForSystemFilesAsync()
		{
			var res = await ReadJsonAsync(await SendAsync("systemfiles/" + Defaults.SystemFilesGuid, null, false));
			return res == null ? null : new Tuple<string, string>(res.Value<string>("url"), res.Value<string>("systemhtml"));
		}

		public async Task<bool> Tracking(Models.Tracking tracking)
		{
			var json = JObject.FromObject(new { date = tracking.date, tag = tracking.tag, data = tracking.data });
			var response = await SendAsync("tracking", json);
			return response != null && response.IsSuccessStatusCode;
		}

		/// <summary>
		/// An entry the server does not take is queued, and the next sync uploads it.
		/// </summary>
		public async Task<bool> Tracking(string tag, string data)
		{
			var tracking = new Models.Tracking() { date = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), tag = tag, data = data };
			var result = await Tracking(tracking);
			if (!result)
			{
				Database.db.BeginTransaction();
				Database.db.Insert(tracking);
				Database.db.Commit();
			}
			return result;
		}

		/// <summary>
		/// Posts json, or gets path without it; returns null when the server cannot be reached. The
		/// client copies its default headers when a call starts, so setting them and starting the
		/// call is done under a lock.
		/// </summary>
		private async Task<HttpResponseMessage> SendAsync(string path, JToken json = null, bool auth = true)
		{
			try
			{
				Task<HttpResponseMessage> response;
				lock (client)
				{
					client.DefaultRequestHeaders.Authorization = auth ? new AuthenticationHeaderValue("Bearer", UserService.DefaultService.CurrentUserAuthToken) : null;
					response = json == null ? client.GetAsync(path) : client.PostJsonAsync(path, json);
				}
				return await response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private async Task<JToken> ReadJsonAsync(HttpResponseMessage response)
		{
			if (response == null || !response.IsSuccessStatusCode)
			{
				return null;
			}
			return JToken.Parse(await response.Content.ReadAsStringAsync());
		}
	}
}
