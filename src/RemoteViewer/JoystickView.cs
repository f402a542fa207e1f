/*
 * Draws an on-screen joystick as a round base with a movable handle, and turns one tracked finger
 * into scaled coordinates for a move listener and into pressure crossings for a click listener.
 * OnLayout fixes the centre and how far the handle may travel. OnTouchEvent claims a pointer on
 * Down, and processMoveEvent turns each Move into a displacement from the centre. reportOnMoved
 * then clamps that displacement, scales it through calcUserCoordinates and reports it. Up or
 * Cancel frees the pointer and, if enabled, animates the handle back to the centre in five posted
 * steps. All of this state lives in fields shared by touch handling, the posted steps and OnDraw.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace RemoteViewer
{
	public class JoystickView : View
	{
		/// <summary>
		/// Marks that no finger owns the joystick; pointerId holds this value between an Up or
		/// Cancel and the next accepted Down.
		/// </summary>
		public const int INVALID_POINTER_ID = -1;
		private const bool D = false; // Useful to mute all output debug from here
		/// <summary>
		/// Values for movementConstraint: box clamps each axis separately, circle clamps the
		/// distance from the centre.
		/// </summary>
		public const int CONSTRAIN_BOX = 0;
		public const int CONSTRAIN_CIRCLE = 1;
		
		public const int COORDINATE_CARTESIAN = 0;
		public const int COORDINATE_DIFFERENTIAL = 1;
		
		/// <summary>
		/// Length in pixels of each leg of the arrow heads drawn in OnDraw.
		/// </summary>
		private const int shiftBackPixel = 8;
		
		private int pointerId = INVALID_POINTER_ID;
		private string TAG = "JoystickView";
		private Paint dbgPaint1;
		private Paint dbgPaint2;
		private Paint bgPaint;
		private Paint arrowPaint;
		private Paint handlePaint;
		
		private int innerPadding;
		private int bgRadius;
		private int handleRadius;
		private int movementRadius;
		private int handleInnerBoundaries;
		
		private JoystickMovedListener moveListener;
		private JoystickClickedListener clickListener;
		private float moveResolution;
		private bool yAxisInverted;
		private bool autoReturnToCenter;
		/// <summary>
		/// Never set in initJoystickView, so it starts at 0, which is CONSTRAIN_BOX.
		/// </summary>
		private int movementConstraint;
		private float movementRange;
		private int userCoordinateSystem;
		
		private float touchPressure;
		private bool clicked;
		private float clickThreshold;
		
		/// <summary>
		/// Handle displacement from the centre in pixels, clamped by reportOnMoved; OnDraw adds cX
		/// and cY to place the handle.
		/// </summary>
		private float touchX;
		private float touchY;
		
		/// <summary>
		/// Touch position at the last move report, compared against moveResolution to decide
		/// whether the next move is reported.
		/// </summary>
		private float reportX;
		private float reportY;
		
		private float handleX;
		private float handleY;
		
		private int cX;
		private int cY;
		
		private int dimX;
		private int dimY;
		
		/// <summary>
		/// Displacement scaled to the range -movementRange..movementRange.
		/// </summary>
		private int cartX;
		private int cartY;
		private double radial;
		private double angle;
		
		/// <summary>
		/// Values passed to OnMoved after the coordinate system and Y inversion are applied.
		/// </summary>
		private int userX;
		private int userY;
		
		/// <summary>
		/// Shift subtracted from event coordinates before they are taken relative to the centre.
		/// </summary>
		private int offsetX;
		private int offsetY;
		public JoystickView(Context context) : base(context)
		{
			initJoystickView();
		}

		public JoystickView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			initJoystickView();
		}

		public JoystickView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			initJoystickView();
		}
		
		/// <summary>
		/// Called by every constructor, so the paints and defaults exist however the view is
		/// created, including from a layout.
		/// </summary>
		private void initJoystickView()
		{
			Focusable = true;
			
			// Designing the dbgPaint1 Paint properties
			dbgPaint1 = new Paint(PaintFlags.AntiAlias);
			dbgPaint1.Color = Color.Red;
			dbgPaint1.StrokeWidth = 1.0f;
			dbgPaint1.SetStyle(Paint.Style.Stroke);
			dbgPaint1.Alpha = 128;
			
			// Designing the dbgPaint2 Paint properties
			dbgPaint2 = new Paint(PaintFlags.AntiAlias);
			dbgPaint2.Color = Color.Green;
			dbgPaint2.StrokeWidth = 1.0f;
			dbgPaint2.SetStyle(Paint.Style.Stroke);
			dbgPaint2.Alpha = 128;
			
			// Designing the bgPaint Paint properties (used to draw the background)
			bgPaint = new Paint(PaintFlags.AntiAlias);
			bgPaint.Color = Color.Gray;
            bgPaint.StrokeWidth = 1.0f;
            bgPaint.SetStyle(Paint.Style.FillAndStroke);
            bgPaint.Alpha = 128;
			
			// Designing the arrowPaint Paint properties (used to draw the arrow into the background)
			arrowPaint = new Paint(PaintFlags.AntiAlias);
			arrowPaint.Color = Color.Gray;
			arrowPaint.StrokeWidth = 3.0f;
			arrowPaint.SetStyle(Paint.Style.FillAndStroke);
			
			// Designing the handlePin Paint properties (used to draw the handle)
			handlePaint = new Paint(PaintFlags.AntiAlias);
			handlePaint.Color = Color.DarkGray;
			handlePaint.StrokeWidth = 1.0f;
			handlePaint.SetStyle(Paint.Style.FillAndStroke);
			handlePaint.Alpha = 128;
			
			// Default settings
			innerPadding = 10;
			setMovementRange(10);
			setMoveResolution(1.0f);
			setClickThreshold(0.4f);
			setYAxisInverted(true);
			setUserCoordinateSystem(COORDINATE_CARTESIAN);
			setAutoReturnToCenter(true);
		}
		
		public void setAutoReturnToCenter(bool autoReturnToCenter)
		{
			this.autoReturnToCenter = autoReturnToCenter;
		}
		
		public bool isAutoReturnToCenter()
		{
			return autoReturnToCenter;
		}
		
		public void setUserCoordinateSystem(int userCoordinateSystem)
		{
			// Out-of-range values are logged and ignored, so the previous setting stays;
			// setMovementConstraint and setClickThreshold behave the same way.
			if(userCoordinateSystem<0 || userCoordinateSystem>COORDINATE_DIFFERENTIAL)
				Log.Error(TAG,"invalid value for userCoordinateSystem");
			else
				this.userCoordinateSystem = userCoordinateSystem;
		}
		
		public int getUserCoordinateSystem()
		{
			return userCoordinateSystem;
		}
		
		public void setMovementConstraint(int movementConstraint)
		{
			if(movementConstraint<0 || movementConstraint>CONSTRAIN_CIRCLE)
				Log.Error(TAG,"invalid value for movementConstraint");
			else
				this.movementConstraint = movementConstraint;
		}
		
		public int getMovementConstraint()
		{
			return movementConstraint;
		}
		
		public bool isYAxisInverted()
		{
			return yAxisInverted;
		}
		
		public void setYAxisInverted(bool yAxisInverted)
		{
			this.yAxisInverted = yAxisInverted;
		}
		
		public void setClickThreshold(float clickThreshold)
		{
			if(clickThreshold<0 || clickThreshold>1)
				Log.Error(TAG,"clickThreshold must range from 0...1.0f inclusive");
			else
				this.clickThreshold = clickThreshold;
		}
		
		public float getClickThreshold()
		{
			return clickThreshold;
		}
		
		/// <summary>
		/// Has no range check; movementRange scales the reported values and also caps the
		/// differential output.
		/// </summary>
		public void setMovementRange(float movementRange)
		{
			this.movementRange = movementRange;
		}
		
		public float getMovementRange()
		{
			return movementRange;
		}
		
		/// <summary>
		/// Compared against the raw pixel displacement, not against the scaled values the listener
		/// receives.
		/// </summary>
		public void setMoveResolution(float moveResolution)
		{
			this.moveResolution = moveResolution;
		}
		
		public float getMoveResolution()
		{
			return moveResolution;
		}
		
		public void setOnJostickMovedListener(JoystickMovedListener listener)
		{
			moveListener = listener;
		}
		
		public void setOnJostickClickedListener(JoystickClickedListener listener)
		{
			clickListener = listener;
		}
		
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			// Each dimension is measured on its own; OnLayout then draws within the smaller one.
			int width = measure(widthMeasureSpec);
			int height = measure(heightMeasureSpec);

			SetMeasuredDimension(width, height);
		}
		
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
            base.OnLayout(changed, left, top, right, bottom);
            {
                // The joystick uses a square of side d at the top-left of the view; for a 300x400
                // view, d=300, cX=cY=150, bgRadius=140, handleRadius=75 and
                // movementRadius=150-75=75.
                int d = Math.Min(MeasuredWidth, MeasuredHeight);

                dimX = d;
                dimY = d;

                cX = d / 2;
                cY = d / 2;

                bgRadius = (dimX / 2 - innerPadding);
                handleRadius = (int)(d * 0.25);
                handleInnerBoundaries = handleRadius;

                // The handle centre may travel at most one handle radius less than half the
                // square, so the handle never leaves the square.
                movementRadius = Math.Min(cX, cY) - handleInnerBoundaries;
            }
		}
		
		private int measure(int measureSpec)
		{
			int result = 0;
			var specMode = MeasureSpec.GetMode(measureSpec);
			var specSize = MeasureSpec.GetSize(measureSpec);

			// Unspecified gets 200 pixels; Exactly and AtMost both take the full offered size.
			if (specMode == MeasureSpecMode.Unspecified)
			{
				// Default size if no limits are specified.
				result = 200;
			}
			else
			{
				// As you want to fill the available space
				// always return the full available bounds.
				result = specSize;
			}
			return result;
		}
		
		protected override void OnDraw(Canvas canvas)
		{
			canvas.Save();
			
			// Draw the background
			canvas.DrawCircle(cX, cY, bgRadius, bgPaint);
			
			// Draw the handle
			handleX = touchX + cX;
			handleY = touchY + cY;
			canvas.DrawCircle(handleX, handleY, handleRadius, handlePaint);
			
			// Four arrow heads sit at 80% of the handle radius; each is two 8-pixel lines meeting
			// at a tip that points away from the handle centre, to the right, left, up and down.
			int arrowToHandleDist = (int)(handleRadius*0.8);
			
			canvas.DrawLine(handleX+arrowToHandleDist, handleY, 	handleX+arrowToHandleDist-shiftBackPixel, handleY+shiftBackPixel, arrowPaint);
			canvas.DrawLine(handleX+arrowToHandleDist, handleY, 	handleX+arrowToHandleDist-shiftBackPixel, handleY-shiftBackPixel, arrowPaint);
			
			canvas.DrawLine(handleX-arrowToHandleDist, handleY, 	handleX-arrowToHandleDist+shiftBackPixel, handleY-shiftBackPixel, arrowPaint);
			canvas.DrawLine(handleX-arrowToHandleDist, handleY, 	handleX-arrowToHandleDist+shiftBackPixel, handleY+shiftBackPixel, arrowPaint);
			
			canvas.DrawLine(handleX, handleY-arrowToHandleDist, 	handleX-shiftBackPixel, handleY-arrowToHandleDist+shiftBackPixel, arrowPaint);
			canvas.DrawLine(handleX, handleY-arrowToHandleDist, 	handleX+shiftBackPixel, handleY-arrowToHandleDist+shiftBackPixel, arrowPaint);
			
			canvas.DrawLine(handleX, handleY+arrowToHandleDist, 	handleX-shiftBackPixel, handleY+arrowToHandleDist-shiftBackPixel, arrowPaint);
			canvas.DrawLine(handleX, handleY+arrowToHandleDist, 	handleX+shiftBackPixel, handleY+arrowToHandleDist-shiftBackPixel, arrowPaint);
			
			canvas.Restore();
		}
		
		private void constrainBox()
		{
			// Each axis is clamped on its own, so a corner reaches movementRadius on both axes at
			// once.
			touchX = Math.Max(Math.Min(touchX, movementRadius), -movementRadius);
			touchY = Math.Max(Math.Min(touchY, movementRadius), -movementRadius);
		}
		
		private void constrainCircle()
		{
			var fingerX = touchX;
			var fingerY = touchY;
			
			// Beyond movementRadius the vector is scaled back onto the circle and keeps its
			// direction: with movementRadius 75, (60,80) has radius 100 and becomes (45,60).
			// Results are truncated to whole pixels.
			double radius = Math.Sqrt(fingerX * fingerX + fingerY * fingerY);
			
			if (radius > movementRadius)
			{
				touchX = (int)((fingerX / radius) * movementRadius);
				touchY = (int)((fingerY / radius) * movementRadius);
			}
		}

		public void setPointerId(int id)
		{
		    pointerId = id;
		}
		
		public int getPointerId()
		{
		    return pointerId;
		}

        public override bool OnTouchEvent(MotionEvent ev)
		{
            // Secondary-finger PointerDown falls to default, so ownership is taken only on the
            // first finger's Down; it ends on the last finger's Up, a Cancel, or a PointerUp of
            // the tracked finger.
            switch(ev.ActionMasked)
			{
			    case MotionEventActions.Move:
                    return processMoveEvent(ev);
			
			    case MotionEventActions.Cancel:
			    case MotionEventActions.Up:
			    case MotionEventActions.PointerUp:
                    // The handle is reset first, then the pointer is freed so that a new Down can
                    // be accepted.
                    if (pointerId != INVALID_POINTER_ID && (ev.ActionMasked != MotionEventActions.PointerUp || ev.GetPointerId(ev.ActionIndex) == pointerId))
                        {
                            returnHandleToCenter();
                            setPointerId(INVALID_POINTER_ID);
                        }
                        break;

                case MotionEventActions.Down:
                        // A Down is taken only when no finger is tracked and its x lies in
                        // [offsetX, offsetX+dimX). Returning true makes Android deliver the
                        // following Move events, while unclaimed Downs return false.
                        if (pointerId == INVALID_POINTER_ID)
                        {
                            int x = (int)ev.GetX();
                            if (x >= offsetX && x < offsetX+dimX)
                            {
                                setPointerId(ev.GetPointerId(0));
                                return true;
                            }
                        }
                        break;
                default:
                    break;
			}
			
			return false;
		}
		
		private bool processMoveEvent(MotionEvent ev)
		{
            if (pointerId != INVALID_POINTER_ID)
			{
                // The tracked finger need not be at index 0 in multi-touch events, so its index is
                // looked up by id each time.
                int pointerIndex = ev.FindPointerIndex(pointerId);

                var x = ev.GetX(pointerIndex);
                touchX = x - cX - offsetX;
                var y = ev.GetY(pointerIndex);
                touchY = y - cY - offsetY;
				
				// This must run before Invalidate, because it clamps touchX and touchY, which
				// OnDraw then uses.
				reportOnMoved();
				Invalidate();
				
                touchPressure = ev.GetPressure(pointerIndex);
				reportOnPressure();

				return true;
			}
			return false;
		}
		
		private void reportOnMoved()
		{
			// Clamping happens here rather than in processMoveEvent, so the animated return steps
			// also pass through the constraint.
			if (movementConstraint == CONSTRAIN_CIRCLE)
				constrainCircle();
			else
				constrainBox();
			
			// calc coordinates for users preferred coordinate system
			calcUserCoordinates();
			
			// let listener know
			if (moveListener != null)
			{
				// check if user defined resolution
				bool reportX = Math.Abs(touchX - this.reportX) >= moveResolution;
				bool reportY = Math.Abs(touchY - this.reportY) >= moveResolution;
				// A move is reported when either axis differs from the last reported position by
				// at least moveResolution pixels; with resolution 1, a change from 10.0 to 10.6 is
				// held back until the position reaches 11.0. The locals shadow the fields, hence
				// this.reportX.
				if (reportX || reportY)
				{
					this.reportX = touchX;
					this.reportY = touchY;
					moveListener.OnMoved(userX, userY);
				}
			}
		}
		
		private void calcUserCoordinates()
		{
			//
			// calc "unit" cartesian (physical) coordinates
			//
			cartX = (int)((touchX/movementRadius)*(movementRange));
			cartY = (int)((touchY/movementRadius)*(movementRange));
			
			// radial version
            radial = Math.Sqrt((float)(cartX * cartX + cartY * cartY));
            angle = Math.Atan2((float)cartY, (float)cartX);
			
            // Screen Y grows downward; when yAxisInverted is false, cartY is negated so that
            // moving up gives positive values.
            if (!yAxisInverted) cartY *= -1;    //invert Y axis
			
			if(userCoordinateSystem == COORDINATE_CARTESIAN)
			{
				userX = cartX;
				userY = cartY;
			}
			else if (userCoordinateSystem == COORDINATE_DIFFERENTIAL)
			{
				// Differential output mixes the forward value cartY with a quarter of cartX:
				// cartX=8 and cartY=4 give userX=6 and userY=2. Integer division means an |cartX|
				// below 4 adds nothing, and both sums are then clamped to movementRange.
				userX = cartY + (cartX / 4);
                userY = cartY - (cartX / 4);
				
				if (userX < -movementRange)
					userX = (int)(-movementRange);
				if (userX > movementRange)
					userX = (int)movementRange;
				if (userY < -movementRange)
					userY = (int)(-movementRange);
				if (userY > movementRange)
					userY = (int)movementRange;
			}
			
		}
		
		private void reportOnPressure()
		{
			if(clickListener != null)
			{
				// Each crossing of clickThreshold fires once. Rising to or above it fires
				// OnClicked with haptic feedback, and falling below fires OnReleased; clicked
				// remembers which side was last seen. This only runs with a click listener set.
				if(clicked && touchPressure<clickThreshold)
				{
					clickListener.OnReleased();
					clicked = false;
					Invalidate();
				}
				else if(!clicked && touchPressure>=clickThreshold)
				{
					clicked = true;
					clickListener.OnClicked();
					Invalidate();
					
					// haptic feedback
					PerformHapticFeedback(FeedbackConstants.VirtualKey);
				}
				
			}
			
		}
		
		private void returnHandleToCenter()
		{
			if (autoReturnToCenter)
			{
			    // Five steps are posted at 0, 40, 80, 120 and 160 ms, and each moves the handle
			    // one fifth of its displacement at release; for example, touchX 50 steps by -10.
			    const int numberOfFrames = 5;
			    var intervalsX = (0 - touchX) / numberOfFrames;
			    var intervalsY = (0 - touchY) / numberOfFrames;
			
			    for (int i = 0; i < numberOfFrames; i++)
			    {
					// The for-loop variable is shared by every closure, so j captures this
					// iteration's value for the last-step check.
					int j = i;
					PostDelayed(() => {
			            touchX += intervalsX;
			            touchY += intervalsY;
			
			            // Each step is reported like a finger move and is subject to
			            // moveResolution.
			            reportOnMoved();
			            Invalidate();
			
		                if (moveListener != null && j == numberOfFrames - 1)
		                {
		                    moveListener.OnReturnedToCenter();
		                }
			            }, i * 40);
			    }
			
			    // OnReleased fires at once, before the posted steps run, and OnReturnedToCenter
			    // follows the last step. With autoReturnToCenter off, neither fires and the handle
			    // stays where it was.
			    if (moveListener != null)
			    {
			        moveListener.OnReleased();
			    }
			}			}

		/// <summary>
		/// processMoveEvent subtracts these from event x and y, and offsetX also bounds the x range
		/// accepted on Down.
		/// </summary>
		public void setTouchOffset(int x, int y)
		{
			offsetX = x;
			offsetY = y;
		}
		
	}
}
