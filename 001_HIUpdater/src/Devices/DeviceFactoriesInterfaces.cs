using Valvorix.UsbLibrary;
using static Valvorix.UsbLibrary.Win32ComPortUtils;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Common base of the device factories, kept together in MainForm's priority list.
    /// </summary>
    public interface IDeviceFactory
    {
    }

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
