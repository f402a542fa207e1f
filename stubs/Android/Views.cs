// Stand-in for Mono.Android: Android.Views (View, ViewGroup, LayoutInflater, MotionEvent, window
// and display), Android.Views.Animations and Android.Util. Views hold their state and raise
// their events; layout and draw passes are driven by the host (Android.Host.Device).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Host;
using Android.Util;
using Android.Views.Animations;
using Android.Widget;

namespace Android.Util
{
	public interface IAttributeSet : Android.Runtime.IJavaObject
	{
		int AttributeCount { get; }
		bool GetAttributeBooleanValue(int index, bool defaultValue);
		int GetAttributeIntValue(int index, int defaultValue);
	}

	/// <summary>The attributes of one layout element, in document order (namespace declarations left out).</summary>
	internal class AttributeSet : Java.Lang.Object, IAttributeSet
	{
		readonly List<XAttribute> list;
		public AttributeSet(XElement e) { list = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList(); }

		public int AttributeCount { get { return list.Count; } }
		public bool GetAttributeBooleanValue(int index, bool defaultValue) { return index < list.Count ? list[index].Value == "true" : defaultValue; }
		public int GetAttributeIntValue(int index, int defaultValue) { return index < list.Count ? ParseInt(list[index].Value) : defaultValue; }

		/// <summary>Decimal, 0x.. hex, #.. colour hex or a leading 0 for octal, as Android reads ints.</summary>
		static int ParseInt(string v)
		{
			v = v.Trim();
			bool neg = v.StartsWith("-");
			if (neg)
				v = v.Substring(1);
			long r;
			if (v.StartsWith("#"))
				r = long.Parse(v.Substring(1), NumberStyles.HexNumber);
			else if (v.StartsWith("0x") || v.StartsWith("0X"))
				r = long.Parse(v.Substring(2), NumberStyles.HexNumber);
			else if (v.Length > 1 && v.StartsWith("0"))
				r = Convert.ToInt64(v.Substring(1), 8);
			else
				r = long.Parse(v, CultureInfo.InvariantCulture);
			return unchecked((int)(neg ? -r : r));
		}
	}

	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }

	/// <summary>Log lines go to standard error, like logcat beside the screen.</summary>
	public static class Log
	{
		/// <summary>
		/// Every call returns 0 in this stub, where Android's Log methods return the number of
		/// bytes written.
		/// </summary>
		static int Write(string level, string tag, string msg) { Console.Error.WriteLine(level + "/" + tag + ": " + msg); return 0; }
		public static int Debug(string tag, string msg) { return Write("D", tag, msg); }
		public static int Info(string tag, string msg) { return Write("I", tag, msg); }
		public static int Error(string tag, string msg) { return Write("E", tag, msg); }
	}
}

namespace Android.Views.Animations
{
	public class Animation : Java.Lang.Object
	{
		public bool FillAfter { get; set; }
	}

	public class RotateAnimation : Animation
	{
		internal readonly float ToDegrees, PivotX, PivotY;
		public RotateAnimation(float fromDegrees, float toDegrees, float pivotX, float pivotY) { ToDegrees = toDegrees; PivotX = pivotX; PivotY = pivotY; }
	}
}

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	public enum FeedbackConstants { VirtualKey = 1 }

	public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = unchecked((int)0x80000000) }

	[Flags]
	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6, Mask = 0xff }

	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly (int id, float x, float y)[] pointers;
		readonly float pressure;
		internal MotionEvent(MotionEventActions action, (int id, float x, float y)[] pointers, float pressure = 1f) { Action = action; this.pointers = pointers; this.pressure = pressure; }

		public MotionEventActions Action { get; }
		public MotionEventActions ActionMasked { get { return Action & MotionEventActions.Mask; } }
		/// <summary>The index of the finger that a PointerDown or PointerUp is about.</summary>
		public int ActionIndex { get { return ((int)Action >> 8) & 0xff; } }
		public float GetX() { return pointers[0].x; }
		public float GetY() { return pointers[0].y; }
		public float GetX(int pointerIndex) { return pointers[pointerIndex].x; }
		public float GetY(int pointerIndex) { return pointers[pointerIndex].y; }
		public int GetPointerId(int pointerIndex) { return pointers[pointerIndex].id; }
		public int FindPointerIndex(int pointerId) { return Array.FindIndex(pointers, p => p.id == pointerId); }
		/// <summary>Every finger presses with the pressure the host gave (1.0 unless said).</summary>
		public float GetPressure(int pointerIndex) { return pointers[pointerIndex].id >= 0 ? pressure : 0f; }
	}

	public interface IViewParent : Android.Runtime.IJavaObject { }

	public interface IWindowManager : Android.Runtime.IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	internal class WindowManager : Java.Lang.Object, IWindowManager
	{
		readonly Device device;
		public WindowManager(Device device) { this.device = device; }
		public Display DefaultDisplay { get { return new Display(device); } }
	}

	/// <summary>The device's display; its size follows orientation changes.</summary>
	public class Display : Java.Lang.Object
	{
		readonly Device device;
		internal Display(Device device) { this.device = device; }
		public int Width { get { return device.DisplayWidth; } }
		public int Height { get { return device.DisplayHeight; } }
	}

	public class Window : Java.Lang.Object
	{
		internal Window() { }
		public IWindowManager WindowManager { get { return new WindowManager(Device.Current); } }
	}

	public class LayoutInflater : Java.Lang.Object
	{
		internal LayoutInflater(Context context) { Context = context; }
		public Context Context { get; }
		public static LayoutInflater From(Context context) { return new LayoutInflater(context); }
		public View Inflate(int resource, ViewGroup root) { return Inflate(resource, root, root != null); }

		/// <summary>Builds the views of Resources/layout/NAME.xml.</summary>
		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			View v = Create(AppResources.Layout(resource));
			// A root passed with attachToRoot false is ignored in this stub, where Android still
			// uses it to give the inflated view layout params.
			if (root != null && attachToRoot)
			{
				root.AddView(v);
				return root;
			}
			return v;
		}

		/// <summary>Constructs the element's view with (Context, IAttributeSet), applies id, text, visibility and src, then adds the children.</summary>
		View Create(XElement e)
		{
			string name = e.Name.LocalName;
			Type t = ViewType(name);
			ConstructorInfo ctor = t.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) })
				?? throw new InvalidOperationException(t.FullName + " has no (Context, IAttributeSet) constructor");
			View v;
			try { v = (View)ctor.Invoke(new object[] { Context, new AttributeSet(e) }); }
			catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
			// Only id, visibility, text and src among the android: attributes take effect in this
			// stub; Android also applies sizes, margins, padding, colours and every other
			// attribute the view supports.
			foreach (XAttribute at in e.Attributes().Where(x => x.Name.Namespace == AppResources.AndroidNs))
			{
				switch (at.Name.LocalName)
				{
					case "id": v.Id = AppResources.IdOf(at.Value); break;
					case "visibility": v.Visibility = (ViewStates)Enum.Parse(typeof(ViewStates), at.Value, true); break;
					case "text": if (v is TextView tv) tv.Text = AppResources.Resolve(at.Value); break;
					case "src": if (v is ImageView iv) iv.SetImageResource(AppResources.IdOf(at.Value)); break;
				}
			}
			foreach (XElement c in e.Elements())
			{
				if (!(v is ViewGroup g))
					throw new InvalidOperationException(name + " is not a ViewGroup and cannot hold " + c.Name.LocalName);
				g.AddView(Create(c));
			}
			return v;
		}

		static Type ViewType(string name)
		{
			Assembly own = typeof(View).Assembly;
			Type t = name.Contains('.')
				? AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(name)).FirstOrDefault(x => x != null)
					?? AppResources.App?.GetReferencedAssemblies().Select(n => Assembly.Load(n).GetType(name)).FirstOrDefault(x => x != null)
				: own.GetType("Android.Widget." + name) ?? own.GetType("Android.Views." + name);
			if (t == null || !typeof(View).IsAssignableFrom(t))
				throw new InvalidOperationException("InflateException: unknown view class " + name);
			return t;
		}
	}

	public class View : Java.Lang.Object
	{
		public const int NoId = -1;

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public class TouchEventArgs : EventArgs
		{
			public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public MotionEvent Event { get; }
		}

		public static class MeasureSpec
		{
			const int ModeMask = unchecked((int)0xc0000000);
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) { return (size & ~ModeMask) | ((int)mode & ModeMask); }
			public static MeasureSpecMode GetMode(int measureSpec) { return (MeasureSpecMode)(measureSpec & ModeMask); }
			public static int GetSize(int measureSpec) { return measureSpec & ~ModeMask; }
		}

		readonly Dictionary<int, Java.Lang.Object> tags = new Dictionary<int, Java.Lang.Object>();
		ViewStates visibility = ViewStates.Visible;

		public View(Context context) { Context = context; }
		public View(Context context, IAttributeSet attrs) : this(context) { }
		public View(Context context, IAttributeSet attrs, int defStyle) : this(context) { }

		public Context Context { get; }
		public int Id { get; set; } = NoId;
		public IViewParent Parent { get; internal set; }
		internal View RootView { get { View v = this; while (v.Parent is View p) v = p; return v; } }
		public ViewStates Visibility { get { return visibility; } set { visibility = value; Invalidate(); } }
		public bool Enabled { get; set; } = true;
		public bool Focusable { get; set; }
		public void SetTag(int key, Java.Lang.Object tag) { tags[key] = tag; }
		public Java.Lang.Object GetTag(int key) { Java.Lang.Object t; return tags.TryGetValue(key, out t) ? t : null; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public Animation Animation { get; set; }
		internal int MinimumWidth { get; private set; }
		public void SetMinimumWidth(int minWidth) { MinimumWidth = minWidth; }

		public int Width { get; private set; }
		public int Height { get; private set; }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }

		/// <summary>What the last draw pass drew on this view.</summary>
		internal Canvas Drawn { get; private set; }

		public event EventHandler Click;
		public event EventHandler<LongClickEventArgs> LongClick;
		public event EventHandler<TouchEventArgs> Touch;

		public virtual bool PerformClick()
		{
			if (Click == null)
				return false;
			Click(this, EventArgs.Empty);
			return true;
		}

		public virtual bool PerformLongClick()
		{
			if (LongClick == null)
				return false;
			var e = new LongClickEventArgs(true);
			LongClick(this, e);
			return e.Handled;
		}

		/// <summary>The Touch event first, as Android's touch listener; OnTouchEvent when it leaves the event unhandled.</summary>
		internal bool DispatchTouchEvent(MotionEvent e)
		{
			if (Touch != null && Enabled)
			{
				var args = new TouchEventArgs(true, e);
				Touch(this, args);
				if (args.Handled)
					return true;
			}
			return OnTouchEvent(e);
		}

		/// <summary>
		/// In this stub this always returns false and never raises Click, where Android's
		/// View.OnTouchEvent consumes touches on clickable views and performs the click when the
		/// finger lifts.
		/// </summary>
		public virtual bool OnTouchEvent(MotionEvent e) { return false; }

		public bool PerformHapticFeedback(FeedbackConstants feedbackConstant)
		{
			Device.Current.Record("haptic feedback");
			return true;
		}

		protected virtual void OnDraw(Canvas canvas) { }
		protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
		protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
		}

		public void Invalidate() { Device.Current?.ScheduleTraversal(false); }
		internal void RequestLayout() { Device.Current?.ScheduleTraversal(true); }

		public bool PostDelayed(Action action, long delayMillis) { Device.Current.Looper.Post(action, delayMillis); return true; }

		internal virtual IEnumerable<View> Children { get { return Enumerable.Empty<View>(); } }

		/// <summary>Layout pass: every view gets the window's size with EXACTLY specs.</summary>
		internal void LayoutPass(int w, int h)
		{
			OnMeasure(MeasureSpec.MakeMeasureSpec(w, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(h, MeasureSpecMode.Exactly));
			int oldw = Width, oldh = Height;
			bool changed = oldw != w || oldh != h;
			Width = w;
			Height = h;
			if (changed)
				OnSizeChanged(w, h, oldw, oldh);
			OnLayout(changed, 0, 0, w, h);
			foreach (View c in Children.ToList())
				c.LayoutPass(w, h);
		}

		internal void DrawPass()
		{
			if (Visibility != ViewStates.Visible)
				return;
			var canvas = new Canvas();
			OnDraw(canvas);
			Drawn = canvas;
			foreach (View c in Children.ToList())
				c.DrawPass();
		}

		public View FindViewById(int id)
		{
			// Asking for NoId finds this view when it has no id in this stub, where Android's
			// findViewById returns null for NO_ID.
			if (Id == id)
				return this;
			foreach (View c in Children)
			{
				View f = c.FindViewById(id);
				if (f != null)
					return f;
			}
			return null;
		}

		public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }
	}

	public class ViewGroup : View, IViewParent
	{
		public class LayoutParams : Java.Lang.Object
		{
			public const int WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context) { }
		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

		internal override IEnumerable<View> Children { get { return children; } }

		public void AddView(View child)
		{
			if (child.Parent != null)
				throw new InvalidOperationException("The specified child already has a parent.");
			child.Parent = this;
			children.Add(child);
			RequestLayout();
		}

		public void RemoveAllViews() { foreach (View c in children) c.Parent = null; children.Clear(); RequestLayout(); }
	}
}
