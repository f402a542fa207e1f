/*
 * Runs a client for a remote-screen protocol over TCP. StartCommunication starts a thread running
 * Run, a loop that switches on connectionState: it connects, exchanges the initialize, login and
 * configure messages, then either sends one queued input request or fetches a full frame. Callers
 * on other threads add touch, key and refresh requests to the shared requests queue under its
 * lock. Each frame goes to a separate decode thread through two one-slot semaphores, so frameData
 * is never rewritten while listeners read it. Run catches every error, disconnects, notifies
 * listeners, and either reconnects or stops the loop, depending on the error code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using HMI.DataHandling;

using HMI.Utils;

namespace RemoteViewer.Protocol
{
	public class GeniusProtocol
	{
		/// <summary>
		/// Run switches on this value on each pass; the handshake and the login reply set
		/// LOGINREQUIRED, LOGINFAILED and CONNECTING.
		/// </summary>
		public enum ConnectionState
		{
			NOTCONNECTED = 0,
			CONNECTING   = 1,
			LOGINREQUIRED = 2,
			LOGINFAILED = 3,
			CONNECTED    = 4,
			DISCONNECT   = 5
		};

		/// <summary>
		/// Each response id is its request id plus 256, e.g. initialize 1 gives 257.
		/// </summary>
		protected static ushort
			INITIALIZE_REQUEST_ID = 1,
			INITIALIZE_RESPONSE_ID = 257;
		/// <summary>
		/// The 16-byte request is a 2-byte id, a 4-byte constant, a 2-byte version and 8 zero
		/// bytes; the 16-byte response is id, version, result, capabilities and an 8-byte value.
		/// </summary>
		protected static int
			INITIALIZE_REQUEST_LENGTH = 16,
			INITIALIZE_RESPONSE_LENGTH = 16;

		protected static ushort
			LOGIN_REQUEST_ID = 2,
			LOGIN_RESPONSE_ID = 258;
		protected static int
			LOGIN_RESPONSE_LENGTH = 4;
		/// <summary>
		/// LOGIN_REQUIRED is compared with the capabilities word of the initialize response; the
		/// other three are result codes in the login reply.
		/// </summary>
		protected static int
			LOGIN_REQUIRED = 1,
			LOGIN_RESPONSE_OK = 0,
			LOGIN_RESPONSE_INVALID = 1,
			LOGIN_RESPONSE_INSUFFICIENT_RIGHTS = 2;


		protected static ushort
			CONFIG_REQUEST_ID = 3,
			CONFIG_RESPONSE_ID = 259;
		/// <summary>
		/// The version-4 request is id, width, height and mode word (4 × 2 bytes); the response is
		/// id, width, height and color mode.
		/// </summary>
		protected static int
			CONFIG_REQUEST_LENGTH = 8,
			CONFIG_RESPONSE_LENGTH = 8;

		/// <summary>
		/// Sent in the initialize request; a server reporting a higher version is rejected, and one
		/// below 4 gets the short configure request.
		/// </summary>
		protected static ushort SUPPORTED_VERSION_NUMBER = 4;
		protected static int NUM_PREV_FRAMES = 2;

		public int
			ScreenWidth { get { return screenWidth; } }
		public int
			ScreenHeight { get { return screenHeight; } }
		protected int
			screenWidth = 0, screenHeight = 0;
		public int
			PreferredWidth { get; set; }
		public int
			PreferredHeight { get; set; }
		public ColorMode
			ColorMode { get { return colorMode; } }
		protected ColorMode
			colorMode = ColorMode.GrayScale8Bit;
		/// <summary>
		/// Each read divides the frames counted since the previous read by the elapsed seconds,
		/// then restarts the count, e.g. 30 frames in 1500 ms reads 20; two reads in a row
		/// therefore differ.
		/// </summary>
		public float
			FramesPerSecond { get { fpsStopwatch.Stop(); float duration = fpsStopwatch.ElapsedMilliseconds / 1000.0f; fpsStopwatch.Restart(); float result = framesThisInterval / duration; framesThisInterval = 0; return result; } set { } }

		/// <summary>
		/// OnTouchDown refuses a press when this many requests are already waiting; releases and
		/// key events are not capped.
		/// </summary>
		private const int
			EVENT_QUEUE_MAX = 2;
		public bool
			IsConnected() { return connectionState == ConnectionState.CONNECTED; }

		public string HostAddress;
		public int Port;
		public int
			ConnectTimeoutMS,
			RequestTimeoutMS;
		/// <summary>
		/// Pairs presses with releases: a second press is refused until a release is queued, and a
		/// release is only queued after a press. Changed under the requests lock.
		/// </summary>
		protected bool
			isTouchDown = false;

		/// <summary>
		/// The Notify methods loop over an array copy, so a listener may add or remove listeners
		/// inside its callback.
		/// </summary>
		protected List<IProtocolListener> listeners;
		/// <summary>
		/// Callers enqueue on their own threads and Run dequeues on the communication thread;
		/// enqueue, dequeue and clear lock the queue itself.
		/// </summary>
		protected Queue<Request> requests;
		protected Thread communicationThread;

		/// <summary>
		/// A single buffer sized by AllocateFrameData. The update request writes it on the
		/// communication thread, and listeners read it on the decode thread.
		/// </summary>
		protected byte[] frameData;
		protected TcpClient tcpClient;
		protected ProtocolStream stream;
		protected bool isStopRequested;
		protected ushort mServerVersion;
		protected Stopwatch fpsStopwatch;
		protected int framesThisInterval;

		private bool credentialsAreCached = false;
		private string cachedUsername = "";
		private string cachedPassword = "";

		private ulong encryptionKey;

		/// <summary>
		/// InitializeConnection recreates both for each connection with FrameAvailable empty and
		/// FrameComplete full. The first frame can be fetched at once, and each later fetch waits
		/// until the previous frame has gone to listeners.
		/// </summary>
		public Semaphore FrameAvailable, FrameComplete;
		/// <summary>
		/// Written by the communication thread; the input methods read it to drop events unless
		/// CONNECTED.
		/// </summary>
		public ConnectionState connectionState;

		/// <summary>
		/// Defaults are 1 s per read or write and 5 s to connect. The 640×480 preferred size is
		/// only sent to version-4 servers. Nothing connects until StartCommunication.
		/// </summary>
		public GeniusProtocol(string hostAddress = null, int port = 0, int requestTimeoutMS = 1000, int connectTimeoutMS = 5000)
		{
			listeners = new List<IProtocolListener>();
			requests = new Queue<Request>();
			communicationThread = null;
			frameData = null;
			tcpClient = null;
			stream = null;
			isStopRequested = false;

			HostAddress = hostAddress;
			Port = port;
			ConnectTimeoutMS = connectTimeoutMS;
			RequestTimeoutMS = requestTimeoutMS;
			connectionState = ConnectionState.NOTCONNECTED;

			PreferredWidth = 640;
			PreferredHeight = 480;

			fpsStopwatch = new Stopwatch();
		}

		public void StartCommunication()
		{
			// Cleared first so a loop stopped by AbortConnection can be started again; each call
			// creates a new thread.
			isStopRequested = false;
			communicationThread = new Thread(new ThreadStart(Run));
			communicationThread.Start();
		}

		public void StopCommunication()
		{
			// Run sees the flag at the top of its next pass, so a blocking read can delay the stop
			// by up to RequestTimeoutMS; the decode thread exits after its next wait.
			isStopRequested = true;
		}

		public void AddProtocolListener(IProtocolListener listener)
		{
			if (!listeners.Contains(listener))
				listeners.Add(listener);
		}

		public void RemoveProtocolListener(IProtocolListener listener)
		{
			listeners.Remove(listener);
		}

		protected void NotifyConnected()
		{
			fpsStopwatch.Start();

			IProtocolListener[] listenerCopy = new IProtocolListener[listeners.Count];
			listeners.CopyTo(listenerCopy);
			foreach (IProtocolListener listener in listenerCopy)
			{
				listener.OnConnect();
			}
		}

		protected void NotifyError(ProtocolError error, bool willThreadTerminate)
		{
			IProtocolListener[] listenerCopy = new IProtocolListener[listeners.Count];
			listeners.CopyTo(listenerCopy);
			foreach (IProtocolListener listener in listenerCopy)
			{
				listener.OnError(error, willThreadTerminate);
			}
		}

		protected void NotifyNewFrame(byte[] frameData)
		{
			// Once stopping has begun, listeners get no further frames.
			if(isStopRequested == true)
				return;
			
			IProtocolListener[] listenerCopy = new IProtocolListener[listeners.Count];
			listeners.CopyTo(listenerCopy);
			foreach (IProtocolListener listener in listenerCopy)
			{
				listener.OnFrame(frameData);
			}
		}

		protected void NotifyLoginRequired()
		{
			IProtocolListener[] listenerCopy = new IProtocolListener[listeners.Count];
			listeners.CopyTo(listenerCopy);
			foreach (IProtocolListener listener in listenerCopy)
			{
				listener.OnLoginRequired();
			}
		}

		/// <summary>
		/// Ends when communication stops or a new connection brings new semaphores, so no
		/// decode thread waits for a frame that will not come.
		/// </summary>
		private void DecodeBufferData()
		{
			// The semaphores are captured once, so comparing the captured FrameAvailable with the
			// field tells when a reconnect has replaced it.
			Semaphore frameAvailable = FrameAvailable, frameComplete = FrameComplete;
			while (!isStopRequested && frameAvailable == FrameAvailable)
			{
				// The wait is bounded so the loop rechecks the stop flag and the reconnect
				// condition.
				if (!frameAvailable.WaitOne(RequestTimeoutMS))
					continue;
				NotifyNewFrame(frameData);
				// Lets Run fetch the next frame into frameData.
				frameComplete.Release();
			}
		}

		public void
			ForceRefresh()
		{
			// Carries the current size, color mode and frameData, and is executed by Run on the
			// communication thread. The image is read straight into the shared frameData buffer.
			RefreshRequest request = new RefreshRequest();
			SetupUpdateOrRefreshRequest(request);
			lock (requests)
			{
				requests.Enqueue(request);
			}
		}

		/*
            * x, y are coordinates relative to the video frame in HMI scale
            */
		public bool OnTouchDown(int x, int y)
		{
			// Returns true only if the press was queued: connected, no press outstanding, and
			// fewer than EVENT_QUEUE_MAX requests waiting. With two key events pending, it returns
			// false.
			if (connectionState == ConnectionState.CONNECTED)
			{
				lock (requests)
				{
					if (!isTouchDown && requests.Count < EVENT_QUEUE_MAX)
					{
						requests.Enqueue(new TouchRequest(x, y, true));
						isTouchDown = true;

						return true;
					}
				}
			}
			return false;
		}

		/*
            * x, y are coordinates relative to the video frame in HMI scale
            */
		public bool OnTouchUp(int x, int y)
		{
			// The release has no queue limit, so an accepted press can still be released when the
			// queue is full.
			if (connectionState == ConnectionState.CONNECTED)
			{
				lock (requests)
				{
					if (isTouchDown)
					{
						requests.Enqueue(new TouchRequest(x, y, false));
						isTouchDown = false;
						return true;
					}
				}
			}
			return false;
		}

		public void
			KeyDown(int keyCode)
		{
			// Dropped silently unless connected.
			if (connectionState == ConnectionState.CONNECTED)
			{
				lock (requests)
				{
					requests.Enqueue(new KeyboardRequest(keyCode, true));
				}
			}
		}

		public void
			KeyUp(int keyCode)
		{
			if (connectionState == ConnectionState.CONNECTED)
			{
				lock (requests)
				{
					requests.Enqueue(new KeyboardRequest(keyCode, false));
				}
			}
		}

		protected void Connect()
		{
			// flush requests
			lock (requests)
			{
				// Input queued for an earlier connection is not sent on the new one.
				requests.Clear();
			}

			// create connection
			tcpClient = new TcpClient();
			if (tcpClient == null)
				throw new ProtocolException(ProtocolError.InternalError);
			tcpClient.ReceiveBufferSize = 32768;
			tcpClient.NoDelay = true;
			try
			{
				IAsyncResult result = tcpClient.BeginConnect(HostAddress, Port, null, null);

				// Waiting on BeginConnect bounds the connect time. The Timeout exception passes
				// the filter unchanged; any other failure becomes ConnectionError.
				if (!result.AsyncWaitHandle.WaitOne(ConnectTimeoutMS, false))
				{
					throw new ProtocolException(ProtocolError.Timeout);
				}
				tcpClient.EndConnect(result);
			}
			catch (Exception e) when (!(e is ProtocolException))
			{
				throw new ProtocolException(ProtocolError.ConnectionError);
			}

			NetworkStream temp;
			try { temp = tcpClient.GetStream(); }
			catch (System.IO.IOException)
			{
				throw new ProtocolException(ProtocolError.ConnectionError);
			}
			if (temp == null)
				throw new ProtocolException(ProtocolError.ConnectionError);
			stream = new ProtocolStream(temp, RequestTimeoutMS);

			// initialize, login and configure connection
			InitializeConnection();

			// Returns leaving the state at LOGINREQUIRED, CONNECTING (after a successful cached
			// login) or LOGINFAILED, so Run's next pass carries on from there.
			if (connectionState == ConnectionState.LOGINREQUIRED)
			{
				if (credentialsAreCached)
					DoLogin();
				else
					NotifyLoginRequired();
				return;
			}

			ConfigureConnection();
			connectionState = ConnectionState.CONNECTED;
			NotifyConnected();


			// One decode thread per connection; the previous one ends because its semaphores were
			// replaced.
			Thread decodeThread = new Thread(DecodeBufferData);
			decodeThread.Start();
		}

		public void
			Login(string userName, string password)
		{
			// Only caches the credentials; the communication thread sends them from the
			// LOGINREQUIRED state.
			SetCredentials(userName, password);
		}

		protected void
			DoLogin()
		{
			if (!credentialsAreCached)
				return;

			ByteOrder ByteOrder = ByteOrder.LittleEndian;
			// The size is 2 bytes for the id, 2 for each length word and 2 per UTF-16 character,
			// e.g. a 5-character name and a 4-character password give 6 + 10 + 8 = 24 bytes.
			int bufferSize = 6 + (cachedUsername.Length) * 2 + (cachedPassword.Length) * 2; // length (ushort) = 2 * (ushort) + username (wchar) + password (wchar)
			DataBuffer buffer = new DataBuffer(bufferSize);

			// send Login Request
			buffer.EncodeUshort(LOGIN_REQUEST_ID, ByteOrder);
			if (encryptionKey == 0)
			{
				UnicodeEncoding encoding = new UnicodeEncoding();
				buffer.EncodeUshort((ushort)cachedUsername.Length, ByteOrder);
				buffer.SetBytes(encoding.GetBytes(cachedUsername));
				buffer.EncodeUshort((ushort)cachedPassword.Length, ByteOrder);
				buffer.SetBytes(encoding.GetBytes(cachedPassword));
			}

			if (stream == null)
			{
				return;
			}
			stream.WriteBytes(buffer);

			// get Login Response
			buffer.Reset();
			stream.ReadBytes(buffer, LOGIN_RESPONSE_LENGTH);
			int responseID = buffer.DecodeUshort(ByteOrder);
			if (responseID != LOGIN_RESPONSE_ID)
				throw new ProtocolException(ProtocolError.ProtocolError);
			int loginResult = buffer.DecodeUshort(ByteOrder);
			// CONNECTING makes Run configure the connection on its next pass.
			if (loginResult == LOGIN_RESPONSE_OK)
			{
				connectionState = ConnectionState.CONNECTING;
			}
			else if (loginResult == LOGIN_RESPONSE_INVALID)
			{
				// The credentials are cleared so they are not retried. Listeners are told the
				// thread will end, and CancelLogin stops the loop.
				ResetCredentials();
				connectionState = ConnectionState.LOGINFAILED;
				NotifyError(ProtocolError.IncorrectCredentials, true);
				CancelLogin();
			}
			else if (loginResult == LOGIN_RESPONSE_INSUFFICIENT_RIGHTS)
			{
				ResetCredentials();
				connectionState = ConnectionState.LOGINFAILED;
				NotifyError(ProtocolError.InsufficientRights, true);
				CancelLogin();
			}
		}

		public void
			ResetCredentials()
		{
			credentialsAreCached = false;
			cachedUsername = null;
			cachedPassword = null;
		}

		public void
			SetCredentials(string userName, string password)
		{
			credentialsAreCached = true;
			cachedUsername = userName;
			cachedPassword = password;
		}

		protected void Disconnect()
		{
			lock (requests)
			{
				// Disconnect leaves isStopRequested alone, so Run reconnects on its next pass
				// unless a stop was requested.
				requests.Clear();
			}

			if (tcpClient != null)
			{
				tcpClient.Close();
				tcpClient = null;
				stream = null;
			}
			connectionState = ConnectionState.NOTCONNECTED;
		}

		protected void InitializeConnection()
		{
			ByteOrder ByteOrder = ByteOrder.LittleEndian;

			// send Initialize Request
			DataBuffer buffer = new DataBuffer(INITIALIZE_REQUEST_LENGTH);
			buffer.EncodeUshort(INITIALIZE_REQUEST_ID, ByteOrder);
			buffer.EncodeUint(0xB3E8A2F4, ByteOrder);
			buffer.EncodeUshort(SUPPORTED_VERSION_NUMBER, ByteOrder);
			buffer.EncodeUlong(0, ByteOrder);
			stream.WriteBytes(buffer);

			// get Initialize Response
			buffer.Reset();
			stream.ReadBytes(buffer, INITIALIZE_RESPONSE_LENGTH);
			int responseID = buffer.DecodeUshort(ByteOrder);
			if (responseID != INITIALIZE_RESPONSE_ID)
				throw new ProtocolException(ProtocolError.ProtocolError);

			// The version is checked before the result code, so a newer server is reported as
			// NewVersionAvailable whatever its result.
			mServerVersion = buffer.DecodeUshort(ByteOrder);
			CheckVersionNumber(mServerVersion);

			int initializeResult = buffer.DecodeUshort(ByteOrder);
			if (initializeResult != 0)
			{
				// A result of 0 means success; 1, 2 and 4 map to their errors, and any other value
				// becomes RemoteError.
				switch (initializeResult)
				{
					case 1:
						throw new ProtocolException(ProtocolError.DisabledByUser);

					case 2:
						throw new ProtocolException(ProtocolError.MaximumConnectionsExceeded);

					case 4:
						throw new ProtocolException(ProtocolError.AirPlusConnected);

					default:
						throw new ProtocolException(ProtocolError.RemoteError);
				}
			}
			int serverCapabilities = buffer.DecodeUshort(ByteOrder);
			encryptionKey = buffer.DecodeUlong(ByteOrder);

			// Only the exact value 1 requires a login; any other capabilities value goes straight
			// to configuration.
			if (serverCapabilities == LOGIN_REQUIRED)
			{
				connectionState = ConnectionState.LOGINREQUIRED;
			}
			else
			{
				connectionState = ConnectionState.CONNECTING;
			}

			FrameAvailable = new Semaphore(0, 1);
			FrameComplete = new Semaphore(1, 1);
		}

		protected void CheckVersionNumber(int version)
		{
			// Only newer versions are rejected: a server at 5 throws, one at 3 is accepted.
			if (version > SUPPORTED_VERSION_NUMBER)
				throw new ProtocolException(ProtocolError.NewVersionAvailable);
		}

		protected void ConfigureConnection()
		{
			ByteOrder ByteOrder = ByteOrder.LittleEndian;
			DataBuffer buffer = null;
			// send Configure Request
			/* Two versions of the message exist: version 3 had no update mode     *
             * request field, and hence the message was shorter; version 4 is to   *
             * include that extra field                                            */

			if (mServerVersion < 4)
			{
				buffer = new DataBuffer(2);
				buffer.EncodeUshort(CONFIG_REQUEST_ID, ByteOrder);
				stream.WriteBytes(buffer);
			}
			else
			{
				buffer = new DataBuffer(CONFIG_REQUEST_LENGTH);
				buffer.EncodeUshort(CONFIG_REQUEST_ID, ByteOrder);
				// The cast keeps only the low 16 bits of sizes above 65535.
				buffer.EncodeUshort((ushort)PreferredWidth, ByteOrder);
				buffer.EncodeUshort((ushort)PreferredHeight, ByteOrder);
				buffer.EncodeUshort(3, ByteOrder);
				stream.WriteBytes(buffer);
			}

			// get Configure Response
			buffer = new DataBuffer(CONFIG_RESPONSE_LENGTH);
			stream.ReadBytes(buffer, CONFIG_RESPONSE_LENGTH);
			int responseID = buffer.DecodeUshort(ByteOrder);
			if (responseID != CONFIG_RESPONSE_ID)
				throw new ProtocolException(ProtocolError.ProtocolError);
			// The server's reported size and color mode replace the fields, and frameData is
			// reallocated to match, e.g. 800×480 at 2 bytes per pixel is 768000 bytes.
			screenWidth = buffer.DecodeUshort(ByteOrder);
			screenHeight = buffer.DecodeUshort(ByteOrder);
			colorMode = ColorModeUtil.ColorModeFromInt(buffer.DecodeUshort(ByteOrder));
			AllocateFrameData();
		}

		protected void AllocateFrameData()
		{
			int bufferSize = screenWidth * screenHeight * ColorModeUtil.BytesPerPixel(colorMode);
			frameData = new byte[bufferSize];
		}

		protected void Run()
		{
			// A single update request is reused across passes and reconnects;
			// SetupUpdateOrRefreshRequest points it at the current size and buffer after each
			// configure.
			UpdateRequest request = new UpdateRequest();

			while (!isStopRequested)
			{
				try
				{
					switch (connectionState)
					{
						case ConnectionState.NOTCONNECTED:
							Connect();
							SetupUpdateOrRefreshRequest(request);
							break;
						case ConnectionState.LOGINREQUIRED:
							if (credentialsAreCached)
							{
								DoLogin();
							}
							else
							{
								Thread.Sleep(100);
							}
							break;
						case ConnectionState.LOGINFAILED:
							CancelLogin();
							break;
						case ConnectionState.CONNECTING:
							ConfigureConnection();
							connectionState = ConnectionState.CONNECTED;
							NotifyConnected();
							SetupUpdateOrRefreshRequest(request);
							StartFPS();

							Thread decodeThread = new Thread(DecodeBufferData);
							decodeThread.Start();

							break;
						case ConnectionState.CONNECTED:

							// Queued input runs before frame fetching, one request per pass.
							if (requests.Count > 0)
							{
								Request r;
								lock (requests)
								{
									r = requests.Dequeue();
								}
								r.Execute(stream);
							}
							else
							{
								// Blocks until the decode thread has delivered the previous frame,
								// so the next fetch cannot overwrite frameData while listeners
								// read it.
								FrameComplete.WaitOne();
								request.Execute(stream);
								FrameAvailable.Release();

								framesThisInterval++;
							}
							break;
					}
				}
				catch (Exception e)
				{
					Disconnect();

					if (e is ProtocolException)
					{
						ProtocolException pe = (ProtocolException)e;
						// These codes, like any non-protocol exception, stop the loop after 3 s;
						// other protocol errors such as timeouts lead to a reconnect.
						if (pe.ErrorCode == ProtocolError.RemoteError ||
							pe.ErrorCode == ProtocolError.MaximumConnectionsExceeded ||
							pe.ErrorCode == ProtocolError.InvalidProtocolVersionNumber ||
							pe.ErrorCode == ProtocolError.NewVersionAvailable ||
							pe.ErrorCode == ProtocolError.DisabledByUser ||
							pe.ErrorCode == ProtocolError.ConnectionError)
						{
							AbortConnection();
							Thread.Sleep(3000);
						}
					}
					else
					{
						HMI.Utils.Trace.Debug(e.StackTrace);
						AbortConnection();
						Thread.Sleep(3000);
					}					

					if (e is ProtocolException)
					{
						ProtocolException pe = (ProtocolException)e;
						// willThreadTerminate is true only when AbortConnection or
						// StopCommunication has set the stop flag.
						NotifyError(pe.ErrorCode, isStopRequested);
					}
					else
						NotifyError(ProtocolError.InternalError, isStopRequested);

					// Sleep some more before reconnecting
					if (isStopRequested == false)
					{
						Thread.Sleep(1000);
					}
				}
			}

			Disconnect();
			connectionState = ConnectionState.NOTCONNECTED;
			communicationThread = null;
		}

		protected void SetupUpdateOrRefreshRequest(RefreshRequest request)
		{
			// This must run again after each ConfigureConnection, because frameData and the screen
			// size may change there.
			request.ScreenWidth = ScreenWidth;
			request.ScreenHeight = ScreenHeight;
			request.ColorMode = ColorMode;
			request.FrameData = frameData;
		}

		public void
			CancelLogin()
		{
			AbortConnection();
		}

		protected void
			StartFPS()
		{
			framesThisInterval = 0;
			fpsStopwatch.Start();
		}

		public void
			AbortConnection()
		{
			Disconnect();
			// The loop ends at its next check; only StartCommunication resumes it.
			isStopRequested = true;
			communicationThread = null;
		}
	}
}
