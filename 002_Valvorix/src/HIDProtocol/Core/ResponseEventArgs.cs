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
}
