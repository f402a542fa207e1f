/*
 * Android activity that shows a remote screen streamed by the application's protocol object, sends
 * taps back to it, and manages connecting, retrying and login. Frames arrive through the listener
 * callbacks and are converted by color mode into a bitmap. That bitmap is handed to the image view
 * on the UI thread. One finger pans and two fingers pinch-zoom at once. Taps go out only after a
 * short timer delay, so a second finger or a drag in that window cancels them. Errors count retry
 * attempts on a handler timer until a final dialog closes the activity, while credential errors
 * open a login dialog instead.
 */
using System;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Util;
using Android.Media;

using HMI.Utils;
using RemoteViewer.Protocol;
using System.Diagnostics;
using Activity = Android.App.Activity;

namespace RemoteViewer
{
    /// <summary>
    /// Because orientation and screen-size changes are declared handled here, Android calls
    /// OnConfigurationChanged instead of recreating the activity, so the connection and the touch
    /// state survive a rotation.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class RemoteViewActivity : Activity, IProtocolListener
    {
        /// <summary>
        /// Used as the wake-lock tag in OnResume.
        /// </summary>
        private static readonly String TAG = "RemoteViewActivity";

        private static int INVALID_POINTER_ID = -1;
        /// <summary>
        /// Total travel in pixels from the down point, as straight-line distance, beyond which a
        /// one-finger gesture counts as a drag and its pending tap is dropped. Example: a finger
        /// that drifts 9 px right and 12 px down has travelled 15 px, which is not yet over the
        /// limit.
        /// </summary>
        private static int MOVEMENT_THRESHOLD = 15;

        /// <summary>
        /// Bitmap reused across frames by the RGB565 and RGB888 converters and replaced by each
        /// JPEG decode; its config and mutability tell each converter whether it can be reused.
        /// </summary>
        private Bitmap bm = null;
        /// <summary>
        /// Output buffer for RGB888 frames, allocated on first use at four bytes per screen pixel
        /// and kept afterwards.
        /// </summary>
        private byte[] mArgbBuffer = null;
        private bool mBeepWhenTouch = false;
        private bool mWakeLock = false;
        private int TOUCHDELAY_MS = 100; //This delay allows for detection of a second finger, when moving to zoom.
                                         //This also allows the user to be sloppy when moving his finger slightly when performing a long press
        private float point0LastTouchX, point0LastTouchY; //Coords of the first finger at start of current move event
        private float point1LastTouchX, point1LastTouchY; //Coords of second finger at start of current move event

        private int activePointerId = INVALID_POINTER_ID;

        /// <summary>
        /// Set while exactly two fingers are down; a delayed tap that fires while it is set is
        /// dropped by imageViewTouched.
        /// </summary>
        private bool secondFingerDown = false;
        /// <summary>
        /// Set once a single finger has travelled past MOVEMENT_THRESHOLD; like secondFingerDown,
        /// it suppresses the delayed tap.
        /// </summary>
        private bool moving = false;
        /// <summary>
        /// True once a delayed touch-down has been scheduled for the current one-finger contact, so
        /// Move schedules one only after something clears it, such as lifting one of two fingers.
        /// </summary>
        private bool touchDownTriggered = false;

        private int point0Id = 0; //ID of the pointer for first finger
        private int point1Id = 0; //ID of the pointer for second finger
        /// <summary>
        /// Counted by hand from Down and PointerDown up, and Up and PointerUp down; the pan and
        /// pinch branches of Move key off this count.
        /// </summary>
        private int pointsOnScreen = 0; //number of fingers on the screen
        private float initialPointSeperation; //Distance between fingers at start of pinch/expand
        private float pointSeperation; //Distance between fingers at current pinch/expand position
        private float twoPointCenterX, twoPointCenterY; //Middle of pinch
        private float point0InitialPositionX; //First finger initial x position
        private float point0InitialPositionY; //First finger initial y position
        private float DeltaTotal; //temp float used for calculating total distance of finger moved. (used for longpress/move threshold)

        /// <summary>
        /// Runs instead of a restart because of the attribute above; the image view recomputes its
        /// layout for the new configuration.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            remoteImageView.resizeView(newConfig);
        }

        /// <summary>
        /// Only asks the protocol to stop communicating; the protocol object itself stays, unlike
        /// the teardown done in OnDestroy and by the dialogs.
        /// </summary>
        public void DisconnectBtnPress()
        {
            mApp.GeniusProtocol.StopCommunication();
        }

        // IU
        private View remoteView;
        private RemoteViewerImageView remoteImageView;
        private TextView frameRateTextView;
        private TextView resolutionTextView;
        private TextView colorModeTextView;
        private TableLayout diagTableLayout;
        private LinearLayout progressLinearLayout;
        private ProgressBar indicatorProgressBar;
        private ProgressDialog progressDialog;
        private TextView messageTextView;
        private TextView errorMessageTextView;
        private EditText editText_username;
        private EditText editText_password;

        /// <summary>
        /// Application object that owns the protocol instance; the protocol is reached through it
        /// each time, because connectionFailed can replace that instance.
        /// </summary>
        private RemoteViewerApplication mApp;
        private RemoteViewActivity mContext;
        private AirPreferenceManager mPreferenceManager;
        /// <summary>
        /// Screen-bright wake lock, held from OnResume to OnPause when the preference asks for it,
        /// and null otherwise.
        /// </summary>
        private PowerManager.WakeLock mPMWakelock;

        /// <summary>
        /// Per-second statistics: frame counts frames, totalFrameTime sums conversion time and
        /// protocolTime sums the gaps between frames, all reset once sw passes one second.
        /// </summary>
        private int frame = 0;
        private int totalFrameTime = 0;
        private int protocolTime = 0;
        private Stopwatch sw = new Stopwatch();
        private Stopwatch frametime = new Stopwatch();
        private Stopwatch protocolSW = new Stopwatch();
        
        /// <summary>
        /// Created in OnCreate on the UI thread, so retry messages are handled there alongside the
        /// other UI work.
        /// </summary>
        private Android.OS.Handler mHandler;
        private const int MSG_RETRY_CONNECTION = 1;

        /// <summary>
        /// With OnFrame resetting the count to 1, 19 failures in a row without a frame bring
        /// retryAttempt to 20 and show the final dialog; the retries between those failures are
        /// posted 1.5 s apart.
        /// </summary>
        private const int MAX_RETRY = 20;
        private const int RETRY_INTERVAL_MS = 1500;
        /// <summary>
        /// Zoom in multiplies the scale by 1.2 and zoom out by 1/1.2, about 0.833, so one press of
        /// each returns to the starting scale.
        /// </summary>
        private const float SCALE_STEP_FACTOR = 1.2F;
        private int retryAttempt;

        /// <summary>
        /// True while a login dialog is pending; it is checked and set under a lock on the protocol
        /// object, and makes the retry handler and connectionFailed ignore events until OK is
        /// pressed or the activity resumes.
        /// </summary>
        private bool waitingForLogin = false;
        // Set to true in order to display a simple zoom controller widget.
        private bool USE_JOYSTICK_AND_ZOOM_BUTTONS = false;

        private ZoomControls remoteViewZoomControls;
        private Toast mViewOnlyToast;
        private JoystickView joystickView;
        /// <summary>
        /// Keeps ShowLoginDialog from stacking dialogs; cleared by the dismiss listener.
        /// </summary>
        private bool loginDialogIsShowing = false;

        /// <summary>
        /// Counts converted frames toward a forced collection on every fifth one; a byte is enough
        /// because the count resets at 5.
        /// </summary>
        private byte gcCounter = 0;

        /// <summary>
        /// Created on the first touch-down and then reused; a Java timer runs its tasks one at a
        /// time on its own background thread, which is why waitForSecondFinger marshals back to the
        /// UI thread.
        /// </summary>
        private Java.Util.Timer timer;

        /// <summary>
        /// Wires the views, the touch or joystick input mode, and the retry handler; the connection
        /// itself starts later, in OnResume.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            mContext = this;
            mApp = (RemoteViewerApplication)mContext.Application;

            mPreferenceManager = mApp.preferenceManager;

            SetContentView(Resource.Layout.activity_genius_remote_view);
            remoteView = FindViewById(Resource.Id.genius_remote_view);
            remoteImageView = FindViewById(Resource.Id.genius_remote_view_image) as RemoteViewerImageView;
            diagTableLayout = FindViewById(Resource.Id.tableLayout_diag) as TableLayout;
            frameRateTextView = FindViewById(Resource.Id.textView_FrameRate) as TextView;
            resolutionTextView = FindViewById(Resource.Id.textView_Resolution) as TextView;
            colorModeTextView = FindViewById(Resource.Id.textView_ColorMode) as TextView;
            progressLinearLayout = FindViewById(Resource.Id.linearLayout_progress) as LinearLayout;
            messageTextView = FindViewById(Resource.Id.textView_message) as TextView;
            errorMessageTextView = FindViewById(Resource.Id.textView_errorMessage) as TextView;
            indicatorProgressBar = FindViewById(Resource.Id.progressBar_indicator) as ProgressBar;
            remoteViewZoomControls = FindViewById(Resource.Id.genius_remote_view_zoom_controls) as ZoomControls;
            joystickView = FindViewById(Resource.Id.joystickView) as JoystickView;

            // The preference replaces the field's default, so the input mode stays fixed for this
            // activity instance.
            USE_JOYSTICK_AND_ZOOM_BUTTONS = mPreferenceManager.ZoomController;
            // The progress dialog is built once here and afterwards is only shown or dismissed.
            BuildProgressDialog();

            if (USE_JOYSTICK_AND_ZOOM_BUTTONS)
            {
            }
            else
            {
                remoteViewZoomControls.Visibility = ViewStates.Gone;
                joystickView.Visibility = ViewStates.Gone;
                // Gesture state machine: each case updates the shared flags and finger positions,
                // and Down, Up and PointerUp schedule a delayed tap whose fate depends on the
                // flags when the delay ends.
                remoteView.Touch += (object sender, View.TouchEventArgs args) =>
                {

                    // Masking drops the pointer-index bits that Android packs into the action for
                    // PointerDown and PointerUp, so those cases match whichever finger caused
                    // them.
                    switch (args.Event.Action & MotionEventActions.Mask)
                    {
                        case MotionEventActions.Down:
                            touchDownTriggered = true;
                            secondFingerDown = false;
                            moving = false;
                            pointsOnScreen++;

                            // This position is both the pan origin for the next Move and the fixed
                            // start from which total travel is measured.
                            float x = args.Event.GetX(0);
                            float y = args.Event.GetY(0);

                            point0LastTouchX = x;
                            point0LastTouchY = y;
                            point0Id = args.Event.GetPointerId(0);
                            point0InitialPositionX = x;
                            point0InitialPositionY = y;

                            if (timer == null)
                                timer = new Java.Util.Timer();
                            // The tap is not sent now. After 100 ms imageViewTouched checks
                            // secondFingerDown and moving, so a second finger or a drag within
                            // that time cancels it.
                            timer.Schedule(new waitForSecondFinger(mContext, sender, args, MotionEventActions.Down, args.Event.GetX(), args.Event.GetY()), TOUCHDELAY_MS);

                            break;
                        
                        case MotionEventActions.Up:
                            //When user was dragging around the display, did not perform pinch.
                            //When inbetween gathering multiple fingers to perform pinch,
                            touchDownTriggered = false;
                            // The flags are cleared before scheduling, so the delayed touch-up
                            // passes the check in imageViewTouched unless a new gesture sets a
                            // flag within the delay.
                            secondFingerDown = false;
                            moving = false;
                            pointsOnScreen--;
                            
                            timer.Schedule(new waitForSecondFinger(mContext, sender, args, MotionEventActions.Up, args.Event.GetX(), args.Event.GetY()), TOUCHDELAY_MS);
                           
                            break;
                        
                        case MotionEventActions.PointerUp:
                            
                            // One of several fingers lifted; the count left decides whether a
                            // pinch continues.
                            pointsOnScreen--;

                            // Three fingers became two, so the pinch state stays active.
                            if (pointsOnScreen == 2)
                            {
                                secondFingerDown = true;
                                moving = false;
                            }
                            else
                            {
                                secondFingerDown = false;
                                moving = false;
                                touchDownTriggered = false;
                                // The finger left down pans on from where it is now.
                                int leftDown = args.Event.ActionIndex == 0 ? 1 : 0;
                                // With two fingers down, the lifted one sits at ActionIndex, so
                                // the other index belongs to the finger left down. Storing its
                                // position keeps the next one-finger Move from jumping by the
                                // distance between the fingers.
                                point0LastTouchX = args.Event.GetX(leftDown);
                                point0LastTouchY = args.Event.GetY(leftDown);
                                // The flags were just cleared, so this delayed touch-up passes the
                                // check; touchDownTriggered being false lets the next Move
                                // schedule a fresh touch-down.
                                timer.Schedule(new waitForSecondFinger(mContext, sender, args, MotionEventActions.Up, args.Event.GetX(), args.Event.GetY()), TOUCHDELAY_MS);
                            }
                            
                           break;
                        
                        case MotionEventActions.PointerDown:
                            //A new finger is placed on the screen.
                            //There was already one finger on the screen.
                            pointsOnScreen++;


                            //When user was dragging around the display, did not perform pinch.
                            //When inbetween gathering multiple fingers to perform pinch,
                            //or when performing pinch/expand

                            if (pointsOnScreen == 2)
                            {
                                // Entering two-finger mode: secondFingerDown blocks any tap still
                                // waiting in the timer.
                                secondFingerDown = true;
                                moving = false;
                            }
                            else
                            {
                                // Three or more fingers: neither pan nor pinch runs in Move while
                                // pointsOnScreen is above 2.
                                secondFingerDown = false;
                                moving = false;
                            }


                            //Scenarios when "first" finger was picked up.
                            //Only one finger (second finger) down. Start move (no dead zone)
                            if (pointsOnScreen == 2)
                            {
                                // The second finger's position and id are recorded, and the
                                // separation and midpoint computed below become the baseline for
                                // the first pinch step.
                                point1LastTouchX = args.Event.GetX(1);
                                point1LastTouchY = args.Event.GetY(1);
                                point1Id = args.Event.GetPointerId(1);

                                //Store inital distance between two fingers
                                initialPointSeperation = distanceBetweenValues(args.Event.GetX(0), args.Event.GetY(0),
                                    args.Event.GetX(1), args.Event.GetY(1));

                                twoPointCenterX = centerValue(args.Event.GetX(0), args.Event.GetX(1));
                                twoPointCenterY = centerValue(args.Event.GetY(0), args.Event.GetY(1));
                            }
                            break;

                        case MotionEventActions.Move:

                            // Single finger: the image pans by the change since the last Move, so
                            // it follows the finger continuously.
                            if (pointsOnScreen == 1)
                            {
                                float xx = args.Event.GetX(0);
                                float yy = args.Event.GetY(0);

                                float dx = xx - point0LastTouchX;
                                float dy = yy - point0LastTouchY;

                                MoveImage(dx, dy);
                                point0LastTouchX = xx;
                                point0LastTouchY = yy;

                                // Measured from the Down position rather than the last Move, so
                                // slow drift adds up. Example: a start at (100,100) and a finger
                                // now at (109,112) give 15, which does not yet mark a drag.
                                DeltaTotal = distanceBetweenValues(xx, yy, point0InitialPositionX, point0InitialPositionY);
                                if (DeltaTotal > MOVEMENT_THRESHOLD)
                                {
                                    moving = true;
                                }

                                // Reached after touchDownTriggered was cleared, for instance by
                                // lifting one of two fingers; the remaining finger then gets its
                                // own delayed touch-down at its current position.
                                if (!touchDownTriggered)
                                {
                                    timer.Schedule(new waitForSecondFinger(mContext, sender, args, MotionEventActions.Down, xx, yy), TOUCHDELAY_MS);
                                    touchDownTriggered = true;
                                }


                                break;
                            }
                            else
                            {
                                if (pointsOnScreen == 2)//Segment for zooming and panning if two fingers on screen.
                                {
                                    // Two fingers: zoom uses the ratio of the new separation to
                                    // the previous one, centred on the previous midpoint.
                                    pointSeperation = distanceBetweenValues(args.Event.GetX(0), args.Event.GetY(0),
                                        args.Event.GetX(1), args.Event.GetY(1));

                                    ResizeImage(initialPointSeperation, pointSeperation, twoPointCenterX, twoPointCenterY);
                                    // The baseline moves to the current separation, so each Move
                                    // applies only the step since the last one. Example: 100 to
                                    // 110 applies 1.1, then 110 to 121 applies another 1.1, 1.21
                                    // in total.
                                    initialPointSeperation = pointSeperation;

                                    float newCenterX = 0, newCenterY = 0, dx = 0, dy = 0;

                                    newCenterX = centerValue(args.Event.GetX(0), args.Event.GetX(1));
                                    newCenterY = centerValue(args.Event.GetY(0), args.Event.GetY(1));

                                    // The midpoint's shift pans the image, so moving both fingers
                                    // together drags the view while pinching.
                                    dx = newCenterX - twoPointCenterX;
                                    dy = newCenterY - twoPointCenterY;

                                    MoveImage(dx, dy);
                                    twoPointCenterX = centerValue(args.Event.GetX(0), args.Event.GetX(1));
                                    twoPointCenterY = centerValue(args.Event.GetY(0), args.Event.GetY(1));

                                }

                            }
                            break;
                    }
                };
            }

            if (USE_JOYSTICK_AND_ZOOM_BUTTONS)
            {
                if (mPreferenceManager.ZoomController)
                    remoteViewZoomControls.Visibility = ViewStates.Visible;
                else
                    remoteViewZoomControls.Visibility = ViewStates.Gone;
            }

            // The image view calls this back when its zoom limits may have changed, so the buttons
            // and the joystick follow the current scale.
            remoteImageView.mZoomControlDelegate = new RemoteViewerImageView.OnReevaluateZoomInOutAvailabilityDelegate(reEvaluateZoomInOutAvailability);

            if (USE_JOYSTICK_AND_ZOOM_BUTTONS)
            {
                remoteViewZoomControls.ZoomInClick += (object sender, EventArgs e) => {
                    remoteImageView.ZoomWithTransition(SCALE_STEP_FACTOR, 1);
                };

                remoteViewZoomControls.ZoomOutClick += (object sender, EventArgs e) => {
                    remoteImageView.ZoomWithTransition(1.0F / SCALE_STEP_FACTOR, 1);
                };

                // Joystick deflection drives continuous panning through the controller below.
                joystickView.setOnJostickMovedListener(new JoystickController(this));
            }

            // Receives the retry messages from connectionFailed and from the login dialog; the
            // lock and the waitingForLogin check keep a retry from starting while the login dialog
            // is open.
            mHandler = new Android.OS.Handler((Android.OS.Message obj) => {
                switch (obj.What)
                {
                    case MSG_RETRY_CONNECTION:
                        lock (mApp.GeniusProtocol)
                        {
                            if (!waitingForLogin)
                                resumeConnection(false);
                        }
                        break;
                    default: // ignore
                        break;
                }
            });
        }

        /// <summary>
        /// Turns joystick deflection into repeated pans. Each step message moves the image and
        /// reposts itself, so panning continues every 100 ms until the stick is released or
        /// centred.
        /// </summary>
        private class JoystickController : JoystickMovedListener {
            private RemoteViewActivity mRemoteViewActivity;
            private const int JOYSTICK_STEP_MSG = 30;
            private const int JOYSTICK_STEP_DELAY = 100; // ms
            private int mJoystickX = 0;
            private int mJoystickY = 0;
            private Android.OS.Handler mJoystickHandler;
            private const int JOYSTICK_STEP_SCALE = 10;
            
            public JoystickController(RemoteViewActivity a) {
                mRemoteViewActivity = a;
                this.mJoystickHandler = new Android.OS.Handler((Message obj) =>
                {
                    switch(obj.What) {
                    case JOYSTICK_STEP_MSG:
                        stepJoystick();
                        // Reposting from within the handler keeps the loop going; removing
                        // JOYSTICK_STEP_MSG is what stops it.
                        mJoystickHandler.SendMessageDelayed(mJoystickHandler.ObtainMessage(JOYSTICK_STEP_MSG), JOYSTICK_STEP_DELAY);
                        break;
                    default:
                        break;
                    }
                });
            }

            private void stepJoystick() {
                // Example: pan 3 and tilt -2 move the image by (30, -20) each step, that is 300 by
                // -200 pixels per second.
                mRemoteViewActivity.remoteImageView.Move(mJoystickX * JOYSTICK_STEP_SCALE, mJoystickY * JOYSTICK_STEP_SCALE);
            }

            public void OnMoved(int pan, int tilt)
            {
                // Pending steps are removed first so a new position never leaves two loops
                // running; one step is then sent at once.
                mJoystickHandler.RemoveMessages(JOYSTICK_STEP_MSG);
                HMI.Utils.Trace.Debug("x=" + pan + " y=" + tilt);
                mJoystickX = pan;
                mJoystickY = tilt;
                mJoystickHandler.SendMessage(mJoystickHandler.ObtainMessage(JOYSTICK_STEP_MSG));
            }

            /// <summary>
            /// Zeroes the deflection and stops the loop.
            /// </summary>
            public void OnReleased()
            {
                // signal a stop
                mJoystickX = 0;
                mJoystickY = 0;
                mJoystickHandler.RemoveMessages(JOYSTICK_STEP_MSG);
            }

            /// <summary>
            /// Stops the loop but keeps the last values; the next OnMoved overwrites them before
            /// any further step.
            /// </summary>
            public void OnReturnedToCenter()
            {
                mJoystickHandler.RemoveMessages(JOYSTICK_STEP_MSG);
            }
        }

        private void setUpNavigationControls()
        {
        }

        /// <summary>
        /// Acts only in button mode. Each button's enabled state mirrors the image view's
        /// ZoomInAvailable and ZoomOutAvailable, and the joystick's visibility is tied to the
        /// zoom-out state and the preference.
        /// </summary>
        private void reEvaluateZoomInOutAvailability()
        {
            if (USE_JOYSTICK_AND_ZOOM_BUTTONS)
            {
                remoteViewZoomControls.SetIsZoomInEnabled(remoteImageView.ZoomInAvailable);
                //Don't show the joystick if there is no zooming to do.
                if (remoteImageView.ZoomOutAvailable)
                {
                    remoteViewZoomControls.SetIsZoomOutEnabled(true);
                    if (mPreferenceManager.ZoomController) joystickView.Visibility = ViewStates.Visible;
                }
                else
                {
                    remoteViewZoomControls.SetIsZoomOutEnabled(false);
                    joystickView.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Each resume clears any pending login wait, registers as listener again and resumes the
        /// connection as a first try, resetting the attempt count to 1. Preferences are read again
        /// here, so changes take effect on return.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            waitingForLogin = false;
            mApp.GeniusProtocol.AddProtocolListener(this);
            resumeConnection(true);

            if (mPreferenceManager.ShowDiagnosis)
            {
                diagTableLayout.Visibility = ViewStates.Visible;
            } else {
                diagTableLayout.Visibility = ViewStates.Gone;
            }

            remoteImageView.FadeEnabled = mPreferenceManager.TouchFeedback;
            remoteImageView.ResumeFading();

            mBeepWhenTouch = mPreferenceManager.BeepWhenTouch;

            mWakeLock = mPreferenceManager.WakeLock;
            // The lock is acquired here and released in OnPause, so the screen is held bright only
            // while the activity is in front.
            if(mWakeLock) {
                PowerManager pm  = (PowerManager) GetSystemService(PowerService);
                mPMWakelock = pm.NewWakeLock(WakeLockFlags.ScreenBright, TAG);
                mPMWakelock.Acquire();

            } else {
                mPMWakelock = null;
            }
        }

        /// <summary>
        /// Mirrors OnResume: the listener is removed so no frames or errors reach a paused
        /// activity, the wake lock is let go and stored credentials are reset.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            if (mApp.GeniusProtocol != null)
                mApp.GeniusProtocol.RemoveProtocolListener(this);

            remoteImageView.PauseFading();

            if(mPMWakelock != null) {
                mPMWakelock.Release();
                mPMWakelock = null;
            }

            if (mApp.GeniusProtocol != null)
                mApp.GeniusProtocol.ResetCredentials();
        }

        /// <summary>
        /// Does nothing while no protocol object exists. With firstTry the counter starts over at
        /// 1. If the protocol already reports CONNECTED, the connected UI is set up directly rather
        /// than starting the protocol again.
        /// </summary>
        private void resumeConnection(bool firstTry)
        {
            if (mApp.GeniusProtocol == null)
                return;

            if (firstTry)
            {
                retryAttempt = 1;
                updateConnCountOnTextView();
            }

            if (mApp.GeniusProtocol.connectionState == GeniusProtocol.ConnectionState.CONNECTED)
            {
                // Already connected.
                connectionStarted();
            }
            else
            {
                mApp.StartGeniusProtocol(this);
            }
        }

        /// <summary>
        /// Example: the third attempt shows the connecting string followed by 3/20.
        /// </summary>
        private void updateConnCountOnTextView() {
            messageTextView.Text = GetString(Resource.String.connecting) + " " + retryAttempt + "/" + MAX_RETRY;
        }
        /// <summary>
        /// While retrying, the image is dimmed to alpha 64 of 255 behind the progress panel; hiding
        /// the panel restores full opacity.
        /// </summary>
        private void updateConnCountVisibility(bool visibility)
        {
            if (visibility)
            {
                remoteImageView.SetAlpha(64);
                progressLinearLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                remoteImageView.SetAlpha(255);
                progressLinearLayout.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Starts the one-second frame-rate window and swaps the retry panel for the progress
        /// dialog, which OnFrame dismisses on the first frame. It then fills in the resolution and
        /// color mode.
        /// </summary>
        private void connectionStarted() {
                        
            sw.Start();

            updateConnCountVisibility(false);
            ShowProgressDialog();

            resolutionTextView.Text = mApp.GeniusProtocol.ScreenWidth + "x" + mApp.GeniusProtocol.ScreenHeight;
            colorModeTextView.Text = ColorModeUtil.EnumToString(mApp.GeniusProtocol.ColorMode);
        }

        /// <summary>
        /// Central failure path, run on the UI thread. It picks the message and counts the attempt.
        /// It then shows the final dialog, opens the login dialog for credential errors, or
        /// schedules another retry.
        /// </summary>
        private void connectionFailed(ProtocolError protocolError, bool firstTry, bool willThreadTerminate) {
            // Errors that arrive while the login dialog is open are ignored, so they neither count
            // as attempts nor open more dialogs.
            lock (mApp.GeniusProtocol) {
                if (waitingForLogin)
                    return;
            }
            string errorMessage;

            switch (protocolError)
            {
            case ProtocolError.DisabledByUser:
                errorMessage = GetString(Resource.String.protocol_error1);
                break;
            default:
                errorMessage = GetString(Resource.String.protocol_error) + " " + protocolError.ToString();
                break;
            }

            errorMessageTextView.Text = errorMessage;

            if (firstTry) {
                retryAttempt = 1; //first attept
            } else {
                // The callers shown pass false, so each reported error adds one.
                retryAttempt++;
            }

            //Disabled by user overrides all retry attempts
            if (protocolError == ProtocolError.DisabledByUser)
                retryAttempt = MAX_RETRY;

            // The progress dialog closes on each failure, so the retry panel or the final dialog
            // is what remains visible.
            DismissProgressDialog();

            if (retryAttempt < MAX_RETRY)
                updateConnCountVisibility(true);

            // Reaching the limit ends the session: OK stops and destroys the protocol and closes
            // the activity, and touching outside does not dismiss the dialog.
            if (retryAttempt >= MAX_RETRY) {
                AlertDialog warningDialog = new AlertDialog.Builder(this).Create();
                warningDialog.SetTitle(GetString(Resource.String.failed_connection_title));
                warningDialog.SetMessage(errorMessage);
                warningDialog.SetCanceledOnTouchOutside(false);
                warningDialog.SetButton(GetString(Android.Resource.String.Ok), (s, e) => {
                    mApp.StopGeniusProtocol(this);
                    mApp.DestroyGeniusProtocol();
                    Finish();
                });
                warningDialog.SetIcon(Android.Resource.Drawable.IcDialogAlert);
                warningDialog.Show();
            } else {
                // Credential errors are not retried on a timer; the login dialog's OK button posts
                // the retry. The check under the lock opens the dialog once per wait.
                if (protocolError == ProtocolError.IncorrectCredentials ||
                    protocolError == ProtocolError.InsufficientRights)
                {
                    lock (mApp.GeniusProtocol)
                    {
                        if (!waitingForLogin)
                        {
                            waitingForLogin = true;
                            ShowLoginDialog();
                        }
                    }
                } else {
                           if (willThreadTerminate) {
                               //We reinitialize the thread to enable retries.
                                //It's ok to start an exception right away because we have caught the exception already and thus kind of synced the activity into the 
                                //'disconnect flow' from which we can do the retries.
                               var ip = mApp.GeniusProtocol.HostAddress;
                               var port = mApp.GeniusProtocol.Port;
                                // Host and port are read before the old instance is destroyed, so
                                // the instance created and started here connects to the same
                                // endpoint with this activity as listener.
                                mApp.StopGeniusProtocol(this);
                                mApp.DestroyGeniusProtocol();
                                mApp.CreateGeniusProtocol(ip, port);
                                mApp.StartGeniusProtocol(this);
                               
                            }
                    updateConnCountOnTextView();
                    // Another attempt is posted 1.5 s later to the handler from OnCreate, which
                    // calls resumeConnection without resetting the count.
                    mHandler.SendMessageDelayed(mHandler.ObtainMessage(MSG_RETRY_CONNECTION), RETRY_INTERVAL_MS);
                }
            }
        }

        /// <summary>
        /// Offers another login or closes the activity; the Login button dismisses this dialog
        /// before opening the login dialog.
        /// </summary>
        private void ShowLoginRetryDialog(String message)
        {
            AlertDialog warningDialog  = new AlertDialog.Builder(this).Create();
            warningDialog.SetTitle(GetString(Resource.String.failed_connection_title));
            warningDialog.SetMessage(message);
            warningDialog.SetCanceledOnTouchOutside(false);
            warningDialog.SetButton(GetString(Resource.String.login_btn_title), (s, e) => {
                                    warningDialog.Dismiss();
                                    ShowLoginDialog();
                                });
            warningDialog.SetButton2(GetString(Android.Resource.String.Cancel), (s, e) => {
                               Finish();
                           });
            warningDialog.SetIcon(Android.Resource.Drawable.IcDialogAlert);
            warningDialog.Show();
        }

        /// <summary>
        /// Builds a fresh credential dialog each time; its dismiss listener decides whether closing
        /// the dialog also finishes the activity.
        /// </summary>
        private void ShowLoginDialog()
        {
            if (loginDialogIsShowing)
                return;
            loginDialogIsShowing = true;
            Android.Views.View v = LayoutInflater.Inflate(Resource.Layout.email_validation_login_layout, null);

            editText_username = v.FindViewById(Resource.Id.email_valid_username) as EditText;
            editText_password = v.FindViewById(Resource.Id.email_valid_password) as EditText;

            AlertDialog loginDialog = new AlertDialog.Builder(mContext).Create();
            loginDialog.SetTitle(Resource.String.login_btn_title);
            loginDialog.SetView(v);
            loginDialog.SetIcon(Android.Resource.Drawable.IcDialogInfo);            
            loginDialog.SetCanceledOnTouchOutside(false);
            loginDialog.SetButton(mContext.GetString(Android.Resource.String.Ok), (sender, e) =>
            {
                // Need to transit to "connecting" state. Otherwise, the app will go to termination while waiting for login.
                lock (mApp.GeniusProtocol)
                {
                    // The credentials are passed and the wait cleared under the same lock the
                    // retry handler takes, so the retry posted next sees waitingForLogin as false.
                    mApp.GeniusProtocol.Login(editText_username.Text, editText_password.Text);
                    waitingForLogin = false;
                }
                mHandler.SendMessageDelayed(mHandler.ObtainMessage(MSG_RETRY_CONNECTION), RETRY_INTERVAL_MS);
               
                // Swapped before the dialog dismisses itself after the click, so OK closes only
                // the dialog, while other ways of closing it finish the activity.
                loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, false));
            });
            loginDialog.SetButton2(mContext.GetString(Android.Resource.String.Cancel), (sender, e) =>
            {
                loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, true));
            });
            // Default listener: Back or Cancel finishes the activity.
            loginDialog.SetOnDismissListener(new LoginOnDismissListener(mContext, true));
            loginDialog.Show();
        }

        /// <summary>
        /// Delayed touch task. It captures the event and coordinates when scheduled, then replays
        /// them on the UI thread when the timer fires. There imageViewTouched decides from the
        /// flags at that moment whether to send them.
        /// </summary>
        private class waitForSecondFinger : Java.Util.TimerTask
        {
            private RemoteViewActivity activity;
            private object sender;
            private MotionEventActions action;
            private float x;
            private float y;
            private View.TouchEventArgs args;

            public waitForSecondFinger(RemoteViewActivity activity, object sender, View.TouchEventArgs args, MotionEventActions action, float x, float y)
            {
                this.activity = activity;
                this.sender = sender;
                this.action = action;
                this.x = x;
                this.y = y;
                this.args = args;
            }

            public override void Run()
            {
                activity.RunOnUiThread(() => activity.imageViewTouched(sender, args, action, x, y));
            }
        }

        /// <summary>
        /// Runs on each dismissal of the login dialog. It clears the showing flag so a later dialog
        /// can open, and finishes the activity when built with closeActivity true.
        /// </summary>
        private class LoginOnDismissListener : Java.Lang.Object, IDialogInterfaceOnDismissListener {
            private RemoteViewActivity mSelfActivity;
            private bool mCloseActivity;

            public LoginOnDismissListener(RemoteViewActivity selfActivity, bool closeActivity)
            {
                mSelfActivity = selfActivity;
                mCloseActivity = closeActivity;
            }

            public void OnDismiss (IDialogInterface i) {
                mSelfActivity.loginDialogIsShowing = false;
                if(mCloseActivity)
                    mSelfActivity.Finish();
            }
        }
        
        /// <summary>
        /// The protocol is stopped and destroyed together with the activity, and a retry or touch
        /// still waiting is dropped.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            mHandler.RemoveMessages(MSG_RETRY_CONNECTION);
            // The timer exists only after the first touch.
            if (timer != null)
                timer.Cancel();
            mApp.StopGeniusProtocol(this);
            mApp.DestroyGeniusProtocol();
        }
        protected override void OnStop()
        {
            base.OnStop();
        
        }

        /// <summary>
        /// Expands each gray byte into four bytes, the value repeated in the first three and 255 in
        /// the fourth. Example: 0x80 becomes 80 80 80 FF. A new bitmap sized to the remote screen
        /// is made for each frame here, and bm is left untouched.
        /// </summary>
        public Bitmap ConvertGrayscle(byte[] data) {

            if(data.Length == 0)
                return null;

            byte[] argbBytes = new byte[data.Length * 4];

            int dst = 0;

            for (int src = 0; src < data.Length; src++)
            {
                argbBytes[dst + 3] = 255;
                argbBytes[dst + 2] =
                argbBytes[dst + 1] =
                argbBytes[dst] = data[src];
                dst += 4;
            }

            var buffer = Java.Nio.ByteBuffer.Wrap(argbBytes);

            Bitmap tempbm = Bitmap.CreateBitmap(mApp.GeniusProtocol.ScreenWidth,
                                                mApp.GeniusProtocol.ScreenHeight,
                                                Bitmap.Config.Argb8888);

            tempbm.CopyPixelsFromBuffer(buffer);

            return tempbm;
        }

        /// <summary>
        /// Repacks 3-byte pixels into the 4-byte layout, keeping byte order and appending 255 as
        /// the fourth byte. The bitmap (made again after another mode's) and buffer are created
        /// once and reused, so their size stays fixed to the screen size at the first frame.
        /// Example: a 800x480 screen needs 1,536,000 buffer bytes for 1,152,000 input bytes.
        /// </summary>
        public Bitmap ConvertRGB(byte[] data) {

            if(data.Length == 0)
                return null;

            if(bm == null || bm.GetConfig() != Bitmap.Config.Argb8888 || !bm.IsMutable) {
                bm = Bitmap.CreateBitmap(mApp.GeniusProtocol.ScreenWidth,
                                         mApp.GeniusProtocol.ScreenHeight,
                                         Bitmap.Config.Argb8888);
            }

            if(mArgbBuffer == null) {
                mArgbBuffer = new byte[mApp.GeniusProtocol.ScreenWidth * mApp.GeniusProtocol.ScreenHeight * 4];
            }

            if (bm != null && mArgbBuffer != null)
            {
                int src, dst;
                // The loop stops at whichever of the input or the buffer runs out first.
                for (src = 0, dst = 0; src < data.Length && dst < mArgbBuffer.Length;
                     src += 3, dst += 4)
                {
                    mArgbBuffer[dst] = data[src];
                    mArgbBuffer[dst + 1] = data[src + 1];
                    mArgbBuffer[dst + 2] = data[src + 2];
                    mArgbBuffer[dst + 3] = 255;
                }

                var buffer = Java.Nio.ByteBuffer.Wrap(mArgbBuffer);

                bm.CopyPixelsFromBuffer(buffer);

                // Disposes the managed wrapper around the Java buffer each frame; the byte array
                // itself is kept for the next frame.
                buffer.Dispose();
            }

            return bm;
        }

        /// <summary>
        /// Copies RGB565 data straight into the bitmap, two bytes per pixel, with no repacking.
        /// Example: an 800x480 screen takes 768,000 bytes.
        /// </summary>
        public Bitmap Convert565RGB(byte[] data) {

            if(data.Length == 0)
                return null;

            // bm is shared with the RGB888 and JPEG paths, so one of another config, or a decoded
            // JPEG (immutable), is replaced.
            if (bm == null || bm.GetConfig() != Bitmap.Config.Rgb565 || !bm.IsMutable) {
                bm = Bitmap.CreateBitmap(mApp.GeniusProtocol.ScreenWidth,
                        mApp.GeniusProtocol.ScreenHeight,
                        Bitmap.Config.Rgb565);
            }

            if(bm != null) {
                var buffer = Java.Nio.ByteBuffer.Wrap(data);
                bm.CopyPixelsFromBuffer(buffer);

                GarbageCollectIfNeeded();
            }

            return bm;
        }

        /// <summary>
        /// A frame is a 4-byte little-endian length followed by the JPEG bytes. Example: a header
        /// of 10 27 00 00 gives 10000, so the data must hold at least 10,004 bytes, or the frame is
        /// dropped as null.
        /// </summary>
        private Bitmap ConvertJPEG(byte[] data) {

            if(data == null || data.Length == 0)
                return null;

            int frameSize = HMI.DataHandling.ByteOrderConverter.DecodeInt(data, HMI.DataHandling.ByteOrder.LittleEndian, 0);
            if(frameSize <= 0 || (frameSize + 4) > data.Length) {
                return null;
            }

            // The previous bitmap is released before decoding, and the decoded one takes its place
            // in bm.
            if(bm != null)
                bm.Dispose();

            // Decoding starts after the 4-byte header and reads exactly frameSize bytes.
            bm = BitmapFactory.DecodeByteArray(data, 4, frameSize);

            GarbageCollectIfNeeded();

            return bm;
        }

        /// <summary>
        /// Forces a full collection on every fifth call from the RGB565 and JPEG paths; calls one
        /// to four only count.
        /// </summary>
        private void GarbageCollectIfNeeded(){
            gcCounter++;
            if(gcCounter < 5)
                return;

            GC.Collect();

            gcCounter = 0;
        }

        /// <summary>
        /// Runs on the UI thread once the touch delay ends. It drops the event if a pinch or drag
        /// started meanwhile; otherwise it maps the view point to remote-screen coordinates and
        /// sends it.
        /// </summary>
        public void imageViewTouched(object sender, View.TouchEventArgs args, MotionEventActions action, float x, float y)
        {
            if (secondFingerDown || moving) return;

            // View-only mode sends nothing and shows a single reused toast.
            if (mPreferenceManager.ViewOnlyEnabled)
            {
                if (mViewOnlyToast == null)
                    mViewOnlyToast = Toast.MakeText(mContext, 
                                                    GetString(Resource.String.view_only_msg), 
                                                    ToastLength.Short);
                mViewOnlyToast.Show();
                return;
            }
            var res = new Matrix();
            // Inverting the image view's matrix undoes its zoom and pan. Example: with scale 2 and
            // a pan of (50, 0), view point (250, 100) maps to (100, 50).
            remoteImageView.ImageMatrix.Invert(res);

            var pts = new float[] { x, y };
            var src = new float[2];
            src[0] = pts[0];
            src[1] = pts[1];

            res.MapPoints(pts, src);

            // The cast to Int16 truncates toward zero, so fractions of a pixel are dropped.
            var translatedX = (Int16)(pts[0]);
            var translatedY = (Int16)(pts[1]);

            switch (action)
            {
                case MotionEventActions.Down:
                    // A touch-down is sent only inside the screen, both edges inclusive, and
                    // feedback and beep follow only when the protocol's OnTouchDown returns true.
                    if (translatedX >= 0 && translatedY >= 0 &&
                        translatedX <= mApp.GeniusProtocol.ScreenWidth && translatedY <= mApp.GeniusProtocol.ScreenHeight &&
                        mApp.GeniusProtocol.OnTouchDown(translatedX, translatedY))
                    {
                        remoteImageView.AddFadeTouchDownEvent(x, y);

                        if (mBeepWhenTouch)
                        {
                            MediaPlayer beep = MediaPlayer.Create(mContext, Resource.Raw.beep);
                            // Each beep creates a player that releases itself on completion.
                            beep.Completion += (s, e) => beep.Release();
                            beep.Start();
                        }
                    }
                    break;
                // A release is sent without the bounds check, and the fade effect is told the
                // touch ended.
                case MotionEventActions.Up:
                case MotionEventActions.Cancel:
                case MotionEventActions.PointerUp:
                    mApp.GeniusProtocol.OnTouchUp(translatedX, translatedY);
                    remoteImageView.NotifyFadeTouchUpEvent();
                    break;
                default:
                    break;
            }

            return;
        }

        /// <summary>
        /// Protocol callback for each frame. It converts the data by the current color mode and
        /// hands the bitmap to the view on the UI thread. It also keeps per-second timing for the
        /// diagnostics row.
        /// </summary>
        public void OnFrame(byte[] frameData)
        {
            // A received frame resets the retry counter, so later failures count from 1 again.
            retryAttempt = 1;
            DismissProgressDialog();

            // protocolSW has run since the end of the previous call, so it measures the time spent
            // waiting for this frame.
            protocolSW.Stop();
            protocolTime += (int)protocolSW.ElapsedMilliseconds;
            protocolSW.Reset();

            frametime.Reset();
            frametime.Start();

            Bitmap convertedBitmap = null;

            switch (mApp.GeniusProtocol.ColorMode) {
            case ColorMode.GrayScale8Bit:
                convertedBitmap = ConvertGrayscle(frameData);
                break;

            case ColorMode.RGB565:
                convertedBitmap = Convert565RGB(frameData);
                break;

            case ColorMode.RGB888:
                convertedBitmap = ConvertRGB(frameData);
                break;

            case ColorMode.JPEG:
                convertedBitmap = ConvertJPEG(frameData);
                break;

            default:
                // An unknown mode drops the frame before the timing counters change; protocolSW
                // stays stopped at zero, so the next frame's wait adds nothing.
                return;
            }
            RunOnUiThread(() => remoteImageView.SetImageBitmap(convertedBitmap));

            frametime.Stop();
            totalFrameTime += (int)frametime.ElapsedMilliseconds;
            frametime.Reset();
            frame++;

            // Once the window passes one second, the row shows frames, average conversion ms and
            // average wait ms. Example: 25 frames with 500 ms converting and 750 ms waiting show
            // 25 / 20 / 30.
            if (sw.ElapsedMilliseconds > 1000)
            {
                totalFrameTime = totalFrameTime / frame;
                if (protocolTime != 0)
                    protocolTime = protocolTime / frame;
                var frames = frame + " / " + totalFrameTime + " / " + protocolTime;

                RunOnUiThread(() => frameRateTextView.Text = frames) ;

                totalFrameTime = 0;
                protocolTime = 0;
                frame = 0;
                sw.Reset();
                sw.Start();
            }
            protocolSW.Start();
        }

        /// <summary>
        /// Marshals to the UI thread as a non-first attempt, so each error counts toward MAX_RETRY.
        /// </summary>
        public void OnError(ProtocolError error, bool willThreadTerminate)
        {
            RunOnUiThread(() => connectionFailed(error, false, willThreadTerminate));
        }

        public void OnConnect()
        {
            RunOnUiThread(() => connectionStarted());
        }

        /// <summary>
        /// Treated as incorrect credentials, which opens the login dialog unless this call brings
        /// the count to the attempt limit.
        /// </summary>
        public void OnLoginRequired()
        {
            RunOnUiThread(() => connectionFailed(ProtocolError.IncorrectCredentials, false, false));
        }

        private void MoveImage(float x, float y)
        {
            remoteImageView.Move(x, y);
        }

        /// <summary>
        /// Passes the ratio of new to previous finger separation, so above 1 zooms in. Example: 80
        /// to 100 gives 1.25.
        /// </summary>
        private void ResizeImage(float unitLength, float newSize, float xOffset, float yOffset)
        {
            remoteImageView.PinchZoom((newSize / unitLength), xOffset, yOffset);
        }

        /// <summary>
        /// Euclidean distance. Example: (0,0) to (3,4) gives 5.
        /// </summary>
        private float distanceBetweenValues(float x1, float y1, float x2, float y2)
        {
            float dx = x2 - x1;
            float dy = y2 - y1;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Midpoint computed from the smaller value up. Example: 30 and 10 give 20, and equal
        /// values return the first.
        /// </summary>
        private float centerValue(float val1, float val2)
        {
            if (val1 > val2)
            {
                return val2 + (val1 - val2) / 2;
            }

            if (val2 > val1)
            {
                return val1 + (val2 - val1) / 2;
            }

            return val1;
        }

        /// <summary>
        /// Cancel stops and destroys the protocol and closes the activity, the same teardown as the
        /// final error dialog.
        /// </summary>
        public void BuildProgressDialog()
        {
            progressDialog = new ProgressDialog(mContext);
            progressDialog.SetMessage(GetString(Resource.String.connecting));
            progressDialog.SetButton(GetString(Android.Resource.String.Cancel), (object sender, DialogClickEventArgs e) =>
            {
                mApp.StopGeniusProtocol(this);
                mApp.DestroyGeniusProtocol();
                Finish();
            });
        }

        /// <summary>
        /// The IsShowing checks in both methods make a repeated show or dismiss do nothing, which
        /// matters because OnFrame dismisses on each frame.
        /// </summary>
        public void ShowProgressDialog()
        {
            if (progressDialog != null && !progressDialog.IsShowing)
                progressDialog.Show();
        }

        public void DismissProgressDialog()
        {
            if (progressDialog != null && progressDialog.IsShowing)
                progressDialog.Dismiss();
        }
    }
}
