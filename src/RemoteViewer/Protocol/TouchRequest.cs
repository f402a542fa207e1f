/*
 * Sends a touch press or release at frame coordinates as a 10-byte little-endian message made of
 * id 6, a reserved zero word, an action word, X and Y. Nothing is read back.
 */
using System.Net.Sockets;

using HMI.DataHandling;

namespace RemoteViewer.Protocol
{
	public class TouchRequest : Request
	{
		public int X;
		public int Y;
		public bool IsPressed;

		public TouchRequest(int x, int y, bool isPressed)
		{
			X = x;
			Y = y;
			IsPressed = isPressed;
		}

		public override void Execute(ProtocolStream stream)
		{
			ByteOrder ByteOrder = ByteOrder.LittleEndian;
			DataBuffer buffer = new DataBuffer(TOUCH_REQUEST_LENGTH);

			// send Touch Event
			buffer.EncodeUshort(TOUCH_REQUEST_ID, ByteOrder);
			buffer.EncodeUshort(0, ByteOrder); // bandwidth extension (reserved so it's 0)
			// The action word is 1 for press and 2 for release, matching the keyboard message.
			if (IsPressed)
				buffer.EncodeUshort(1, ByteOrder);
			else
				buffer.EncodeUshort(2, ByteOrder);
			// The coordinates are cast to 16 bits, so a negative value wraps, e.g. -1 becomes
			// 65535.
			buffer.EncodeUshort((ushort)X, ByteOrder);
			buffer.EncodeUshort((ushort)Y, ByteOrder);

			stream.WriteBytes(buffer);
		}

		protected static ushort
			TOUCH_REQUEST_ID = 6;
		protected static int
			TOUCH_REQUEST_LENGTH = 10;
	}
}
