/*
 * Runs the discovery screen end to end. Each test starts the app through TestSetup, often with a
 * PanelServer on loopback, acts through taps, long presses, typing and dialog buttons, and then
 * reads back toasts, grid adapters and the dumped view tree. Position 0 of each grid is its action
 * cell (Add entry or Scan), so panels start at position 1 and a count of 2 means one panel. Panel
 * servers are stopped in finally blocks so a failed assertion does not leave a port taken. A few
 * checks use reflection to reach private members the UI does not expose.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Android.Graphics;
using Android.Host;
using Android.Widget;
using HMI;
using HMI.Utils;
using Panel;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>
    /// The discovery screen's jobs, driven as a user would on the stand-in device, against the
    /// panel stand-in.
    /// </summary>
    public class DiscoveryScreenTests : IDisposable
    {
        /// <summary>
        /// Every finished scan shows this toast, and scans are detected by counting it.
        /// </summary>
        private const string ScanComplete = "Scan complete.";

        public void Dispose()
        {
            TestSetup.StopApp();
        }

        /// <summary>
        /// The list is counted while holding its lock; counting instead of checking for presence
        /// lets a test wait for a second toast with the same text.
        /// </summary>
        private static int Toasted(Device device, string text)
        {
            lock (device.Toasts)
                return device.Toasts.Count(t => t == text);
        }

        /// <summary>
        /// The adapter is read on the UI thread, and the count includes the action cell at position
        /// 0.
        /// </summary>
        private static int Count(Device device, string grid)
        {
            return device.RunOnUi(() => ((GridView)device.Find(grid)).Adapter.Count);
        }

        /// <summary>
        /// The thumbnail view of a grid cell, as the grid's adapter makes it.
        /// </summary>
        private static ImageView Thumbnail(Device device, string grid, int position)
        {
            // GetView is passed null so it builds a new cell instead of reusing an old view.
            return device.RunOnUi(() =>
            {
                var view = (GridView)device.Find(grid);
                return view.Adapter.GetView(position, null, view).FindViewById<ImageView>(Resource.Id.listview_discovery_list_thumbnail);
            });
        }

        /// <summary>
        /// Taps the scan cell and waits for the scan's end.
        /// </summary>
        private static void Scan(Device device)
        {
            // The count is taken before the tap so an earlier scan's toast cannot satisfy the
            // wait.
            int done = Toasted(device, ScanComplete);
            device.Tap("gridView_nearby", 0);
            Assert.True(device.WaitUntil(() => Toasted(device, ScanComplete) > done, 10000));
        }

        /// <summary>
        /// Scans until the check holds, three scans at most. A thumbnail check that fails waits
        /// 30 s for its retry, while a new scan checks again at once.
        /// </summary>
        private static void ScanUntil(Device device, Func<bool> check)
        {
            Scan(device);
            // Trace: scan 1, then wait up to 5 s; if the check still fails, scan 2 and wait again;
            // after scan 3 the loop stops and the final assertion decides. That makes at most
            // three scans and about 15 s of waiting.
            for (int scans = 1; !device.WaitUntil(check, 5000) && scans < 3; scans++)
                Scan(device);
            Assert.True(check());
        }

        private static void EditFavourite(Device device, string field, string text)
        {
            // Position 1 is the first favourite, and menu item 1 is Edit.
            device.LongPress("gridView_favorite", 1);
            device.Item(1);
            device.Type(field, text);
            device.Button("OK");
        }

        /// <summary>
        /// Taps the first favourite and answers the login dialog (Cancel for a null password).
        /// </summary>
        private static void LogIn(Device device, string password)
        {
            // AcceptWarning deals with the connection warning before the login dialog can appear.
            device.Tap("gridView_favorite", 1);
            TestSetup.AcceptWarning(device);
            Assert.True(device.WaitUntil(() => device.Show().StartsWith("dialog AlertDialog \"Login\""), 10000));
            if (password == null)
            {
                device.Button("Cancel");
                return;
            }
            // The user name is fixed to op, the user the login test's panel is started with.
            device.Type("username", "op");
            device.Type("password", password);
            device.Button("OK");
        }

        /// <summary>
        /// A small screen for panels whose remote view opens: leaving the remote view while it
        /// converts a frame fails in RemoteViewActivity, and a small frame keeps that moment short.
        /// </summary>
        private static PanelOptions Small(PanelOptions options)
        {
            options.Width = 80;
            options.Height = 48;
            return options;
        }

        private static bool Opened<T>(Device device)
        {
            // Ten seconds allow for leaving the remote view and the discovery screen coming back.
            return device.WaitUntil(() => device.TopActivity is T, 10000);
        }

        [Fact]
        public void NearbyScanListsTheAnsweringPanelAndTheScanCellScansOnceAtATime()
        {
            PanelServer panel = TestSetup.StartPanel(new PanelOptions { Name = "Line 7" });
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                // A fresh discovery screen starts a scan by itself, so the progress bar is showing
                // before any tap.
                Assert.True(TestSetup.Shows(device, "ProgressBar actionbar_progress"));
                Assert.True(device.WaitUntil(() => Toasted(device, ScanComplete) == 1, 10000));
                string screen = device.Show();
                Assert.True(TestSetup.Shows(device, "ProgressBar actionbar_progress gone"));
                Assert.Contains("TextView listview_discovery_list_title_1 \"Line 7\"", screen);
                // title_2 shows the panel's address followed by its TCP port in brackets.
                Assert.Matches("title_2 \"[0-9.]+ \\(" + panel.Options.Port + "\\)\"", screen);
                // Nearby cells show the placeholder drawable rather than a fetched thumbnail.
                Assert.Equal(Resource.Drawable.mobile_thumbnail, Thumbnail(device, "gridView_nearby", 1).ImageResource);

                // A second tap while the scan runs leaves that scan and its list alone.
                device.Tap("gridView_nearby", 0);
                Assert.True(device.WaitUntil(() => Count(device, "gridView_nearby") == 2, 5000));
                device.Tap("gridView_nearby", 0);
                // Right after the extra tap the grid still holds the Scan cell and exactly one
                // panel, neither cleared nor duplicated.
                Assert.Equal(2, Count(device, "gridView_nearby"));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Theory]
        [InlineData(DiscoveryState.NETWORK_FAILURE, "Scan failed because of a network error.")]
        [InlineData(DiscoveryState.NETWORK_UNAVAILABLE, "Scan stopped because the network was lost.")]
        public void ScanEndingInANetworkFaultSaysSo(DiscoveryState state, string toast)
        {
            Device device = TestSetup.StartDiscovery(fresh: true);
            // This calls the private OnDiscoveryComplete declared on DiscoveryManager, on the
            // AirDiscoveryManager instance, as if a scan had ended in that state; no real network
            // fault is needed.
            typeof(DiscoveryManager).GetMethod("OnDiscoveryComplete", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(AirDiscoveryManager.Instance, new object[] { state });

            Assert.True(device.WaitUntil(() => Toasted(device, toast) == 1, 1000));
            // A fault hides the progress bar just as a normal end of scan does.
            Assert.True(TestSetup.Shows(device, "ProgressBar actionbar_progress gone"));
        }

        [Fact]
        public void AddDialogStartsEmptyAndAddsAFavouriteThatLasts()
        {
            Device device = TestSetup.StartDiscovery(fresh: true);
            device.Tap("gridView_favorite", 0);
            // A new entry starts with empty fields and port 6002.
            foreach (string line in new[] { "EditText edit_decription \"\"", "EditText edit_address \"\"", "EditText edit_port \"6002\"" })
                Assert.True(TestSetup.Shows(device, line), line);
            device.Type("edit_decription", "Line 1");
            device.Type("edit_address", "127.0.0.1");
            device.Button("OK");
            // The saved entry shows as its address and port, and the empty-list text is hidden
            // once a favourite exists.
            Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_2 \"127.0.0.1 (6002)\""));
            Assert.True(TestSetup.Shows(device, "TextView favorite_empty_list_text \"No favorites yet. Tap Add entry to add a panel.\" gone"));

            // Starting again without fresh keeps stored data, so the favourite must have been
            // saved.
            device = TestSetup.StartDiscovery();
            Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_1 \"Line 1\""));
        }

        [Theory]
        [InlineData("", "6002", "The address is not valid.")]
        [InlineData("127.0.0.2", "70000", "The port number is not valid.")]
        [InlineData("127.0.0.1", "6002", "This panel is already in your favorites.")]
        public void AddDialogRefusesABadEntryWithItsToast(string address, string port, string toast)
        {
            Device device = TestSetup.StartDiscovery(fresh: true);
            TestSetup.AddFavourite(device, "Line 1", "127.0.0.1", "6002");

            TestSetup.AddFavourite(device, "Line 2", address, port);
            Assert.Equal(1, Toasted(device, toast));
            Assert.Equal(2, Count(device, "gridView_favorite"));
        }

        [Fact]
        public void LongPressOnAFavouriteConnectsEditsAndRemoves()
        {
            PanelServer panel = TestSetup.StartPanel(Small(new PanelOptions()));
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                string port = panel.Options.Port.ToString();
                TestSetup.AddFavourite(device, "Line 1", "127.0.0.1", port);
                device.LongPress("gridView_favorite", 1);
                // The lines of the dump are trimmed and filtered to the menu items, which must be
                // exactly these three in this order.
                Assert.Equal(new[] { "item 0 \"Connect\"", "item 1 \"Edit\"", "item 2 \"Remove\"" },
                    device.Show().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("item ")));
                device.Item(0);
                TestSetup.AcceptWarning(device);
                Assert.True(TestSetup.ViewingRemote(device));
                device.Back();
                Assert.True(Opened<DiscoveryActivity>(device));
                // paused and resumed, the screen still listens for thumbnails once
                var thumbnailHandlers = (Delegate)typeof(ThumbnailManager).GetField("mThumbnailUpdated", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ThumbnailManager.Instance);
                Assert.Single(thumbnailHandlers.GetInvocationList());

                device.LongPress("gridView_favorite", 1);
                device.Item(1);
                foreach (string line in new[] { "EditText edit_decription \"Line 1\"", "EditText edit_address \"127.0.0.1\"", "EditText edit_port \"" + port + "\"" })
                    Assert.True(TestSetup.Shows(device, line), line);
                // Back closes the edit dialog without saving, before each bad value is tried.
                device.Back();
                // A non-numeric port and an address with a space and ! are each refused with their
                // toast; title_2 below shows the old address and port kept.
                EditFavourite(device, "edit_port", "abc");
                Assert.Equal(1, Toasted(device, "The port number is not valid."));
                EditFavourite(device, "edit_address", "bad host!");
                Assert.Equal(1, Toasted(device, "The address is not valid."));
                // Only the description changes, so title_1 updates while title_2 keeps the address
                // and port.
                EditFavourite(device, "edit_decription", "Line 2");
                Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_1 \"Line 2\""));
                Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_2 \"127.0.0.1 (" + port + ")\""));

                device.LongPress("gridView_favorite", 1);
                // Item 2 removes the favourite and leaves only the Add entry cell; the restart
                // shows the removal was saved.
                device.Item(2);
                Assert.Equal(1, Count(device, "gridView_favorite"));
                device = TestSetup.StartDiscovery();
                Assert.Equal(1, Count(device, "gridView_favorite"));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void LongPressOnANearbyPanelConnectsAndAddsItToTheFavourites()
        {
            PanelServer panel = TestSetup.StartPanel(Small(new PanelOptions { Name = "Line 9" }));
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                // Scanning starts with the screen, and two cells mean the panel was found.
                Assert.True(device.WaitUntil(() => Count(device, "gridView_nearby") == 2, 5000));
                device.LongPress("gridView_nearby", 1);
                device.Item(0);
                TestSetup.AcceptWarning(device);
                Assert.True(TestSetup.ViewingRemote(device));
                device.Back();
                Assert.True(Opened<DiscoveryActivity>(device));

                // Item 1 takes the panel out of the nearby grid, which keeps only the Scan cell,
                // and shows it under its name among the favourites.
                device.LongPress("gridView_nearby", 1);
                device.Item(1);
                Assert.Equal(1, Count(device, "gridView_nearby"));
                Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_1 \"Line 9\""));
                device = TestSetup.StartDiscovery();
                Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_1 \"Line 9\""));
                // After the restart the favourites grid holds Add entry and the added panel.
                Assert.Equal(2, Count(device, "gridView_favorite"));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void OlderJsonFavouritesShowWhenNoneAreStored()
        {
            // The app is stopped and its data reset so no favourites are stored; then the older
            // JSON list is written for the app to read at start.
            TestSetup.StopApp();
            TestSetup.ResetApp();
            string json = "[{\"name\":\"Old line\",\"address\":\"127.0.0.3\",\"port\":6010}]";
            TestSetup.WriteOlderFavourites(json);

            Device device = TestSetup.StartDiscovery();
            Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_1 \"Old line\""));
            Assert.True(TestSetup.Shows(device, "TextView listview_discovery_list_title_2 \"127.0.0.3 (6010)\""));
        }

        [Fact]
        public void FavouriteShowsItsPanelsThumbnailAndANewerOneAfterAChange()
        {
            PanelServer panel = TestSetup.StartPanel();
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                Assert.True(device.WaitUntil(() => Toasted(device, ScanComplete) == 1, 10000));
                // The address is taken from the scan result so the favourite matches the panel the
                // scan found.
                string address = device.RunOnUi(() => ((DiscoveryActivity.NearbyAdapter)((GridView)device.Find("gridView_nearby")).Adapter)[1].HostString);
                TestSetup.AddFavourite(device, "Line 3", address, panel.Options.Port.ToString());
                // Before any thumbnail arrives, the favourite shows the placeholder and has no
                // bitmap.
                Assert.Equal(Resource.Drawable.mobile_thumbnail, Thumbnail(device, "gridView_favorite", 1).ImageResource);
                Assert.Null(Thumbnail(device, "gridView_favorite", 1).ImageBitmap);

                // The scan gives the favourite its panel's HTTP port; the next scan fetches.
                Scan(device);
                ScanUntil(device, () => Thumbnail(device, "gridView_favorite", 1).ImageBitmap != null);
                Bitmap first = Thumbnail(device, "gridView_favorite", 1).ImageBitmap;
                // The fetched bitmap has the panel's full width.
                Assert.Equal(panel.Width, first.Width);

                // After the panel changes, the test waits for a bitmap other than first.
                panel.Mark(10, 10);
                ScanUntil(device, () => Thumbnail(device, "gridView_favorite", 1).ImageBitmap != first);
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void SettingsShowTheVersionAndKeepTheFiveChoices()
        {
            // Defaults on a fresh start: diagnosis is off, touch feedback is on, and the upgrade
            // row is invisible.
            Device device = TestSetup.StartDiscovery(fresh: true);
            device.Tap("actionbar_item");
            foreach (string line in new[] {
                "TextView settings_copyright \"WB Remote Version 1.0\\nThe WB Remote developers\\nAll rights reserved.\"",
                "CheckBox settings_show_diagnosis \"Show diagnosis information\"",
                "CheckBox settings_touch_visual_feedback \"Show touches on screen\" checked",
                "LinearLayout layout_upgrade invisible" })
                Assert.True(TestSetup.Shows(device, line), line);
            // Check toggles each box, so this turns diagnosis, beep, wake lock and view-only on
            // and touch feedback off.
            foreach (string box in new[] { "settings_show_diagnosis", "settings_touch_visual_feedback", "settings_beep_when_touch", "settings_wakelock", "settings_viewonly" })
                device.Check(box);
            device.Button("OK");
            // With view-only on, the action bar also shows the vobutton icon.
            Assert.True(TestSetup.Shows(device, "ImageView actionbar_item [vobutton]"));

            device = TestSetup.StartDiscovery();
            // Index 1 is used because two action bar items now carry the actionbar_item id; the
            // boxes below show the saved choices after the restart.
            device.Tap("actionbar_item", 1);
            foreach (string line in new[] {
                "CheckBox settings_show_diagnosis \"Show diagnosis information\" checked",
                "CheckBox settings_touch_visual_feedback \"Show touches on screen\"",
                "CheckBox settings_beep_when_touch \"Beep on touch\" checked",
                "CheckBox settings_wakelock \"Keep the screen on while connected\" checked",
                "CheckBox settings_viewonly \"View-only mode\" checked" })
                Assert.True(TestSetup.Shows(device, line), line);
            // Turning view-only off removes the icon again.
            device.Check("settings_viewonly");
            device.Button("OK");
            Assert.False(TestSetup.Shows(device, "ImageView actionbar_item [vobutton]"));

            device.Tap("actionbar_item");
            // The settings dialog can reopen the privacy notice.
            device.Tap("button_privacy_notice");
            Assert.True(TestSetup.Shows(device, "Button WarningOkButton \"Accept\""));
        }

        [Fact]
        public void TheFirstConnectionWaitsForTheWarningToBeAccepted()
        {
            PanelServer panel = TestSetup.StartPanel(Small(new PanelOptions()));
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                TestSetup.AddFavourite(device, "Line 8", "127.0.0.1", panel.Options.Port.ToString());
                device.Tap("gridView_favorite", 1);
                // On the first connection the warning's OK stays disabled until its checkbox is
                // ticked.
                Assert.True(TestSetup.Shows(device, "Button WarningOkButton \"OK\" disabled"));
                device.Button("Cancel");
                Assert.Null(device.TopDialog);
                // Cancel leaves no connection object behind.
                Assert.Null(RemoteViewerApplication.Instance.GeniusProtocol);

                device.Tap("gridView_favorite", 1);
                device.Check("checkbox_warning_checkbox");
                device.Button("OK");
                Assert.True(TestSetup.ViewingRemote(device));
                device.Back();
                Assert.True(Opened<DiscoveryActivity>(device));
                // accepted once, it is not asked again
                device.Tap("gridView_favorite", 1);
                Assert.True(TestSetup.ViewingRemote(device));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Theory]
        [InlineData("disabled", "Remote access is turned off on the panel.")]
        [InlineData("max", "The panel already has as many connections as it allows.")]
        [InlineData("airplus", "Another remote client is already connected to the panel.")]
        [InlineData(null, "Could not connect to the panel.")]
        public void RefusedConnectionClosesTheProgressWithItsToast(string refuse, string toast)
        {
            // With no refusal mode no panel is started, and the connection goes to a port that
            // nothing listens on.
            PanelServer panel = refuse == null ? null : TestSetup.StartPanel(new PanelOptions { Refuse = refuse });
            int port;
            if (panel != null)
                port = panel.Options.Port;
            else
            {
                // Port 0 makes the system pick a free port, and stopping the listener frees it
                // again, so connecting there is refused.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                TestSetup.AddFavourite(device, "Line 4", "127.0.0.1", port.ToString());
                device.Tap("gridView_favorite", 1);
                TestSetup.AcceptWarning(device);
                // Each refusal gives its own toast exactly once and closes the progress dialog.
                Assert.True(device.WaitUntil(() => Toasted(device, toast) == 1, 10000));
                Assert.Null(device.TopDialog);
            }
            finally
            {
                if (panel != null)
                    panel.Stop();
            }
        }

        [Fact]
        public void CancelOnTheProgressTearsTheConnectionDown()
        {
            PanelServer panel = TestSetup.StartPanel();
            TcpListener silent = null;
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                Assert.True(device.WaitUntil(() => Count(device, "gridView_nearby") == 2, 5000));
                // the listed panel's port now takes connections but answers nothing, so the
                // progress stays up (until the 5 s read timeout)
                panel.Stop();
                // A listener on the same port accepts the app's connection but never sends
                // anything.
                silent = new TcpListener(IPAddress.Any, panel.Options.Port);
                silent.Start();
                device.Tap("gridView_nearby", 1);
                TestSetup.AcceptWarning(device);
                Assert.StartsWith("dialog ProgressDialog", device.Show());
                // While the progress dialog shows, the connection object already exists for that
                // port.
                Assert.Equal(panel.Options.Port, RemoteViewerApplication.Instance.GeniusProtocol.Port);
                device.Button("Cancel");
                Assert.Null(device.TopDialog);
                // Cancel closes the dialog and drops the connection object.
                Assert.Null(RemoteViewerApplication.Instance.GeniusProtocol);
            }
            finally
            {
                panel.Stop();
                // silent is null if the test failed before creating it.
                silent?.Stop();
            }
        }

        [Theory]
        [InlineData("OK")]
        [InlineData("No")]
        public void NewerPanelVersionOffersTheUpdate(string button)
        {
            // A panel reporting version 5 makes the app show the Update available dialog after
            // connecting.
            PanelServer panel = TestSetup.StartPanel(new PanelOptions { Version = 5 });
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                TestSetup.AddFavourite(device, "Line 5", "127.0.0.1", panel.Options.Port.ToString());
                device.Tap("gridView_favorite", 1);
                TestSetup.AcceptWarning(device);
                Assert.True(device.WaitUntil(() => device.Show().StartsWith("dialog AlertDialog \"Update available\""), 10000));
                device.Button(button);
                Assert.Null(device.TopDialog);
                // The device log records the store link being opened only when OK is chosen.
                Assert.Equal(button == "OK", device.DeviceLog.Contains("open market://details?id=remoteviewer.app"));
            }
            finally
            {
                panel.Stop();
            }
        }

        [Fact]
        public void LoginDialogRefusesWrongCredentialsCancelsAndOpensTheRemoteView()
        {
            // The panel is started with user op and password secret.
            PanelServer panel = TestSetup.StartPanel(Small(new PanelOptions { User = "op", Password = "secret" }));
            try
            {
                Device device = TestSetup.StartDiscovery(fresh: true);
                TestSetup.AddFavourite(device, "Line 6", "127.0.0.1", panel.Options.Port.ToString());
                LogIn(device, "wrong");
                // A wrong password toasts once and closes the login dialog.
                Assert.True(device.WaitUntil(() => Toasted(device, "The user name or password is wrong.") == 1, 5000));
                Assert.Null(device.TopDialog);
                LogIn(device, null);
                Assert.Null(device.TopDialog);
                // The right password opens the remote view.
                LogIn(device, "secret");
                Assert.True(TestSetup.ViewingRemote(device));
            }
            finally
            {
                panel.Stop();
            }
        }
    }
}
