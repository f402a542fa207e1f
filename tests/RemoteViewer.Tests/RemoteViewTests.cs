/*
 * Runs the remote view's features end to end on the test Device against a panel server, using
 * TestSetup to start the app fresh, add the panel as a favourite and open it. Each test starts its
 * own panel, drives the app with touches, taps, typing and Back, then checks view state, the
 * image's matrix, the pixels shown, the Device's log and toasts, and the panel's log of "touch",
 * "update" and "login" lines. Panels are stopped in finally blocks, and Dispose backs out of the
 * app after every test so the next fresh start begins with no remote view still connecting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Host;
using Android.Views;
using Android.Widget;
using HMI.Utils;
using Panel;
using StbImageSharp;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>
    /// The remote view's jobs, driven as a user would on the stand-in device, against the panel
    /// stand-in. The 1280x800 display fits a 320x200 panel at scale 4.
    /// </summary>
    public class RemoteViewTests : IDisposable
    {
        /// <summary>
        /// Resource id of the ImageView that holds the panel's frame; Find, Save, Touch and Drawn
        /// all address it.
        /// </summary>
        private const string Image = "genius_remote_view_image";
        /// <summary>
        /// Id of the remote view's container, touched where a gesture may land outside the image.
        /// </summary>
        private const string Screen = "genius_remote_view";
        /// <summary>
        /// Id of the zoom controls; in these tests Tap index 0 multiplies the scale by 1.2 and
        /// index 1 divides it by 1.2.
        /// </summary>
        private const string Zoom = "genius_remote_view_zoom_controls";

        /// <summary>
        /// xUnit disposes each test's instance after the test, so every test ends with the app
        /// backed out.
        /// </summary>
        public void Dispose()
        {
            TestSetup.StopApp();
        }

        /// <summary>
        /// The 320x200 default fills the 1280x800 display exactly at scale 4 (320 × 4 = 1280, 200 ×
        /// 4 = 800), so a fresh view sits at left 0, top 0, scale 4.
        /// </summary>
        private static PanelServer StartPanel(string mode = "gray", int width = 320, int height = 200)
        {
            return TestSetup.StartPanel(new PanelOptions { Mode = mode, Width = width, Height = height });
        }

        /// <summary>
        /// Connects to the panel and waits for its first frame with no dialog over the remote view.
        /// </summary>
        private static Device Connect(PanelServer panel, Action<AirPreferenceManager> preferences = null)
        {
            // Preferences are set before the favourite is tapped, so they already hold when the
            // remote view opens; ViewingRemote waits up to 10 s.
            Device device = TestSetup.ConnectRemoteView(panel.Options.Port, preferences);
            Assert.True(TestSetup.ViewingRemote(device));
            return device;
        }

        /// <summary>
        /// A panel on the same port again, as when it comes back after being switched off.
        /// </summary>
        private static PanelServer Restart(int port, PanelOptions options)
        {
            // The same TCP port is kept because the app's retries go to the port it first
            // connected to; the options object passed in is changed.
            options.Port = port;
            // Port 0 lets the HTTP side take any free port.
            options.HttpPort = 0;
            var panel = new PanelServer(options);
            panel.Start();
            return panel;
        }

        private static string Text(Device device, string id)
        {
            // View properties are read through RunOnUi so they are read on the UI thread.
            return device.RunOnUi(() => ((TextView)device.Find(id)).Text);
        }

        private static ViewStates Visibility(Device device, string id)
        {
            return device.RunOnUi(() => device.Find(id).Visibility);
        }

        /// <summary>
        /// Waits until the panel has sent two more frames, so that any touch queued before has
        /// reached it (the app sends queued requests before asking for the next frame).
        /// </summary>
        private static void AwaitFrames(Device device, PanelServer panel)
        {
            // The count is taken before waiting, so frames already logged do not count toward the
            // two.
            int updates = TestSetup.Logged(panel, "update ");
            Assert.True(device.WaitUntil(() => TestSetup.Logged(panel, "update ") >= updates + 2, 5000));
        }

        private static int Logged(Device device, string line)
        {
            // Counts exact matches only, holding the log's lock while reading it.
            lock (device.DeviceLog)
                return device.DeviceLog.Count(l => l == line);
        }

        /// <summary>
        /// Fingers rest, and a hand pauses between gestures, longer than the remote view's 100 ms
        /// touch delay, as a person's do.
        /// </summary>
        private static void Hold(Device device)
        {
            // 250 ms leaves the 100 ms touch delay well behind before the next step.
            device.Wait(250);
        }

        /// <summary>
        /// Where the image lies in the view, through its matrix: left, top and scale.
        /// </summary>
        private static float[] Placement(Device device)
        {
            return device.RunOnUi(() =>
            {
                // The points (0,0) and (1,0) go through the matrix: the first gives the image's
                // left and top, and the x distance between them gives the scale, e.g. translate
                // (-128, -80) at scale 4.8 maps them to (-128, -80) and (-123.2, -80). Only the x
                // scale is measured.
                var points = new float[] { 0, 0, 1, 0 };
                ((ImageView)device.Find(Image)).ImageMatrix.MapPoints(points, points);
                return new[] { points[0], points[1], points[2] - points[0] };
            });
        }

        private static void AssertPlacement(Device device, float left, float top, float scale)
        {
            float[] p = Placement(device);
            // Each value is compared to 2 decimal places.
            Assert.Equal(left, p[0], 2);
            Assert.Equal(top, p[1], 2);
            Assert.Equal(scale, p[2], 2);
        }

        /// <summary>
        /// Whether the picture that the remote view shows (saved as a PNG) is the panel's screen,
        /// pixel for pixel in the panel's wire format.
        /// </summary>
        private static bool ShowsPanel(Device device, PanelServer panel)
        {
            // The shown picture goes through a PNG file and is decoded back to 3 bytes per pixel,
            // so it is compared as the app drew it.
            string file = Path.Combine(TestSetup.DataDir, "shown.png");
            device.Save(Image, file);
            byte[] shown = ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlue).Data;
            byte[] screen = panel.Screen();
            int bpp = panel.BytesPerPixel;
            // No screen yet, or a different pixel count (integer division of each array by its
            // bytes per pixel), means no match.
            if (screen == null || shown.Length / 3 != screen.Length / bpp)
                return false;
            for (int i = 0; i < shown.Length / 3; i++)
            {
                int r = shown[3 * i], g = shown[3 * i + 1], b = shown[3 * i + 2];
                // One byte per pixel is gray, so all three channels must equal it. Two bytes pack
                // RGB 5-6-5 little-endian: white 255,255,255 gives 31<<11 | 63<<5 | 31 = 0xFFFF
                // against bytes FF FF. Any other width is compared as three RGB bytes.
                bool same = bpp == 1 ? r == screen[i] && g == r && b == r
                    : bpp == 2 ? ((r >> 3) << 11 | (g >> 2) << 5 | b >> 3) == (screen[2 * i] | screen[2 * i + 1] << 8)
                    : r == screen[3 * i] && g == screen[3 * i + 1] && b == screen[3 * i + 2];
                // The first differing pixel ends the check; callers poll it with WaitUntil until
                // frames match.
                if (!same)
                    return false;
            }
            return true;
        }

        [Theory]
        [InlineData("gray")]
        [InlineData("rgb565")]
        [InlineData("rgb888")]
        [InlineData("jpeg")]
        public void ShowsThePanelsScreenInEachColourModeAndFollowsItsChanges(string mode)
        {
            // One run per colour mode the panel serves.
            PanelServer panel = StartPanel(mode);
            try
            {
                Device device = Connect(panel);
                // Once the first frame is shown, the progress layout must be gone.
                Assert.Equal(ViewStates.Gone, Visibility(device, "linearLayout_progress"));
                Assert.True(device.WaitUntil(() => ShowsPanel(device, panel), 5000));

                // Every RGB byte is inverted so the panel's screen changes; matching again proves
                // the view takes new frames, not just the first.
                panel.SetScreen(panel.ScreenRgb().Select(b => (byte)(255 - b)).ToArray());
                Assert.True(device.WaitUntil(() => ShowsPanel(device, panel), 5000));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheDiagnosisTableShowsResolutionColourModeAndFrameStatisticsOnlyWhenOn(bool on)
        {
            // RGB 5-6-5 gives a known colour-mode label to check.
            PanelServer panel = StartPanel("rgb565");
            try
            {
                Device device = Connect(panel, p => p.ShowDiagnosis = on);
                // The table's visibility follows the preference in both directions.
                Assert.Equal(on ? ViewStates.Visible : ViewStates.Gone, Visibility(device, "tableLayout_diag"));
                if (on)
                {
                    Assert.Equal("320x200", Text(device, "textView_Resolution"));
                    Assert.Equal("16-bit: RGB (5-6-5)", Text(device, "textView_ColorMode"));
                    // "frames / decode ms / protocol ms" of the last second
                    Assert.True(device.WaitUntil(() => Regex.IsMatch(Text(device, "textView_FrameRate"), @"^[1-9]\d* / \d+ / \d+$"), 5000));
                }
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void ATapReachesThePanelAtItsCoordinatesWithBeepAndFadingFeedback()
        {
            // A 400x200 panel is fitted at scale 3.2, 80 px below the display's top.
            PanelServer panel = StartPanel("gray", 400, 200);
            try
            {
                Device device = Connect(panel, p => p.BeepWhenTouch = true);
                // a finger on the image goes on to the frame's handler
                device.Touch(Image, "down", 640, 400);
                // A finger down draws a radius-20 circle at full alpha 255 under it.
                Assert.True(device.WaitUntil(() => device.Drawn(Image).Contains("DrawCircle 640 400 20 255"), 5000));
                device.Touch(Image, "up", 640, 400);
                // After lifting, the circle is drawn with alpha between 1 and 249, showing it
                // fades out.
                Assert.True(device.WaitUntil(() => device.Drawn(Image).Any(c => Regex.IsMatch(c, @"^DrawCircle 640 400 20 ([1-9]|[1-9]\d|1\d\d|2[0-4]\d)$")), 5000));
                // The fade ends with no circle drawn at all.
                Assert.True(device.WaitUntil(() => !device.Drawn(Image).Any(c => c.StartsWith("DrawCircle")), 5000));
                Assert.True(device.WaitUntil(() => TestSetup.Lines(panel, "touch ").Length == 2, 5000));
                // Down and up reach the panel in order at panel coordinates.
                Assert.Equal(new[] { "touch down 200 100", "touch up 200 100" }, TestSetup.Lines(panel, "touch "));
                Assert.Equal(1, Logged(device, "beep"));
                // The beep sound is played once and released once.
                Assert.True(device.WaitUntil(() => Logged(device, "beep released") == 1, 5000));
                // the panel marks the touched point; its next frame shows the mark
                Assert.True(device.WaitUntil(() => ShowsPanel(device, panel), 5000));

                // above the panel's screen: no touch down, no beep
                device.Touch(Screen, "down", 640, 20);
                device.Touch(Screen, "up", 640, 20);
                // Pausing and then waiting for two frames gives any queued touch time to arrive
                // before the count is checked.
                Hold(device);
                AwaitFrames(device, panel);
                Assert.Equal(2, TestSetup.Lines(panel, "touch ").Length);
                Assert.Equal(1, Logged(device, "beep"));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void InViewOnlyModeATapSendsNothingAndSaysSo()
        {
            PanelServer panel = StartPanel();
            try
            {
                // In view-only mode the warning is not shown on connect.
                Device device = Connect(panel, p => p.ViewOnlyEnabled = true);
                device.Touch(Screen, "down", 640, 400);
                device.Touch(Screen, "up", 640, 400);
                // One toast for the down and one for the up.
                Assert.True(device.WaitUntil(() => { lock (device.Toasts) return device.Toasts.Count == 2; }, 5000));
                Assert.All(device.Toasts, t => Assert.Equal("View-only mode is on: touches are not sent to the panel.", t));
                // Two frames pass so a touch that was wrongly sent would have reached the log.
                AwaitFrames(device, panel);
                Assert.Empty(TestSetup.Lines(panel, "touch "));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void TwoFingersZoomAboutTheirMiddleOneFingerPansAndTapsFollowTheImage()
        {
            PanelServer panel = StartPanel();
            try
            {
                Device device = Connect(panel);
                // The fresh view sits at the fit.
                AssertPlacement(device, 0, 0, 4);

                // fingers 200 px apart spread to 400 px about (640, 400): twice the fit
                device.Touch(Screen, "down", 540, 400);
                device.Touch(Screen, "down2", 540, 400, 740, 400);
                device.Touch(Screen, "move", 440, 400, 840, 400);
                Hold(device);
                device.Touch(Screen, "up2", 440, 400, 840, 400);
                // the finger left down pans on from where it is: there and back leaves the image
                device.Touch(Screen, "move", 460, 400);
                device.Touch(Screen, "move", 440, 400);
                Hold(device);
                device.Touch(Screen, "up", 440, 400);
                AssertPlacement(device, -640, -400, 8);

                // A one-finger drag of (−100, −50) moves −640, −400 to −740, −450 at scale 8.
                device.Touch(Screen, "down", 600, 400);
                device.Touch(Screen, "move", 500, 350);
                Hold(device);
                device.Touch(Screen, "up", 500, 350);
                Hold(device);
                AssertPlacement(device, -740, -450, 8);

                // view (640, 400) now shows panel point ((640 + 740) / 8, (400 + 450) / 8)
                device.Touch(Screen, "down", 640, 400);
                device.Touch(Screen, "up", 640, 400);
                Assert.True(device.WaitUntil(() => TestSetup.Lines(panel, "touch ").Length == 2, 5000));
                // Exactly two touch lines here also show the earlier zoom and pan sent no touches.
                Assert.Equal(new[] { "touch down 172 106", "touch up 172 106" }, TestSetup.Lines(panel, "touch "));

                // pinching to a quarter of the distance stops at the fit
                device.Touch(Screen, "down", 240, 400);
                device.Touch(Screen, "down2", 240, 400, 1040, 400);
                device.Touch(Screen, "move", 540, 400, 740, 400);
                Hold(device);
                device.Touch(Screen, "up2", 540, 400, 740, 400);
                device.Touch(Screen, "up", 540, 400);
                AssertPlacement(device, 0, 0, 4);
                // The pinch adds no touch lines.
                Assert.Equal(2, TestSetup.Lines(panel, "touch ").Length);
            }
            finally
            {
                panel.Stop();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KeepAwakeHoldsTheScreenWhileTheRemoteViewIsInFront(bool on)
        {
            PanelServer panel = StartPanel();
            try
            {
                // The Device logs one "screen kept awake" on entering the remote view only when
                // the preference is on.
                Device device = Connect(panel, p => p.WakeLock = on);
                Assert.Equal(on ? 1 : 0, Logged(device, "screen kept awake"));
                device.Back();
                Assert.True(device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 5000));
                // Leaving by Back logs one release, again only when on.
                Assert.Equal(on ? 1 : 0, Logged(device, "screen released"));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void ALostPanelIsRetriedCountingUpAndOnReturnItsLoginIsAskedInTheRemoteView()
        {
            PanelServer panel = StartPanel();
            PanelServer back = null;
            try
            {
                Device device = Connect(panel);
                panel.Stop();
                // After the panel stops, the message counts retries out of 20 with the progress
                // layout shown.
                Assert.True(device.WaitUntil(() => Text(device, "textView_message") == "Connecting 2/20"
                    && Visibility(device, "linearLayout_progress") == ViewStates.Visible, 10000));
                // Seeing 3/20 proves the count goes up per retry.
                Assert.True(device.WaitUntil(() => Text(device, "textView_message") == "Connecting 3/20", 10000));

                // The returning panel asks for login u / p, so the app must prompt before it gets
                // frames.
                back = Restart(panel.Options.Port, new PanelOptions { Width = 320, Height = 200, User = "u", Password = "p" });
                Assert.True(device.WaitUntil(() => TestSetup.Shows(device, "dialog AlertDialog \"Log in\" [ic_dialog_info]"), 15000));
                device.Type("email_valid_username", "u");
                device.Type("email_valid_password", "p");
                device.Button("OK");
                // Progress closes once the login is accepted.
                Assert.True(device.WaitUntil(() => Visibility(device, "linearLayout_progress") == ViewStates.Gone, 10000));
                Assert.True(device.WaitUntil(() => ShowsPanel(device, back), 5000));
                // The panel's log is read under its own lock.
                lock (back.Log)
                    Assert.Contains("login user=u ok", back.Log);
            }
            finally
            {
                // The first panel is stopped here too, since the test may end before the Stop in
                // the try block.
                panel.Stop();
                // back is null when the test fails before Restart.
                back?.Stop();
            }
        }

        [Fact]
        public void WhenThePanelRefusesOnReturnTheFailureDialogsOkClosesTheRemoteView()
        {
            PanelServer panel = StartPanel();
            PanelServer back = null;
            try
            {
                Device device = Connect(panel);
                panel.Stop();
                Assert.True(device.WaitUntil(() => Text(device, "textView_message") == "Connecting 2/20", 10000));

                // "disabled by the user" ends the retries at once, as the last retry does
                back = Restart(panel.Options.Port, new PanelOptions { Refuse = "disabled" });
                Assert.True(device.WaitUntil(() => TestSetup.Shows(device, "dialog AlertDialog \"Connection failed\" [ic_dialog_alert]"), 15000));
                // The failure dialog carries the panel's refusal as text.
                Assert.True(TestSetup.Shows(device, "message \"Remote access has been turned off on the panel.\""));
                device.Button("OK");
                // Pressing OK on the failure dialog returns to discovery.
                Assert.True(device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 5000));
            }
            finally
            {
                panel.Stop();
                back?.Stop();
            }
        }

        [Fact]
        public void LeavingWhileARetryWaitsDropsTheRetry()
        {
            PanelServer panel = StartPanel();
            try
            {
                Device device = Connect(panel);
                panel.Stop();
                Assert.True(device.WaitUntil(() => Text(device, "textView_message") == "Connecting 2/20", 10000));
                // Back is pressed while a retry is waiting.
                device.Back();
                Assert.True(device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 5000));
                // Two seconds give the dropped retry time to fire if it were still pending; any
                // "crash:" line would show it ran after the screen closed.
                device.Wait(2000);
                lock (device.DeviceLog)
                    Assert.DoesNotContain(device.DeviceLog, l => l.StartsWith("crash:"));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void TheProgressDialogsCancelClosesTheRemoteView()
        {
            // A panel that answers initialise and configure but sends no frame keeps the remote
            // view's progress dialog up (until the 5 s read timeout).
            var silent = new TcpListener(IPAddress.Loopback, 0);
            Task<TcpClient> answered = TestSetup.RawPanel(silent, 320, 200, 1);
            try
            {
                // ConnectRemoteView is used directly because no frame ever arrives, so
                // ViewingRemote would never succeed.
                Device device = TestSetup.ConnectRemoteView(((IPEndPoint)silent.LocalEndpoint).Port);
                Assert.True(device.WaitUntil(() => device.TopDialog is ProgressDialog, 5000));
                device.Button("Cancel");
                Assert.True(device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 5000));
            }
            finally
            {
                // The listener stops whether or not the app connected.
                silent.Stop();
                // The client is only closed when the accept finished; reading Result on a faulted
                // task would throw.
                if (answered.IsCompletedSuccessfully)
                    answered.Result.Close();
            }
        }

        [Fact]
        public void ZoomButtonsStepByTheirFactorAndTheJoystickPansWhileZoomed()
        {
            PanelServer panel = StartPanel();
            try
            {
                // With the zoom-controller preference on, the buttons and joystick appear.
                Device device = Connect(panel, p => p.ZoomController = true);
                // At the fit, zooming out is disabled and the joystick is hidden.
                Assert.True(TestSetup.Shows(device, "ZoomControls " + Zoom + " zoom-out-disabled"));
                Assert.True(TestSetup.Shows(device, "JoystickView joystickView gone"));

                // One zoom in: 4 × 1.2 = 4.8 about the centre gives left 640 − 640 × 1.2 = −128,
                // top 400 − 400 × 1.2 = −80.
                device.Tap(Zoom, 0);
                AssertPlacement(device, -128, -80, 4.8f);
                Assert.True(TestSetup.Shows(device, "ZoomControls " + Zoom));
                Assert.True(TestSetup.Shows(device, "JoystickView joystickView"));
                for (int i = 0; i < 7; i++)
                    device.Tap(Zoom, 0);
                // 1.2 to the 8th is over 4, the limit; the panel's centre stays in the middle
                AssertPlacement(device, 640 - 160 * 16, 400 - 100 * 16, 16);
                Assert.True(TestSetup.Shows(device, "ZoomControls " + Zoom + " zoom-in-disabled"));
                // One zoom out divides 16 by 1.2 (≈ 13.33), still centred.
                device.Tap(Zoom, 1);
                AssertPlacement(device, 640 - 160 * 16 / 1.2f, 400 - 100 * 16 / 1.2f, 16 / 1.2f);
                Assert.True(TestSetup.Shows(device, "ZoomControls " + Zoom));

                // the joystick (centred at 400, 400 in its 800 px square) pushed fully right pans
                // the image right, 100 px every 100 ms
                float left = Placement(device)[0];
                device.Touch("joystickView", "down", 400, 400);
                device.Touch("joystickView", "move", 600, 400);
                // At 100 px per 100 ms, a gain of 200 px needs at least two steps.
                Assert.True(device.WaitUntil(() => Placement(device)[0] >= left + 200, 5000));
                device.Touch("joystickView", "up", 600, 400);
                // A purely sideways push leaves the top unchanged.
                Assert.Equal(400 - 100 * 16 / 1.2f, Placement(device)[1], 2);

                // 13.33 / 1.2⁷ ≈ 3.72 would fall below the fit, so the scale stops at 4 and the
                // joystick's pan is undone at 0, 0.
                for (int i = 0; i < 7; i++)
                    device.Tap(Zoom, 1);
                AssertPlacement(device, 0, 0, 4);
                Assert.True(TestSetup.Shows(device, "ZoomControls " + Zoom + " zoom-out-disabled"));
                Assert.True(TestSetup.Shows(device, "JoystickView joystickView gone"));
            }
            finally
            {
                panel.Stop();
            }
        }
    }
}
