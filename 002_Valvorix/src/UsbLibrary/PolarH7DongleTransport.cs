/*
 * Opens the Polar H7 dongle as a BlueradioDongleTransport, with its own USB IDs and a fixed 230400
 * baud.
 */
using Valvorix.HIDProtocol.Transport;
using Valvorix.HIDProtocol.Core;
using Valvorix.UsbLibrary.FTD2XX_NET;

namespace Valvorix.UsbLibrary
{
    public class PolarH7DongleTransport : BlueradioDongleTransport
    {
        public const int USBVid = 0x0403;
        public const int USBPid = 0x6015;
        public const uint Baudrate = 230400;

        public PolarH7DongleTransport(string ftdiSerialNo):base(ftdiSerialNo, Baudrate) { }
    }
}
