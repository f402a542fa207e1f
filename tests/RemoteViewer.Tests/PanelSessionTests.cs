/*
 * Runs discovery, thumbnail fetching and remote-view sessions through RemoteViewerApplication
 * against a PanelServer that TestSetup starts on the local machine. NewApp resets the singletons
 * and starts the app as Android would. Session connects the app's GeniusProtocol to a started
 * panel, passes the session's reports to a Listener, and always tears both down. Events and frames
 * come in while the test thread waits, so every check on them polls through WaitUntil. Shows and
 * CacheShows decide whether a received frame or a cached thumbnail matches the panel's current
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Runtime;
using HMI;
using HMI.DataHandling;
using HMI.Utils;
using Panel;
using RemoteViewer.Protocol;
using StbImageSharp;
using Xunit;

namespace RemoteViewer.Tests
{
    /// <summary>
    /// Discovery, thumbnails and the remote-view protocol through the app's managers and its
    /// GeniusProtocol session, as RemoteViewerApplication joins them, against the panel stand-in.
    /// </summary>
    public class PanelSessionTests
    {
        /// <summary>
        /// Collects what a session reports: events by name, and a copy of the latest frame.
        /// </summary>
        private class Listener : IProtocolListener
        {
            /// <summary>
            /// This lock object also guards frame and frames, so each getter reads a value that no
            /// handler is changing at that moment.
            /// </summary>
            private readonly List<string> events = new List<string>();
            private byte[] frame;
            private int frames;

            public void OnConnect() { Add("connect"); }
            public void OnError(ProtocolError error, bool willThreadTerminate) { Add(error.ToString()); }
            public void OnLoginRequired() { Add("login"); }

            public void OnFrame(byte[] frameData)
            {
                lock (events)
                {
                    // A copy is kept so that later changes to the passed array can't alter the
                    // stored frame.
                    frame = (byte[])frameData.Clone();
                    frames++;
                }
            }

            private void Add(string e) { lock (events) events.Add(e); }
            public string[] Events { get { lock (events) return events.ToArray(); } }
            public byte[] Frame { get { lock (events) return frame; } }
            public int Frames { get { lock (events) return frames; } }
        }

        /// <summary>
        /// Polls every 20 ms and returns false once timeoutMs has passed, so a missing event fails
        /// the caller's assertion instead of hanging. It is also used with a short timeout to show
        /// that something did not happen.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The app's [Application] class created and started as Android does, on fresh singletons
        /// and an empty data folder.
        /// </summary>
        private static RemoteViewerApplication NewApp()
        {
            TestSetup.ResetApp();
            // IntPtr.Zero with DoNotTransfer builds the managed object without a Java peer;
            // OnCreate is then called by hand.
            var app = new RemoteViewerApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            app.OnCreate();
            return app;
        }

        /// <summary>
        /// A 64x40 screen keeps each frame small.
        /// </summary>
        private static PanelOptions Small(string mode = "gray")
        {
            return new PanelOptions { Mode = mode, Width = 64, Height = 40 };
        }

        /// <summary>
        /// Runs a protocol session with a started panel, as the app sets one up, and tears both down.
        /// </summary>
        private static void Session(PanelOptions options, Action<PanelServer, GeniusProtocol, Listener> body)
        {
            // The panel is started first, so its port is known when the protocol is created.
            PanelServer panel = TestSetup.StartPanel(options);
            RemoteViewerApplication app = NewApp();
            try
            {
                app.CreateGeniusProtocol("127.0.0.1", panel.Options.Port);
                var listener = new Listener();
                app.StartGeniusProtocol(listener);
                body(panel, app.GeniusProtocol, listener);
            }
            finally
            {
                // This runs even when the body's assertions fail, so no session or panel port is
                // left over for the next test.
                app.DestroyGeniusProtocol();
                panel.Stop();
            }
        }

        /// <summary>
        /// Whether a frame is the panel's screen: byte for byte in the pixel modes; in jpeg mode
        /// the JPEG after its 4-byte little-endian length, as RemoteViewActivity.ConvertJPEG reads it.
        /// </summary>
        private static bool Shows(PanelServer panel, byte[] frame)
        {
            byte[] screen = panel.Screen();
            if (frame == null || screen == null)
                return false;
            // ModeCode 4 is the jpeg case. Its frame is a length followed by JPEG bytes, decoded
            // to RGB before the comparison. For example, a length of 900 takes bytes 4 to 903.
            if (panel.ModeCode == 4)
            {
                int length = ByteOrderConverter.DecodeInt(frame, ByteOrder.LittleEndian, 0);
                frame = ImageResult.FromMemory(frame.Skip(4).Take(length).ToArray(), ColorComponents.RedGreenBlue).Data;
            }
            return frame.SequenceEqual(screen);
        }

        /// <summary>
        /// Runs a scan to its end, which must be DISCOVERY_COMPLETE, and returns the listed panels.
        /// </summary>
        private static List<RemoteApplication> Scan(RemoteViewerApplication app)
        {
            // Only the first reported state is checked. The handler is removed in finally, so a
            // later scan doesn't feed this list.
            var states = new List<DiscoveryState>();
            Action<DiscoveryState> done = s => { lock (states) states.Add(s); };
            app.discoveryManager.DiscoveryComplete += done;
            try
            {
                app.discoveryManager.StartDiscovery();
                // The list is read under the same lock that the handler uses to add to it.
                Assert.True(WaitUntil(() => { lock (states) return states.Count > 0; }));
                Assert.Equal(DiscoveryState.DISCOVERY_COMPLETE, states[0]);
            }
            finally
            {
                app.discoveryManager.DiscoveryComplete -= done;
            }
            return app.discoveryManager.GetSnapshot();
        }

        /// <summary>
        /// Runs once with PanelOptions.V1 off and once with it on, and the scan result must be the
        /// same for both.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ScanListsThePanelInEitherFormAndRefreshesAMatchingFavouriteInstead(bool v1)
        {
            PanelServer panel = TestSetup.StartPanel(new PanelOptions { Name = "Line 7", V1 = v1 });
            try
            {
                RemoteViewerApplication app = NewApp();
                RemoteApplication found = Assert.Single(Scan(app));
                Assert.Equal("Line 7", found.DeviceName);
                Assert.False(IPAddress.IsLoopback(found.Address));
                Assert.Equal(panel.Options.Port, found.RemoteDisplayPort);
                Assert.Equal(panel.Options.HttpPort, found.HttpPort);
                Assert.False(new RemoteApplication().Matches(found)); // no address matches nothing

                // A favourite without a name at the panel's address and port.
                Assert.Equal(AddNewFavoriteResult.OK, app.favoriteManager.AddNewFavorite("", found.HostString, panel.Options.Port.ToString()));
                RemoteApplication favourite = Assert.Single(app.favoriteManager.GetSnapshot());
                Assert.Null(favourite.DeviceName);
                Assert.Equal(80, favourite.HttpPort);

                // Once a favourite matches the panel, the scan lists nothing. Instead the same
                // favourite object gets the panel's name and HTTP port.
                Assert.Empty(Scan(app));
                Assert.Equal("Line 7", favourite.DeviceName);
                Assert.Equal(panel.Options.HttpPort, favourite.HttpPort);
            }
            finally
            {
                panel.Stop();
            }
        }

        [Theory]
        [InlineData("gray")]
        [InlineData("rgb565")]
        [InlineData("rgb888")]
        [InlineData("jpeg")]
        public void SessionConnectsConfiguresAndDeliversThePanelsScreenInEachColourMode(string mode)
        {
            Session(Small(mode), (panel, protocol, listener) =>
            {
                // Two frames are awaited first. The events must then hold only "connect", and the
                // size and colour mode must match the panel's settings.
                Assert.True(WaitUntil(() => listener.Frames >= 2));
                Assert.Equal(new[] { "connect" }, listener.Events);
                Assert.Equal(64, protocol.ScreenWidth);
                Assert.Equal(40, protocol.ScreenHeight);
                Assert.Equal(panel.ModeCode, (int)protocol.ColorMode);
                // Polled, because the latest frame can lag behind the panel's screen.
                Assert.True(WaitUntil(() => Shows(panel, listener.Frame)));
            });
        }

        [Fact]
        public void AnUncompressedSectionIsCopiedIntoTheFrame()
        {
            byte[] pixels = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            var raw = new TcpListener(IPAddress.Loopback, 0);
            // one update: a single uncompressed (type 1) section with the whole 4x2 grey frame
            Task<TcpClient> answered = TestSetup.RawPanel(raw, 4, 2, 1, w =>
            {
                w.Write((ushort)0x0105); w.Write((ushort)1); w.Write(1u); w.Write((uint)pixels.Length); w.Write(pixels);
            });
            RemoteViewerApplication app = NewApp();
            try
            {
                app.CreateGeniusProtocol("127.0.0.1", ((IPEndPoint)raw.LocalEndpoint).Port);
                var listener = new Listener();
                app.StartGeniusProtocol(listener);
                Assert.True(WaitUntil(() => listener.Frames > 0));
                // The 8 bytes fill the 4x2 grey frame at one byte per pixel, so the frame must
                // equal them exactly.
                Assert.Equal(pixels, listener.Frame);
            }
            finally
            {
                app.DestroyGeniusProtocol();
                raw.Stop();
                // Result is read only for a task that has finished, since reading it before then
                // would block.
                if (answered.IsCompletedSuccessfully)
                    answered.Result.Close();
            }
        }

        /// <summary>
        /// The panel asks for op/secret. Exactly two events, "login" then the outcome, show that
        /// nothing connected before the login.
        /// </summary>
        [Theory]
        [InlineData("secret", "connect")]
        [InlineData("wrong", "IncorrectCredentials")]
        public void LoginIsAskedForAndTheCredentialsDecide(string password, string outcome)
        {
            PanelOptions options = Small();
            options.User = "op";
            options.Password = "secret";
            Session(options, (panel, protocol, listener) =>
            {
                Assert.True(WaitUntil(() => listener.Events.Contains("login")));
                protocol.Login("op", password);
                Assert.True(WaitUntil(() => listener.Events.Contains(outcome)));
                Assert.Equal(new[] { "login", outcome }, listener.Events);
            });
        }

        [Theory]
        [InlineData("max", 4, ProtocolError.MaximumConnectionsExceeded)]
        [InlineData("disabled", 4, ProtocolError.DisabledByUser)]
        [InlineData("airplus", 4, ProtocolError.AirPlusConnected)]
        [InlineData(null, 5, ProtocolError.NewVersionAvailable)]
        public void PanelsRefusalIsReportedAsItsError(string refuse, int version, ProtocolError error)
        {
            PanelOptions options = Small();
            options.Refuse = refuse;
            options.Version = version;
            Session(options, (panel, protocol, listener) =>
            {
                Assert.True(WaitUntil(() => listener.Events.Length > 0));
                Assert.Equal(error.ToString(), listener.Events[0]);
            });
        }

        [Fact]
        public void TouchAndKeyReachThePanelWithTheirValuesAndTheMarkShowsInTheFrames()
        {
            Session(Small(), (panel, protocol, listener) =>
            {
                Assert.True(WaitUntil(() => listener.Frames > 0));
                byte[] before = panel.Screen();
                Assert.True(protocol.OnTouchDown(12, 34));
                Assert.True(protocol.OnTouchUp(13, 35));
                // Key code 66 is sent down and then up. Waiting for "key up", the last of the
                // four, lets the panel log the whole sequence before it is checked in order.
                protocol.KeyDown(66);
                protocol.KeyUp(66);
                Assert.True(WaitUntil(() => TestSetup.Logged(panel, "key up") == 1));
                Assert.Equal(new[] { "touch down 12 34", "touch up 13 35", "key down 66", "key up 66" }, TestSetup.Lines(panel, "touch ", "key "));
                // The touch changes the panel's screen, and the frames must then catch up with it.
                Assert.NotEqual(before, panel.Screen());
                Assert.True(WaitUntil(() => Shows(panel, listener.Frame)));
            });
        }

        [Fact]
        public void ForceRefreshIsServedAndFramesGoOn()
        {
            Session(Small(), (panel, protocol, listener) =>
            {
                Assert.True(WaitUntil(() => listener.Frames > 0));
                // Every byte of the screen is inverted, so the next frames must differ from the
                // old ones.
                panel.SetScreen(panel.ScreenRgb().Select(b => (byte)(255 - b)).ToArray());
                protocol.ForceRefresh();
                Assert.True(WaitUntil(() => TestSetup.Logged(panel, "refresh") == 1));
                int frames = listener.Frames, updates = TestSetup.Logged(panel, "update ");
                // Counting from after the refresh, at least two more frames and two more updates
                // must arrive, which shows the session goes on after a forced refresh.
                Assert.True(WaitUntil(() => listener.Frames > frames + 1 && TestSetup.Logged(panel, "update ") > updates + 1));
                Assert.True(Shows(panel, listener.Frame));
                Assert.Equal(new[] { "connect" }, listener.Events);
            });
        }

        /// <summary>
        /// Whether the thumbnail's cached file, which GetThumbnail decodes, is the panel's screen.
        /// </summary>
        private static bool CacheShows(RemoteApplication favourite, PanelServer panel)
        {
            // The cached PNG is decoded to RGB and compared with ScreenRgb.
            string file = Util.GetThumbnailFolder() + favourite.UniqueKey + "/cache.png";
            return ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlue).Data.SequenceEqual(panel.ScreenRgb());
        }

        [Fact]
        public void ThumbnailIsFetchedKeptWhileUnchangedRefetchedOnChangeAndCachedAcrossRestart()
        {
            PanelServer panel = TestSetup.StartPanel(Small());
            try
            {
                RemoteViewerApplication app = NewApp();
                app.favoriteManager.AddDiscoveryToFavorites((AirApplication)Assert.Single(Scan(app)));
                List<RemoteApplication> favourites = app.favoriteManager.GetSnapshot();
                ThumbnailManager thumbs = ThumbnailManager.Instance;
                var threads = new List<int>();
                thumbs.ThumbnailUpdated += ra => { lock (threads) threads.Add(Environment.CurrentManagedThreadId); };
                Func<int> updated = () => { lock (threads) return threads.Count; };

                thumbs.AddToRefreshList(favourites);
                Assert.True(WaitUntil(() => updated() == 1));
                // ThumbnailUpdated must be raised on a thread other than the test's.
                Assert.NotEqual(Environment.CurrentManagedThreadId, threads[0]);
                Bitmap first = thumbs.GetThumbnail(favourites[0]);
                Assert.Equal(new[] { 64, 40 }, new[] { first.Width, first.Height });
                Assert.True(CacheShows(favourites[0], panel));

                // Last-Modified unchanged: asked (HEAD) again but not fetched.
                thumbs.ResetRefreshList();
                thumbs.AddToRefreshList(favourites);
                Assert.True(WaitUntil(() => TestSetup.Logged(panel, "http HEAD") == 2));
                Assert.False(WaitUntil(() => TestSetup.Logged(panel, "http GET") > 1, 500));
                Assert.Same(first, thumbs.GetThumbnail(favourites[0]));

                // Marking the panel changes the screen, which leads to a second GET, a new Bitmap
                // and a new cache file.
                panel.Mark(10, 10);
                thumbs.ResetRefreshList();
                thumbs.AddToRefreshList(favourites);
                Assert.True(WaitUntil(() => updated() == 2));
                Assert.Equal(2, TestSetup.Logged(panel, "http GET"));
                Assert.NotSame(first, thumbs.GetThumbnail(favourites[0]));
                Assert.True(CacheShows(favourites[0], panel));

                // A restart finds the cached picture with no panel to fetch from.
                panel.Stop();
                TestSetup.Restart();
                Bitmap cached = ThumbnailManager.Instance.GetThumbnail(Assert.Single(AirFavoritesManager.Instance.GetSnapshot()));
                Assert.Equal(new[] { 64, 40 }, new[] { cached.Width, cached.Height });
            }
            finally
            {
                // Also reached after the stop inside the try, and it covers an assertion that
                // fails before that stop.
                panel.Stop();
            }
        }
    }
}
