/*
 * Wraps one HiLink or HiSens USB HID device, classifying it by VID/PID as bootloader or
 * application and keeping the result in one DeviceInfo object that every member reads and updates.
 * PrepareForFirmwareUpdate sends a reset-into-bootloader request when the device runs its
 * application. CollectDeviceInfo asks the bootloader for versions and serial number. GetUpdater
 * hands this instance to a HiLinkUpdater, and two devices count as equal when their HID device
 * paths match.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using Valvorix.MicrochipHarmony;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Represents a HiLink or HiSens device.
    /// It can either be in bootloader state or in application state.
    /// 
    /// If it's in application state, we need to switch it to bootloader state
    /// to be able to write a new firmware.
    /// </summary>
    public class HiLinkDevice : IDevice, IUsbHidDevice
    {
        /// <summary>
        /// Raw HID enumeration data; its DevicePath is the identity used by Equals and GetHashCode.
        /// </summary>
        private readonly HIDDeviceInfo _hidDeviceInfo;
        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// The HiSens checks run after the HiLink checks, so an ID pair matching both families ends
        /// up as HiSens; if nothing matches, the state stays UNKNOWN and DeviceType is never
        /// assigned.
        /// </summary>
        public HiLinkDevice(HIDDeviceInfo hidDeviceInfo)
        {
            _hidDeviceInfo = hidDeviceInfo;
            _deviceInfo = new DeviceInfo() { DeviceState = DeviceState.UNKNOWN };

            // Get hilink type
            if (Valvorix.HIDProtocol.HiLink.USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HILINK;
                _deviceInfo.DeviceState = DeviceState.BOOTLOADER;
            }
            else if (Valvorix.HIDProtocol.HiLink.USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HILINK;
                _deviceInfo.DeviceState = DeviceState.APPLICATION;
            }

            // Get hisens type
            if (Valvorix.HIDProtocol.HiSens.USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HISENS;
                _deviceInfo.DeviceState = DeviceState.BOOTLOADER;
            }
            else if (Valvorix.HIDProtocol.HiSens.USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
            {
                _deviceInfo.DeviceType = SupportedDeviceTypes.HISENS;
                _deviceInfo.DeviceState = DeviceState.APPLICATION;
            }
        }

        /// <summary>
        /// True only in BOOTLOADER state; APPLICATION and UNKNOWN both read false.
        /// </summary>
        public bool IsReady { get => _deviceInfo.DeviceState == DeviceState.BOOTLOADER; }

        public DeviceInfo DeviceInfo
        {
            get => _deviceInfo;
        }

        public HIDDeviceInfo HidDevInfo
        {
            get => _hidDeviceInfo;
        }

        /// <summary>
        /// Prepare the device to be able to accept firmware update, 
        /// this means to switch to bootloader mode if needed.
        /// </summary>
        public async Task PrepareForFirmwareUpdate()
        {
            // BOOTLOADER and UNKNOWN devices are left alone, and DeviceState is not changed here
            // even after the reset request is sent.
            if (_deviceInfo.DeviceState == DeviceState.APPLICATION)
                await ActivateBootloader();
        }

        /// <summary>
        /// Collect detailed device info.
        /// Device must be in bootloader state.
        /// </summary>
        public Task<DeviceInfo> CollectDeviceInfo()
        {
            // Reset first so the outcome reflects only this query: a valid reply sets BOOTLOADER,
            // a missing or invalid reply sets APPLICATION, and an exception leaves UNKNOWN, which
            // also makes IsReady false.
            _deviceInfo.DeviceState = DeviceState.UNKNOWN;
            try
            {
                // The query runs synchronously, and the handler is disposed before the finished
                // result is wrapped in a Task.
                using (var rrhandler = new RequestResponseHandler(new HIDTransport(_hidDeviceInfo), true))
                {
                    var response = new ResponseVersionInfo();
                    if (rrhandler.SendAndWait(new RequestBootVersionInfo(), response) && response.IsValid)
                    {
                        _deviceInfo.DeviceState = DeviceState.BOOTLOADER;
                        _deviceInfo.InstalledBootVersion = response.BootVersion;
                        _deviceInfo.InstalledAppVersion = response.AppVersion;
                        _deviceInfo.SerialNo = response.SerialNo;

                    }
                    else
                        _deviceInfo.DeviceState = DeviceState.APPLICATION;
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced, not rethrown, so callers see them through the UNKNOWN
                // state.
                Trace.WriteLine($"Error querying device info from {_deviceInfo.DeviceType}, " +
                    $"{_hidDeviceInfo.VID:X4}:{_hidDeviceInfo.PID:X4}, {ex.Message}");
            }
            return Task.FromResult(_deviceInfo);
        }

        public IDeviceUpdate GetUpdater(string baseDirectoryPath)
            => new HiLinkUpdater(this, baseDirectoryPath);

        /// <summary>
        /// The reply is not checked and exceptions are only logged; the returned task is already
        /// complete because the work runs synchronously.
        /// </summary>
        private Task ActivateBootloader()
        {
            try
            {
                using (var rrhandler = new RequestResponseHandler(new HIDTransport(_hidDeviceInfo), true))
                {
                    var request = new Request(Valvorix.HIDProtocol.Base.CommandEnum.RESET_AND_ACTIVE_BOOTLOADER);
                    var response = new Valvorix.HIDProtocol.Base.ResponseNoData();
                    rrhandler.SendAndWait(request, response);
                }
            }
            catch(Exception e)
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
            // A null or non-HID argument gives false, and an argument whose HidDevInfo is null
            // compares as a null path. Any IUsbHidDevice with the same path, including a
            // HiLinkLightDevice, counts as equal.
            return otherHidDevice != null && this.HidDevInfo.DevicePath == otherHidDevice.HidDevInfo?.DevicePath;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IDevice);
        }

        public override int GetHashCode()
        {
            // Hashes the same DevicePath that Equals compares, which keeps the two consistent; a
            // null path throws here.
            return _hidDeviceInfo.DevicePath.GetHashCode();
        }
    }
}
