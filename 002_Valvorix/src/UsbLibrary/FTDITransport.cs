using System;
using System.IO;
using System.Threading;
using Valvorix.HIDProtocol.Core;
using Valvorix.UsbLibrary.FTD2XX_NET;

namespace Valvorix.UsbLibrary
{
    /// <summary>
    /// Serial transport over an FTDI chip found by its serial number. Open configures the chip
    /// through InitFTDI and starts a thread that raises DataReceived for the bytes read.
    /// </summary>
    public class FTDITransport : ISerialTransport, IDisposable
    {
        private const int IDLE_POLL_MS = 2;

        protected FTDI ftdi;
        private readonly string ftdiSerialNo;
        private Thread rxThread;
        private volatile bool stopRx;

        public event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        public bool IsOpen { get { return ftdi != null && ftdi.IsOpen; } }

        public FTDITransport(string ftdiSerialNo)
        {
            this.ftdiSerialNo = ftdiSerialNo;
        }

        /// <summary>
        /// Line settings of the chip, applied on each Open.
        /// </summary>
        protected virtual void InitFTDI(FTDI instance)
        {
        }

        public void Open()
        {
            if (IsOpen)
            {
                return;
            }
            FTDI instance = new FTDI();
            FTDI.FT_STATUS status = instance.OpenBySerialNumber(ftdiSerialNo);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                throw new IOException("Cannot open FTDI device " + ftdiSerialNo + ": " + status);
            }
            try
            {
                InitFTDI(instance);
            }
            catch
            {
                instance.Close();
                throw;
            }
            ftdi = instance;
            stopRx = false;
            rxThread = new Thread(RxThreadMethod) { IsBackground = true };
            rxThread.Start();
        }

        public void Close()
        {
            if (ftdi == null)
            {
                return;
            }
            stopRx = true;
            if (rxThread != Thread.CurrentThread)
            {
                rxThread.Join();
            }
            rxThread = null;
            ftdi.Close();
            ftdi = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Drops the bytes the chip holds that were not read yet.
        /// </summary>
        public void Flush()
        {
            if (IsOpen)
            {
                ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
            }
        }

        public uint Write(byte[] data)
        {
            uint written = 0;
            if (!IsOpen || ftdi.Write(data, data.Length, ref written) != FTDI.FT_STATUS.FT_OK)
            {
                throw new IOException("Write to FTDI device " + ftdiSerialNo + " failed");
            }
            return written;
        }

        public void SerialBreak(bool state)
        {
            if (IsOpen)
            {
                ftdi.SetBreak(state);
            }
        }

        private void RxThreadMethod()
        {
            while (!stopRx)
            {
                uint available = 0;
                if (ftdi.GetRxBytesAvailable(ref available) == FTDI.FT_STATUS.FT_OK && available > 0)
                {
                    byte[] buffer = new byte[available];
                    uint read = 0;
                    ftdi.Read(buffer, available, ref read);
                    if (read > 0)
                    {
                        Array.Resize(ref buffer, (int)read);
                        DataReceived?.Invoke(this, new TransportDataReceivedEventArgs(buffer));
                    }
                }
                else
                {
                    Thread.Sleep(IDLE_POLL_MS);
                }
            }
        }
    }
}
