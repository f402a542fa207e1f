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
		}
	}
}
