/*
 * Carries a ProtocolError code, which Run uses to choose between reconnecting and stopping.
 */
using System;


namespace RemoteViewer.Protocol
{
    public class ProtocolException : Exception
    {
        public ProtocolError ErrorCode;

        public ProtocolException(ProtocolError error)
        {
            ErrorCode = error;
        }
    }
}
