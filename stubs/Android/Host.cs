// Stand-in for Mono.Android: the host part, which does Android's own work for the app. It owns
// the UI thread (a looper), the activity stack and the dialogs on screen, starts the app,
// delivers a user's actions and reports the screen as text. The Device program and the tests
// both drive the app through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
	/// <summary>
	/// One thread that runs posted actions in due order: the UI thread, or a Java timer's. Without
	/// a crash handler an action's exception ends the thread, as it ends a Java timer's.
	/// </summary>
	internal class Looper
	{
		class Msg { public long due, seq; public Action act; public object owner; public int what; }

		readonly List<Msg> queue = new List<Msg>();
		readonly Thread thread;
		readonly Action<Exception> crash;
		long seq;
		bool busy;

		public Looper(string name, Action<Exception> crash)
		{
			this.crash = crash;
			thread = new Thread(Loop) { IsBackground = true, Name = name };
			thread.Start();
		}

		static long Now { get { return System.Environment.TickCount64; } }
		public bool OnThread { get { return Thread.CurrentThread == thread; } }

		public void Post(Action act, long delayMs = 0, object owner = null, int what = 0)
		{
			lock (queue)
			{
				queue.Add(new Msg { due = Now + delayMs, seq = seq++, act = act, owner = owner, what = what });
				Monitor.PulseAll(queue);
			}
		}

		public void Remove(object owner, int what) { lock (queue) queue.RemoveAll(m => m.owner == owner && m.owner != null && m.what == what); }

		void Loop()
		{
			while (true)
			{
				Msg next;
				lock (queue)
				{
					while (true)
					{
						busy = false;
						next = queue.OrderBy(m => m.due).ThenBy(m => m.seq).FirstOrDefault();
						if (next != null && next.due <= Now)
						{
							queue.Remove(next);
							busy = true;
							break;
						}
						Monitor.PulseAll(queue);
						Monitor.Wait(queue, next == null ? Timeout.Infinite : (int)Math.Max(1, next.due - Now));
					}
				}
				try { next.act(); }
				catch (Exception e) when (crash != null) { crash(e); }
			}
		}

		/// <summary>Returns once nothing is running and nothing is due (or after the timeout).</summary>
		public void WaitIdle(int timeoutMs = 10000)
		{
			long end = Now + timeoutMs;
			lock (queue)
				while ((busy || queue.Any(m => m.due <= Now)) && Now < end)
					Monitor.Wait(queue, 10);
		}
	}

	public class Device
	{
		readonly List<Activity> stack = new List<Activity>();
		readonly List<Dialog> dialogs = new List<Dialog>();
		readonly DeviceContext deviceContext = new DeviceContext();
		readonly List<(int id, float x, float y)> pointers = new List<(int, float, float)>();
		readonly object traversalGate = new object();
		bool started, drawPending, layoutWanted;
		int toastsShown, logShown;

		/// <summary>Makes DATA/files, DATA/cache and DATA/shared_prefs and becomes the current device.</summary>
		public Device(string dataDir, int width = 1280, int height = 800)
		{
			DataDir = System.IO.Path.GetFullPath(dataDir);
			foreach (string d in new[] { "files", "cache", "shared_prefs" })
				Directory.CreateDirectory(System.IO.Path.Combine(DataDir, d));
			DisplayWidth = width;
			DisplayHeight = height;
			Looper = new Looper("UI", e =>
			{
				Console.Error.WriteLine("Uncaught exception on the UI thread: " + e);
				Record("crash: " + e.GetType().Name + ": " + e.Message);
			});
			Current = this;
		}

		public static Device Current { get; private set; }
		public string DataDir { get; }
		public int DisplayWidth { get; private set; }
		public int DisplayHeight { get; private set; }
		internal Looper Looper { get; }
		internal Application App { get; private set; }
		internal Context AppContext { get { return (Context)App ?? deviceContext; } }

		public List<string> Toasts { get; } = new List<string>();
		public List<string> DeviceLog { get; } = new List<string>();
		internal void AddToast(string text) { lock (Toasts) Toasts.Add(text); }
		internal void Record(string line) { lock (DeviceLog) DeviceLog.Add(line); }

		public Activity TopActivity { get { return RunOnUi(() => stack.LastOrDefault()); } }
		public Dialog TopDialog { get { return RunOnUi(TopDialogNow); } }
		public bool Ended { get { return RunOnUi(() => started && stack.Count == 0); } }

		Dialog TopDialogNow()
		{
			Activity top = stack.LastOrDefault();
			return dialogs.LastOrDefault(d => d.IsShowing && (d.Context == top || !(d.Context is Activity)));
		}

		#region UI thread

		public T RunOnUi<T>(Func<T> f)
		{
			if (Looper.OnThread)
				return f();
			T result = default(T);
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				Looper.Post(() =>
				{
					try { result = f(); }
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				});
				if (!done.Wait(60000))
					throw new TimeoutException("The UI thread did not answer within 60 s.");
			}
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
			return result;
		}

		public void RunOnUi(Action a) { RunOnUi(() => { a(); return true; }); }

		/// <summary>Polls, evaluating the condition on the UI thread, until it holds or the time is up.</summary>
		public bool WaitUntil(Func<bool> condition, int timeoutMs)
		{
			long end = System.Environment.TickCount64 + timeoutMs;
			while (true)
			{
				if (RunOnUi(condition))
				{
					Looper.WaitIdle();
					return true;
				}
				if (System.Environment.TickCount64 >= end)
					return false;
				Thread.Sleep(20);
			}
		}

		/// <summary>Runs a user's action on the UI thread, then waits until nothing is due.</summary>
		void Act(Action a)
		{
			RunOnUi(a);
			Looper.WaitIdle();
		}

		#endregion

		#region Activities

		/// <summary>Creates the [Application] class, runs its OnCreate and starts the MainLauncher activity.</summary>
		public void Start(Assembly app)
		{
			AppResources.Load(app);
			Type[] types = app.GetTypes();
			Type appType = types.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
			Type launcher = types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
				?? throw new InvalidOperationException("No activity with MainLauncher = true in " + app.GetName().Name);
			RunOnUi(() =>
			{
				App = appType == null ? new Application() : (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
				App.OnCreate();
				started = true;
				Launch(null, new Intent(App, launcher), -1);
			});
			Looper.WaitIdle();
		}

		internal void StartActivity(Activity from, Intent intent, int requestCode)
		{
			if (intent.Action == Intent.ActionView)
			{
				Record("open " + intent.Data);
				return;
			}
			if (intent.Component == null)
				throw new InvalidOperationException("ActivityNotFoundException: no activity for " + intent.Action);
			Looper.Post(() => Launch(from, intent, requestCode));
		}

		/// <summary>The caller pauses, the new activity is created, started and resumed, then the caller stops (and ends when NoHistory).</summary>
		void Launch(Activity from, Intent intent, int requestCode)
		{
			Activity prev = stack.LastOrDefault();
			if (prev != null && prev.state == Activity.State.Resumed)
				prev.CallPause();
			var a = (Activity)Activator.CreateInstance(intent.Component);
			a.Intent = intent;
			a.resultTo = requestCode >= 0 ? from : null;
			a.requestCode = requestCode;
			stack.Add(a);
			a.CallCreate();
			if (a.IsFinishing)
			{
				Remove(a);
				return;
			}
			a.CallStart();
			a.CallResume();
			ScheduleTraversal(true);
			if (prev != null)
			{
				prev.CallStop();
				if (prev.NoHistory)
					prev.Finish();
			}
		}

		internal void Finish(Activity a) { Looper.Post(() => Remove(a)); }

		/// <summary>Ends an activity; when it was on top the one below gets its result and comes back.</summary>
		void Remove(Activity a)
		{
			if (!stack.Contains(a))
				return;
			bool top = a == stack.Last();
			if (a.state == Activity.State.Resumed)
				a.CallPause();
			stack.Remove(a);
			foreach (Dialog d in dialogs.Where(d => d.Context == a).ToList())
			{
				d.Close();
				dialogs.Remove(d);
			}
			Activity below = stack.LastOrDefault();
			if (top && below != null && below.state != Activity.State.Resumed)
			{
				if (a.resultTo == below)
					below.CallActivityResult(a.requestCode, Result.Canceled, null);
				if (below.state == Activity.State.Stopped)
					below.CallStart();
				below.CallResume();
				ScheduleTraversal(true);
			}
			if (a.state != Activity.State.Stopped && a.state != Activity.State.Created)
				a.CallStop();
			a.CallDestroy();
		}

		/// <summary>Landscape or Portrait turns the display if needed and tells the live activities.</summary>
		internal void RequestOrientation(Android.Content.PM.ScreenOrientation o)
		{
			if (!Looper.OnThread)
			{
				Looper.Post(() => RequestOrientation(o));
				return;
			}
			bool landscape = DisplayWidth > DisplayHeight;
			if ((o == Android.Content.PM.ScreenOrientation.Landscape && !landscape) || (o == Android.Content.PM.ScreenOrientation.Portrait && landscape))
			{
				int w = DisplayWidth;
				DisplayWidth = DisplayHeight;
				DisplayHeight = w;
				Configuration config = new Resources(this).Configuration;
				foreach (Activity a in stack.ToList())
					if (a.state != Activity.State.New)
						a.OnConfigurationChanged(config);
				ScheduleTraversal(true);
			}
		}

		#endregion

		#region Windows

		internal void DialogShown(Dialog d)
		{
			dialogs.Remove(d);
			dialogs.Add(d);
			ScheduleTraversal(true);
		}

		internal void DialogGone(Dialog d) { dialogs.Remove(d); }

		IEnumerable<View> Windows()
		{
			Activity top = stack.LastOrDefault();
			if (top?.content != null)
				yield return top.content;
			foreach (Dialog d in dialogs.Where(d => d.IsShowing && d.Context == top).ToList())
				foreach (View v in d.Roots)
					yield return v;
		}

		/// <summary>Schedules a layout pass (with layout) or a draw pass for the windows on screen.</summary>
		internal void ScheduleTraversal(bool layout)
		{
			lock (traversalGate)
			{
				layoutWanted |= layout;
				if (drawPending)
					return;
				drawPending = true;
			}
			Looper.Post(() =>
			{
				bool doLayout;
				lock (traversalGate)
				{
					doLayout = layoutWanted;
					layoutWanted = drawPending = false;
				}
				foreach (View w in Windows().ToList())
				{
					if (doLayout)
						w.LayoutPass(DisplayWidth, DisplayHeight);
					w.DrawPass();
				}
			});
		}

		#endregion

		#region Actions

		/// <summary>A view by its id name: in the top dialog, else in the top activity.</summary>
		public View Find(string idName)
		{
			return RunOnUi(() =>
			{
				int id = AppResources.Id("Id", idName);
				return TopDialogNow()?.FindViewById(id) ?? stack.LastOrDefault()?.FindViewById(id)
					?? throw new InvalidOperationException("No view " + idName + " on the screen");
			});
		}

		static bool Shown(View v)
		{
			for (View p = v; p != null; p = p.Parent as View)
				if (p.Visibility != ViewStates.Visible)
					return false;
			return true;
		}

		/// <summary>A view the user can reach: visible, and in the top dialog when one is showing.</summary>
		View FindShown(string idName)
		{
			View v = Find(idName);
			Dialog d = TopDialogNow();
			if (d != null && !d.Roots.Contains(v.RootView))
				throw new InvalidOperationException(idName + " is behind a dialog");
			if (!Shown(v))
				throw new InvalidOperationException(idName + " is not visible");
			return v;
		}

		/// <summary>The shown views a user can reach, in tree order: the top dialog's, else the top activity's.</summary>
		IEnumerable<View> Reachable()
		{
			Dialog d = TopDialogNow();
			IEnumerable<View> roots = d != null ? d.Roots : new View[] { stack.LastOrDefault()?.content };
			return roots.Where(r => r != null).SelectMany(All).Where(Shown);
		}

		/// <summary>
		/// An adapter view's item at pos, a zoom control's in (0) or out (1) button, or else the
		/// view's click; for other views pos picks the pos-th shown view with this id (0-based, tree
		/// order). Disabled views ignore taps.
		/// </summary>
		public void Tap(string id, int pos = -1)
		{
			Act(() =>
			{
				View v = FindShown(id);
				if (pos >= 0 && !(v is AdapterView) && !(v is ZoomControls))
				{
					v = Reachable().Where(x => x.Id == v.Id).ElementAtOrDefault(pos)
						?? throw new InvalidOperationException("No shown view " + id + " at " + pos);
					pos = -1;
				}
				if (!v.Enabled)
					return;
				if (pos >= 0 && v is AdapterView av)
					av.PerformItemClick(av.ItemView(pos), pos, av.RawAdapter.GetItemId(pos));
				else if (pos >= 0 && v is ZoomControls z)
				{
					if (pos > 1)
						throw new ArgumentOutOfRangeException(nameof(pos), "A zoom control has 0 (in) and 1 (out)");
					z.PressZoom(pos == 0);
				}
				else
					v.PerformClick();
			});
		}

		public void LongPress(string id, int pos)
		{
			Act(() =>
			{
				View v = FindShown(id);
				if (!v.Enabled)
					return;
				if (v is AdapterView av)
					av.PerformItemLongClick(pos);
				else
					v.PerformLongClick();
			});
		}

		public void Type(string id, string text)
		{
			Act(() =>
			{
				var t = FindShown(id) as TextView ?? throw new InvalidOperationException(id + " takes no text");
				t.Text = text;
			});
		}

		public void Check(string id)
		{
			Act(() =>
			{
				var c = FindShown(id) as CompoundButton ?? throw new InvalidOperationException(id + " is not a check box");
				if (c.Enabled)
					c.PerformClick();
			});
		}

		/// <summary>The top dialog's button with this text, or a Button view with it in the dialog or activity.</summary>
		public void Button(string text)
		{
			Act(() =>
			{
				Dialog d = TopDialogNow();
				if (d is AlertDialog ad)
				{
					foreach (var b in ad.buttons)
						if (string.Equals(b.Value.text, text, StringComparison.OrdinalIgnoreCase))
						{
							ad.Press(b.Key);
							return;
						}
				}
				Button button = Reachable().OfType<Button>()
					.FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase))
					?? throw new InvalidOperationException("No button " + text + " on the screen");
				if (button.Enabled)
					button.PerformClick();
			});
		}

		/// <summary>Picks item n of the top dialog's list.</summary>
		public void Item(int n)
		{
			Act(() =>
			{
				var d = TopDialogNow() as AlertDialog;
				if (d?.items == null)
					throw new InvalidOperationException("No dialog with a list on the screen");
				d.PickItem(n);
			});
		}

		/// <summary>
		/// Fingers on a view: down, down2 (a second finger at x2,y2), move, up2, up. Id "-" is the
		/// activity itself; a view gets its Touch event if subscribed, else OnTouchEvent; what it
		/// leaves unhandled goes on to its parent, and so on up to the activity. Every finger
		/// presses with pressure (0..1).
		/// </summary>
		public void Touch(string id, string action, float x, float y, float x2 = 0, float y2 = 0, float pressure = 1f)
		{
			Act(() =>
			{
				MotionEventActions a;
				switch (action)
				{
					case "down":
						pointers.Clear();
						pointers.Add((0, x, y));
						a = MotionEventActions.Down;
						break;
					case "down2":
						pointers.Clear();
						pointers.Add((0, x, y));
						pointers.Add((1, x2, y2));
						a = MotionEventActions.PointerDown | (MotionEventActions)(1 << 8);
						break;
					case "move":
						if (pointers.Count == 0)
							throw new InvalidOperationException("No finger is down");
						pointers[0] = (0, x, y);
						if (pointers.Count > 1)
							pointers[1] = (1, x2, y2);
						a = MotionEventActions.Move;
						break;
					case "up2":
						if (pointers.Count < 2)
							throw new InvalidOperationException("No second finger is down");
						pointers[0] = (0, x, y);
						pointers[1] = (1, x2, y2);
						a = MotionEventActions.PointerUp | (MotionEventActions)(1 << 8);
						break;
					case "up":
						pointers.Clear();
						pointers.Add((0, x, y));
						a = MotionEventActions.Up;
						break;
					default:
						throw new ArgumentException("Touch action is down, move, up, down2 or up2, not " + action);
				}
				var e = new MotionEvent(a, pointers.ToArray(), pressure);
				if (action == "up2")
					pointers.RemoveAt(1);
				if (action == "up")
					pointers.Clear();
				View v = id == "-" ? null : FindShown(id);
				while (v != null && !v.DispatchTouchEvent(e))
					v = v.Parent as View;
				if (v == null)
					(stack.LastOrDefault() ?? throw new InvalidOperationException("No activity")).OnTouchEvent(e);
			});
		}

		/// <summary>Back cancels the top dialog (if cancelable), else goes to the activity.</summary>
		public void Back()
		{
			Act(() =>
			{
				Dialog d = TopDialogNow();
				if (d != null)
					d.OnBackPressed();
				else
					stack.LastOrDefault()?.OnBackPressed();
			});
		}

		public void Wait(int ms)
		{
			Thread.Sleep(ms);
			Looper.WaitIdle();
		}

		/// <summary>Saves the bitmap shown by an image view as a PNG file.</summary>
		public void Save(string id, string pngFile)
		{
			Bitmap bm = RunOnUi(() => (Find(id) as ImageView ?? throw new InvalidOperationException(id + " is not an image view")).ImageBitmap)
				?? throw new InvalidOperationException(id + " shows no bitmap");
			byte[] rgba = bm.ToRgba();
			using (var s = File.Create(pngFile))
				new StbImageWriteSharp.ImageWriter().WritePng(rgba, bm.Width, bm.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s);
		}

		/// <summary>What the last draw pass drew on a view, one line per canvas call.</summary>
		public List<string> Drawn(string id)
		{
			return RunOnUi(() => Find(id).Drawn?.Calls.ToList() ?? new List<string>());
		}

		/// <summary>The same for a view that has no id, such as one the caller added to a window.</summary>
		public List<string> Drawn(View view)
		{
			return RunOnUi(() => view.Drawn?.Calls.ToList() ?? new List<string>());
		}

		#endregion

		#region Show

		static IEnumerable<View> All(View v) { return new[] { v }.Concat(v.Children.SelectMany(All)); }

		/// <summary>The screen as text: the top dialog or the activity's views, then new toasts and device log lines.</summary>
		public string Show()
		{
			return RunOnUi(() =>
			{
				var sb = new StringBuilder();
				Dialog d = TopDialogNow();
				Activity top = stack.LastOrDefault();
				if (d != null)
				{
					var ad = d as AlertDialog;
					sb.Append("dialog ").Append(d.GetType().Name);
					if (d.title != null)
						sb.Append(" \"").Append(Esc(d.title)).Append('"');
					if (ad != null && ad.icon != 0)
						sb.Append(" [").Append(AppResources.Name(ad.icon).name).Append(']');
					sb.AppendLine();
					if (ad?.message != null)
						sb.Append("  message \"").Append(Esc(ad.message)).AppendLine("\"");
					foreach (View r in d.Roots)
						Describe(sb, r, r == d.content ? 0 : 1);
					if (ad != null)
					{
						for (int i = 0; ad.items != null && i < ad.items.Length; i++)
							sb.Append("  item ").Append(i).Append(" \"").Append(Esc(ad.items[i])).AppendLine("\"");
						foreach (var b in ad.buttons)
							sb.Append("  button \"").Append(Esc(b.Value.text)).AppendLine("\"");
					}
				}
				else if (top != null)
				{
					sb.Append(top.GetType().Name).Append(" (").Append(DisplayWidth).Append('x').Append(DisplayHeight).AppendLine(")");
					if (top.content != null)
						Describe(sb, top.content, 0);
				}
				else
					sb.AppendLine(started ? "(the app has ended)" : "(no app)");
				lock (Toasts)
				{
					foreach (string t in Toasts.Skip(toastsShown))
						sb.Append("toast \"").Append(Esc(t)).AppendLine("\"");
					toastsShown = Toasts.Count;
				}
				lock (DeviceLog)
				{
					foreach (string l in DeviceLog.Skip(logShown))
						sb.Append("device: ").AppendLine(l);
					logShown = DeviceLog.Count;
				}
				return sb.ToString();
			});
		}

		static string Esc(string s) { return (s ?? "").Replace("\n", "\\n"); }

		/// <summary>One line per view (class, id, text, state, held rotation, image); children of hidden views are left out. A depth of 0 skips the window's own frame.</summary>
		static void Describe(StringBuilder sb, View v, int depth)
		{
			if (depth > 0)
			{
				sb.Append(' ', depth * 2).Append(v.GetType().Name);
				string name;
				if (AppResources.TryName(v.Id, out name))
					sb.Append(' ').Append(name);
				if (v is TextView t)
					sb.Append(" \"").Append(Esc(t.Text)).Append('"');
				if (v.Visibility == ViewStates.Gone)
					sb.Append(" gone");
				else if (v.Visibility == ViewStates.Invisible)
					sb.Append(" invisible");
				if (!v.Enabled)
					sb.Append(" disabled");
				if (v is CompoundButton c && c.Checked)
					sb.Append(" checked");
				if (v.Animation is Android.Views.Animations.RotateAnimation ra && ra.FillAfter)
					sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, " rotated {0} about {1},{2}", ra.ToDegrees, ra.PivotX, ra.PivotY));
				if (v is ZoomControls z)
					sb.Append(z.ZoomInEnabled ? "" : " zoom-in-disabled").Append(z.ZoomOutEnabled ? "" : " zoom-out-disabled");
				if (v is ImageView i && i.ImageBitmap != null)
					sb.Append(" [bitmap ").Append(i.ImageBitmap.Width).Append('x').Append(i.ImageBitmap.Height).Append(']');
				else if (v is ImageView j && j.ImageResource != 0)
					sb.Append(" [").Append(AppResources.Name(j.ImageResource).name).Append(']');
				sb.AppendLine();
			}
			if (v.Visibility != ViewStates.Visible)
				return;
			if (v is AdapterView av && av.RawAdapter != null)
				for (int n = 0; n < av.RawAdapter.Count; n++)
				{
					sb.Append(' ', (depth + 1) * 2).Append("item ").Append(n).AppendLine();
					Describe(sb, av.ItemView(n), depth + 2);
				}
			foreach (View c in v.Children.ToList())
				Describe(sb, c, depth + 1);
		}

		#endregion
	}
}
