using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valvorix.HIDProtocol.Core;

namespace Tests
{
    /// <summary>
    /// Test transport: every write is recorded and answered by Reply (null: no answer), the
    /// answer arriving on another thread as a device's would.
    /// </summary>
    public class FakeTransport : ITransport
    {
        public List<byte[]> Written { get; } = new List<byte[]>();
        public Func<byte[], byte[]> Reply { get; set; } = data => null;

        public event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        public bool IsOpen { get; private set; } = true;

        public void Receive(byte[] data)
        {
            Task.Run(() => DataReceived?.Invoke(this, new TransportDataReceivedEventArgs(data)));
        }

        public uint Write(byte[] data)
        {
            lock (Written)
                Written.Add(data);
            byte[] reply = Reply(data);
            if (reply != null)
                Receive(reply);
            return (uint)data.Length;
        }

        public void Open() { IsOpen = true; }
        public void Close() { IsOpen = false; }
        public void Flush() { }
        public void Dispose() { Close(); }
    }
}
