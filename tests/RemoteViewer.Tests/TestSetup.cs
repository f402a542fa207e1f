using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Android.Host;
using HMI.Utils;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteViewer.Tests
{
    /// <summary>
    /// One Android stand-in device per test process, with its own data folder. The HMI managers
    /// are singletons whose file paths are fixed on first use, so tests reset them instead.
    /// </summary>
    public static class TestSetup
    {
        /// <summary>
        /// The process's data folder: files/, cache/ and shared_prefs/ live below it.
        /// </summary>
        public static readonly string DataDir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "rvtests-" + Guid.NewGuid().ToString("N"))).FullName;

        private static readonly object deviceLock = new object();

        static TestSetup()
        {
            // Discovery queries go to this machine, never to the broadcast address.
            HMI.DiscoveryClient.QueryAddress = System.Net.IPAddress.Loopback;
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
        }

        public static void EnsureDevice()
        {
            lock (deviceLock)
            {
                if (Device.Current == null)
                    new Device(DataDir);
            }
        }

        /// <summary>
        /// Deletes what the app stored and resets the singletons, as on a fresh install.
        /// </summary>
        public static void ResetApp()
        {
            Restart();
            foreach (string sub in new[] { "files", "cache", "shared_prefs" })
            {
                DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(DataDir, sub));
                foreach (FileInfo f in dir.GetFiles())
                    f.Delete();
                foreach (DirectoryInfo d in dir.GetDirectories())
                    d.Delete(true);
            }
        }

        /// <summary>
        /// Resets the singletons but keeps the files, as when the app is started again.
        /// </summary>
        public static void Restart()
        {
            EnsureDevice();
            var thumbs = (ThumbnailManager)Instance(typeof(ThumbnailManager)).GetValue(null);
            if (thumbs != null)
                thumbs.StopUpdates();
            var discovery = (AirDiscoveryManager)Instance(typeof(AirDiscoveryManager)).GetValue(null);
            if (discovery != null)
                discovery.StopDiscovery();
            foreach (Type t in new[] { typeof(AirFavoritesManager), typeof(AirDiscoveryManager),
                typeof(AirPreferenceManager), typeof(ThumbnailManager) })
                Instance(t).SetValue(null, null);
        }

        /// <summary>
        /// Ends the app on the current device, then starts it again on a new device with the same
        /// data folder (emptied first when fresh), as a user starting the app would.
        /// </summary>
        public static Device StartApp(bool fresh = false, int width = 1280, int height = 800)
        {
            StopApp();
            if (fresh)
                ResetApp();
            else
                Restart();
            var device = new Device(DataDir, width, height);
            device.Start(typeof(RemoteViewerApplication).Assembly);
            return device;
        }

        /// <summary>
        /// Backs out of every dialog and activity, so the app's screens stop their work.
        /// </summary>
        public static void StopApp()
        {
            Device device = Device.Current;
            for (int i = 0; device != null && i < 20 && device.TopActivity != null; i++)
                device.Back();
        }

        /// <summary>
        /// Starts the app, skips the splash screen by a touch and accepts the privacy notice when
        /// it shows, so the discovery screen is on top.
        /// </summary>
        public static Device StartDiscovery(bool fresh = false)
        {
            Device device = StartApp(fresh);
            device.Touch("-", "down", 1, 1);
            if (!device.WaitUntil(() => device.TopActivity is DiscoveryActivity, 5000))
                throw new TimeoutException("The discovery screen did not open");
            if (device.TopDialog != null)
                device.Button("Accept");
            return device;
        }

        /// <summary>
        /// Whether the screen, as the Device prints it, has this line (indentation aside).
        /// </summary>
        public static bool Shows(Device device, string line)
        {
            return Array.Exists(device.Show().Split('\n'), l => l.Trim() == line);
        }

        /// <summary>
        /// A started panel stand-in on free TCP and HTTP ports; stop it in a finally block.
        /// </summary>
        public static Panel.PanelServer StartPanel(Panel.PanelOptions options = null)
        {
            options = options ?? new Panel.PanelOptions();
            options.Port = 0;
            options.HttpPort = 0;
            var panel = new Panel.PanelServer(options);
            panel.Start();
            return panel;
        }

        /// <summary>
        /// A panel of one connection on the listener's port: it answers initialise (version 4, no
        /// login) and configure (this size and mode), then writes what more writes, then nothing.
        /// Close the client it returns and stop the listener when done.
        /// </summary>
        public static Task<TcpClient> RawPanel(TcpListener listener, ushort width, ushort height, ushort mode, Action<BinaryWriter> more = null)
        {
            listener.Start();
            return Task.Run(() =>
            {
                TcpClient client = listener.AcceptTcpClient();
                var answer = new MemoryStream();
                var w = new BinaryWriter(answer);
                w.Write((ushort)257); w.Write((ushort)4); w.Write((ushort)0); w.Write((ushort)0); w.Write(0UL);
                w.Write((ushort)259); w.Write(width); w.Write(height); w.Write(mode);
                more?.Invoke(w);
                answer.WriteTo(client.GetStream());
                return client;
            });
        }

        /// <summary>
        /// Starts the app afresh, sets the preferences, adds the panel on this port of 127.0.0.1 as
        /// a favourite and taps it, then waits until the remote view is on top.
        /// </summary>
        public static Device ConnectRemoteView(int port, Action<AirPreferenceManager> preferences = null)
        {
            Device device = StartDiscovery(fresh: true);
            if (preferences != null)
                preferences(AirPreferenceManager.Instance);
            AddFavourite(device, "Panel", "127.0.0.1", port.ToString());
            device.Tap("gridView_favorite", 1);
            AcceptWarning(device);
            if (!device.WaitUntil(() => device.TopActivity is RemoteViewActivity, 10000))
                throw new TimeoutException("The remote view did not open: " + device.Show());
            return device;
        }

        /// <summary>
        /// Ticks the warning and presses its OK, when a connection shows it (the first one of a
        /// start, unless view-only mode is on).
        /// </summary>
        public static void AcceptWarning(Device device)
        {
            if (device.RunOnUi(() => device.TopDialog?.FindViewById(Resource.Id.checkbox_warning_checkbox)) == null)
                return;
            device.Check("checkbox_warning_checkbox");
            device.Button("OK");
        }

        /// <summary>
        /// Waits for the remote view to show the panel's screen, its own progress dialog closed.
        /// </summary>
        public static bool ViewingRemote(Device device)
        {
            return device.WaitUntil(() => device.TopActivity is RemoteViewActivity && device.TopDialog == null
                && ((Android.Widget.ImageView)device.Find("genius_remote_view_image")).ImageBitmap != null, 10000);
        }

        /// <summary>
        /// Fills the add dialog from the "add" cell and presses OK.
        /// </summary>
        public static void AddFavourite(Device device, string name, string address, string port)
        {
            device.Tap("gridView_favorite", 0);
            device.Type("edit_decription", name);
            device.Type("edit_address", address);
            device.Type("edit_port", port);
            device.Button("OK");
        }

        /// <summary>
        /// Stores favourites as JSON in the shared preferences, where an older version kept them.
        /// </summary>
        public static void WriteOlderFavourites(string json)
        {
            File.WriteAllText(Path.Combine(DataDir, "shared_prefs", "ZallanexHMIRemoteViewer.xml"),
                "<?xml version='1.0' encoding='utf-8' standalone='yes' ?>\n<map>\n    <string name=\"ZallanexHMIJsonV1\">"
                + SecurityElement.Escape(json) + "</string>\n</map>\n");
        }

        /// <summary>
        /// How many of the panel's log lines start with this.
        /// </summary>
        public static int Logged(Panel.PanelServer panel, string start)
        {
            lock (panel.Log)
                return panel.Log.Count(l => l.StartsWith(start));
        }

        /// <summary>
        /// The panel's log lines that start with one of these, in order.
        /// </summary>
        public static string[] Lines(Panel.PanelServer panel, params string[] starts)
        {
            lock (panel.Log)
                return panel.Log.Where(l => starts.Any(s => l.StartsWith(s))).ToArray();
        }

        private static FieldInfo Instance(Type t)
        {
            return t.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
        }
    }
}
