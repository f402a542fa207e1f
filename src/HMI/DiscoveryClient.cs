/*
 * Finds remote applications on the local network over UDP. StartDiscovery starts a background
 * thread that handles each local non-loopback IPv4 address in turn: it binds a UDP socket to that
 * address, sends a version 0.2 JSON query to QueryAddress on port 5001, and reads replies until
 * two seconds pass with no data. Replies with the response header are parsed as the binary v0.1
 * layout or the JSON v0.2 layout and reported through ServerFound, at most once per sender
 * address. DiscoveryComplete then reports the outcome. The mutex guards the in-progress flag and
 * the shared run counter, and StopDiscovery works only by clearing that flag.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using Java.Net;
using Java.Util;
using Socket = System.Net.Sockets.Socket;

using System.Json;

namespace HMI
{
	public class DiscoveryClient
	{
	    private const int V01_QUERY_LENGTH = 6;
		/// <summary>
		/// Size of the receive buffer; both parsers check their length fields against it.
		/// </summary>
		private const int MAX_MESSAGE_LENGTH = 1024;
        /// <summary>
        /// The headers are big-endian: the first byte on the wire is the high byte, which matches
        /// how incoming bytes 0 and 1 are combined.
        /// </summary>
        private const int QUERY_HEADER = (0xfe << 8 | 0xed);
		private const int RESPONSE_HEADER = (0xac << 8 | 0x9C);

		/// <summary>
		/// These are written at offsets 2 and 3 of the v0.2 query.
		/// </summary>
		private const byte DISCOVERY_VERSION_MAJOR = 0;
		private const byte DISCOVERY_VERSION_MINOR = 2;

        /// <summary>
        /// These strings appear in the query's services array and are matched against each reply's
        /// service "name" fields.
        /// </summary>
        private const string JSON_SERVICE_ARRAY = "services";
        private const string SERVICE_AIR = "air";
        private const string SERVICE_AIRPLUS = "air+";
        private const string SERVICE_AIR_IXVIVAN = "bmwair";


		/// <summary>
		/// Both events start with an empty delegate, so they are non-null before anyone subscribes.
		/// </summary>
		public event DiscoveryCompleteHandler DiscoveryComplete = delegate{};
		public event System.Action<RemoteApplication> ServerFound = delegate {};

		/// <summary>
		/// Guards IsDiscoveryInProgress and activeDiscoveryThreadId. Both events are raised while
		/// it is held, on the discovery thread, not the caller's.
		/// </summary>
		private readonly object mutex = new object();

		public bool IsDiscoveryInProgress;

		/// <summary>
		/// Where the query is sent; runs on this machine point it at 127.0.0.1.
		/// </summary>
		public static IPAddress QueryAddress = IPAddress.Broadcast;
		
		public DiscoveryClient()
		{
			this.IsDiscoveryInProgress = false;

		}

		private void OnServerFound(RemoteApplication ra)
		{
			if (ServerFound != null)
				ServerFound( ra );
		}

		private void OnDiscoveryComplete(DiscoveryCompleteEventArgs e)
		{
			if (DiscoveryComplete != null)
			{
				DiscoveryComplete(this, e);
			}
		}

		/// <summary>
		/// Starts at most one discovery at a time. A call made while the flag is true is ignored,
		/// and the running discovery keeps its original service mask.
		/// </summary>
		public void StartDiscovery(DiscoverableServices discoverableServices)
		{
			lock (mutex)
			{
				if (IsDiscoveryInProgress == false)
				{
					this.IsDiscoveryInProgress = true;
					Thread t = new Thread(()=>this.DoDiscovery(discoverableServices));
					t.Start();
				}
			}
		}

		/// <summary>
		/// Only clears the flag. The thread checks it before each interface and each time Poll
		/// reports data, so it may stay blocked in Poll for up to two seconds and then exit without
		/// raising DiscoveryComplete.
		/// </summary>
		public void StopDiscovery()
		{
			lock (mutex)
			{
				this.IsDiscoveryInProgress = false;
			}
		}

		/// <summary>
		/// A static counter shared by every instance; each DoDiscovery run takes the next value.
		/// Example: Stop, then Start, while run 1 is polling. Run 2 gets id 2. Run 1 sees the flag
		/// true again, but because 1 != 2 it drops its replies and skips the final event.
		/// </summary>
		private static int activeDiscoveryThreadId = 0;

		/// <summary>
		/// Runs on the thread created by StartDiscovery. Each exit path either raises exactly one
		/// DiscoveryComplete and clears the flag, or returns silently because the run was stopped
		/// or replaced.
		/// </summary>
		private void DoDiscovery(DiscoverableServices findService)
		{
			int thisDiscoveryThreadId;
			lock (mutex)
			{
				++DiscoveryClient.activeDiscoveryThreadId;
				thisDiscoveryThreadId = DiscoveryClient.activeDiscoveryThreadId;
			}

			List<IPAddress> localIPs = new List<IPAddress>();
			PlatformGenerateIpList(localIPs);

			// With no usable IPv4 address, NETWORK_UNAVAILABLE is reported at once, unless a stop
			// has already happened.
			if (localIPs.Count == 0)
			{
				lock (mutex)
				{
					if (IsDiscoveryInProgress)
					{
						OnDiscoveryComplete(new DiscoveryCompleteEventArgs(DiscoveryState.NETWORK_UNAVAILABLE));
						this.IsDiscoveryInProgress = false;
					}
				}
			}
			else
			{
				ushort findServicesMask = (ushort)findService;
				byte[] query_v2 = GenerateV02Query(findService);
				byte[] query_v1 = GenerateV01Query(findServicesMask);

				// Stays false only if binding or sending failed on every interface, which yields
				// NETWORK_FAILURE instead of DISCOVERY_COMPLETE.
				bool sentQueryOnAnySocket = false;

				// Shared across all interfaces in this run, so a server that answers on several
				// interfaces, or answers repeatedly, is reported once.
				List<IPAddress> activeIPs = new List<IPAddress>();
				foreach (var ip in localIPs)
				{
					lock (mutex)
					{
						if (IsDiscoveryInProgress == false)
						{
							return;
						}
					}

					Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					IPEndPoint endPointRemote = new IPEndPoint(QueryAddress, 5001);
					IPEndPoint listenEndPoint = new IPEndPoint(ip, 0); // PORT 0 MEANS WE LET THE OPERATING SYSTEM ASSIGN US ONE
					try
					{
						// Broadcast must be enabled before sending to IPAddress.Broadcast. Binding
						// to the interface's own address sends the query out through that
						// interface, and replies come back to this socket's OS-assigned port.
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
						socket.Bind(listenEndPoint);
                        socket.SendTo(query_v2, endPointRemote);
					}
					catch (Exception e)
					{
						// A failing interface is skipped and its socket closed; the remaining
						// interfaces are still tried.
						HMI.Utils.Trace.Debug(e.StackTrace);
						socket.Close();
						continue;
					}

					sentQueryOnAnySocket = true;

					byte[] buff = new byte[MAX_MESSAGE_LENGTH];
					// Poll returns false after two seconds with nothing to read, which ends this
					// interface. Every successful interface therefore costs at least two seconds,
					// and a steady stream of replies keeps it open longer.
					const int maxWaitInMicroSec = 2000000; // 2 second timeout
					while (socket.Poll(maxWaitInMicroSec, SelectMode.SelectRead))
					{
						lock (mutex)
						{
							if (IsDiscoveryInProgress == false)
							{
								socket.Close();
								return;
							}
						}

						EndPoint recvRemote = new IPEndPoint(IPAddress.Any, 0);
						// Zeroing stops bytes from a longer earlier datagram from lingering after
						// a shorter one, because the parsers read fixed offsets.
						Array.Clear(buff, 0, buff.Length);
						
						try
						{
							socket.ReceiveFrom(buff, buff.Length, SocketFlags.None, ref recvRemote);
						}
						catch (Exception e)
						{
							HMI.Utils.Trace.Debug(e.Message);
							break;
						}

						// Example: a reply starting 0xac 0x9c gives 0xac9c, which equals
						// RESPONSE_HEADER. Any other datagram is ignored.
						int header = buff[0] << 8 | buff[1];
						if (header != RESPONSE_HEADER)
						{
							continue;
						}

						IPAddress remoteAddress = ((IPEndPoint)recvRemote).Address;

						lock (mutex)
						{
							if (IsDiscoveryInProgress == false)
							{
								socket.Close();
								return;
							}

							if (thisDiscoveryThreadId == DiscoveryClient.activeDiscoveryThreadId) // check if ___this___ thread is still in-progress or if ___new___ thread started, but still didn't finish
							{
								if (!activeIPs.Contains(remoteAddress))
								{
									// The address is recorded before parsing, so if its reply is
									// unusable, later replies from it in this run are also
									// ignored.
									activeIPs.Add(remoteAddress);

									RemoteApplication ra;
									// Version bytes 0 and 1 select the binary v0.1 layout; any
									// other version is parsed as JSON.
									if (buff[2] == 0 && buff[3] == 1)
									{
										ra = ParseV01Response(findService, remoteAddress, buff);
									}
									else
									{
										ra = ParseV02Response(findService, remoteAddress, buff);
									}

									if (ra != null)
										OnServerFound(ra);
								}
							}
						}
					}
					socket.Close();
				}

				// Only the most recent run raises the final event, and only if it has not been
				// stopped.
				lock (mutex)
				{
					if (thisDiscoveryThreadId == DiscoveryClient.activeDiscoveryThreadId)
					{
						if (IsDiscoveryInProgress == false)
							return;

						if (sentQueryOnAnySocket)
							OnDiscoveryComplete(new DiscoveryCompleteEventArgs(DiscoveryState.DISCOVERY_COMPLETE));
						else
							OnDiscoveryComplete(new DiscoveryCompleteEventArgs(DiscoveryState.NETWORK_FAILURE));

						IsDiscoveryInProgress = false;
					}
				}
			}
		}

        /// <summary>
        /// Layout: bytes 4–5 hold the big-endian JSON length, and the UTF-8 JSON starts at offset
        /// 6, so the length may be at most 1018. A missing key, a wrong type or malformed JSON
        /// throws inside the try block and yields null. The databus port becomes the
        /// RemoteApplication's HttpPort.
        /// </summary>
        private RemoteApplication ParseV02Response(DiscoverableServices findService, IPAddress serverIp, byte[] buff)
		{
            ushort jsonLength = (ushort)(buff[4] << 8 | buff[5]);

			if (jsonLength > buff.Length - 6)
				return null;

			try
			{
				
				string str = Encoding.UTF8.GetString(buff, 6, jsonLength);
				JsonObject obj = JsonObject.Parse(str) as JsonObject;
				
				JsonArray services = obj[JSON_SERVICE_ARRAY] as JsonArray;
				string deviceName = (string)obj["devicename"];

                bool validRemoteApplication = false;
                JsonObject air = null;
                JsonObject airplus = null;

				foreach (JsonValue service in services)
				{
                    JsonObject srvObj = service as JsonObject;
                    if (srvObj == null)
						continue;

                    JsonValue serviceNameVal = null;
					if (!srvObj.TryGetValue("name", out serviceNameVal) || serviceNameVal.JsonType != JsonType.String)
						continue;

					string serviceName = (string)serviceNameVal;

                    switch (serviceName)
                    {
                        case SERVICE_AIR:
                        case SERVICE_AIR_IXVIVAN:
                            air = srvObj;

                            // "air" and "bmwair" are stored in the same slot and accepted if
                            // either viewer flag was requested. If both appear, the later one
                            // wins.
                            if (findService.HasFlag(DiscoverableServices.REMOTEVIEWER) || findService.HasFlag(DiscoverableServices.REMOTEVIEWER_IXVIVAN))
                                validRemoteApplication = true;
                            break;

                        case SERVICE_AIRPLUS:
                            airplus = srvObj;
                            if (findService.HasFlag(DiscoverableServices.TABLETTARGET))
                                validRemoteApplication = true;
                            break;
                    }
				}

				// The reply must offer at least one service that was asked for.
				if (!validRemoteApplication)
					return null;

                ushort databusPort = 0;
                if (air != null)
                {
                    // A missing "port" throws, and the catch turns that into null.
                    databusPort = (ushort)((JsonPrimitive)air["port"]);
                }

                ushort remoteDisplayPort = 0;
                if (airplus != null)
                {
                    remoteDisplayPort = (ushort)((JsonPrimitive)airplus["port"]);
                }

                string thumbnailFilename = null;
                if (air != null && air.ContainsKey("thumbnailport"))
                {
                    // When "air" carries "thumbnailport", that value replaces any "air+" port in
                    // remoteDisplayPort, and the thumbnail filename is set.
                    remoteDisplayPort = (ushort)air["thumbnailport"];

                    thumbnailFilename = RemoteApplication.AIR_THUMBNAIL_FILENAME;
                }

                return new RemoteApplication(deviceName, serverIp, remoteDisplayPort, databusPort, thumbnailFilename);
			}
			catch (Exception e)
			{
				HMI.Utils.Trace.Debug(e.Message);
				return null;
			}
		}

        /// <summary>
        /// Fixed big-endian layout: bytes 4–5 hold the service mask, 6–7 the databus port, 8–9 the
        /// remote display port, and 10–11 the name length in UTF-16 units. The UTF-16LE name starts
        /// at offset 12. The reply must share at least one flag with findService.
        /// </summary>
        private RemoteApplication ParseV01Response(DiscoverableServices findService, IPAddress serverIp, byte[] buff)
		{
			DiscoverableServices services = (DiscoverableServices)(buff[4] << 8 | buff[5]);
			if ((services & findService) == 0)
				return null;

			ushort databusPort = (ushort)(buff[6] << 8 | buff[7]);
			ushort remoteDisplayPort = (ushort)(buff[8] << 8 | buff[9]);
			ushort nameLength = (ushort)(buff[10] << 8 | buff[11]);

			// With a 1024-byte buffer, names are limited to 506 characters.
			if (nameLength*2 > buff.Length - 12)
				return null;


			string name = Encoding.Unicode.GetString(buff, 12, nameLength * 2);

			String thumbnailFilename = services.HasFlag(DiscoverableServices.REMOTEVIEWERTHUMB) ? RemoteApplication.AIR_THUMBNAIL_FILENAME : null;

			return new RemoteApplication(name, serverIp, remoteDisplayPort, databusPort, thumbnailFilename);
		}


        /// <summary>
        /// Six bytes: the query header, the bytes 0x00 0x02, then the mask big-endian. Example:
        /// mask 0x0105 gives ..., 0x01, 0x05.
        /// </summary>
        private byte[] GenerateV01Query(ushort bitmask)
		{
            return new byte[]
            {
                0xfe, 0xed,
                0x00, 0x02,
                (byte) (bitmask >> 8), (byte)(bitmask)
            };
		}


        /// <summary>
        /// Builds a JSON object whose "services" array lists "air", "air+" and "bmwair" in that
        /// order, each included only if its flag is set. This is preceded by the header, the
        /// version bytes and the big-endian byte length of the JSON.
        /// </summary>
        private byte[] GenerateV02Query(DiscoverableServices findService)
        {
            var jsonObj = new JsonObject();
            var jsonArr = new JsonArray();
            if (findService.HasFlag(DiscoverableServices.REMOTEVIEWER))
            {
                jsonArr.Add(SERVICE_AIR);
            }
            if (findService.HasFlag(DiscoverableServices.TABLETTARGET))
            {
                jsonArr.Add(SERVICE_AIRPLUS); /* remote display */
            }
            if (findService.HasFlag(DiscoverableServices.REMOTEVIEWER_IXVIVAN))
            {
                jsonArr.Add(SERVICE_AIR_IXVIVAN);
            }
            jsonObj.Add(JSON_SERVICE_ARRAY, jsonArr);


            byte[] jsonAsBytes = Encoding.UTF8.GetBytes(jsonObj.ToString());
            byte[] retArray = new byte[6 + jsonAsBytes.Length];
            retArray[0] = 0xfe; /* QUERY_HEADER high byte */
            retArray[1] = 0xed; /* QUERY_HEADER low byte */
            retArray[2] = DISCOVERY_VERSION_MAJOR;
            retArray[3] = DISCOVERY_VERSION_MINOR;
            retArray[4] = (byte)(jsonAsBytes.Length >> 8);
            retArray[5] = (byte)(jsonAsBytes.Length);
            Array.Copy(jsonAsBytes, 0, retArray, 6, jsonAsBytes.Length);
            return retArray;

        }

		/// <summary>
		/// Walks Android's Java network interfaces and keeps the IPv4 addresses that are not
		/// loopback, converted through their textual HostAddress.
		/// </summary>
		private static void PlatformGenerateIpList(List<IPAddress> ips)
		{
			IEnumeration enumeration = NetworkInterface.NetworkInterfaces;
			if (enumeration != null)
			{
				while (enumeration.HasMoreElements)
				{
					NetworkInterface networkInterface = Android.Runtime.Extensions.JavaCast<NetworkInterface>(enumeration.NextElement());
					IEnumeration inetaddressEnumeration = networkInterface.InetAddresses;
					if (inetaddressEnumeration != null)
					{
						while(inetaddressEnumeration.HasMoreElements)
						{
							InetAddress inetaddress = Android.Runtime.Extensions.JavaCast<InetAddress>(inetaddressEnumeration.NextElement());
							
							// This is an exact runtime type comparison, so only instances whose
							// type is exactly Inet4Address pass.
							if ( inetaddress.GetType() == typeof(Inet4Address ) )
							{
								IPAddress ipAddress;
								if (IPAddress.TryParse(inetaddress.HostAddress, out ipAddress))
								{
									if (!IPAddress.IsLoopback(ipAddress))
										ips.Add( ipAddress );
								}
							}
						}
					}	
				}
			}
		}

		private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
		{
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			if (ipAdressBytes.Length != subnetMaskBytes.Length)
				return IPAddress.None;

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for (int i = 0; i < broadcastAddress.Length; i++)
			{
				broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
			}
			return new IPAddress(broadcastAddress);
		}


		private class IPClassTester
		{

			public static IPAddress ReturnSubnetmask(string ipaddress)
			{
				string subnetmask;


				uint firstOctet = ReturnFirtsOctet(ipaddress);

				if (firstOctet >= 0 && firstOctet <= 127)
					subnetmask = CLASS_A;
				else if (firstOctet >= 128 && firstOctet <= 191)
					subnetmask = CLASS_B;
				else if (firstOctet >= 192 && firstOctet <= 223)
					subnetmask = CLASS_C;
				else
					subnetmask = UNDEFINED;

				return IPAddress.Parse(subnetmask);


			}


			public static uint ReturnFirtsOctet(string ipAddress)
			{
				IPAddress parsedIpAddress;

				if (IPAddress.TryParse(ipAddress, out parsedIpAddress))
				{
					return parsedIpAddress.GetAddressBytes()[0];
				}
				else
					return 255;

			}

			/// <summary>
			/// Same computation as the outer GetBroadcastAddress, but a length mismatch throws
			/// ArgumentException instead of returning None.
			/// </summary>
			public static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
			{
				byte[] ipAdressBytes = address.GetAddressBytes();
				byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

				if (ipAdressBytes.Length != subnetMaskBytes.Length)
					throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

				byte[] broadcastAddress = new byte[ipAdressBytes.Length];
				for (int i = 0; i < broadcastAddress.Length; i++)
				{
					broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
				}
				return new IPAddress(broadcastAddress);
			}

			const string CLASS_A = "255.0.0.0";
			const string CLASS_B = "255.255.0.0";
			const string CLASS_C = "255.255.255.0";
			const string UNDEFINED = "0.0.0.0";
		}
	}

	/// <summary>
	/// Keeps discovery data in DiscoveryInfo and an optional user host string in UserInfo. Because
	/// ip is NonSerialized, after binary deserialization Address and UniqueKey are null and Matches
	/// returns false.
	/// </summary>
	[Serializable()]
	public class RemoteApplication
	{
		public const string AIR_THUMBNAIL_FILENAME = "thumbnail_air.png";
		public const ushort DEFAULT_PORT = 6002;

        [Serializable()]
        protected class DiscoveryInfo
        {
            public string   devname;
            [NonSerialized()] public System.Net.IPAddress ip;
            public ushort   hport;
            public ushort rport;
            public string thumbnail;
        }

        [Serializable()]
        protected class UserInfo
        {
            public string   hoststring;
        }

		public virtual string DeviceName {
            get { return dInfo != null ? dInfo.devname : null;} 
        }

		/// <summary>
		/// A user-supplied host string takes precedence over the discovered address's text.
		/// </summary>
		public virtual string HostString { 
			get
            {
                if (uInfo != null && uInfo.hoststring != null)
                    return uInfo.hoststring;
                else if (this.Address != null)
                    return this.Address.ToString();
				return null;
			} 
		}

        public System.Net.IPAddress Address
        {
            get { return dInfo != null ? dInfo.ip : null; }
        }

		/// <summary>
		/// Falls back to 80 only when dInfo is null. An instance built with the parameterless
		/// constructor has a DiscoveryInfo with all fields zero, so it reports 0.
		/// </summary>
		public ushort HttpPort {
            get { return dInfo != null ? dInfo.hport : (ushort)80; }
		}

		public virtual ushort RemoteDisplayPort {
            get { return dInfo != null ? dInfo.rport : (ushort)0; }
		}

		public virtual string ThumbnailFilename {
            get { return dInfo != null ? dInfo.thumbnail : null; }
		}

        public Uri ThumbnailUrl
        {
            get
            {
                if (ThumbnailFilename == null)
                    return null;

                try
                {
                    return new Uri(HMI.Utils.Util.GetServerUrl(this.HostString, this.HttpPort, this.ThumbnailFilename));
                }
                catch
                {
                    return null;
                }
            }
        }

        public virtual string UniqueKey
        {
            get { return this.Address != null ? this.Address.ToString() : null; }
        }

        protected DiscoveryInfo dInfo = new DiscoveryInfo();
        protected UserInfo uInfo = null;

        public bool IsDemoApplication { get; private set; }

        /// <summary>
        /// Returns this so the call can be chained onto construction.
        /// </summary>
        public RemoteApplication SetDemoFlag()
        {
            this.IsDemoApplication = true;
            return this;
        }


        public RemoteApplication()
        {}

        public RemoteApplication(string name, System.Net.IPAddress address, ushort hport, ushort rport, string thumb = null)
		{
            dInfo = new DiscoveryInfo();
            dInfo.devname = name;
            dInfo.ip = address;
            dInfo.hport = hport;
            dInfo.rport = rport;
            dInfo.thumbnail = thumb;
        }
        

		/// <summary>
		/// Identity is the address alone: name and ports are ignored, and a null address on this
		/// side never matches.
		/// </summary>
		public virtual bool Matches(RemoteApplication ra)
		{
			if (ra == null)
				return false;

            return this.Address != null && this.Address.Equals(ra.Address);
		}

		
		/// <summary>
		/// Assigns the reference, so both objects then share one DiscoveryInfo, and later changes
		/// through either are seen by both.
		/// </summary>
		public virtual void CopyDiscoveryInfo(RemoteApplication update)
		{
            this.dInfo = update.dInfo;
		}

        internal void RemoveUserInfo()
        {
            this.uInfo = null;
        }

    }
}
