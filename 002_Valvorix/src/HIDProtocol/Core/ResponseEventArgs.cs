/*
 * Event argument classes that each pass one value to handlers: a response, a received data packet,
 * a sent request or raw transport bytes. The value is set once by the constructor and has a
 * private setter, so handlers can read it but not replace it.
 */
using System;

namespace Valvorix.HIDProtocol.Core
{
    public class ResponseEventArgs : EventArgs
    {
        public IResponse Response { get; private set; }
        public ResponseEventArgs(IResponse response)
        {
            this.Response = response;
        }
    }

    public class ResponseErrorEventArgs : EventArgs
    {
        public IResponse Response { get; private set; }
        public ResponseErrorEventArgs(IResponse response)
        {
            this.Response = response;
        }
    }

    public class DataPacketReceivedEventArgs : EventArgs
    {
        public IDataPacket Packet { get; private set; }
        public DataPacketReceivedEventArgs(IDataPacket dp)
        {
            this.Packet = dp;
        }
    }

    public class RequestSentEventArgs : EventArgs
    {
        public IRequest Request { get; private set; }
        public RequestSentEventArgs(IRequest request)
        {
            this.Request = request;
        }
    }

    public class ResponseTimeoutEventArgs : EventArgs
    {
        public IResponse Response { get; private set; }
        public ResponseTimeoutEventArgs(IResponse response)
        {
            this.Response = response;
        }
    }

    /// <summary>
    /// Bytes received by a transport; Length is the number of bytes in Data.
    /// </summary>
    public class TransportDataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }
        /// <summary>
        /// Computed from Data on every read, so it always matches the array given to the
        /// constructor; a null array makes this getter throw.
        /// </summary>
        public int Length { get { return Data.Length; } }
        public TransportDataReceivedEventArgs(byte[] data)
        {
            this.Data = data;
        }
    }
}
