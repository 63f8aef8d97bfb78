/*
 * Starts the content sync server as a dotnet process on a free loopback port and keeps its output
 * lines. It then points the app at that server through BELRAVEL_API_URL and boots the app once
 * into a fresh temporary folder, returning after the first [js 1] line. One instance serves every
 * class of the app collection, and the assembly runs tests one at a time, so all tests share this
 * device and server. Tests may stop and restart the server, and Dispose kills it and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelraVel.Tests
{
	/// <summary>
	/// Starts the server stand-in on a free port and boots the app once on the device host with a
	/// fresh data folder; the core's singletons live for the whole test run.
	/// </summary>
	public sealed class AppFixture : IDisposable
	{
		public readonly int Port = FreePort();
		public readonly string DataDir = Path.Combine(Path.GetTempPath(), "belravel-tests-" + Guid.NewGuid().ToString("N"));
		public readonly List<string> ServerLines = new List<string>();
		public readonly DeviceHost Device;
		Process server;

		public AppFixture()
		{
			StartServer();
			Environment.SetEnvironmentVariable("BELRAVEL_API_URL", string.Format("http://127.0.0.1:{0}/api/app/v2/", Port));
			Device = DeviceHost.Boot(typeof(BelraVel.Droid.MainActivity).Assembly, DataDir, line => { });
			Device.WaitFor("[js 1]", 0, 30000);
		}

		public void StartServer()
		{
			var bin = new DirectoryInfo(AppContext.BaseDirectory);
			var root = bin;
			// Walks up from the test's bin folder to the folder holding the solution file, then
			// reuses the bin folder's last two names (build configuration and target framework) to
			// find the server build.
			while (!File.Exists(Path.Combine(root.FullName, "BelraVel.slnx")))
			{
				root = root.Parent;
			}
			var dll = Path.Combine(root.FullName, "stubs", "ContentSyncServer", "bin", bin.Parent.Name, bin.Name, "ContentSyncServer.dll");
			var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
			info.ArgumentList.Add(dll);
			info.ArgumentList.Add("--urls");
			info.ArgumentList.Add("http://127.0.0.1:" + Port);
			var started = new ManualResetEventSlim();
			server = Process.Start(info);
			server.OutputDataReceived += (s, e) =>
			{
				if (e.Data == null)
				{
					return;
				}
				// The handler runs on a reader thread while WaitForServer reads the list, so both
				// take the same lock.
				lock (ServerLines)
				{
					ServerLines.Add(e.Data);
				}
				if (e.Data.Contains("Now listening"))
				{
					started.Set();
				}
			};
			server.BeginOutputReadLine();
			Assert.True(started.Wait(30000), "the server stand-in did not start");
		}

		/// <summary>
		/// Waits for a line of the server, from line number from on, that starts with start.
		/// </summary>
		public void WaitForServer(string start, int from)
		{
			// Polls up to 50 times at 100 ms, about 5 seconds, then fails with the lines seen.
			for (var i = 0; i < 50; i++)
			{
				lock (ServerLines)
				{
					if (ServerLines.Skip(from).Any(p => p.StartsWith(start)))
					{
						return;
					}
				}
				Thread.Sleep(100);
			}
			Assert.Contains(ServerLines.Skip(from), p => p.StartsWith(start));
		}

		public void StopServer()
		{
			server.Kill(true);
			server.WaitForExit();
		}

		public void Dispose()
		{
			StopServer();
			Directory.Delete(DataDir, true);
		}

		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	[CollectionDefinition("app")]
	public class AppCollection : ICollectionFixture<AppFixture>
	{
	}
}
