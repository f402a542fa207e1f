// Stand-in for an HMI panel: the command-line start of PanelServer. Prints one line per request
// it handles and runs until Ctrl+C or SIGTERM.
using System;
using System.Threading;

namespace Panel
{
	public static class Program
	{
		const string Usage = "usage: Panel [--name NAME] [--port 6002] [--http-port 80] [--size 800x480] [--mode gray|rgb565|rgb888|jpeg] "
			+ "[--user U --password P] [--version 4] [--refuse disabled|max|airplus] [--image FILE.png] [--v1]";

		public static int Main(string[] args)
		{
			PanelServer panel;
			try
			{
				panel = new PanelServer(Parse(args));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				Console.Error.WriteLine(Usage);
				return 2;
			}
			panel.Output = Console.WriteLine;
			panel.Start();
			PanelOptions o = panel.Options;
			Console.WriteLine("panel " + o.Name + ": tcp " + o.Port + ", http " + o.HttpPort + ", udp " + PanelServer.DiscoveryPort
				+ ", " + panel.Width + "x" + panel.Height + " " + o.Mode + ", version " + o.Version);

			var quit = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => quit.Set();
			quit.WaitOne();
			panel.Stop();
			return 0;
		}

		public static PanelOptions Parse(string[] args)
		{
			var o = new PanelOptions();
			for (int i = 0; i < args.Length; i++)
			{
				string flag = args[i];
				Func<string> value = () => i + 1 < args.Length ? args[++i] : throw new ArgumentException(flag + " needs a value");
				switch (flag)
				{
					case "--name": o.Name = value(); break;
					case "--port": o.Port = int.Parse(value()); break;
					case "--http-port": o.HttpPort = int.Parse(value()); break;
					case "--size":
						string[] size = value().Split('x');
						o.Width = int.Parse(size[0]);
						o.Height = int.Parse(size[1]);
						break;
					case "--mode": o.Mode = value(); break;
					case "--user": o.User = value(); break;
					case "--password": o.Password = value(); break;
					case "--version": o.Version = int.Parse(value()); break;
					case "--refuse": o.Refuse = value(); break;
					case "--image": o.Image = value(); break;
					case "--v1": o.V1 = true; break;
					default: throw new ArgumentException("unknown flag " + flag);
				}
			}
			if (o.User != null && o.Password == null)
				o.Password = "";
			return o;
		}
	}
}
