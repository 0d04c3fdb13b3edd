/*
 * Wraps any HID device whose VID/PID matches the HiLink bootloader or application IDs in a
 * HiLinkDevice, and returns null for every other device.
 */
using Valvorix.HIDProtocol.HiLink;
using Valvorix.UsbLibrary;

namespace HIUpdater.Devices
{
    public class HiLinkDeviceFactory : IUsbHidDeviceFactory
    {
        public HiLinkDeviceFactory()
        {
        }

        public IDevice Create(HIDDeviceInfo hidDeviceInfo)
        {
            if (USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID) ||
               USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                return new HiLinkDevice(hidDeviceInfo);
            }
            return null;
        }
    }
}
