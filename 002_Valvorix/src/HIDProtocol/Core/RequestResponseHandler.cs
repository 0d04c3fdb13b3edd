using System;
using System.Threading;
using Valvorix.HIDProtocol.Base;

namespace Valvorix.HIDProtocol.Core
{
    /// <summary>
    /// Request/response engine over an ITransport. Received bytes are fed one at a time to the
    /// parser of the response being waited for; the last parser used stays active, so replies to
    /// plain Send calls still raise DataPacketReceived. The first packet parsed while a response
    /// is pending completes it.
    /// </summary>
    public class RequestResponseHandler : IRequestResponse, IDisposable
    {
        public event EventHandler<DataPacketReceivedEventArgs> DataPacketReceived;

        public event EventHandler<RequestSentEventArgs> RequestSent;

        public event EventHandler<ResponseEventArgs> Response;

        public event EventHandler<ResponseTimeoutEventArgs> ResponseTimeout;

        public event EventHandler<ResponseErrorEventArgs> ResponseError;

        /// <summary>
        /// Milliseconds
        /// </summary>
        public int DefaultTimeout { get; set; } = 1000;

        public ITransport Transport { get; private set; }

        private readonly bool transportOwner;
        private readonly object syncObj = new object();
        private readonly ManualResetEvent responseEvent = new ManualResetEvent(false);
        private IDataPacketParser parser = Base.Response.defaultParser;
        private IResponse pendingResponse;
        private IResponse waitedResponse;
        private bool disposed;

        public RequestResponseHandler(ITransport transport, bool takeTransportOwnership = true)
        {
            Transport = transport;
            transportOwner = takeTransportOwnership;
            Transport.DataReceived += Transport_DataReceived;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            Transport.DataReceived -= Transport_DataReceived;
            if (disposing && transportOwner)
            {
                Transport.Dispose();
            }
        }

        public virtual void Send(IRequest req)
        {
            Transport.Write(req.DataPacket.Data);
            RequestSent?.Invoke(this, new RequestSentEventArgs(req));
        }

        public bool SendAndWait(IRequest req, IResponse response)
        {
            return SendAndWait(req, response, DefaultTimeout);
        }

        public bool SendAndWait(IRequest req, IResponse response, int timeoutMilliSec)
        {
            return SendAndWait(req, response, timeoutMilliSec, 0);
        }

        /// <summary>
        /// Sends the request up to 1 + retries times until a reply arrives. False on timeout and
        /// on an error response; a reply that fails to parse returns true with IsValid false.
        /// </summary>
        public virtual bool SendAndWait(IRequest req, IResponse response, int timeout, int retries)
        {
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                // Registered before sending, so a fast reply is not lost.
                SetPending(response);
                Send(req);
                if (WaitResponse(response, timeout))
                {
                    return true;
                }
                if (response.IsErrorResponse)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for the next packet parsed with the response's parser.
        /// </summary>
        public virtual bool WaitResponse(IResponse response, int timeout)
        {
            lock (syncObj)
            {
                if (waitedResponse != response)
                {
                    SetPending(response);
                }
            }
            bool received = responseEvent.WaitOne(timeout);
            lock (syncObj)
            {
                waitedResponse = null;
                if (pendingResponse == response)
                {
                    pendingResponse = null;
                }
            }
            if (!received)
            {
                ResponseTimeout?.Invoke(this, new ResponseTimeoutEventArgs(response));
                return false;
            }
            return !response.IsErrorResponse;
        }

        private void SetPending(IResponse response)
        {
            lock (syncObj)
            {
                response.Clear();
                IDataPacketParser newParser = response.Parser ?? Base.Response.defaultParser;
                if (newParser != parser)
                {
                    parser = newParser;
                    parser.Reset();
                }
                pendingResponse = response;
                waitedResponse = response;
                responseEvent.Reset();
            }
        }

        protected virtual void Transport_DataReceived(object sender, TransportDataReceivedEventArgs e)
        {
            for (int i = 0; i < e.Length; i++)
            {
                ParseRxResponse(e.Data[i]);
            }
        }

        /// <summary>
        /// Feeds one byte to the active parser; true when it completed a packet.
        /// </summary>
        protected bool ParseRxResponse(byte data)
        {
            IDataPacket packet;
            IResponse response;
            lock (syncObj)
            {
                packet = parser.Parse(data);
                if (packet == null)
                {
                    return false;
                }
                response = pendingResponse;
                pendingResponse = null;
            }

            DataPacketReceived?.Invoke(this, new DataPacketReceivedEventArgs(packet));
            if (response != null)
            {
                response.SetDataPacket(packet);
                OnResponse(response);
            }
            return true;
        }

        protected virtual void OnResponse(IResponse response)
        {
            if (response.IsErrorResponse)
            {
                ResponseError?.Invoke(this, new ResponseErrorEventArgs(response));
            }
            else
            {
                Response?.Invoke(this, new ResponseEventArgs(response));
            }
            responseEvent.Set();
        }
    }
}
