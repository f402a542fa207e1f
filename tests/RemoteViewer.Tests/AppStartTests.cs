/*
 * Launches the app through TestSetup and drives it with a Device object. The tests check that the
 * splash screen hands over to the discovery screen, that width and height come back swapped, that
 * the privacy notice returns until it is accepted, and what the discovery screen first shows. Each
 * test starts its own app run, and Dispose stops it afterwards.
 */
using System;
using System.Diagnostics;
using Android.Host;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>
    /// The app's start on the stand-in device: splash screen, privacy notice, discovery screen.
    /// </summary>
    public class AppStartTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so every test ends
        /// with the app stopped.
        /// </summary>
        public void Dispose()
        {
            TestSetup.StopApp();
        }

        [Fact]
        public void SplashOpensDiscoveryAfterThreeSecondsAndLeavesNoHistory()
        {
            // A fresh start means the notice has not been accepted yet, which the Accept tap below
            // relies on.
            Device device = TestSetup.StartApp(fresh: true);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.IsType<SplashActivity>(device.TopActivity);

            Assert.True(device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 6000));
            // The range gives the three-second splash delay slack on both sides, and its upper
            // bound matches the wait above.
            Assert.InRange(watch.ElapsedMilliseconds, 2500, 6000);
            // Accepting clears the dialog so that Back acts on the discovery screen; the app
            // ending then shows that the splash screen was not kept underneath.
            device.Button("Accept");
            device.Back();
            Assert.True(device.Ended);
        }

        [Theory]
        [InlineData(800, 480, 480, 800)]
        [InlineData(800, 1280, 1280, 800)]
        public void TouchOpensDiscoveryAtOnceInTheScreensOrientation(int width, int height, int turnedWidth, int turnedHeight)
        {
            // Both sizes come back swapped: 800x480 gives 480x800, and 800x1280 gives 1280x800.
            Device device = TestSetup.StartApp(false, width, height);
            Assert.Equal(turnedWidth, device.DisplayWidth);
            Assert.Equal(turnedHeight, device.DisplayHeight);

            // A touch down at (1,1) skips the splash delay, and the 1 s limit is well under the
            // three seconds the splash would otherwise take.
            device.Touch("-", "down", 1, 1);
            Assert.True(device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 1000));
        }

        [Fact]
        public void PrivacyNoticeShowsOnEachStartUntilAccepted()
        {
            Device device = TestSetup.StartApp(fresh: true);
            device.Touch("-", "down", 1, 1);
            Assert.True(device.WaitUntil(() => TestSetup.Shows(device, "Button WarningOkButton \"Accept\""), 1000));
            // Back dismisses the notice without accepting it, so the next start must show it
            // again.
            device.Back();
            Assert.Null(device.TopDialog);

            device = TestSetup.StartApp();
            device.Touch("-", "down", 1, 1);
            Assert.True(device.WaitUntil(() => TestSetup.Shows(device, "Button WarningOkButton \"Accept\""), 1000));
            device.Button("Accept");
            Assert.Null(device.TopDialog);

            // After one Accept, the third start goes straight to discovery with no dialog.
            device = TestSetup.StartApp();
            device.Touch("-", "down", 1, 1);
            Assert.True(device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 1000));
            Assert.Null(device.TopDialog);
        }

        [Fact]
        public void DiscoveryScreenShowsActionBarBothGridsAndOpensSettings()
        {
            Device device = TestSetup.StartDiscovery(fresh: true);
            // Position 0 of each grid is an action cell, which is why both Add entry and Scan
            // carry the title_1 id; the empty-list texts show because neither grid holds a panel
            // yet.
            foreach (string line in new[] {
                "TextView actionbar_title \"WB Remote\"",
                "ImageView actionbar_item [settings_icon]",
                "TextView listview_discovery_list_title_1 \"Add entry\"",
                "TextView favorite_empty_list_text \"No favorites yet. Tap Add entry to add a panel.\"",
                "TextView listview_discovery_list_title_1 \"Scan\"",
                "TextView nearby_empty_list_text \"Searching for panels nearby...\"" })
                Assert.True(TestSetup.Shows(device, line), line);

            // The dump begins with the topmost dialog, so StartsWith checks that Settings is on
            // top.
            device.Tap("actionbar_item");
            Assert.StartsWith("dialog AlertDialog \"Settings\"", device.Show());
        }
    }
}
