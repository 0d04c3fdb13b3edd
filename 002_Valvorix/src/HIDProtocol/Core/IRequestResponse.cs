/*
 * Synchronous request/response exchange over an ITransport. Send only writes a request.
 * SendAndWait fills the caller's IResponse and returns a bool. One overload takes an explicit
 * timeout, and the other has no timeout argument beside DefaultTimeout. Events report received
 * packets, sent requests, responses, timeouts and errors.
 */
using System;

namespace Valvorix.HIDProtocol.Core
{
    public interface IRequestResponse
    {
        event EventHandler<DataPacketReceivedEventArgs> DataPacketReceived;

        event EventHandler<RequestSentEventArgs> RequestSent;

        event EventHandler<ResponseEventArgs> Response;

        event EventHandler<ResponseTimeoutEventArgs> ResponseTimeout;

        event EventHandler<ResponseErrorEventArgs> ResponseError;

        int DefaultTimeout { get; set; }

        ITransport Transport { get; }

        void Send(IRequest req);

        bool SendAndWait(IRequest req, IResponse response, int timeout);

        bool SendAndWait(IRequest req, IResponse response);
    }
}
