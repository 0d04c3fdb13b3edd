/*
 * Wraps one HiLink Light or HiSens Light USB HID device, classifying it by VID/PID into bootloader
 * or application state held in one DeviceInfo object. Version and serial number come from an
 * external PIC24 bootloader programmer executable. The instance stores its path, and
 * HiLinkLightUpdater later reuses that path for flashing. Switching into the bootloader uses the
 * HID request/response protocol directly. GetUpdater passes this instance to a HiLinkLightUpdater,
 * and equality follows the HID device path.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.HiLinkLight;
using Valvorix.HIDProtocol.HiSensLight;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using HIUpdater.Utils;
using Valvorix.UsbLibrary.MicrochipHarmony;
using System;
using System.Threading.Tasks;
using System.Diagnostics;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Represents a HiLink Light or HiSens Light device.
    /// It can either be in bootloader state or in application state.
    /// 
    /// If it's in application state, we need to switch it to bootloader state
    /// to be able to write a new firmware.
    /// </summary>
    public class HiLinkLightDevice : IDevice, IUsbHidDevice
    {
        private readonly HIDDeviceInfo _hidDeviceInfo;
        /// <summary>
        /// Path to the external programmer executable, used by CollectDeviceInfo and read by
        /// HiLinkLightUpdater when flashing firmware.
        /// </summary>
        private readonly string _PIC24HIDBootLdrProgExePath;
        private readonly DeviceInfo _deviceInfo;

        public string PIC24HIDBootLdrProgExePath
        {
            get => _PIC24HIDBootLdrProgExePath;
        }

        public HIDDeviceInfo HidDevInfo
        {
            get => _hidDeviceInfo;
        }

        public DeviceInfo DeviceInfo
        {
            get => _deviceInfo;
        }

        /// <summary>
        /// True only in BOOTLOADER state, which in this class comes from the VID/PID match alone
        /// because CollectDeviceInfo never changes the state.
        /// </summary>
        public bool IsReady { get => _deviceInfo.DeviceState == DeviceState.BOOTLOADER;  }

        /// <summary>
        /// As in the HiLink constructor, HiSens Light matches are checked last and override HiLink
        /// Light ones; an unmatched ID pair leaves UNKNOWN with DeviceType unassigned.
        /// </summary>
        public HiLinkLightDevice(HIDDeviceInfo hidDeviceInfo, string PIC24HIDBootLdrProgExePath)
        {
            _hidDeviceInfo = hidDeviceInfo;
            _PIC24HIDBootLdrProgExePath = PIC24HIDBootLdrProgExePath;
            _deviceInfo = new DeviceInfo() { DeviceState = DeviceState.UNKNOWN };

            // Get hilink type
            if (Valvorix.HIDProtocol.HiLinkLight.USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HILINK_LIGHT;
                _deviceInfo.DeviceState = DeviceState.BOOTLOADER;
            }
            else if (Valvorix.HIDProtocol.HiLinkLight.USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HILINK_LIGHT;
                _deviceInfo.DeviceState = DeviceState.APPLICATION;
            }

            // Get hisens type
            if (Valvorix.HIDProtocol.HiSensLight.USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HISENS_LIGHT;
                _deviceInfo.DeviceState = DeviceState.BOOTLOADER;
            }
            else if (Valvorix.HIDProtocol.HiSensLight.USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HISENS_LIGHT;
                _deviceInfo.DeviceState = DeviceState.APPLICATION;
            }
        }

        /// <summary>
        /// Collect detailed device info.
        /// Device must be in bootloader state.
        /// </summary>
        public async Task<DeviceInfo> CollectDeviceInfo()
        {
            // Only a device already classified as bootloader is queried; APPLICATION or UNKNOWN
            // devices get the current info back unchanged.
            if (_deviceInfo.DeviceState == DeviceState.BOOTLOADER)
            {
                try
                {
                    // The programmer is pointed at the device by VID and PID, not by device path.
                    var pic24prog = new PIC24HIDBootLdrProg(_PIC24HIDBootLdrProgExePath, _hidDeviceInfo.VID, _hidDeviceInfo.PID);
                    // A failure here neither resets nor changes DeviceState, and the version and
                    // serial fields keep whatever values they had before.
                    var resp = await pic24prog.GetDeviceInfo();
                    _deviceInfo.InstalledBootVersion = resp.BootVersion;
                    _deviceInfo.InstalledAppVersion = resp.AppVersion;
                    _deviceInfo.SerialNo = resp.SerialNo;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"Error querying device info from {_deviceInfo.DeviceType}, " +
                        $"{_hidDeviceInfo.VID:X4}:{_hidDeviceInfo.PID:X4}, {ex.Message}");
                }
            }

            return _deviceInfo;
        }

        public IDeviceUpdate GetUpdater(string baseDirectoryPath)
            => new HiLinkLightUpdater(this, baseDirectoryPath);

        /// <summary>
        /// Prepare the device to be able to accept firmware update, 
        /// this means to switch to bootloader mode if needed.
        /// </summary>
        public async Task PrepareForFirmwareUpdate()
        {
            // BOOTLOADER and UNKNOWN devices skip this, and DeviceState stays APPLICATION after
            // the request is sent.
            if (_deviceInfo.DeviceState == DeviceState.APPLICATION)
            {
                Trace.WriteLine($"{DeviceInfo.DeviceType}: Activate bootloader");
                await ActivateBootloader();
            }
        }

        /// <summary>
        /// Uses the same HID request as HiLinkDevice. The reply is not checked, exceptions are only
        /// logged, and the task is already complete when returned.
        /// </summary>
        private Task ActivateBootloader()
        {
            try
            {
                using (var rrhandler = new RequestResponseHandler(new HIDTransport(_hidDeviceInfo), true))
                {
                    var request = new Request(CommandEnum.RESET_AND_ACTIVE_BOOTLOADER);
                    var response = new Valvorix.HIDProtocol.Base.ResponseNoData();
                    rrhandler.SendAndWait(request, response);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed activating bootloader on device: " + e.ToString());
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Compares IDevices.
        /// </summary>
        public bool Equals(IDevice other)
        {
            var otherHidDevice = other as IUsbHidDevice;
            // Compares by device path across any IUsbHidDevice, so a HiLinkDevice with the same
            // path is equal; null or non-HID arguments give false.
            return otherHidDevice != null && this.HidDevInfo.DevicePath == otherHidDevice.HidDevInfo?.DevicePath;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IDevice);
        }

        public override int GetHashCode()
        {
            // Hashes the same DevicePath that Equals compares; a null path throws.
            return _hidDeviceInfo.DevicePath.GetHashCode();
        }
    }
}
