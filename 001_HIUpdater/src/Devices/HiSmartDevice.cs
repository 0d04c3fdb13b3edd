/*
 * Represents a HiSmart unit that is found either as a serial port in bootloader mode or as a HID
 * device in application mode. The constructor that is used fixes DeviceState for the instance's
 * lifetime. CollectDeviceInfo fills in versions and serial number over HID only in application
 * state. A bootloader-state instance keeps the serial number parsed from the port's parent string.
 * Flashing is delegated to HiSmartUpdater.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using static Valvorix.UsbLibrary.Win32ComPortUtils;
using System;
using System.Threading.Tasks;

namespace HIUpdater.Devices
{
    public class HiSmartDevice : IDevice, IUsbHidDevice, ISerialDevice
    {
        private readonly SerialDeviceInfo _serialDevInfo;

        private readonly HIDDeviceInfo _hidDeviceInfo;

        private readonly DeviceInfo _deviceInfo;

        public static readonly string HISMART_COM_BUS_DESCRIPTION = @"HISmart DFU Bootloader";

        public HiSmartDevice(SerialDeviceInfo serialDevInfo)
        {
            _serialDevInfo = serialDevInfo;
            _deviceInfo = new DeviceInfo
            {
                DeviceType = SupportedDeviceTypes.HISMART,
                DeviceState = DeviceState.BOOTLOADER,
                SerialNo = 0
            };
            // Skips "HST" plus three more characters and parses the rest. For example, a parent
            // ending "HST001042" yields "042", which gives 42. If parsing fails, SerialNo stays 0.
            if (uint.TryParse(serialDevInfo.parent.Substring(serialDevInfo.parent.IndexOf(@"HST") + 6), out uint result))
            {
                _deviceInfo.SerialNo = result;
            }

        }

        /// <summary>
        /// Only the HID info is set here, so SerialDevInfo is null for application-state devices.
        /// </summary>
        public HiSmartDevice(HIDDeviceInfo hidDeviceInfo)
        {
            _hidDeviceInfo = hidDeviceInfo;
            _deviceInfo = new DeviceInfo
            {
                DeviceType = SupportedDeviceTypes.HISMART,
                DeviceState = DeviceState.APPLICATION
            };


        }

        public DeviceInfo DeviceInfo => _deviceInfo;

        public bool IsReady => true;

        public SerialDeviceInfo SerialDevInfo => _serialDevInfo;

        public HIDDeviceInfo HidDevInfo => _hidDeviceInfo;

        public Task<DeviceInfo> CollectDeviceInfo()
        {
            // Bootloader-state devices skip the query and return without any version data.
            if (_deviceInfo.DeviceState == DeviceState.APPLICATION)
            {
                using (RequestResponseHandler reqresp = new RequestResponseHandler(new HIDTransport(_hidDeviceInfo), true))
                {
                    ResponseHwSwInformation response = new ResponseHwSwInformation();
                    // Both a failed exchange and a response that fails validation throw. In that
                    // case _deviceInfo is left unchanged.
                    if (!reqresp.SendAndWait(new Request(CommandEnum.GET_HWSW_INFORMATION), response) || !response.IsValid)
                    {
                        throw new Exception("Unable to query hismart hw/sw info");
                    }
                    _deviceInfo.InstalledBootVersion = new Version(response.VersionBootMajor, response.VersionBootMinor, response.VersionBootRev);
                    _deviceInfo.InstalledAppVersion = new Version(response.VersionAppMajor, response.VersionAppMinor, response.VersionAppRev);
                    _deviceInfo.SerialNo = response.SerialNo;
                }
            }
            // Returns the same mutable DeviceInfo instance every time, so callers see later
            // updates to it.
            return Task.FromResult(_deviceInfo);
        }

        public Task PrepareForFirmwareUpdate()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Equality is reference identity, so two instances built for the same physical device
        /// compare unequal.
        /// </summary>
        public bool Equals(IDevice other)
        {
            return ReferenceEquals(this, other);
        }

        public IDeviceUpdate GetUpdater(string baseDirectoryPath)
        {
            return new HiSmartUpdater(this, baseDirectoryPath);
        }
    }
}
