/*
 * Builds a HiLinkLightDevice for HID devices that match either the HiLink light or the HiSens
 * light bootloader/application IDs. The stored programmer executable path is handed to every
 * device it creates, and any other VID/PID yields null.
 */
using Valvorix.HIDProtocol.HiLinkLight;
using Valvorix.UsbLibrary;

namespace HIUpdater.Devices
{
    public class HiLinkLightDeviceFactory : IUsbHidDeviceFactory
    {
        /// <summary>
        /// Set once in the constructor and passed unchanged to each HiLinkLightDevice created here.
        /// </summary>
        private readonly string _PIC24HIDBootLdrProgExePath;

        public HiLinkLightDeviceFactory(string PIC24HIDBootLdrProgExePath)
        {
            _PIC24HIDBootLdrProgExePath = PIC24HIDBootLdrProgExePath;
        }

        public IDevice Create(HIDDeviceInfo hidDeviceInfo)
        {
            // The HiSens light IDs are named with a full namespace because the using directive
            // only brings in the HiLink light USBIDs.
            if (USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID) ||
            USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID) ||
            Valvorix.HIDProtocol.HiSensLight.USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID) ||
            Valvorix.HIDProtocol.HiSensLight.USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                return new HiLinkLightDevice(hidDeviceInfo, _PIC24HIDBootLdrProgExePath);
            }
            return null;
        }
    }
}
