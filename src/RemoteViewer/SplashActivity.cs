/*
 * Shows the splash layout, locked to landscape on extra-large screens and to portrait otherwise,
 * then opens DiscoveryActivity after three seconds or as soon as the screen is touched. OnCreate
 * starts a background thread that blocks in splashPauseThread on a wait handle, and OnTouchEvent
 * signals that handle to end the wait early.
 */
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Content;
using System.Threading;
using Android.Views;

namespace RemoteViewer
{
    [Activity(Label = "WB Remote", Icon = "@drawable/mobile_icon_ixvivan", MainLauncher = true, NoHistory = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class SplashActivity : Activity
	{
		/// <summary>
		/// Starts unsignalled; auto-reset lets a single Set release the one waiting thread.
		/// </summary>
		EventWaitHandle splashPauseEWH = new EventWaitHandle(false, EventResetMode.AutoReset);
		
		public void splashPauseThread()
		{
			splashPauseEWH.WaitOne(3000);
			// Left by back (or, having no history, by leaving it) before then: nothing opens.
			if (IsFinishing)
				return;
			// Runs on the background thread once the wait ends, by timeout or touch, and clears
			// the orientation lock set in OnCreate.
			RequestedOrientation = ScreenOrientation.Unspecified;
			StartActivity(typeof(DiscoveryActivity));
		}
		
		public override bool OnTouchEvent(MotionEvent e) 
		{
        	splashPauseEWH.Set();
        	return base.OnTouchEvent(e);
    	}
		
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			
			SetContentView(Resource.Layout.splash_activity_layout);

            // Check if the device is a TABLET and set landscape orientation
            ScreenLayout screenLayout = Resources.Configuration.ScreenLayout & ScreenLayout.SizeMask;
            if (screenLayout == ScreenLayout.SizeXlarge)
            {
                // Tablet
                RequestedOrientation = ScreenOrientation.Landscape;
            }
            else
            {
                // Phone
                RequestedOrientation = ScreenOrientation.Portrait;
            }
			
			Thread screenPause = new Thread(new ThreadStart(splashPauseThread));
			screenPause.Start();
		}
	}
}
