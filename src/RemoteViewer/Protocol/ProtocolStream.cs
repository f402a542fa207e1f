/*
 * Wraps a NetworkStream so every read and write waits at most TimeoutMS, and every failure comes
 * out as a ProtocolException. ReadBytes keeps reading until the full count arrives, because one
 * read may return fewer bytes. WriteBytes sends the encoded part of a DataBuffer in one write.
 */
using System;
using System.Net.Sockets;


using HMI.DataHandling;
using HMI.Utils;


namespace RemoteViewer.Protocol
{
	public class ProtocolStream
	{
		public NetworkStream Stream;
		public int TimeoutMS;

		public ProtocolStream(NetworkStream stream, int timeoutMS)
		{
			Stream = stream;
			TimeoutMS = timeoutMS;
		}

		public void ReadBytes(DataBuffer dataBuffer, int numBytesToRead, int offset = 0)
		{
			ReadBytes(dataBuffer.Buffer, numBytesToRead, offset);
		}

		public void ReadBytes(byte[] dataBuffer, int numBytesToRead, int offset = 0)
		{
			int bytesReadTotal = 0;
			while (bytesReadTotal < numBytesToRead)
			{
				// Each read continues where the last stopped, e.g. 16 bytes arriving as 10 then 6
				// make the second read start at offset + 10 and ask for 6.
				IAsyncResult result = Stream.BeginRead(dataBuffer, bytesReadTotal + offset, numBytesToRead - bytesReadTotal, null, null);
				if (result.AsyncWaitHandle.WaitOne(TimeoutMS))
				{
					try
					{
						int read = Stream.EndRead(result);
						if (read == 0)
						{
							// Zero bytes means the peer closed the connection; this is reported
							// the same way as a timeout.
							throw new ProtocolException(ProtocolError.StreamReadTimeOut);
						}
						else
							bytesReadTotal += read;
					}
					catch (Exception e) when (!(e is ProtocolException))
					{
						throw new ProtocolException(ProtocolError.ProtocolError);
					}

				}
				else
				{
					throw new ProtocolException(ProtocolError.StreamReadTimeOut);
				}
			}
		}

		public void WriteBytes(DataBuffer dataBuffer)
		{
			// Sends the bytes from 0 up to EndPosition.
			IAsyncResult result = Stream.BeginWrite(dataBuffer.Buffer, 0, dataBuffer.EndPosition, null, null);
			if (result.AsyncWaitHandle.WaitOne(TimeoutMS))
			{
				Stream.EndWrite(result);
			}
			else
			{
				Trace.Debug("Write error - data may not have been sent");
				throw new ProtocolException(ProtocolError.ConnectionError);
			}
		}
	}
}
