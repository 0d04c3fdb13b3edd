/*
 * Opens a Laird dongle as an FTDITransport, applying its serial settings when the device is set up
 * and offering a pin sequence to leave autorun. Each FTDI call's status goes through
 * LairdDongleTransportException.ThrowIfStatusNotOK, so the first failing step throws with its
 * label.
 */
using System;
using Valvorix.HIDProtocol.Transport;
using Valvorix.HIDProtocol.Core;
using Valvorix.UsbLibrary.FTD2XX_NET;
using System.Threading;

namespace Valvorix.UsbLibrary
{
    public class LairdDongleTransport : FTDITransport
    {
        public const UInt16 USBVid = 0x0403;
        public const UInt16 USBPid = 0x6001;
        public const uint DefaultBaudrate = 921600;

        private uint baudrate = DefaultBaudrate;

        public LairdDongleTransport(string ftdiSerialNo) : base(ftdiSerialNo) { }
        public LairdDongleTransport(string ftdiSerialNo, uint baudrate) : base(ftdiSerialNo) 
        {
            this.baudrate = baudrate;
        }



        /// <summary>
        /// Applies these settings in order: a reset; the baud rate (921600 unless the constructor
        /// was given one); 8 data bits, 1 stop bit and no parity; RTS/CTS flow control; an RX
        /// purge; a 2 ms latency timer; and a 16384-byte IN transfer size.
        /// </summary>
        protected override void InitFTDI(FTDI instance)
        {
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.ResetDevice(), "ResetDevice");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetBaudRate(this.baudrate), "SetBaudRate");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE), "SetDataCharacteristics(8N1)");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0, 0), "SetFlowControl(RTS/CTS)");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.Purge(FTDI.FT_PURGE.FT_PURGE_RX), "PurgeRX");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetLatency(2), "SetLatency(2)");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.InTransferSize(16384), "InTransferSize(16384)");
        }

        public void ExitAutorun()
        {
            if (!IsOpen)
            {
                throw new LairdDongleTransportException("Transport not open");
            }
            uint bytesWritten = 0;
            // Switches to asynchronous bit-bang mode and writes three pin states, labelled DCD
            // high, low, then high. Each state is held for 400 ms before bit-bang mode is reset.
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.SetBitMode(0xC2, 0x01), "SetBitMode(AsyncBitbang)");
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.Write(new byte[] { 0x42 }, 1, ref bytesWritten), "Write(RXD_H,RI_L,DCD_H)");
            Thread.Sleep(400);
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.Write(new byte[] { 0x02 }, 1, ref bytesWritten), "Write(RXD_H,RI_L,DCD_L)");
            Thread.Sleep(400);
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.Write(new byte[] { 0x42 }, 1, ref bytesWritten), "Write(RXD_H,RI_L,DCD_H)");
            Thread.Sleep(400);
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.SetBitMode(0, 0), "SetBitMode(Reset)");
            // The rate ends at 115200, not the rate InitFTDI set, so later traffic on this
            // transport uses 115200.
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.SetBaudRate(115200), "SetBaudRate(115200)");
        }
    }
}
