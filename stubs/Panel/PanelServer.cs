// Stand-in for an HMI panel: answers the app's UDP discovery queries, serves the remote-view
// protocol that GeniusProtocol and the *Request classes speak over TCP, and serves a PNG thumbnail
// of its screen over HTTP. Written from what the client code sends and reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Panel
{
	/// <summary>
	/// The panel's settings, one field per command-line flag. Port or HttpPort 0 picks a free port;
	/// Start writes the bound port back.
	/// </summary>
	public class PanelOptions
	{
		public string Name = "Panel";
		public int Port = 6002;
		public int HttpPort = 80;
		public int Width = 800, Height = 480;
		public string Mode = "gray";
		public string User, Password;
		public int Version = 4;
		public string Refuse;
		public string Image;
		public bool V1;
	}

	/// <summary>
	/// The panel: UDP discovery on 5001, the protocol on Options.Port, HTTP on Options.HttpPort.
	/// </summary>
	public class PanelServer
	{
		public const int DiscoveryPort = 5001;
		public const string ThumbnailPath = "/tablet/thumbnail_air.png";
		/// <summary>numPixels has 14 bits in a compression code.</summary>
		const int MaxRun = 16383;
		static readonly string[] Modes = { null, "gray", "rgb565", "rgb888", "jpeg" };
		static readonly string[] Refusals = { null, "disabled", "max", null, "airplus" };

		public readonly PanelOptions Options;
		/// <summary>The printed lines, one per handled request; lock it while reading.</summary>
		public readonly List<string> Log = new List<string>();
		/// <summary>Called with each line as it is logged (Program prints them).</summary>
		public Action<string> Output;

		public int Width { get; private set; }
		public int Height { get; private set; }
		/// <summary>The colour mode code sent in the configure response: gray 1, rgb565 2, rgb888 3, jpeg 4.</summary>
		public int ModeCode { get; private set; }
		public int BytesPerPixel { get { return ModeCode == 1 ? 1 : ModeCode == 2 ? 2 : 3; } }
		int refuseCode;

		readonly object screenLock = new object();
		byte[] rgb;
		int version;
		DateTime lastModified;
		int wireVersion = -1, pngVersion = -1, jpegVersion = -1;
		byte[] wire, png, lastJpegRgb;

		UdpClient udp;
		TcpListener tcp, http;
		TcpClient client;
		int stopped;

		public PanelServer(PanelOptions options)
		{
			Options = options;
			ModeCode = Array.IndexOf(Modes, options.Mode);
			if (ModeCode < 1)
				throw new ArgumentException("unknown mode " + options.Mode);
			if (options.Refuse != null && (refuseCode = Array.IndexOf(Refusals, options.Refuse)) < 1)
				throw new ArgumentException("unknown refusal " + options.Refuse);
			if (options.Image != null)
			{
				var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(options.Image), StbImageSharp.ColorComponents.RedGreenBlue);
				options.Width = Width = image.Width;
				options.Height = Height = image.Height;
				rgb = image.Data;
			}
			else
			{
				Width = options.Width;
				Height = options.Height;
				rgb = DrawPattern(Width, Height);
			}
			lastModified = TruncateToSeconds(DateTime.UtcNow);
		}

		#region Start and stop

		/// <summary>
		/// Binds the three listeners and returns once they listen.
		/// </summary>
		public void Start()
		{
			try { Bind(); }
			catch (Exception) { Stop(); throw; }
			StartThread(DiscoveryLoop);
			StartThread(ProtocolLoop);
			StartThread(HttpLoop);
		}

		void Bind()
		{
			udp = new UdpClient();
			udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
			tcp = new TcpListener(IPAddress.Any, Options.Port);
			tcp.Start();
			Options.Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
			http = new TcpListener(IPAddress.Any, Options.HttpPort);
			http.Start();
			Options.HttpPort = ((IPEndPoint)http.LocalEndpoint).Port;
		}

		/// <summary>
		/// Closes the listeners and the connected client. Safe to call more than once.
		/// </summary>
		public void Stop()
		{
			if (Interlocked.Exchange(ref stopped, 1) == 1)
				return;
			if (udp != null) udp.Close();
			if (tcp != null) tcp.Stop();
			if (http != null) http.Stop();
			lock (screenLock)
			{
				if (client != null) client.Close();
				Monitor.PulseAll(screenLock);
			}
		}

		bool IsStopped { get { return Volatile.Read(ref stopped) == 1; } }

		static void StartThread(ThreadStart loop)
		{
			new Thread(loop) { IsBackground = true }.Start();
		}

		void Print(string line)
		{
			lock (Log)
				Log.Add(line);
			var output = Output;
			if (output != null)
				output(line);
		}

		#endregion

		#region Screen

		/// <summary>
		/// The screen in the wire format of the mode (1, 2 little-endian or 3 bytes a pixel); in jpeg
		/// mode the decoded R,G,B bytes of the last JPEG sent, or null before the first.
		/// </summary>
		public byte[] Screen()
		{
			lock (screenLock)
			{
				if (ModeCode == 4)
					return lastJpegRgb == null ? null : (byte[])lastJpegRgb.Clone();
				return (byte[])Wire(out _).Clone();
			}
		}

		/// <summary>A copy of the screen as R,G,B bytes.</summary>
		public byte[] ScreenRgb()
		{
			lock (screenLock)
				return (byte[])rgb.Clone();
		}

		/// <summary>Replaces the screen with R,G,B bytes of the same size.</summary>
		public void SetScreen(byte[] newRgb)
		{
			if (newRgb.Length != Width * Height * 3)
				throw new ArgumentException("expected " + Width + "x" + Height + " R,G,B bytes");
			lock (screenLock)
			{
				rgb = (byte[])newRgb.Clone();
				Changed();
			}
		}

		/// <summary>
		/// Marks the screen at a point with a filled 9x9 square, white on dark and black on light.
		/// </summary>
		public void Mark(int x, int y)
		{
			lock (screenLock)
			{
				int c = Math.Clamp(y, 0, Height - 1) * Width + Math.Clamp(x, 0, Width - 1);
				byte v = Luminance(rgb[3 * c], rgb[3 * c + 1], rgb[3 * c + 2]) < 128 ? (byte)255 : (byte)0;
				for (int py = Math.Max(0, y - 4); py <= Math.Min(Height - 1, y + 4); py++)
					for (int px = Math.Max(0, x - 4); px <= Math.Min(Width - 1, x + 4); px++)
						rgb[3 * (py * Width + px)] = rgb[3 * (py * Width + px) + 1] = rgb[3 * (py * Width + px) + 2] = v;
				Changed();
			}
		}

		/// <summary>The Last-Modified time of the thumbnail: moves on (by a second at least) with each change.</summary>
		public DateTime LastModified
		{
			get { lock (screenLock) return lastModified; }
		}

		void Changed()
		{
			version++;
			DateTime now = TruncateToSeconds(DateTime.UtcNow);
			lastModified = now > lastModified ? now : lastModified.AddSeconds(1);
			Monitor.PulseAll(screenLock);
		}

		static DateTime TruncateToSeconds(DateTime t)
		{
			return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
		}

		static int Luminance(int r, int g, int b)
		{
			return (r * 299 + g * 587 + b * 114) / 1000;
		}

		/// <summary>
		/// Colour bars, a horizontal gradient, a vertical gradient and an XOR pattern, so that
		/// repeat, previous-line and raw codes all occur.
		/// </summary>
		static byte[] DrawPattern(int w, int h)
		{
			int[] bars = { 0xFFFFFF, 0xFFFF00, 0x00FFFF, 0x00FF00, 0xFF00FF, 0xFF0000, 0x0000FF, 0x000000 };
			var p = new byte[w * h * 3];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int c;
					if (y < h / 3)
						c = bars[x * bars.Length / w];
					else if (y < 2 * h / 3)
						c = (x * 255 / Math.Max(1, w - 1)) << 16 | (255 - x * 255 / Math.Max(1, w - 1)) << 8 | 0x80;
					else if (x < w / 2)
						c = 0x40 << 16 | (y * 255 / h) << 8 | (255 - y * 255 / h);
					else
						c = ((x ^ y) * 5 & 0xFF) * 0x010101 ^ (y & 0x30) << 16;
					p[3 * (y * w + x)] = (byte)(c >> 16);
					p[3 * (y * w + x) + 1] = (byte)(c >> 8);
					p[3 * (y * w + x) + 2] = (byte)c;
				}
			return p;
		}

		/// <summary>
		/// The frame as sent (call under screenLock): pixels in the mode's layout, or the JPEG bytes
		/// in jpeg mode. Cached until the screen changes.
		/// </summary>
		byte[] Wire(out int ver)
		{
			ver = version;
			if (wireVersion == version)
				return wire;
			int n = Width * Height;
			if (ModeCode == 4)
				wire = EncodeJpeg(rgb, Width, Height);
			else if (ModeCode == 3)
				wire = (byte[])rgb.Clone();
			else
			{
				wire = new byte[n * BytesPerPixel];
				for (int i = 0; i < n; i++)
				{
					int r = rgb[3 * i], g = rgb[3 * i + 1], b = rgb[3 * i + 2];
					if (ModeCode == 1)
						wire[i] = (byte)Luminance(r, g, b);
					else
					{
						int v = (r >> 3) << 11 | (g >> 2) << 5 | b >> 3;
						wire[2 * i] = (byte)v;
						wire[2 * i + 1] = (byte)(v >> 8);
					}
				}
			}
			wireVersion = version;
			return wire;
		}

		/// <summary>
		/// JPEG of the screen, small enough that its 4-byte length and bytes fit in one RGB frame,
		/// as UpdateRequest requires.
		/// </summary>
		static byte[] EncodeJpeg(byte[] pixels, int w, int h)
		{
			foreach (int quality in new[] { 90, 60, 30, 10 })
			{
				var ms = new MemoryStream();
				new StbImageWriteSharp.ImageWriter().WriteJpg(pixels, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, quality);
				if (ms.Length + 4 <= (long)w * h * 3)
					return ms.ToArray();
			}
			throw new InvalidOperationException("JPEG does not fit in a frame");
		}

		byte[] Png(out DateTime modified)
		{
			lock (screenLock)
			{
				if (pngVersion != version)
				{
					var ms = new MemoryStream();
					new StbImageWriteSharp.ImageWriter().WritePng(rgb, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
					png = ms.ToArray();
					pngVersion = version;
				}
				modified = lastModified;
				return png;
			}
		}

		#endregion

		#region Discovery

		void DiscoveryLoop()
		{
			while (!IsStopped)
			{
				var from = new IPEndPoint(IPAddress.Any, 0);
				byte[] q;
				try { q = udp.Receive(ref from); }
				catch (Exception) { continue; }
				if (q.Length < 6 || q[0] != 0xFE || q[1] != 0xED)
					continue;
				// Both query forms carry 0x00 0x02; the v1 one is 6 bytes with a services mask.
				bool air = false, bmw = false;
				string form = q.Length == 6 ? "v1" : "v2";
				if (q.Length == 6)
				{
					air = (q[5] & 1) != 0;
					bmw = (q[5] & 8) != 0;
				}
				else
				{
					try
					{
						using (var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(q, 6, Math.Min(q[4] << 8 | q[5], q.Length - 6))))
							foreach (var s in doc.RootElement.GetProperty("services").EnumerateArray())
							{
								air |= s.ValueKind == JsonValueKind.String && s.GetString() == "air";
								bmw |= s.ValueKind == JsonValueKind.String && s.GetString() == "bmwair";
							}
					}
					catch (Exception) { }
				}
				string service = bmw && !air ? "bmwair" : "air";
				byte[] answer = Options.V1 ? V1Answer(air || !bmw, bmw) : V2Answer(service);
				try { udp.Send(answer, answer.Length, from); }
				catch (Exception) { continue; }
				Print("discovery " + form + " from " + from + ", answered " + (Options.V1 ? "v1" : "v2 " + service));
			}
		}

		/// <summary>
		/// JSON form: DiscoveryClient takes "port" as the port it connects to and "thumbnailport" as
		/// the HTTP port.
		/// </summary>
		byte[] V2Answer(string service)
		{
			byte[] json = JsonSerializer.SerializeToUtf8Bytes(new
			{
				devicename = Options.Name,
				services = new[] { new { name = service, port = Options.Port, thumbnailport = Options.HttpPort } }
			});
			var a = new byte[6 + json.Length];
			a[0] = 0xAC; a[1] = 0x9C; a[2] = 0x00; a[3] = 0x02;
			a[4] = (byte)(json.Length >> 8); a[5] = (byte)json.Length;
			json.CopyTo(a, 6);
			return a;
		}

		/// <summary>
		/// Binary form: services mask, then the port the app connects to, then the HTTP port (the
		/// order RemoteApplication's constructor turns them into), then the UTF-16LE name; all
		/// big-endian.
		/// </summary>
		byte[] V1Answer(bool air, bool bmw)
		{
			int mask = 4 | (air ? 1 : 0) | (bmw ? 8 : 0);
			byte[] name = Encoding.Unicode.GetBytes(Options.Name);
			var a = new byte[12 + name.Length];
			a[0] = 0xAC; a[1] = 0x9C; a[2] = 0x00; a[3] = 0x01;
			a[4] = (byte)(mask >> 8); a[5] = (byte)mask;
			a[6] = (byte)(Options.Port >> 8); a[7] = (byte)Options.Port;
			a[8] = (byte)(Options.HttpPort >> 8); a[9] = (byte)Options.HttpPort;
			a[10] = (byte)(Options.Name.Length >> 8); a[11] = (byte)Options.Name.Length;
			name.CopyTo(a, 12);
			return a;
		}

		#endregion

		#region Protocol

		void ProtocolLoop()
		{
			while (!IsStopped)
			{
				TcpClient c;
				try { c = tcp.AcceptTcpClient(); }
				catch (Exception) { continue; }
				lock (screenLock)
				{
					if (IsStopped) { c.Close(); break; }
					client = c;
				}
				try { Serve(c); }
				catch (Exception) { }
				finally
				{
					lock (screenLock) client = null;
					c.Close();
				}
			}
		}

		/// <summary>
		/// Serves one client until it closes: every message little-endian, as GeniusProtocol and
		/// the *Request classes write and read them.
		/// </summary>
		void Serve(TcpClient c)
		{
			c.NoDelay = true;
			var s = c.GetStream();
			var r = new BinaryReader(s);
			Print("client " + c.Client.RemoteEndPoint);
			bool loggedIn = Options.User == null;
			byte[] sent = null;
			int sentVersion = -1;
			while (true)
			{
				ushort id = r.ReadUInt16();
				switch (id)
				{
					case 1:
						uint magic = r.ReadUInt32();
						ushort clientVersion = r.ReadUInt16();
						r.ReadUInt64();
						if (magic != 0xB3E8A2F4)
						{
							Print("initialise with wrong magic " + magic.ToString("X8"));
							return;
						}
						Print("initialise version " + clientVersion + (Options.Version != clientVersion ? ", answered version " + Options.Version : "") + (refuseCode != 0 ? ", refused " + Options.Refuse : "") + (loggedIn ? "" : ", login required"));
						Send(s, w => { w.Write((ushort)257); w.Write((ushort)Options.Version); w.Write((ushort)refuseCode); w.Write((ushort)(loggedIn ? 0 : 1)); w.Write(0UL); });
						if (refuseCode != 0)
							return;
						break;
					case 2:
						string user = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
						string password = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
						bool ok = user == Options.User && password == Options.Password;
						loggedIn |= ok;
						Print("login user=" + user + (ok ? " ok" : " invalid"));
						Send(s, w => { w.Write((ushort)258); w.Write((ushort)(ok ? 0 : 1)); });
						break;
					case 3:
						string asked = "";
						if (Options.Version >= 4)
						{
							int aw = r.ReadUInt16(), ah = r.ReadUInt16(), mode = r.ReadUInt16();
							asked = " (asked " + aw + "x" + ah + " mode " + mode + ")";
						}
						if (!NeedLogin(loggedIn, "configure"))
							return;
						Print("configure " + Width + "x" + Height + " " + Options.Mode + asked);
						Send(s, w => { w.Write((ushort)259); w.Write((ushort)Width); w.Write((ushort)Height); w.Write((ushort)ModeCode); });
						sent = null;
						break;
					case 4:
						if (!NeedLogin(loggedIn, "refresh"))
							return;
						byte[] frame;
						lock (screenLock)
							frame = Sent(Wire(out sentVersion));
						Print("refresh");
						Send(s, w =>
						{
							w.Write((ushort)260);
							if (ModeCode == 4)
							{
								// The client reads a whole RGB frame into its frame buffer, which
								// holds the 4-byte length and the JPEG in jpeg mode.
								var padded = new byte[Width * Height * 3];
								BitConverter.GetBytes(frame.Length).CopyTo(padded, 0);
								frame.CopyTo(padded, 4);
								w.Write(padded);
							}
							else
								w.Write(frame);
						});
						sent = frame;
						break;
					case 5:
						if (!NeedLogin(loggedIn, "update"))
							return;
						lock (screenLock)
						{
							// Answer at once when the screen changed, else at the next change or tick.
							if (sentVersion == version)
								Monitor.Wait(screenLock, 100);
							frame = Sent(Wire(out sentVersion));
						}
						Update(s, frame, ModeCode == 4 ? null : sent);
						sent = frame;
						break;
					case 6:
						r.ReadUInt16();
						int touch = r.ReadUInt16(), x = r.ReadUInt16(), y = r.ReadUInt16();
						Print("touch " + (touch == 1 ? "down" : touch == 2 ? "up" : touch.ToString()) + " " + x + " " + y);
						if (touch == 1)
							Mark(x, y);
						break;
					case 7:
						r.ReadUInt16();
						int key = r.ReadUInt16(), code = r.ReadUInt16();
						Print("key " + (key == 1 ? "down" : key == 2 ? "up" : key.ToString()) + " " + code);
						break;
					default:
						Print("unknown request " + id);
						return;
				}
			}
		}

		bool NeedLogin(bool loggedIn, string request)
		{
			if (!loggedIn)
				Print(request + " without login");
			return loggedIn;
		}

		/// <summary>Notes a JPEG as sent, decoding it for Screen() (call under screenLock).</summary>
		byte[] Sent(byte[] frame)
		{
			if (ModeCode == 4 && jpegVersion != wireVersion)
			{
				lastJpegRgb = StbImageSharp.ImageResult.FromMemory(frame, StbImageSharp.ColorComponents.RedGreenBlue).Data;
				jpegVersion = wireVersion;
			}
			return frame;
		}

		static void Send(Stream s, Action<BinaryWriter> write)
		{
			var ms = new MemoryStream();
			write(new BinaryWriter(ms));
			ms.WriteTo(s);
		}

		void Update(Stream s, byte[] frame, byte[] previous)
		{
			var counts = new int[4];
			List<byte[]> sections = ModeCode == 4 ? new List<byte[]> { frame } : Compress(frame, previous, Width, BytesPerPixel, counts);
			Send(s, w =>
			{
				w.Write((ushort)0x0105);
				w.Write((ushort)sections.Count);
				foreach (byte[] section in sections)
				{
					w.Write(ModeCode == 4 ? 4u : 2u);
					w.Write((uint)section.Length);
					w.Write(section);
				}
			});
			Print("update " + sections.Count + (sections.Count == 1 ? " section" : " sections") + (ModeCode == 4
				? " (jpeg " + frame.Length + " bytes)"
				: " (raw " + counts[0] + ", repeat " + counts[1] + ", line " + counts[2] + ", previous " + counts[3] + " pixels)"));
		}

		/// <summary>
		/// Compressed image sections of frame: each a run of codes (numPixels &lt;&lt; 2 | type, raw
		/// pixels after a raw code) ended by a 0 code, no longer than one frame's byte count.
		/// previous is the frame the client holds (null if none); counts gets the pixels per type.
		/// </summary>
		public static List<byte[]> Compress(byte[] frame, byte[] previous, int width, int bpp, int[] counts)
		{
			int n = frame.Length / bpp;
			int maxRaw = Math.Max(1, Math.Min(MaxRun, (frame.Length - 4) / bpp));
			// Run lengths from each pixel: same as previous image, as previous line, as left pixel.
			var runs = new int[4][];
			for (int t = 1; t < 4; t++)
				runs[t] = new int[n + 1];
			for (int i = n - 1; i >= 0; i--)
			{
				runs[3][i] = previous != null && Same(frame, i, previous, i, bpp) ? runs[3][i + 1] + 1 : 0;
				runs[2][i] = i >= width && Same(frame, i, frame, i - width, bpp) ? runs[2][i + 1] + 1 : 0;
				runs[1][i] = i > 0 && Same(frame, i, frame, i - 1, bpp) ? runs[1][i + 1] + 1 : 0;
			}
			var sections = new List<byte[]>();
			var section = new MemoryStream();
			for (int i = 0; i < n;)
			{
				int type = 3, run = runs[3][i];
				for (int t = 2; t >= 1; t--)
					if (runs[t][i] > run)
					{
						type = t;
						run = runs[t][i];
					}
				if (run >= 2)
					run = Math.Min(run, MaxRun);
				else
				{
					type = 0;
					run = 1;
					while (i + run < n && run < maxRaw && Math.Max(runs[3][i + run], Math.Max(runs[2][i + run], runs[1][i + run])) < 2)
						run++;
				}
				int length = 2 + (type == 0 ? run * bpp : 0);
				if (section.Length + length + 2 > frame.Length)
				{
					section.Write(new byte[2]);
					sections.Add(section.ToArray());
					section = new MemoryStream();
				}
				int code = run << 2 | type;
				section.WriteByte((byte)code);
				section.WriteByte((byte)(code >> 8));
				if (type == 0)
					section.Write(frame, i * bpp, run * bpp);
				counts[type] += run;
				i += run;
			}
			section.Write(new byte[2]);
			sections.Add(section.ToArray());
			return sections;
		}

		static bool Same(byte[] a, int i, byte[] b, int j, int bpp)
		{
			for (int k = 0; k < bpp; k++)
				if (a[i * bpp + k] != b[j * bpp + k])
					return false;
			return true;
		}

		#endregion

		#region HTTP

		void HttpLoop()
		{
			while (!IsStopped)
			{
				TcpClient c;
				try { c = http.AcceptTcpClient(); }
				catch (Exception) { continue; }
				ThreadPool.QueueUserWorkItem(_ => { try { ServeHttp(c); } catch (Exception) { } finally { c.Close(); } });
			}
		}

		/// <summary>
		/// Minimal HTTP/1.1: GET and HEAD of the thumbnail, 404 for anything else, Connection: close.
		/// </summary>
		void ServeHttp(TcpClient c)
		{
			c.ReceiveTimeout = 5000;
			var s = c.GetStream();
			var reader = new StreamReader(s, Encoding.ASCII);
			string line = reader.ReadLine();
			if (line == null)
				return;
			while (!string.IsNullOrEmpty(reader.ReadLine()))
			{
			}
			string[] parts = line.Split(' ');
			string method = parts[0], path = parts.Length > 1 ? parts[1] : "";
			Print("http " + method + " " + path);
			byte[] body;
			string head;
			if ((method == "GET" || method == "HEAD") && path == ThumbnailPath)
			{
				body = Png(out DateTime modified);
				head = "HTTP/1.1 200 OK\r\nContent-Type: image/png\r\nLast-Modified: " + modified.ToString("R") + "\r\n";
			}
			else
			{
				body = Encoding.ASCII.GetBytes("Not Found");
				head = "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n";
			}
			head += "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
			var response = new MemoryStream();
			response.Write(Encoding.ASCII.GetBytes(head));
			if (method != "HEAD")
				response.Write(body);
			response.WriteTo(s);
		}

		#endregion
	}
}
