// The stand-in device host (not Android API): does Android's part for the app. It boots the app from
// its manifest and component attributes, runs the one UI thread, keeps the activity stack with its
// lifecycle, plays the other apps that the app's intents reach, and delivers the device user's input
// (console commands, see Run) while it prints what the app shows, one tagged line each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Java.Interop;

namespace Android.Host
{
	public sealed class DeviceHost
	{
		internal readonly Package Package;
		internal string Network = "wifi";
		readonly string dataDir;
		readonly Action<string> print;
		readonly List<string> lines = new List<string>();
		readonly Queue<Action> queue = new Queue<Action>();
		int pending;
		readonly Thread ui;
		readonly List<Activity> activities = new List<Activity>();
		readonly List<AlertDialog> dialogs = new List<AlertDialog>();
		readonly Dictionary<string, ContentProvider> providers = new Dictionary<string, ContentProvider>();
		Type launcher;
		Tuple<Activity, int> waiting;
		TaskCompletionSource<string[]> camera;

		DeviceHost(Assembly app, string dataDir, Action<string> print)
		{
			Package = new Package(app);
			this.dataDir = Directory.CreateDirectory(dataDir).FullName;
			this.print = print ?? Console.WriteLine;
			ui = new Thread(Loop) { IsBackground = true, Name = "main" };
		}

		public static DeviceHost Current { get; private set; }

		/// <summary>Starts the app as Android does: Application, content providers, Application.OnCreate, the MainLauncher activity.</summary>
		public static DeviceHost Boot(Assembly app, string dataDir, Action<string> print = null)
		{
			var host = new DeviceHost(app, dataDir, print);
			Current = host;
			host.ui.Start();
			host.Post(() =>
			{
				var types = app.GetTypes();
				var type = types.FirstOrDefault(t => t.IsDefined(typeof(ApplicationAttribute)) && typeof(Application).IsAssignableFrom(t)) ?? typeof(Application);
				var application = (Application)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer }, null);
				Application.Context = application;
				foreach (var t in types.Where(t => t.IsDefined(typeof(ContentProviderAttribute))))
				{
					var provider = (ContentProvider)Activator.CreateInstance(t);
					provider.OnCreate();
					foreach (var authority in t.GetCustomAttribute<ContentProviderAttribute>().Authorities)
					{
						host.providers[authority] = provider;
					}
				}
				application.OnCreate();
				host.launcher = types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
				host.StartActivity(application, new Intent(application, host.launcher), -1);
			});
			host.Idle();
			return host;
		}

		public int LineCount
		{
			get
			{
				lock (lines)
				{
					return lines.Count;
				}
			}
		}

		public string[] Lines(int from = 0)
		{
			lock (lines)
			{
				return lines.Skip(from).ToArray();
			}
		}

		public string WaitFor(string text, int fromLine = 0, int timeoutMs = 15000)
		{
			var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			lock (lines)
			{
				for (var i = fromLine; ; )
				{
					for (; i < lines.Count; i++)
					{
						if (lines[i].Contains(text))
						{
							return lines[i];
						}
					}
					var left = end - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
					{
						throw new TimeoutException(string.Format("No line with \"{0}\" from line {1} within {2} ms. Last lines:\n{3}", text, fromLine, timeoutMs, string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 25)))));
					}
					Monitor.Wait(lines, left);
				}
			}
		}

		/// <summary>
		/// One console command: back | menu | twofingerdoubletap | js &lt;object&gt;.&lt;method&gt; &lt;arg&gt; ... &lt;last arg: rest of line&gt; |
		/// tap &lt;n&gt; | result ok|cancel | scan &lt;FORMAT&gt; &lt;text&gt; | scan cancel | network wifi|cellular|offline | screen | launch (the app's icon) | quit.
		/// </summary>
		public void Run(string command)
		{
			Idle();
			var words = (command ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
			var arg = words.Length > 1 ? words[1].Trim() : "";
			switch (words.FirstOrDefault())
			{
				case null:
				case "quit":
					break;
				case "back":
					Post(Back);
					break;
				case "menu":
					Post(() => Front().OnKeyUp(Keycode.Menu, new KeyEvent()));
					break;
				case "twofingerdoubletap":
					Post(TwoFingerDoubleTap);
					break;
				case "js":
					Js(arg);
					break;
				case "tap" when int.TryParse(arg, out var n):
					Post(() => Tap(n));
					break;
				case "result" when arg == "ok" || arg == "cancel":
					var w = Interlocked.Exchange(ref waiting, null);
					if (w == null)
					{
						Print("[error] no other app is waiting to return a result");
						break;
					}
					Post(() => w.Item1.Deliver(w.Item2, arg == "ok" ? Result.Ok : Result.Canceled, null));
					break;
				case "scan" when arg.Length > 0:
					var c = Interlocked.Exchange(ref camera, null);
					if (c == null)
					{
						Print("[error] the camera is not scanning");
						break;
					}
					c.SetResult(arg == "cancel" ? null : arg.Split(' ', 2));
					break;
				case "network" when arg == "wifi" || arg == "cellular" || arg == "offline":
					Network = arg;
					Print("[network] " + arg);
					break;
				case "screen":
					Post(Screen);
					break;
				case "launch":
					// This always puts a new instance of the launcher activity on top of the
					// stack. Android instead brings the app's existing task to the front when one
					// is still there.
					Post(() => StartActivity(Application.Context, new Intent(Application.Context, launcher), -1));
					break;
				default:
					Print("[error] unknown command: " + command + " (back | menu | twofingerdoubletap | js <object>.<method> <args> | tap <n> | result ok|cancel | scan <FORMAT> <text> | scan cancel | network wifi|cellular|offline | screen | launch | quit)");
					break;
			}
			Idle();
		}

		public void Idle()
		{
			if (IsUiThread)
			{
				return;
			}
			lock (queue)
			{
				while (pending > 0)
				{
					Monitor.Wait(queue);
				}
			}
		}

		internal bool IsUiThread => Thread.CurrentThread == ui;

		internal string DataPath(params string[] parts)
		{
			return Path.Combine(new[] { dataDir }.Concat(parts).ToArray());
		}

		internal void Print(string line)
		{
			line = Regex.Replace(line, @"\r?\n\s*", " ");
			lock (lines)
			{
				lines.Add(line);
				Monitor.PulseAll(lines);
			}
			try
			{
				print(line);
			}
			catch (Exception)
			{
				// The output sink's failure must not stop the device.
			}
		}

		internal void Post(Action action)
		{
			lock (queue)
			{
				queue.Enqueue(action);
				pending++;
				Monitor.PulseAll(queue);
			}
		}

		internal void RunOnUiThread(Action action)
		{
			if (IsUiThread)
			{
				action();
			}
			else
			{
				Post(action);
			}
		}

		/// <summary>The scanner stand-in waits here for what the camera sees: format and text, or null when cancelled.</summary>
		internal Task<string[]> Camera()
		{
			var seen = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			camera = seen;
			return seen.Task;
		}

		void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new UiContext { host = this });
			while (true)
			{
				Action action;
				lock (queue)
				{
					while (queue.Count == 0)
					{
						Monitor.Wait(queue);
					}
					action = queue.Dequeue();
				}
				try
				{
					action();
				}
				catch (Exception e)
				{
					// A posted action's exception is printed, and the loop goes on with the next
					// action. On Android an uncaught exception on the main thread ends the app's
					// process.
					Error(e);
				}
				lock (queue)
				{
					pending--;
					Monitor.PulseAll(queue);
				}
			}
		}

		void Error(Exception e)
		{
			while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
			{
				e = e.InnerException;
			}
			var method = new System.Diagnostics.StackTrace(e).GetFrame(0)?.GetMethod();
			Print(string.Format("[error] {0}: {1}{2}", e.GetType().Name, e.Message, method == null ? "" : string.Format(" (in {0}.{1})", method.DeclaringType?.Name, method.Name)));
		}

		sealed class UiContext : SynchronizationContext
		{
			internal DeviceHost host;

			public override void Post(SendOrPostCallback d, object state)
			{
				host.Post(() => d(state));
			}

			public override SynchronizationContext CreateCopy()
			{
				return this;
			}
		}

		Activity Front()
		{
			return activities.LastOrDefault() ?? throw new InvalidOperationException("no activity is running");
		}

		/// <summary>An intent for one of the app's activities starts it over the front one; any other goes to another app.</summary>
		internal void StartActivity(Context from, Intent intent, int requestCode)
		{
			Post(() =>
			{
				if (intent.component == null)
				{
					OtherApp(intent, requestCode >= 0 ? from as Activity : null, requestCode);
					return;
				}
				if (!intent.component.IsDefined(typeof(ActivityAttribute)))
				{
					// This is thrown inside the posted action, so the caller of StartActivity
					// returns normally and the loop prints the error. Android throws
					// ActivityNotFoundException from StartActivity itself.
					throw new InvalidOperationException("ActivityNotFoundException: " + intent.component.FullName);
				}
				var previous = activities.LastOrDefault();
				var next = (Activity)Activator.CreateInstance(intent.component);
				next.Intent = intent;
				next.caller = requestCode >= 0 ? from as Activity : null;
				next.requestCode = requestCode;
				activities.Add(next);
				previous?.MoveTo(2);
				next.MoveTo(3);
				Shown(next);
				if (previous != null)
				{
					previous.MoveTo(1);
					if (previous.GetType().GetCustomAttribute<ActivityAttribute>().NoHistory)
					{
						Finish(previous);
					}
				}
			});
		}

		internal void Finish(Activity activity)
		{
			Post(() =>
			{
				if (!activities.Contains(activity))
				{
					return;
				}
				var front = activity == activities.Last();
				activity.MoveTo(Math.Min(activity.state, 2));
				activities.Remove(activity);
				if (front && activities.Count > 0)
				{
					var next = activities.Last();
					next.MoveTo(2);
					if (activity.caller == next)
					{
						// The caller always gets Canceled with null data here. Android delivers
						// the code and intent the finished activity passed to SetResult, and gives
						// Canceled only when none was set.
						next.Deliver(activity.requestCode, Result.Canceled, null);
					}
					next.MoveTo(3);
					Shown(next);
				}
				activity.MoveTo(0);
				dialogs.RemoveAll(d => d.owner == activity);
				Print(string.Format("[activity] {0} finished", activity.GetType().Name));
				if (activities.Count == 0)
				{
					Print("[app] closed");
				}
			});
		}

		/// <summary>The activity is in front: prints it, then its surfaces are created.</summary>
		void Shown(Activity activity)
		{
			Print("[activity] " + activity.GetType().Name);
			Post(() => Visit(activity.content, 0, (v, depth) =>
			{
				// Only a holder not yet marked created gets SurfaceCreated, and this host calls no
				// SurfaceDestroyed when the activity stops. Android destroys the surface on stop
				// and creates it again when the activity returns.
				if (v is SurfaceView s && !s.holder.created && activity.state == 3)
				{
					s.holder.created = true;
					s.holder.callbacks.ToList().ForEach(c => c.SurfaceCreated(s.holder));
				}
			}));
		}

		/// <summary>Another app takes the intent: it is printed; a viewer or a mail app reads the content:// URIs through the app's provider.</summary>
		void OtherApp(Intent intent, Activity caller, int requestCode)
		{
			var text = "[intent] " + intent.action + (intent.type != null ? " " + intent.type : "") + (intent.data != null ? " " + intent.data : "");
			foreach (var extra in intent.extras)
			{
				text += string.Format(" {0}={1}", extra.Key.Replace("android.intent.extra.", "").ToLowerInvariant(), extra.Value is IEnumerable list && !(extra.Value is string) ? "[" + string.Join(", ", list.Cast<object>()) + "]" : extra.Value);
			}
			Print(text + (caller != null ? " (for result)" : ""));
			if (caller != null)
			{
				waiting = Tuple.Create(caller, requestCode);
			}
			if (intent.action == Intent.ActionView && intent.data?.scheme == "content")
			{
				var file = Read(intent.data);
				Print(string.Format("[viewer] {0} {1} bytes read", file.Item1, file.Item2));
			}
			else if (intent.action == Intent.ActionSend || intent.action == Intent.ActionSendMultiple)
			{
				intent.extras.TryGetValue(Intent.ExtraStream, out var stream);
				var uris = stream is Android.Net.Uri one ? new[] { one } : (stream as IEnumerable)?.OfType<Android.Net.Uri>().ToArray() ?? new Android.Net.Uri[0];
				Print(string.Format("[mail] to={0} subject={1} attachments: {2}", string.Join(",", intent.extras.GetValueOrDefault(Intent.ExtraEmail) as string[] ?? new string[0]), intent.extras.GetValueOrDefault(Intent.ExtraSubject), uris.Length == 0 ? "none" : string.Join(", ", uris.Select(Read).Select(f => string.Format("{0} ({1} bytes)", f.Item1, f.Item2)))));
			}
		}

		/// <summary>Reads a content:// URI as another app does: Query for name and size, then OpenFile.</summary>
		Tuple<string, int> Read(Android.Net.Uri uri)
		{
			if (!providers.TryGetValue(uri.authority, out var provider))
			{
				throw new InvalidOperationException("no content provider for " + uri);
			}
			var cursor = provider.Query(uri, new[] { OpenableColumns.DisplayName, OpenableColumns.Size }, null, null, null);
			var name = cursor != null && cursor.MoveToFirst() ? cursor.GetString(cursor.GetColumnIndex(OpenableColumns.DisplayName)) : uri.LastPathSegment;
			var file = provider.OpenFile(uri, "r") ?? throw new FileNotFoundException(uri.ToString());
			return Tuple.Create(name, File.ReadAllBytes(file.path).Length);
		}

		internal void ShowDialog(AlertDialog dialog)
		{
			if (!IsUiThread)
			{
				throw new InvalidOperationException("Can't create handler inside thread that has not called Looper.prepare()");
			}
			dialog.owner = activities.LastOrDefault();
			dialogs.Add(dialog);
			Print("[dialog] " + dialog.title + (dialog.message != null ? " / " + dialog.message : ""));
			var choices = dialog.Choices();
			var items = choices.Select((c, i) => i + " " + c.Item1).ToList();
			var count = dialog.items?.Length ?? 0;
			if (count > 0)
			{
				Print("[dialog] items: " + string.Join(", ", items.Take(count)));
			}
			if (items.Count > count)
			{
				Print("[dialog] buttons: " + string.Join(", ", items.Skip(count)));
			}
		}

		void Tap(int n)
		{
			var dialog = dialogs.LastOrDefault() ?? throw new InvalidOperationException("no dialog is open");
			var choices = dialog.Choices();
			if (n < 0 || n >= choices.Count)
			{
				throw new ArgumentOutOfRangeException("n", "the dialog has choices 0 to " + (choices.Count - 1));
			}
			dialogs.Remove(dialog);
			choices[n].Item3?.Invoke(dialog, new DialogClickEventArgs(choices[n].Item2));
		}

		void Back()
		{
			var dialog = dialogs.LastOrDefault();
			if (dialog == null)
			{
				Front().OnBackPressed();
			}
			else if (dialog.cancelable)
			{
				dialogs.Remove(dialog);
				Print("[dialog] cancelled");
			}
		}

		/// <summary>The last visible WebView of the front activity: later children lie above earlier ones.</summary>
		WebView FrontPage()
		{
			WebView page = null;
			Visit(Front().content, 0, (v, depth) => page = v as WebView ?? page);
			return page ?? throw new InvalidOperationException("no web page is on the screen");
		}

		static void Visit(View view, int depth, Action<View, int> visit)
		{
			if (view.Visibility != ViewStates.Visible)
			{
				return;
			}
			visit(view, depth);
			if (view is ViewGroup group)
			{
				foreach (var child in group.children.ToList())
				{
					Visit(child, depth + 1, visit);
				}
			}
		}

		void TwoFingerDoubleTap()
		{
			View target = FrontPage();
			while (target != null && target.touchListener == null)
			{
				target = target.parent;
			}
			if (target == null)
			{
				throw new InvalidOperationException("the page has no touch listener");
			}
			var t = Environment.TickCount64;
			foreach (var tap in new[] { 0, 120 })
			{
				foreach (var e in new[] { Tuple.Create(MotionEventActions.Down, 1, 0), Tuple.Create(MotionEventActions.PointerUp, 2, 40), Tuple.Create(MotionEventActions.Up, 1, 60) })
				{
					var motion = new MotionEvent(t + tap, t + tap + e.Item3, e.Item1, e.Item2);
					if (!target.touchListener.OnTouch(target, motion))
					{
						target.OnTouchEvent(motion);
					}
				}
			}
		}

		/// <summary>The front page calls a method of a JavaScript interface by its export name, on a bridge thread.</summary>
		void Js(string call)
		{
			var words = call.Split(' ', 2);
			var name = words[0].Split('.');
			var found = new TaskCompletionSource<Tuple<Java.Lang.Object, MethodInfo>>();
			Post(() =>
			{
				var page = FrontPage();
				if (!page.Settings.JavaScriptEnabled || name.Length != 2 || !page.interfaces.TryGetValue(name[0], out var target))
				{
					throw new InvalidOperationException(string.Format("ReferenceError: {0} is not defined in {1}", name[0], page.url));
				}
				var method = target.GetType().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(JavascriptInterfaceAttribute)) && m.GetCustomAttribute<ExportAttribute>()?.Name == name[1]);
				found.SetResult(Tuple.Create(target, method ?? throw new InvalidOperationException(string.Format("TypeError: {0} is not a function", words[0]))));
			});
			Idle();
			if (!found.Task.IsCompleted)
			{
				return;
			}
			var (obj, m) = found.Task.Result;
			var parameters = m.GetParameters();
			var args = words.Length > 1 && parameters.Length > 0 ? words[1].Split(' ', parameters.Length) : new string[0];
			var values = parameters.Select((p, i) => i >= args.Length ? null : p.ParameterType == typeof(string) ? args[i] : (object)new Java.Lang.String(args[i])).ToArray();
			var bridge = new Thread(() =>
			{
				try
				{
					m.Invoke(obj, values);
				}
				catch (Exception e)
				{
					// An exception on the bridge thread is printed as well. Android ends the
					// process for an uncaught exception on any thread.
					Error(e);
				}
			}) { IsBackground = true, Name = "JavaBridge" };
			bridge.Start();
			bridge.Join();
		}

		void Screen()
		{
			var activity = Front();
			Print("[screen] " + activity.GetType().Name);
			foreach (var view in activity.content.children)
			{
				Visit(view, 1, (v, depth) => Print(string.Format("[screen] {0}{1}{2}{3}", new string(' ', depth * 2), v.GetType().Name, v.id != 0 ? " #" + Package.IdName(v.id) : "",
					v is WebView w ? string.Format(" [js {0}] {1}", w.number, w.url) : v is Widget.ProgressBar p ? " " + p.Progress + "%" : "")));
			}
			foreach (var d in dialogs)
			{
				Print(string.Format("[screen] dialog: {0}{1}: {2}", d.title, d.message != null ? " / " + d.message : "", string.Join(", ", d.Choices().Select((c, i) => i + " " + c.Item1))));
			}
			if (waiting != null)
			{
				Print("[screen] another app waits for: result ok|cancel");
			}
		}
	}
}
