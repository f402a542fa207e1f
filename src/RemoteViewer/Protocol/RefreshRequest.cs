/*
 * Fetches a full screen image. It sends the 2-byte id 4, expects a 2-byte header with id 260, then
 * reads exactly width × height × bytes-per-pixel raw bytes into FrameData. ScreenWidth,
 * ScreenHeight, ColorMode and FrameData must be set before Execute, as SetupUpdateOrRefreshRequest
 * does.
 */
using System;
using System.Net.Sockets;


using HMI.DataHandling;
using HMI.Utils;


namespace RemoteViewer.Protocol
{
	public class RefreshRequest : Request
	{
		protected static ushort
			REFRESH_REQUEST_ID = 4,
			REFRESH_RESPONSE_ID = 260;
		protected static int
			REFRESH_REQUEST_LENGTH = 2,
			REFRESH_RESPONSE_HEADER_LENGTH = 2;

		public int ScreenWidth;
		public int ScreenHeight;
		public ColorMode ColorMode;

		public byte[] FrameData;

		protected int NumBytesPerFrame;
		protected int NumBytesPerPixel;
		protected int NumBytesPerScanline;
		protected ProtocolStream Stream;
		protected DataBuffer Buffer;
		protected ByteOrder ByteOrder;

		public RefreshRequest()
		{
			ByteOrder = ByteOrder.LittleEndian;
			ColorMode = ColorMode.GrayScale8Bit;
		}

		/// <summary>
		/// Refreshes the remote screen and gets back a buffer of color values.
		/// </summary>
		/// <param name="stream">The network stream to use to perform the communication.</param>
		public override void Execute(ProtocolStream stream)
		{
			Stream = stream;
			// For 640×480 at 2 bytes per pixel, a scanline is 1280 bytes and a frame is 614400.
			NumBytesPerPixel = ColorModeUtil.BytesPerPixel(ColorMode);
			NumBytesPerScanline = ScreenWidth * NumBytesPerPixel;
			NumBytesPerFrame = ScreenHeight * NumBytesPerScanline;

			// send Refresh Request
			Buffer = new DataBuffer(REFRESH_REQUEST_LENGTH);
			Buffer.EncodeUshort(REFRESH_REQUEST_ID, ByteOrder);
			Stream.WriteBytes(Buffer);

			// get Refresh Response
			Buffer.Reset();
			Stream.ReadBytes(Buffer, REFRESH_RESPONSE_HEADER_LENGTH);

			int responseID = Buffer.DecodeUshort(ByteOrder);
			if (responseID != REFRESH_RESPONSE_ID)
			{
				Trace.Debug("Invalid Message ID for Refresh response");
				throw new ProtocolException(ProtocolError.ProtocolError);
			}

			DecodeUncompressedImage();
			
		}

		protected void
			DecodeUncompressedImage()
		{
			// Fills FrameData from index 0, so it must hold at least NumBytesPerFrame bytes.
			Stream.ReadBytes(FrameData, NumBytesPerFrame);
		}		
	}
}
