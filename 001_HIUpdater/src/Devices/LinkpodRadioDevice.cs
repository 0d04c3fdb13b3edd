/*
 * Represents a Linkpod Radio attached over USB HID and works out from its VID/PID whether it is
 * running the bootloader or the application. Boot and application versions are read over the HID
 * request/response protocol, and only while in bootloader mode. An application-mode device can be
 * reset into the bootloader before flashing, and the device hands out a LinkpodRadioUpdater for
 * the flashing itself. Equality and hashing use the HID device path, so two instances for the same
 * physical path compare equal.
 */
using HIUpdater.Utils;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.LinkpodRadio;
using Valvorix.HIDProtocol.Transport;
using Valvorix.MicrochipHarmony;
using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.LinkpodRadio;
using Valvorix.UsbLibrary.MicrochipHarmony;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Linkpod Radio device.
    /// </summary>
    public class LinkpodRadioDevice : IDevice, IEquatable<IDevice>, IUsbHidDevice
    {
        /// <summary>
        /// Shared by the version queries, the bootloader reset and equality. It is never replaced,
        /// so DeviceState is fixed at construction.
        /// </summary>
        private readonly HIDDeviceInfo _hidDeviceInfo;
        private readonly DeviceInfo _deviceInfo;

        public LinkpodRadioDevice(HIDDeviceInfo hidDeviceInfo)
        {
            _hidDeviceInfo = hidDeviceInfo;
            _deviceInfo = new DeviceInfo
            {
                DeviceType = SupportedDeviceTypes.LINKPOD_RADIO,
                DeviceState = DeviceState.UNKNOWN
            };

            // The bootloader IDs are checked first. A VID/PID that matches neither set leaves the
            // state UNKNOWN, which makes the device not ready and skips version queries and the
            // bootloader reset.
            if (USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID))
                _deviceInfo.DeviceState = DeviceState.BOOTLOADER;
            else if (USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
                _deviceInfo.DeviceState = DeviceState.APPLICATION;
        }

        /// <summary>
        /// Gets the device info.
        /// </summary>
        public DeviceInfo DeviceInfo => _deviceInfo;

        /// <summary>
        /// Gets if the device is in ready state.
        /// </summary>
        public bool IsReady => _deviceInfo.DeviceState == DeviceState.BOOTLOADER;

        /// <summary>
        /// Returns the HID info for the device.
        /// </summary>
        public HIDDeviceInfo HidDevInfo => _hidDeviceInfo;

        /// <summary>
        /// Returns the current device information.
        /// </summary>
        public Task<DeviceInfo> CollectDeviceInfo()
        {
            // Versions are only queried in bootloader mode. In any other state, the DeviceInfo is
            // returned without asking the device.
            if (_deviceInfo.DeviceState == DeviceState.BOOTLOADER)
            {
                try
                {
                    using (var handler = new RequestResponseHandler(new HIDTransport(_hidDeviceInfo), true))
                    {
                        var bootInfo = new ResponseVersionInfo();
                        var appInfo = new ResponseVersionInfo();

                        // A send failure or an invalid reply throws into the catch below. Because
                        // both replies are checked before either field is assigned, a failure
                        // leaves both version fields as they were.
                        if (!handler.SendAndWait(new RequestBootVersionInfo(), bootInfo) || !bootInfo.IsValid)
                            throw new Exception("Unable to request boot version info");

                        if (!handler.SendAndWait(new RequestAppVersionInfo(), appInfo) || !appInfo.IsValid)
                            throw new Exception("Unable to request app version info");

                        _deviceInfo.InstalledBootVersion = bootInfo.BootVersion;
                        _deviceInfo.InstalledAppVersion = appInfo.BootVersion; // Note that response protocol is backwards for the app version info.
                    }
                }
                catch (Exception e)
                {
                    // Query errors are only traced, with VID and PID printed as four hex digits,
                    // and the caller still gets the DeviceInfo.
                    Trace.WriteLine(string.Format("Error querying device info from {0}, {1:X4}:{2:X4}, {3}", _deviceInfo.DeviceType, _hidDeviceInfo.VID, _hidDeviceInfo.PID, e.Message));
                }
            }

            // Returns an already completed task holding the same shared DeviceInfo instance, not a
            // copy.
            return Task.FromResult(_deviceInfo);
        }

        /// <summary>
        /// Returns the updater collection from this device.
        /// </summary>
        public IDeviceUpdate GetUpdater(string baseDirectoryPath)
        {
            return new LinkpodRadioUpdater(this, baseDirectoryPath);
        }

        /// <summary>
        /// Performs a default preparation to target device phase for firmware update.
        /// For application mode devices it switches the device to bootloader mode.
        /// </summary>
        public async Task PrepareForFirmwareUpdate()
        {
            // Only application-mode devices are reset. Bootloader and UNKNOWN devices are left as
            // they are.
            if (_deviceInfo.DeviceState == DeviceState.APPLICATION)
                await ActivateBootloader();
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. Failures are traced and swallowed, so
        /// PrepareForFirmwareUpdate completes normally even if the reset did not happen.
        /// </summary>
        private Task ActivateBootloader()
        {
            try
            {
                using (var handler = new RequestResponseHandler(new HIDTransport(_hidDeviceInfo), true))
                {
                    var request = new Request(Valvorix.HIDProtocol.Base.CommandEnum.RESET_AND_ACTIVE_BOOTLOADER);
                    var response = new Valvorix.HIDProtocol.Base.ResponseNoData();
                    // The reply status is ignored, and DeviceState is not changed here, even
                    // though the device should re-enumerate afterwards.
                    handler.SendAndWait(request, response);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed activating bootloader on device: " + e.ToString());
            }

            return Task.CompletedTask;
        }

        public bool Equals(IDevice other)
        {
            // Any IUsbHidDevice with the same device path is equal, whatever its concrete type. A
            // null or non-HID device is never equal.
            return other is IUsbHidDevice hidDevice && HidDevInfo.DevicePath == hidDevice.HidDevInfo?.DevicePath;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IDevice);
        }

        public override int GetHashCode()
        {
            // Hashes the same DevicePath that Equals compares, so equal devices get equal hash
            // codes.
            return _hidDeviceInfo.DevicePath.GetHashCode();
        }
    }
}
