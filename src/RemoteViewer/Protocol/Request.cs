/*
 * Base for messages run on the open ProtocolStream.
 */
using System.Net.Sockets;


using HMI.DataHandling;
using HMI.Utils;


namespace RemoteViewer.Protocol
{
	public abstract class Request
	{
		public abstract void Execute(ProtocolStream stream);
	}
}
