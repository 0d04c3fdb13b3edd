/*
 * Accepts only the HiSens light bootloader/application IDs and wraps a match in a
 * HiLinkLightDevice that carries the programmer executable path. HiLinkLightDeviceFactory also
 * matches these IDs and builds the same device type.
 */
using Valvorix.HIDProtocol.HiSensLight;
using Valvorix.UsbLibrary;

namespace HIUpdater.Devices
{
    public class HiSensLightDeviceFactory : IUsbHidDeviceFactory
    {
        private readonly string _PIC24HIDBootLdrProgExePath;

        public HiSensLightDeviceFactory(string PIC24HIDBootLdrProgExePath)
        {
            _PIC24HIDBootLdrProgExePath = PIC24HIDBootLdrProgExePath;
        }

        public IDevice Create(HIDDeviceInfo hidDeviceInfo)
        {
            if (USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID) ||
            USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                // Same construction as in HiLinkLightDeviceFactory, so both factories give
                // identical devices for a HiSens light match.
                return new HiLinkLightDevice(hidDeviceInfo, _PIC24HIDBootLdrProgExePath);
            }
            return null;
        }
    }
}
