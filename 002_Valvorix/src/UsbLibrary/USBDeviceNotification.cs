using System;
using System.Runtime.InteropServices;

namespace Valvorix.UsbLibrary
{
    /// <summary>
    /// Managed USB device protocol notification service.
    /// </summary>
    public class USBDeviceNotification : Win32DeviceNotification
    {
        /// <summary>
        /// Subscribes to arrival and removal of any USB device interface, using the USB device
        /// interface class GUID.
        /// </summary>
        public USBDeviceNotification() :
                base(new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED"))
        {
        }
    }

    /// <summary>
    /// Managed HID device notification service.
    /// </summary>
    public class HIDDeviceNotification : Win32DeviceNotification
    {
        /// <summary>
        /// Same notification service, filtered to HID device interfaces.
        /// </summary>
        public HIDDeviceNotification() :
                base(Win32Usb.HIDGuid)
        {
        }
    }

    /// <summary>
    /// Exception class for USB devices.
    /// </summary>
    public class HIDDeviceException : System.ApplicationException
    {
        public HIDDeviceException(string strMessage)
            : base(strMessage)
        {
        }

        /// <summary>
        /// Generates an exception including the last win32 error code.
        /// </summary>
        /// <param name="strMessage">Log message</param>
        /// <returns>Device exception</returns>
        public static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            // The error code is read when the exception is built. Call this straight after the
            // failing Win32 call, before other calls overwrite it. It is formatted as 8 hex
            // digits.
            return new HIDDeviceException(string.Format("Msg:{0} WinEr:{1:X8}",
                    strMessage, Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// Generates an exception with the given message.
        /// </summary>
        /// <param name="strMessage">Log message</param>
        /// <returns>Device exception</returns>
        public static HIDDeviceException GenerateError(string strMessage)
        {
            return new HIDDeviceException(string.Format("Msg:{0}", strMessage));
        }
    }

}
