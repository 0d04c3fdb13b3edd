using System;
using System.Threading;
using Valvorix.UsbLibrary.FTD2XX_NET;

namespace Valvorix.UsbLibrary
{
    public class BlueradioDongleException : Exception
    {
        public BlueradioDongleException(string msg) : base(msg) { }
    }

    /// <summary>
    /// Transport of the Blueradio dongle: an FTDI chip whose CBUS0 pin drives the reset of the
    /// Bluetooth module.
    /// </summary>
    public class BlueradioDongleTransport : FTDITransport
    {
        public const uint DefaultBaudrate = 115200;
        /// <summary>
        /// CBUS bit-bang mode; mask 0x10 drives CBUS0 low, 0x11 drives it high.
        /// </summary>
        private const byte CBUS_BITBANG = 0x20;

        private readonly uint baudrate = DefaultBaudrate;

        public BlueradioDongleTransport(string ftdiSerialNo) : base(ftdiSerialNo) { }

        public BlueradioDongleTransport(string ftdiSerialNo, uint baudrate) : base(ftdiSerialNo)
        {
            this.baudrate = baudrate;
        }

        protected override void InitFTDI(FTDI instance)
        {
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.ResetDevice(), "ResetDevice");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetBaudRate(baudrate), "SetBaudRate");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE), "SetDataCharacteristics(8N1)");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0, 0), "SetFlowControl(RTS/CTS)");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.Purge(FTDI.FT_PURGE.FT_PURGE_RX), "PurgeRX");
            LairdDongleTransportException.ThrowIfStatusNotOK(instance.SetLatency(2), "SetLatency(2)");
        }

        /// <summary>
        /// Holds the module in reset for 100 ms, then releases it.
        /// </summary>
        public void ModuleReset()
        {
            if (!IsOpen)
            {
                throw new BlueradioDongleException("Transport not open");
            }
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.SetBitMode(0x10, CBUS_BITBANG), "SetBitMode(CBUS0 low)");
            Thread.Sleep(100);
            LairdDongleTransportException.ThrowIfStatusNotOK(ftdi.SetBitMode(0x11, CBUS_BITBANG), "SetBitMode(CBUS0 high)");
        }
    }
}
