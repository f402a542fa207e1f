/*
 * A TextView draws its text as a centered outline, optionally filled, sized from the display width
 * and tilted by a held rotation. The constructors store the settings and call Initialize, which
 * caches the display width and reads any layout attributes. OnSizeChanged doubles the view width
 * once and applies the rotation. OnDraw builds the paints on first use and rebuilds them when the
 * display width changes. A stroke width of zero falls back to plain TextView drawing.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;

namespace HMI.Views
{
    public class WaterMark : TextView
    {
        /// <summary>
        /// Built on first use in OnDraw; disposed and nulled when the display width changes so it
        /// is rebuilt at the new size.
        /// </summary>
        private Paint strokePaint;
        private Paint fillPaint;
        /// <summary>
        /// Zero selects normal TextView drawing; any other value enables the outline path in
        /// OnDraw.
        /// </summary>
        private float strokeWidth = 0f;
        private bool ifFillColor = false;
        private int fillColor = 0;
        private float rotateAngle = 0f;
        private Context mContext;
        /// <summary>
        /// Cached display width, compared on each draw to detect a change.
        /// </summary>
        private int widthScreen = 0;
        /// <summary>
        /// Guards the one-time width change in OnSizeChanged; without it, every resize would
        /// request a wider layout again.
        /// </summary>
        private bool isSizeOK = false;


        public WaterMark (Context context)
            : base(context)
        {
            mContext = context;
            Initialize(null);
        }

        /// <summary>
        /// Settings are stored before Initialize, which leaves them alone when attrs is null.
        /// </summary>
        public WaterMark (Context context, float strokeWidth, bool ifFillColor, int fillColor, float rotateAngle)
            : base(context)
        {
            this.strokeWidth = strokeWidth;
            this.ifFillColor = ifFillColor;
            this.fillColor = fillColor;
            this.rotateAngle = rotateAngle;
            mContext = context;
            Initialize(null);
        }

        public WaterMark (Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            mContext = context;
            Initialize(attrs);
        }

        public WaterMark (Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            mContext = context;
            Initialize(attrs);
        }

        /// <summary>
        /// The text size is set first so TextSize, read back below, carries the new value. Size,
        /// typeface, flags and text color are copied from the view.
        /// </summary>
        void InitializeStrokePaint ()
        {
            // Text size in pixels scales with display width and text length, e.g. a 1280 px wide
            // display and 9 characters gives 1280 / 16 = 80.
            SetTextSize(ComplexUnitType.Px, widthScreen / (Text.Length + 7));
            strokePaint = new Paint();
            strokePaint.SetStyle(Paint.Style.Stroke);
            strokePaint.StrokeWidth = strokeWidth;
            strokePaint.TextSize = TextSize;
            strokePaint.SetTypeface(Typeface);
            strokePaint.Flags = PaintFlags;
            strokePaint.SetARGB(Android.Graphics.Color.GetAlphaComponent(CurrentTextColor), 
                                Android.Graphics.Color.GetRedComponent(CurrentTextColor),
                                Android.Graphics.Color.GetGreenComponent(CurrentTextColor), 
                                Android.Graphics.Color.GetBlueComponent(CurrentTextColor));
        }

        void InitializeFillPaint ()
        {
            // Uses the same formula as the stroke paint so both match. Empty text still divides by
            // 7, so there is no division by zero.
            SetTextSize(ComplexUnitType.Px, widthScreen / (Text.Length + 7));
            fillPaint = new Paint();
            fillPaint.SetStyle(Paint.Style.Fill);
            fillPaint.TextSize = TextSize;
            fillPaint.SetTypeface(Typeface);
            fillPaint.Flags = PaintFlags;
            fillPaint.SetARGB(Android.Graphics.Color.GetAlphaComponent(fillColor), 
                                Android.Graphics.Color.GetRedComponent(fillColor),
                                Android.Graphics.Color.GetGreenComponent(fillColor), 
                                Android.Graphics.Color.GetBlueComponent(fillColor));
        }

        void Initialize (IAttributeSet attrs)
        {
            // The context must be an Activity, because the explicit cast throws otherwise.
            widthScreen = ((Android.App.Activity)mContext).WindowManager.DefaultDisplay.Width;

            if (attrs != null) {
                // Attributes are read by index: 11 is the fill flag, 12 the fill color and 13 the
                // stroke width. The stroke width is read as an int.
                int i = 11;
                ifFillColor  = attrs.GetAttributeBooleanValue(i++, false);
                fillColor    = attrs.GetAttributeIntValue(i++, 0);
                strokeWidth  = attrs.GetAttributeIntValue(i++, 0);

                // After three reads i is 14, so rotation is read only when there are more than 14
                // attributes; otherwise it stays 0.
                if (i < attrs.AttributeCount) {
                    rotateAngle = attrs.GetAttributeIntValue(i, 0);
                }
            }
        }

        protected override void OnSizeChanged (int w, int h, int oldw, int oldh)
        {
            if (!isSizeOK) {
                isSizeOK = true;
                LayoutParameters = new LinearLayout.LayoutParams (Width * 2, ViewGroup.LayoutParams.WrapContent);
            }
            base.OnSizeChanged(w, h, oldw, oldh);

            // Rotating from the angle to the same angle gives a fixed tilt around the center. For
            // a 400 by 100 view the pivot is (200, 50). FillAfter keeps the tilt after the
            // animation ends.
            if (rotateAngle != 0f && Visibility == ViewStates.Visible) {
                RotateAnimation animation = new RotateAnimation(rotateAngle, rotateAngle,
                               Width / 2, Height / 2);
                animation.FillAfter = true;
                Animation = animation;
            }
        }
       
        protected override void OnDraw (Canvas canvas)
        {
            if (strokeWidth != 0f) {
                // A changed display width drops both paints so they are rebuilt below with a text
                // size from the new width.
                if (((Android.App.Activity)mContext).WindowManager.DefaultDisplay.Width != widthScreen) {
                    widthScreen = ((Android.App.Activity)mContext).WindowManager.DefaultDisplay.Width;
                    if (strokePaint != null) {
                        strokePaint.Dispose();
                        strokePaint = null;
                    }
                    if (fillPaint != null) {
                        fillPaint.Dispose();
                        fillPaint = null;
                    }
                }
                if (strokePaint == null) InitializeStrokePaint();
                // Centers horizontally. On an 800 px view with text 300 px wide, drawing starts at
                // x = 250.
                canvas.DrawText(Text, (Width - strokePaint.MeasureText(Text)) / 2, Baseline, strokePaint);

                if (ifFillColor) {
                    if (fillPaint == null) InitializeFillPaint();
                    // The fill is drawn second, over the outline, at the x measured with
                    // strokePaint, which has the same text size.
                    canvas.DrawText(Text, (Width - strokePaint.MeasureText(Text)) / 2, Baseline, fillPaint);
                }
            }
            else
                base.OnDraw(canvas);
        }
    }
}
