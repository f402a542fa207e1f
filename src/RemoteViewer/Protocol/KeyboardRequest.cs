/*
 * Sends a key press or release as an 8-byte little-endian message made of id 7, a reserved zero
 * word, an action word and the key code. Nothing is read back.
 */
using System.Net.Sockets;

using HMI.DataHandling;

namespace RemoteViewer.Protocol
{
	public class KeyboardRequest : Request
	{
		public int KeyCode;
		public bool IsPressed;

		public KeyboardRequest(int keyCode, bool isPressed)
		{
			KeyCode = keyCode;
			IsPressed = isPressed;
		}

		public override void Execute(ProtocolStream stream)
		{
			ByteOrder ByteOrder = ByteOrder.LittleEndian;
			DataBuffer buffer = new DataBuffer(KEYBOARD_REQUEST_LENGTH);

			// send Key Event
			buffer.EncodeUshort(KEYBOARD_REQUEST_ID, ByteOrder);
			buffer.EncodeUshort(0, ByteOrder); // reserved, 0
			// The action word is 1 for press and 2 for release.
			if (IsPressed)
				buffer.EncodeUshort(1, ByteOrder);
			else
				buffer.EncodeUshort(2, ByteOrder);
			// Only the low 16 bits of the key code are sent.
			buffer.EncodeUshort((ushort)KeyCode, ByteOrder);

			stream.WriteBytes(buffer);
		}

		protected static ushort
			KEYBOARD_REQUEST_ID = 7;
		protected static int
			KEYBOARD_REQUEST_LENGTH = 8;
	}
}
