/*
 * Builds a GykoProDevice from either a HID or a serial port description, and returns null when the
 * description does not match this device.
 */
using Valvorix.HIDProtocol.GykoPro;
using Valvorix.UsbLibrary;
using static Valvorix.UsbLibrary.Win32ComPortUtils;

namespace HIUpdater.Devices
{
    public class GykoProDeviceFactory : IUsbHidDeviceFactory, IDeviceFactory, ISerialDeviceFactory
    {

        public GykoProDeviceFactory()
        {
        }

        public IDevice Create(HIDDeviceInfo hidDeviceInfo)
        {
            if (USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                return new GykoProDevice(hidDeviceInfo);
            }
            else
                return null;
        }

        public IDevice Create(SerialDeviceInfo serialDeviceInfo)
        {
            // The match is an exact, case-sensitive string comparison, so any other bus
            // description yields null.
            if (serialDeviceInfo.bus_description == "GYKOBOOT")
                return new GykoProDevice(serialDeviceInfo);
            else 
                return null;
        }
    }
}
