// Stand-in for Mono.Android: Android.App (Application, Activity, Dialog, AlertDialog,
// ProgressDialog, attributes), Android.OS (Bundle, Handler, Message, Environment, PowerManager)
// and Android.Media. Lifecycle, dialogs and messages run on the host's one UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool Enabled { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Icon { get; set; }
		public string Label { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Application : Context
	{
		public Application() { }
		/// <summary>
		/// Both arguments are ignored here; in Mono.Android this constructor wraps an existing Java
		/// object given by the handle and its ownership.
		/// </summary>
		public Application(IntPtr javaReference, JniHandleOwnership transfer) { }
		public virtual void OnCreate() { }

		/// <summary>The running application, or the device's own context before it starts.</summary>
		public static Android.Content.Context Context { get { return Device.Current?.AppContext ?? throw new InvalidOperationException("No device: create an Android.Host.Device first."); } }
	}

	public class Activity : Context
	{
		internal enum State { New, Created, Resumed, Paused, Stopped, Destroyed }
		internal State state = State.New;
		internal Activity resultTo;
		internal int requestCode = -1;
		internal FrameLayout content;
		readonly Dictionary<int, Dialog> managedDialogs = new Dictionary<int, Dialog>();

		public Intent Intent { get; set; }
		public Application Application { get { return Device.App; } }
		public IWindowManager WindowManager { get { return new Android.Views.WindowManager(Device); } }
		/// <summary>
		/// Each read gives a new, empty Window, so nothing set on one is kept; Android hands back
		/// the same window for the whole life of the activity.
		/// </summary>
		public Window Window { get { return new Window(); } }
		public LayoutInflater LayoutInflater { get { return new LayoutInflater(this); } }
		public bool IsFinishing { get; private set; }
		internal bool NoHistory { get { return GetType().GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.NoHistory); } }

		ScreenOrientation requestedOrientation = ScreenOrientation.Unspecified;
		/// <summary>Landscape or Portrait turns the display to match.</summary>
		public ScreenOrientation RequestedOrientation
		{
			get { return requestedOrientation; }
			set { requestedOrientation = value; Device.RequestOrientation(value); }
		}

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		protected virtual Dialog OnCreateDialog(int id) { return null; }
		protected virtual void OnPrepareDialog(int id, Dialog dialog) { }
		public virtual void OnConfigurationChanged(Configuration newConfig) { }
		public virtual bool OnTouchEvent(MotionEvent e) { return false; }
		public virtual void OnBackPressed() { Finish(); }

		// The host calls the protected lifecycle through these.
		internal void CallCreate() { OnCreate(null); state = State.Created; }
		internal void CallStart() { OnStart(); }
		internal void CallResume() { OnResume(); state = State.Resumed; }
		internal void CallPause() { OnPause(); state = State.Paused; }
		internal void CallStop() { OnStop(); state = State.Stopped; }
		internal void CallDestroy() { OnDestroy(); state = State.Destroyed; }
		internal void CallActivityResult(int code, Result result, Intent data) { OnActivityResult(code, result, data); }

		public void SetContentView(int layoutResID)
		{
			content = new FrameLayout(this);
			LayoutInflater.Inflate(layoutResID, content, true);
		}

		public View FindViewById(int id) { return content?.FindViewById(id); }
		public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }

		/// <summary>OnCreateDialog once per id, OnPrepareDialog before every show.</summary>
		public void ShowDialog(int id)
		{
			Dialog d;
			if (!managedDialogs.TryGetValue(id, out d))
			{
				d = OnCreateDialog(id) ?? throw new ArgumentException("Activity#onCreateDialog did not create a dialog for id " + id);
				managedDialogs[id] = d;
			}
			OnPrepareDialog(id, d);
			d.Show();
		}

		public void RunOnUiThread(Action action)
		{
			if (Device.Looper.OnThread)
				action();
			else
				Device.Looper.Post(action);
		}

		public override void StartActivity(Intent intent) { Device.StartActivity(this, intent, -1); }
		public void StartActivityForResult(Intent intent, int requestCode) { Device.StartActivity(this, intent, requestCode); }

		public virtual void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			Device.Finish(this);
		}
	}

	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		internal FrameLayout content;
		internal string title;
		IDialogInterfaceOnDismissListener dismissListener;

		public Dialog(Context context) : this(context, 0) { }
		/// <summary>
		/// The theme argument is ignored in this stub, whereas Android styles the dialog with the
		/// given theme, and 0 there picks the default dialog theme.
		/// </summary>
		public Dialog(Context context, int theme) { Context = context; }

		public Context Context { get; }
		public bool IsShowing { get; private set; }
		/// <summary>
		/// Only stored: in this stub the dialog changes nothing about volume, while on Android the
		/// hardware volume keys adjust this stream while the dialog has focus.
		/// </summary>
		public Android.Media.Stream VolumeControlStream { get; set; }

		public void SetContentView(int layoutResID)
		{
			content = new FrameLayout(Context);
			new LayoutInflater(Context).Inflate(layoutResID, content, true);
		}

		/// <summary>The views of the dialog's window, for layout, lookup and display.</summary>
		internal virtual IEnumerable<View> Roots { get { return content == null ? Enumerable.Empty<View>() : new View[] { content }; } }

		public View FindViewById(int id) { return Roots.Select(r => r.FindViewById(id)).FirstOrDefault(v => v != null); }
		public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }

		public void SetTitle(string title) { this.title = title; }
		public void SetTitle(int titleId) { title = AppResources.String(titleId); }
		/// <summary>
		/// Does nothing in this stub; on Android, true lets a touch outside the dialog's window
		/// cancel it.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel) { }
		public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) { dismissListener = listener; }

		public void Show()
		{
			Device d = Device.Current;
			if (!d.Looper.OnThread)
			{
				d.Looper.Post(Show);
				return;
			}
			if (IsShowing)
				return;
			IsShowing = true;
			d.DialogShown(this);
		}

		/// <summary>Dismiss listeners run on dismiss; from another thread it is posted to the UI thread.</summary>
		public void Dismiss()
		{
			Device d = Device.Current;
			if (!d.Looper.OnThread)
			{
				d.Looper.Post(Dismiss);
				return;
			}
			if (!IsShowing)
				return;
			IsShowing = false;
			d.DialogGone(this);
			dismissListener?.OnDismiss(this);
		}

		/// <summary>
		/// Goes straight to Dismiss, with no cancel listener or cancel message first as Android
		/// sends them; the dismiss listener still runs.
		/// </summary>
		public void Cancel() { Dismiss(); }

		/// <summary>Closing a dialog's window without telling anyone, as when its activity goes away.</summary>
		internal void Close() { IsShowing = false; }

		/// <summary>The app's dialogs are all cancelable, so back cancels them.</summary>
		public virtual void OnBackPressed() { Cancel(); }
	}

	public class AlertDialog : Dialog
	{
		internal const int Positive = -1, Negative = -2;
		internal string message;
		internal int icon;
		internal View view;
		internal readonly SortedDictionary<int, (string text, EventHandler<DialogClickEventArgs> handler)> buttons = new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
		internal string[] items;
		internal EventHandler<DialogClickEventArgs> itemsHandler;

		public AlertDialog(Context context) : base(context) { }

		internal override IEnumerable<View> Roots { get { return base.Roots.Concat(view == null ? Enumerable.Empty<View>() : new[] { view }); } }

		public void SetMessage(string message) { this.message = message; }
		public void SetIcon(int resId) { AppResources.Name(resId); icon = resId; }
		public void SetView(View view) { this.view = view; }
		public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) { buttons[Positive] = (text, handler); }
		public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) { buttons[Negative] = (text, handler); }

		/// <summary>A button calls its handler, then dismisses the dialog.</summary>
		internal void Press(int which)
		{
			buttons[which].handler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

		internal void PickItem(int which)
		{
			if (items == null || which < 0 || which >= items.Length)
				throw new ArgumentOutOfRangeException(nameof(which), "No list item " + which);
			itemsHandler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog d;
			public Builder(Context context) { d = new AlertDialog(context); }
			public Builder SetTitle(string title) { d.SetTitle(title); return this; }
			public Builder SetTitle(int titleId) { d.SetTitle(titleId); return this; }
			public Builder SetIcon(int iconId) { d.SetIcon(iconId); return this; }
			public Builder SetView(View view) { d.SetView(view); return this; }
			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { d.items = items; d.itemsHandler = handler; return this; }
			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) { d.buttons[Positive] = (AppResources.String(textId), handler); return this; }
			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) { d.buttons[Negative] = (AppResources.String(textId), handler); return this; }
			public AlertDialog Create() { return d; }
		}
	}

	/// <summary>
	/// Adds nothing to AlertDialog, unlike Android's ProgressDialog, which draws a spinner or bar
	/// and has its own progress and indeterminate settings.
	/// </summary>
	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context) { }
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> map = new Dictionary<string, object>();
		public void PutBoolean(string key, bool value) { map[key] = value; }
		public void PutInt(string key, int value) { map[key] = value; }
		public void PutString(string key, string value) { map[key] = value; }
		public bool GetBoolean(string key, bool defaultValue) { object v; return map.TryGetValue(key, out v) && v is bool b ? b : defaultValue; }
		public int GetInt(string key, int defaultValue) { object v; return map.TryGetValue(key, out v) && v is int i ? i : defaultValue; }
		public string GetString(string key) { object v; return map.TryGetValue(key, out v) ? v as string : null; }
	}

	public class Message : Java.Lang.Object
	{
		public int What;
	}

	/// <summary>Messages are handled on the UI thread, after their delay.</summary>
	public class Handler : Java.Lang.Object
	{
		readonly Action<Message> handler;
		public Handler(Action<Message> handler) { this.handler = handler; }

		public Message ObtainMessage(int what) { return new Message { What = what }; }
		public bool SendMessage(Message msg) { return SendMessageDelayed(msg, 0); }

		public bool SendMessageDelayed(Message msg, long delayMillis)
		{
			Device.Current.Looper.Post(() => handler(msg), Math.Max(0, delayMillis), this, msg.What);
			return true;
		}

		public void RemoveMessages(int what) { Device.Current.Looper.Remove(this, what); }
	}

	/// <summary>The stand-in has no external storage: it reports it as removed.</summary>
	public static class Environment
	{
		public const string MediaMounted = "mounted";
		public const string MediaRemoved = "removed";
		public static string ExternalStorageState { get { return MediaRemoved; } }
	}

	public enum WakeLockFlags { ScreenBright = 10 }

	public class PowerManager : Java.Lang.Object
	{
		readonly Device device;
		internal PowerManager(Device device) { this.device = device; }
		/// <summary>
		/// Both arguments are ignored, so every lock acts alike; on Android the level flag chooses
		/// what stays on, and the tag names the lock for debugging.
		/// </summary>
		public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) { return new WakeLock(device); }

		/// <summary>Counted like Android's: records when the screen is kept awake and when released.</summary>
		public class WakeLock : Java.Lang.Object
		{
			readonly Device device;
			int count;
			internal WakeLock(Device device) { this.device = device; }

			public void Acquire()
			{
				if (count++ == 0)
					device.Record("screen kept awake");
			}

			public void Release()
			{
				if (count == 0)
					throw new InvalidOperationException("WakeLock under-locked");
				if (--count == 0)
					device.Record("screen released");
			}
		}
	}
}

namespace Android.Media
{
	public enum Stream { Music = 3 }

	/// <summary>Plays nothing: records the raw resource's name when started, ends at once, and records its release.</summary>
	public class MediaPlayer : Java.Lang.Object
	{
		readonly string name;
		MediaPlayer(string name) { this.name = name; }

		public event EventHandler Completion;

		public static MediaPlayer Create(Context context, int resid)
		{
			var n = AppResources.Name(resid);
			if (n.kind != "Raw")
				throw new InvalidOperationException(n.name + " is not a raw resource");
			AppResources.ResourceFile("raw", n.name);
			return new MediaPlayer(n.name);
		}

		public void Start()
		{
			Device.Current.Record(name);
			Device.Current.Looper.Post(() => Completion?.Invoke(this, EventArgs.Empty));
		}

		public void Release() { Device.Current.Record(name + " released"); }
	}
}
