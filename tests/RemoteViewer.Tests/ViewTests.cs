using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Host;
using Android.Views;
using HMI.Views;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>
    /// WaterMark and JoystickView, which no screen of the app shows here: each is added to the
    /// discovery screen's window on the 1280x800 stand-in device, whose layout pass gives it the
    /// window's size and whose draw pass draws it.
    /// </summary>
    public class ViewTests : IDisposable
    {
        public void Dispose()
        {
            TestSetup.StopApp();
        }

        /// <summary>
        /// Adds the view made on the discovery activity to that activity's window.
        /// </summary>
        private static T AddToDiscoveryScreen<T>(Device device, Func<Activity, T> make) where T : View
        {
            return device.RunOnUi(() =>
            {
                Activity activity = device.TopActivity;
                T view = make(activity);
                ((ViewGroup)activity.FindViewById(Resource.Id.actionbar).Parent).AddView(view);
                return view;
            });
        }

        [Fact]
        public void AWaterMarkSizesItsTextToTheDisplayDrawsOutlineAndFillAndHoldsItsRotation()
        {
            Device device = TestSetup.StartDiscovery();
            WaterMark plain = null;
            WaterMark mark = AddToDiscoveryScreen(device, a =>
            {
                // without a stroke width it is a plain text view, drawn in the same passes
                plain = new WaterMark(a) { Text = "DRAFT" };
                ((ViewGroup)a.FindViewById(Resource.Id.actionbar).Parent).AddView(plain);
                return new WaterMark(a, 3f, true, unchecked((int)0x80ff0000), -30f) { Text = "CONFIDENTIAL" };
            });

            // 12 characters on a 1280 px display: 1280 / (12 + 7) = 67, centred by its measured width
            Assert.True(device.WaitUntil(() => device.Drawn(mark).Count > 0, 5000));
            Assert.Equal(67, device.RunOnUi(() => mark.TextSize));
            Assert.Equal(new[] { "DrawText CONFIDENTIAL 439 67 Stroke", "DrawText CONFIDENTIAL 439 67 Fill" }, device.Drawn(mark));
            Assert.True(TestSetup.Shows(device, "WaterMark \"CONFIDENTIAL\" rotated -30 about 640,400"));
            Assert.Empty(device.Drawn(plain));
            Assert.Equal(14, device.RunOnUi(() => plain.TextSize));
            Assert.True(TestSetup.Shows(device, "WaterMark \"DRAFT\""));

            // turned to portrait, 800 px wide: 800 / 19 = 42
            device.RunOnUi(() => device.TopActivity.RequestedOrientation = ScreenOrientation.Portrait);
            Assert.True(device.WaitUntil(() => device.Drawn(mark).Contains("DrawText CONFIDENTIAL 274 42 Stroke"), 5000));
            Assert.Equal(new[] { "DrawText CONFIDENTIAL 274 42 Stroke", "DrawText CONFIDENTIAL 274 42 Fill" }, device.Drawn(mark));
            Assert.True(TestSetup.Shows(device, "WaterMark \"CONFIDENTIAL\" rotated -30 about 400,640"));
        }

        /// <summary>
        /// What the joystick reports, in order: moves as "pan,tilt", then released, centred,
        /// clicked and unclicked.
        /// </summary>
        private class Reports : JoystickMovedListener, JoystickClickedListener
        {
            private readonly List<string> list = new List<string>();

            public string[] All
            {
                get { lock (list) return list.ToArray(); }
            }

            private void Add(string report)
            {
                lock (list)
                    list.Add(report);
            }

            public void OnMoved(int pan, int tilt) { Add(pan + "," + tilt); }
            void JoystickMovedListener.OnReleased() { Add("released"); }
            public void OnReturnedToCenter() { Add("centred"); }
            public void OnClicked() { Add("clicked"); }
            void JoystickClickedListener.OnReleased() { Add("unclicked"); }
        }

        private static JoystickView AddJoystick(Device device, Reports reports)
        {
            return AddToDiscoveryScreen(device, a =>
            {
                var joystick = new JoystickView(a) { Id = Resource.Id.joystickView };
                joystick.setOnJostickMovedListener(reports);
                return joystick;
            });
        }

        /// <summary>
        /// The joystick's square is 800 px (the window's height), centred at (400, 400); the handle
        /// travels 200 px and reports -10..10. A finger at (700, 100) is beyond the box's corner.
        /// </summary>
        [Theory]
        [InlineData(JoystickView.CONSTRAIN_BOX, JoystickView.COORDINATE_CARTESIAN, true, 700, 100, "10,-10")]
        [InlineData(JoystickView.CONSTRAIN_BOX, JoystickView.COORDINATE_CARTESIAN, false, 700, 100, "10,10")]
        [InlineData(JoystickView.CONSTRAIN_CIRCLE, JoystickView.COORDINATE_CARTESIAN, true, 700, 100, "7,-7")]
        [InlineData(JoystickView.CONSTRAIN_BOX, JoystickView.COORDINATE_DIFFERENTIAL, true, 500, 200, "-9,-10")]
        [InlineData(JoystickView.CONSTRAIN_BOX, JoystickView.COORDINATE_DIFFERENTIAL, false, 500, 200, "10,9")]
        public void TheJoystickReportsMovesScaledToItsRange(int constraint, int coordinates, bool yInverted, float x, float y, string reported)
        {
            Device device = TestSetup.StartDiscovery();
            var reports = new Reports();
            JoystickView joystick = AddJoystick(device, reports);
            device.RunOnUi(() =>
            {
                joystick.setMovementConstraint(constraint);
                joystick.setUserCoordinateSystem(coordinates);
                joystick.setYAxisInverted(yInverted);
            });
            device.Touch("joystickView", "down", 400, 400);
            device.Touch("joystickView", "move", x, y);
            Assert.Equal(new[] { reported }, reports.All);
        }

        [Fact]
        public void TheJoystickClicksByPressureAndOnReleaseReturnsToTheCentreInSteps()
        {
            Device device = TestSetup.StartDiscovery();
            var reports = new Reports();
            JoystickView joystick = AddJoystick(device, reports);
            device.RunOnUi(() => joystick.setOnJostickClickedListener(reports));

            device.Touch("joystickView", "down", 400, 400);
            device.Touch("joystickView", "move", 500, 400);
            device.Touch("joystickView", "move", 550, 400, pressure: 0.2f);
            Assert.Equal(new[] { "5,0", "clicked", "7,0", "unclicked" }, reports.All);
            lock (device.DeviceLog)
                Assert.Contains("haptic feedback", device.DeviceLog);

            // the handle, 150 px right, comes back 30 px a step
            device.Touch("joystickView", "up", 550, 400);
            Assert.True(device.WaitUntil(() => reports.All.Last() == "centred", 5000));
            Assert.Equal(new[] { "released", "6,0", "4,0", "3,0", "1,0", "0,0", "centred" }, reports.All.Skip(4));
        }
    }
}
