/*
 * Task-based counterpart of IRequestResponse, bound to an ITransportAsync instead of an
 * ITransport. Send completes as a Task, and SendAndWait yields its bool through Task<bool>. It
 * does not derive from IRequestResponse, so the two cannot be swapped. It raises the same five
 * events.
 */
using System;
using System.Threading.Tasks;

namespace Valvorix.HIDProtocol.Core
{
    public interface IRequestResponseAsync
    {
        event EventHandler<DataPacketReceivedEventArgs> DataPacketReceived;

        event EventHandler<RequestSentEventArgs> RequestSent;

        event EventHandler<ResponseEventArgs> Response;

        event EventHandler<ResponseTimeoutEventArgs> ResponseTimeout;

        event EventHandler<ResponseErrorEventArgs> ResponseError;

        int DefaultTimeout { get; set; }

        ITransportAsync Transport { get; }

        Task Send(IRequest req);

        Task<bool> SendAndWait(IRequest req, IResponse response, int timeout);

        Task<bool> SendAndWait(IRequest req, IResponse response);
    }
}
