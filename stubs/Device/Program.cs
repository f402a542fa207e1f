// The stand-in's start: this program does Android's part for the app. It creates the app's
// [Application] class, starts its MainLauncher activity on a stand-in device (Android.Host.Device)
// and then reads one user action per line from standard input, printing the screen after each.
using System;
using System.Globalization;
using System.Net;
using System.Reflection;
using Android.Host;

namespace Device
{
	public static class Program
	{
		const string Usage = "actions: tap ID [POS: an adapter view's item, a zoom control's in 0/out 1, else the POS-th shown ID from 0] | longpress ID POS | type ID TEXT | check ID | button TEXT | item N | touch ID down|move|up|down2|up2 X Y [X2 Y2] | back | wait MS | show | save ID FILE.png | quit";

		public static int Main(string[] args)
		{
			string data = "device-data";
			// Discovery stays on this machine unless --broadcast says otherwise.
			HMI.DiscoveryClient.QueryAddress = IPAddress.Loopback;
			int width = 1280, height = 800;
			for (int i = 0; i < args.Length; i++)
			{
				string value = i + 1 < args.Length ? args[i + 1] : null;
				switch (args[i])
				{
					case "--data":
						data = value;
						i++;
						break;
					case "--display":
						string[] size = (value ?? "").Split('x');
						if (size.Length != 2 || !int.TryParse(size[0], out width) || !int.TryParse(size[1], out height))
							return Fail("--display takes WIDTHxHEIGHT, e.g. 1280x800");
						i++;
						break;
					case "--broadcast":
						IPAddress address;
						if (!IPAddress.TryParse(value, out address))
							return Fail("--broadcast takes an IP address, e.g. 127.0.0.1");
						HMI.DiscoveryClient.QueryAddress = address;
						i++;
						break;
					default:
						return Fail("usage: Device [--data DIR] [--display 1280x800] [--broadcast 127.0.0.1]");
				}
			}
			if (data == null)
				return Fail("--data takes a folder");

			var device = new Android.Host.Device(data, width, height);
			device.Start(Assembly.Load("RemoteViewer"));
			Console.WriteLine(device.Show());

			string line;
			while (!device.Ended && (line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0)
					continue;
				if (line == "quit")
					break;
				try
				{
					Run(device, line);
					Console.WriteLine(device.Show());
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + e.Message);
				}
			}
			if (device.Ended)
				Console.WriteLine("The app has ended.");
			// Threads the app left running (a connection, a timer) do not keep the program alive.
			System.Environment.Exit(0);
			return 0;
		}

		static int Fail(string message)
		{
			Console.Error.WriteLine(message);
			return 2;
		}

		static void Run(Android.Host.Device device, string line)
		{
			string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			string rest = line.Substring(w[0].Length).Trim();
			switch (w[0])
			{
				case "tap":
					Need(w, 2, 3);
					device.Tap(w[1], w.Length > 2 ? Int(w[2]) : -1);
					break;
				case "longpress":
					Need(w, 3, 3);
					device.LongPress(w[1], Int(w[2]));
					break;
				case "type":
					Need(w, 2, int.MaxValue);
					device.Type(w[1], rest.Substring(w[1].Length).Trim());
					break;
				case "check":
					Need(w, 2, 2);
					device.Check(w[1]);
					break;
				case "button":
					Need(w, 2, int.MaxValue);
					device.Button(rest);
					break;
				case "item":
					Need(w, 2, 2);
					device.Item(Int(w[1]));
					break;
				case "touch":
					if (w.Length != 5 && w.Length != 7)
						throw new ArgumentException("touch ID down|move|up|down2|up2 X Y [X2 Y2]");
					device.Touch(w[1], w[2], Float(w[3]), Float(w[4]), w.Length > 5 ? Float(w[5]) : 0, w.Length > 6 ? Float(w[6]) : 0);
					break;
				case "back":
					Need(w, 1, 1);
					device.Back();
					break;
				case "wait":
					Need(w, 2, 2);
					device.Wait(Int(w[1]));
					break;
				case "show":
					Need(w, 1, 1);
					break;
				case "save":
					Need(w, 3, 3);
					device.Save(w[1], w[2]);
					break;
				default:
					throw new ArgumentException("unknown command " + w[0] + "; " + Usage);
			}
		}

		static void Need(string[] words, int min, int max)
		{
			if (words.Length < min || words.Length > max)
				throw new ArgumentException("wrong number of words for " + words[0] + "; " + Usage);
		}

		static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }
		static float Float(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
	}
}
