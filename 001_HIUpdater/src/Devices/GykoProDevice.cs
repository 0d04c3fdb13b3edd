/*
 * Represents a GykoPro unit found either as a HID device or as a serial port, and records its type
 * and state in a DeviceInfo that callers read and that CollectDeviceInfo fills in. A HID-found
 * unit is classed as bootloader or application by its VID/PID, while a serial-found unit is always
 * treated as bootloader. Only an application-state unit is queried over HID for its versions and
 * serial number. GetUpdater hands the instance to a GykoProUpdater.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Valvorix.GykoPro;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Transport;
using Valvorix.HIDProtocol.GykoPro;
using Valvorix.UsbLibrary;
using static Valvorix.UsbLibrary.Win32ComPortUtils;
using System.Windows.Forms;

namespace HIUpdater.Devices
{
    public class GykoProDevice : IDevice, IUsbHidDevice, ISerialDevice
    {

        private readonly HIDDeviceInfo _hidDeviceInfo;
        private readonly SerialDeviceInfo _serialDeviceInfo;
        private readonly DeviceInfo _deviceInfo;

        public HIDDeviceInfo HidDevInfo { get { return _hidDeviceInfo; }  }
        public DeviceInfo DeviceInfo { get { return _deviceInfo; } }

        public bool IsReady { get { return true; } }

        public SerialDeviceInfo SerialDevInfo { get { return _serialDeviceInfo; } }

        public GykoProDevice(HIDDeviceInfo hidDeviceInfo)
        {
            _hidDeviceInfo = hidDeviceInfo;
            _deviceInfo = new DeviceInfo
            {
                DeviceType = SupportedDeviceTypes.GYKOPRO,
                DeviceState = DeviceState.UNKNOWN
            };

            // The bootloader check runs first; a VID/PID that matches neither keeps the state
            // UNKNOWN, so CollectDeviceInfo skips the query and the updater takes neither of its
            // branches.
            if (USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceState = DeviceState.BOOTLOADER;
            }
            else if (USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceState = DeviceState.APPLICATION;
            }
        }

        /// <summary>
        /// Serial-found units have no HID info, so HidDevInfo is null and Equals never matches
        /// them, not even to themselves.
        /// </summary>
        public GykoProDevice(SerialDeviceInfo serialDeviceInfo)
        {
            _serialDeviceInfo = serialDeviceInfo;
            _deviceInfo = new DeviceInfo
            {
                DeviceType = SupportedDeviceTypes.GYKOPRO,
                DeviceState = DeviceState.BOOTLOADER
            };

        }

        /// <summary>
        /// Sends GET_HWSW_INFORMATION and copies the boot and application versions and the serial
        /// number into the shared DeviceInfo. Any failure is only traced, so the returned info
        /// keeps whatever it held before. The work runs synchronously and its result is wrapped in
        /// a completed task.
        /// </summary>
        public Task<DeviceInfo> CollectDeviceInfo()
        {
            if (_deviceInfo.DeviceState == DeviceState.APPLICATION)
            {
                try
                {
                    using (var comm = new CommHandler(new HIDTransport(this._hidDeviceInfo), true))
                    {
                        Request req = new Request(Valvorix.HIDProtocol.Base.CommandEnum.GET_HWSW_INFORMATION);
                        ResponseHwSwInformation res = new ResponseHwSwInformation();

                        if (!comm.SendAndWait(req, res) || res.IsValid == false)
                        {
                            throw new Exception("Unable to query hw/sw info from device");
                        }
                        _deviceInfo.InstalledBootVersion = new Version(res.VersionBootMajor, res.VersionBootMinor, res.VersionBootRev);
                        _deviceInfo.InstalledAppVersion = new Version(res.VersionAppMajor, res.VersionAppMinor, res.VersionAppRev);
                        _deviceInfo.SerialNo = res.SerialNo;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"Error querying device info from {_deviceInfo.DeviceType.ToString()}, {_hidDeviceInfo.VID:X4}:{_hidDeviceInfo.PID:X4}, {e.Message}");
                }
            }
            
            return Task.FromResult( _deviceInfo );
        }

        public IDeviceUpdate GetUpdater(string baseDirectoryPath)
        {
            return new GykoProUpdater(this, baseDirectoryPath);
        }

        public Task PrepareForFirmwareUpdate()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Two devices are equal when both expose HID info with the same device path; non-HID
        /// devices and a null other compare unequal.
        /// </summary>
        public bool Equals(IDevice other)
        {
            if(other is IUsbHidDevice otherUsb)
            {
                return this.HidDevInfo != null && this.HidDevInfo.DevicePath == otherUsb.HidDevInfo?.DevicePath;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            // An object that is not an IDevice becomes null through the as cast and so compares
            // unequal.
            return this.Equals(obj as IDevice);
        }

        /// <summary>
        /// Must agree with Equals, which compares by HID device path; a serial device has none.
        /// </summary>
        public override int GetHashCode()
        {
            return _hidDeviceInfo?.DevicePath.GetHashCode() ?? 0;
        }
    }
}
