using System;
using System.Threading;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.UsbLibrary.HiFamily
{
    /// <summary>
    /// ITransport over the Bluetooth module UART bridge. Open enables the bridge and starts a
    /// thread that polls the received data; Write sends the data in pieces that fit one request.
    /// </summary>
    public class BtmBridgeTransport : ITransport
    {
        /// <summary>
        /// Data bytes that one transmit request carries.
        /// </summary>
        public const int MAX_TX_DATA = 56;
        private const int IDLE_POLL_MS = 10;

        private readonly BtmBridgeImpl bridge;
        private Thread rxThread;
        private volatile bool stopRx;

        public event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        public bool IsOpen { get { return rxThread != null; } }

        public BtmBridgeTransport(BtmBridgeImpl bridge)
        {
            this.bridge = bridge;
        }

        public void Open()
        {
            if (IsOpen)
            {
                return;
            }
            bridge.EnableBridge();
            stopRx = false;
            rxThread = new Thread(RxThreadMethod) { IsBackground = true };
            rxThread.Start();
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            stopRx = true;
            rxThread.Join();
            rxThread = null;
            bridge.DisableBridge();
        }

        public void Dispose()
        {
            Close();
        }

        public void Flush()
        {
        }

        /// <summary>
        /// Returns the number of bytes sent; it stops at the first piece the device refuses.
        /// </summary>
        public uint Write(byte[] data)
        {
            uint written = 0;
            while (written < data.Length)
            {
                int len = Math.Min(MAX_TX_DATA, data.Length - (int)written);
                byte[] piece = new byte[len];
                Array.Copy(data, written, piece, 0, len);
                if (!bridge.SetTxData(piece))
                {
                    break;
                }
                written += (uint)len;
            }
            return written;
        }

        private void RxThreadMethod()
        {
            while (!stopRx)
            {
                byte[] data = bridge.GetRxData();
                if (data.Length > 0)
                {
                    DataReceived?.Invoke(this, new TransportDataReceivedEventArgs(data));
                }
                else
                {
                    Thread.Sleep(IDLE_POLL_MS);
                }
            }
        }
    }
}
