using System;
using System.Collections.Generic;

using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace RemoteViewer
{
    /// <summary>
    /// Shows the panel's screen fitted into the view (uniform scale, centred), then zoomed and
    /// panned. ImageMatrix is always the matrix the image is drawn with, so the activity maps a
    /// view point to panel coordinates through its inverse. Also draws fading touch feedback.
    /// </summary>
    public class RemoteViewerImageView : ImageView
    {
        public delegate void OnReevaluateZoomInOutAvailabilityDelegate();
        /// <summary>
        /// Called whenever ZoomInAvailable or ZoomOutAvailable may have changed.
        /// </summary>
        public OnReevaluateZoomInOutAvailabilityDelegate mZoomControlDelegate;

        private const float MIN_ZOOM = 1.0F;
        private const float MAX_ZOOM = 4.0F;
        private const float ZOOM_EPSILON = 0.001F;
        private const int ZOOM_STEP_DELAY_MS = 20;
        private const int FADE_STEP_DELAY_MS = 50;
        private const int FADE_STEP_ALPHA = 25;
        private const float FADE_RADIUS = 20.0F;

        private int mBitmapWidth = 0;
        private int mBitmapHeight = 0;
        private float mFitScale = 1.0F; // scale that fits the whole image into the view
        private float mZoom = MIN_ZOOM; // zoom on top of the fit, 1 = fitted
        private float mTransX = 0;      // view position of the image's left edge
        private float mTransY = 0;      // view position of the image's top edge

        private class FadePoint // a feedback point at a view position, fading once released
        {
            public float X, Y;
            public int Alpha = 255;
            public bool Released = false;
        }

        private readonly List<FadePoint> mFadePoints = new List<FadePoint>();
        private readonly Paint mFadePaint;
        private bool mFadeEnabled = true;
        private bool mFading = false;
        private int mFadeGeneration = 0;

        public RemoteViewerImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            SetScaleType(ImageView.ScaleType.Matrix);
            mFadePaint = new Paint(PaintFlags.AntiAlias);
            mFadePaint.Color = Color.Yellow;
            mFadePaint.SetStyle(Paint.Style.Fill);
        }

        public bool ZoomInAvailable
        {
            get { return mZoom < MAX_ZOOM - ZOOM_EPSILON; }
        }

        public bool ZoomOutAvailable
        {
            get { return mZoom > MIN_ZOOM + ZOOM_EPSILON; }
        }

        /// <summary>
        /// Uses the new bitmap as it is; a bitmap of another size refits the image.
        /// </summary>
        public override void SetImageBitmap(Bitmap bm)
        {
            base.SetImageBitmap(bm);
            if (bm != null && (bm.Width != mBitmapWidth || bm.Height != mBitmapHeight))
            {
                mBitmapWidth = bm.Width;
                mBitmapHeight = bm.Height;
                refit();
            }
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            refit();
        }

        /// <summary>
        /// Refits the image after the view's size changed, for example on rotation.
        /// </summary>
        public void resizeView(Android.Content.Res.Configuration newConfig)
        {
            refit();
        }

        /// <summary>
        /// Zooms by ratio about the view point (centreX, centreY), within the zoom limits, so that
        /// point stays over the same image pixel.
        /// </summary>
        public void PinchZoom(float ratio, float centreX, float centreY)
        {
            if (float.IsNaN(ratio) || ratio <= 0)
                return;
            float zoom = Math.Max(MIN_ZOOM, Math.Min(MAX_ZOOM, mZoom * ratio));
            float applied = zoom / mZoom;
            mZoom = zoom;
            mTransX = centreX - (centreX - mTransX) * applied;
            mTransY = centreY - (centreY - mTransY) * applied;
            applyMatrix();
            notifyZoomControl();
        }

        /// <summary>
        /// Pans by (dx, dy) view pixels, as far as the image still covers the view.
        /// </summary>
        public void Move(float dx, float dy)
        {
            mTransX += dx;
            mTransY += dy;
            applyMatrix();
        }

        /// <summary>
        /// Zooms by factor about the view centre in the given number of equal steps, one step
        /// every ZOOM_STEP_DELAY_MS.
        /// </summary>
        public void ZoomWithTransition(float factor, int steps)
        {
            if (steps < 1)
                steps = 1;
            float target = Math.Max(MIN_ZOOM, Math.Min(MAX_ZOOM, mZoom * factor));
            float stepRatio = (float)Math.Pow(target / mZoom, 1.0 / steps);
            for (int i = 0; i < steps; i++)
            {
                PostDelayed(() => PinchZoom(stepRatio, Width / 2.0F, Height / 2.0F), i * ZOOM_STEP_DELAY_MS);
            }
        }

        /// <summary>
        /// Fits the image into the view again after the view or bitmap size changed. The zoom is
        /// kept, and the pan is kept as far as the image still covers the view.
        /// </summary>
        private void refit()
        {
            if (Width > 0 && Height > 0 && mBitmapWidth > 0 && mBitmapHeight > 0)
                mFitScale = Math.Min((float)Width / mBitmapWidth, (float)Height / mBitmapHeight);
            else
                mFitScale = 1.0F;
            applyMatrix();
            notifyZoomControl();
        }

        /// <summary>
        /// Keeps the image over the view (centred on an axis where it is smaller than the view)
        /// and sets ImageMatrix to the scale and translation.
        /// </summary>
        private void applyMatrix()
        {
            float scale = mFitScale * mZoom;
            mTransX = clampTranslation(mTransX, Width, mBitmapWidth * scale);
            mTransY = clampTranslation(mTransY, Height, mBitmapHeight * scale);
            Matrix matrix = new Matrix();
            matrix.SetScale(scale, scale);
            matrix.PostTranslate(mTransX, mTransY);
            ImageMatrix = matrix;
            Invalidate();
        }

        private static float clampTranslation(float translation, float viewSize, float imageSize)
        {
            if (imageSize <= viewSize)
                return (viewSize - imageSize) / 2;
            return Math.Max(viewSize - imageSize, Math.Min(0, translation));
        }

        private void notifyZoomControl()
        {
            if (mZoomControlDelegate != null)
                mZoomControlDelegate();
        }

        /// <summary>
        /// When false, no feedback points are added or drawn.
        /// </summary>
        public bool FadeEnabled
        {
            get { return mFadeEnabled; }
            set
            {
                mFadeEnabled = value;
                if (!value)
                {
                    mFadePoints.Clear();
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Adds a feedback point at the view position (x, y). It stays opaque until the touch is
        /// released.
        /// </summary>
        public void AddFadeTouchDownEvent(float x, float y)
        {
            if (!mFadeEnabled)
                return;
            mFadePoints.Add(new FadePoint { X = x, Y = y });
            Invalidate();
        }

        /// <summary>
        /// Lets every point start fading.
        /// </summary>
        public void NotifyFadeTouchUpEvent()
        {
            foreach (FadePoint point in mFadePoints)
                point.Released = true;
        }

        /// <summary>
        /// Starts the fading steps. The generation number stops a loop left over from an earlier
        /// pause, so only one loop runs.
        /// </summary>
        public void ResumeFading()
        {
            if (mFading)
                return;
            mFading = true;
            int generation = ++mFadeGeneration;
            PostDelayed(() => fadeStep(generation), FADE_STEP_DELAY_MS);
        }

        public void PauseFading()
        {
            mFading = false;
        }

        /// <summary>
        /// Lowers the alpha of each released point, drops those that reach 0, and comes back after
        /// FADE_STEP_DELAY_MS while fading runs.
        /// </summary>
        private void fadeStep(int generation)
        {
            if (!mFading || generation != mFadeGeneration)
                return;
            bool changed = false;
            foreach (FadePoint point in mFadePoints.FindAll(p => p.Released))
            {
                point.Alpha = Math.Max(0, point.Alpha - FADE_STEP_ALPHA);
                changed = true;
            }
            mFadePoints.RemoveAll(point => point.Alpha == 0);
            if (changed)
                Invalidate();
            PostDelayed(() => fadeStep(generation), FADE_STEP_DELAY_MS);
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            if (!mFadeEnabled)
                return;
            foreach (FadePoint point in mFadePoints)
            {
                mFadePaint.Alpha = point.Alpha;
                canvas.DrawCircle(point.X, point.Y, FADE_RADIUS, mFadePaint);
            }
        }
    }
}
