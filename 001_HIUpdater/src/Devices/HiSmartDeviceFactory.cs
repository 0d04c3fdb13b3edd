using Valvorix.HIDProtocol.HiSmart;
using Valvorix.UsbLibrary;
using static Valvorix.UsbLibrary.Win32ComPortUtils;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Factory to create an HiSmartDevice object regardless of the underlying layer (HID or Serial) 
    /// assigning the correct instance of IDeviceCommunication to HiSmartDevice
    /// </summary>
    public class HiSmartDeviceFactory : IUsbHidDeviceFactory, ISerialDeviceFactory
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public HiSmartDeviceFactory()
        {            
        }

        /// <summary>
        /// Create a HiSmartDevice object specific for HID communication 
        /// registering a specific class instance implementing
        /// IDeviceCommunication to talk to an HID device
        /// </summary>
        /// <returns>
        /// IDevice object (HiSmartDevice)
        /// </returns>
        public IDevice Create(HIDDeviceInfo hidDeviceInfo)
        {
            // The HID path accepts only the application VID/PID pair, so a HiSmart unit
            // enumerating in bootloader mode is not matched here.
            if (USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                // The device object receives the HID descriptor, so it talks over HID rather than
                // the serial port.
                return new HiSmartDevice(hidDeviceInfo);
            }

            // Null means "not mine", letting the caller try other factories on the same HID
            // device.
            return null;
        }

        /// <summary>
        /// Create a HiSmartDevice object specific for COM Serial communication 
        /// registering a specific class instance implementing
        /// IDeviceCommunication to talk to a COM Serial device
        /// </summary>
        /// <returns>
        /// IDevice object (HiSmartDevice)
        /// </returns>
        public IDevice Create(SerialDeviceInfo serialDeviceInfo)
        {
            // Serial ports carry no VID/PID here, so the match relies solely on an exact bus
            // description string.
            if (HiSmartDevice.HISMART_COM_BUS_DESCRIPTION == serialDeviceInfo.bus_description)
                return new HiSmartDevice(serialDeviceInfo);

            // Null signals an unrecognized port; callers must skip it rather than treat it as an
            // error.
            return null;
        } 
    }
}
