// Stand-in for Mono.Android: Android.Widget. Widgets hold their state (text, checked, image,
// adapter, zoom buttons) and raise their events; Toast records what it shows.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Host;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public enum ToastLength { Short = 0 }

	public class Toast : Java.Lang.Object
	{
		readonly string text;
		Toast(string text) { this.text = text; }
		public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(text); }
		public void Show() { Device.Current.AddToast(text); }
	}

	public class TextView : View
	{
		string text = "";
		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public TextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

		/// <summary>Null reads back as empty, as on Android.</summary>
		public string Text { get { return text; } set { text = value ?? ""; Invalidate(); } }
		public void SetText(int resid) { Text = AppResources.String(resid); }
		public float TextSize { get; set; } = 14;
		/// <summary>The stand-in's display has a density of 1, so every unit is a pixel.</summary>
		public void SetTextSize(ComplexUnitType unit, float size) { TextSize = size; }
		public Typeface Typeface { get; set; } = Typeface.Default;
		public PaintFlags PaintFlags { get; set; } = PaintFlags.AntiAlias;
		/// <summary>
		/// Always opaque black in this stub, where Android reports the colour set on the view or
		/// given by its theme.
		/// </summary>
		public int CurrentTextColor { get { return unchecked((int)0xff000000); } }
		/// <summary>
		/// Equal to the text size in this stub, where Android measures the baseline of the laid-out
		/// text from the top, padding included.
		/// </summary>
		public int Baseline { get { return (int)TextSize; } }
		/// <summary>
		/// Ignored in this stub, where Android makes the view exactly this many pixels tall.
		/// </summary>
		public void SetHeight(int pixels) { }
		public void SetMinWidth(int minpixels) { SetMinimumWidth(minpixels); }
	}

	public class EditText : TextView
	{
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class Button : TextView
	{
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class CompoundButton : Button
	{
		public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public bool Checked { get; set; }
		public void Toggle() { Checked = !Checked; }
		/// <summary>A click toggles first, then tells the listeners, as on Android.</summary>
		public override bool PerformClick() { Toggle(); base.PerformClick(); return true; }
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ImageView : View
	{
		public sealed class ScaleType : Java.Lang.Object
		{
			public static readonly ScaleType Matrix = new ScaleType();
		}

		readonly Matrix imageMatrix = new Matrix();
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>The drawable resource shown, or 0.</summary>
		public int ImageResource { get; private set; }
		/// <summary>The bitmap shown, or null.</summary>
		public Bitmap ImageBitmap { get; private set; }

		/// <summary>An app drawable must have its file Resources/drawable/NAME.*.</summary>
		public virtual void SetImageResource(int resId)
		{
			var n = AppResources.Name(resId);
			if (n.kind != "Drawable")
				throw new InvalidOperationException(n.name + " is not a drawable");
			if (!Android.Resource.Framework.ContainsKey(resId))
				AppResources.ResourceFile("drawable", n.name);
			ImageResource = resId;
			ImageBitmap = null;
			Invalidate();
		}

		public virtual void SetImageBitmap(Bitmap bm)
		{
			ImageBitmap = bm;
			ImageResource = 0;
			Invalidate();
		}

		/// <summary>Setting copies the matrix, as Android's SetImageMatrix does.</summary>
		public Matrix ImageMatrix { get { return imageMatrix; } set { imageMatrix.Set(value); Invalidate(); } }
		/// <summary>
		/// Ignored in this stub, so ImageMatrix is always used when drawing, where Android applies
		/// the matrix only with ScaleType.Matrix.
		/// </summary>
		public void SetScaleType(ScaleType scaleType) { }

		protected override void OnDraw(Canvas canvas)
		{
			// Only a bitmap is drawn in this stub; an image set by resource id draws nothing,
			// unlike Android, which draws the drawable.
			if (ImageBitmap != null)
				canvas.DrawBitmap(ImageBitmap, ImageMatrix, null);
		}
		/// <summary>
		/// The alpha value is ignored in this stub; Android draws the image with that opacity.
		/// </summary>
		public void SetAlpha(int alpha) { Invalidate(); }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class LinearLayout : ViewGroup
	{
		public new class LayoutParams : ViewGroup.LayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}

		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class TableLayout : LinearLayout
	{
		public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class TableRow : LinearLayout
	{
		public TableRow(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	/// <summary>Zoom in (ZoomInClick) and out (ZoomOutClick) buttons, each of which can be disabled.</summary>
	public class ZoomControls : LinearLayout
	{
		public ZoomControls(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public event EventHandler ZoomInClick;
		public event EventHandler ZoomOutClick;
		internal bool ZoomInEnabled { get; private set; } = true;
		internal bool ZoomOutEnabled { get; private set; } = true;
		public void SetIsZoomInEnabled(bool isEnabled) { ZoomInEnabled = isEnabled; }
		public void SetIsZoomOutEnabled(bool isEnabled) { ZoomOutEnabled = isEnabled; }
		internal void PressZoom(bool zoomIn)
		{
			if (zoomIn && ZoomInEnabled)
				ZoomInClick?.Invoke(this, EventArgs.Empty);
			else if (!zoomIn && ZoomOutEnabled)
				ZoomOutClick?.Invoke(this, EventArgs.Empty);
		}
	}

	public interface IAdapter : Android.Runtime.IJavaObject
	{
		int Count { get; }
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter { }

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		internal event Action Changed;
		public abstract int Count { get; }
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		public virtual void NotifyDataSetChanged() { Changed?.Invoke(); }
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	public abstract class AdapterView : ViewGroup
	{
		public class ItemClickEventArgs : EventArgs
		{
			/// <summary>
			/// The parent, view and id arguments are dropped in this stub, where Android's event
			/// args also expose them.
			/// </summary>
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Position = position; }
			public int Position { get; }
		}

		public class ItemLongClickEventArgs : EventArgs
		{
			public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) { Handled = handled; Position = position; }
			public bool Handled { get; set; }
			public int Position { get; }
		}

		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
		internal abstract IAdapter RawAdapter { get; }

		/// <summary>The item's view, made on demand by the adapter (no recycled view).</summary>
		internal View ItemView(int position)
		{
			if (RawAdapter == null || position < 0 || position >= RawAdapter.Count)
				throw new ArgumentOutOfRangeException(nameof(position), "No item " + position);
			return RawAdapter.GetView(position, null, this);
		}

		public bool PerformItemClick(View view, int position, long id)
		{
			if (ItemClick == null)
				return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}

		internal bool PerformItemLongClick(int position)
		{
			if (ItemLongClick == null)
				return false;
			var e = new ItemLongClickEventArgs(true, this, ItemView(position), position, RawAdapter.GetItemId(position));
			ItemLongClick(this, e);
			return e.Handled;
		}
	}

	public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
	{
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public abstract T Adapter { get; set; }
		internal override IAdapter RawAdapter { get { return Adapter; } }
	}

	public abstract class AbsListView : AdapterView<IListAdapter>
	{
		IListAdapter adapter;
		protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public override IListAdapter Adapter
		{
			get { return adapter; }
			set
			{
				if (adapter is BaseAdapter old)
					old.Changed -= Invalidate;
				adapter = value;
				if (adapter is BaseAdapter b)
					b.Changed += Invalidate;
				RequestLayout();
			}
		}
	}

	public class GridView : AbsListView
	{
		public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}
