/*
 * Task-returning form of ITransport. It does not inherit ITransport, so code written for one
 * cannot take the other without an adapter.
 */
using System;
using System.Threading.Tasks;

namespace Valvorix.HIDProtocol.Core
{
    public interface ITransportAsync : IDisposable
    {
        event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        bool IsOpen { get; }

        Task Open();

        Task Close();

        Task Flush();

        Task<uint> Write(byte[] data);
    }
}
