using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.Win32ComPortUtils;

namespace HIUpdater.Devices
{
    /// <summary>
    /// A factory returns null for a port it does not recognize instead of throwing.
    /// </summary>
    public interface ISerialDeviceFactory : IDeviceFactory
    {
        IDevice Create(SerialDeviceInfo serialDeviceInfo);
    }

    /// <summary>
    /// One class may implement both factory interfaces to support both transports.
    /// </summary>
    public interface IUsbHidDeviceFactory : IDeviceFactory
    {
        IDevice Create(HIDDeviceInfo hidDeviceInfo);
    }


}
