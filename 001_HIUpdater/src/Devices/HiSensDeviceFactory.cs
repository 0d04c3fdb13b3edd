/*
 * Accepts HID devices matching the HiSens bootloader or application IDs and returns null for
 * anything else. A match is wrapped in a HiLinkDevice, not a type of its own.
 */
using Valvorix.HIDProtocol.HiSens;
using Valvorix.UsbLibrary;

namespace HIUpdater.Devices
{
    public class HiSensDeviceFactory : IUsbHidDeviceFactory
    {
        public HiSensDeviceFactory()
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
