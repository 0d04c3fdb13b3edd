/*
 * Disposable byte link: open, close, flush, write bytes and receive data through the DataReceived
 * event.
 */
using System;

namespace Valvorix.HIDProtocol.Core
{
    public interface ITransport : IDisposable
    {
        event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        bool IsOpen { get; }

        void Open();

        void Close();

        void Flush();

        uint Write(byte[] data);
    }
}
