using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace HIUpdater.Devices
{
    /// <summary>
    /// DeviceState 
    /// </summary>
    public enum DeviceState
    {
        /// <summary>
        /// Used when the device cannot yet be classified as bootloader or application.
        /// </summary>
        UNKNOWN,
        BOOTLOADER,
        APPLICATION
    }

    /// <summary>
    /// FirmwareVersionState
    /// </summary>
    public enum FirmwareVersionState
    {
        /// <summary>
        /// Result of comparing the device firmware with the version bundled in the update files.
        /// </summary>
        UP_TO_DATE,
        CAN_UPGRADE,
        DOWNGRADE,
    }

    /// <summary>
    /// All supported kind of devices
    /// </summary>
    public enum SupportedDeviceTypes
    {
        /// <summary>
        /// Declaration order fixes the implicit integer values; append new kinds at the end to keep
        /// existing values stable.
        /// </summary>
        HILINK, 
        HILINK_LIGHT,
        HISMART,
        HISENS,
        HISENS_LIGHT,
        LINKPOD_RADIO,
        GYKOPRO
    }

    /// <summary>
    /// IDevice 
    /// </summary>
    public interface IDevice : IEquatable<IDevice>
    {
        /// <summary>
        /// Devices compare through IEquatable, letting a device list recognize the same unit when
        /// it is detected again.
        /// </summary>
        DeviceInfo DeviceInfo { get; }

        /// <summary>
        /// Callers are expected to check this before collecting info or starting an update.
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Collect additional device details and return a DeviceInfo object
        /// </summary>
        /// <returns>Task that returns a DeviceInfo object</returns>
        Task<DeviceInfo> CollectDeviceInfo();

        /// <summary>
        /// Prepare device for firmware update process
        /// </summary>
        /// <returns>Task</returns>
        Task PrepareForFirmwareUpdate();

        /// <summary>
        /// Get the updater for this device
        /// </summary>
        /// <param name="baseDirectoryPath">Base directory path of the update files</param>
        /// <returns>IDeviceUpdate instance</returns>
        IDeviceUpdate GetUpdater(string baseDirectoryPath);
    }

    /// <summary>
    /// IUsbHidDevice to get the wrapped HIDDeviceInfo instance
    /// </summary>
    public interface IUsbHidDevice 
    {
        /// <summary>
        /// Exposed so a device built by an HID factory can be matched back to its USB descriptor.
        /// </summary>
        Valvorix.UsbLibrary.HIDDeviceInfo HidDevInfo { get; }
    }

    /// <summary>
    /// ISerialDevice to get the wrapped SerialDeviceInfo instance
    /// </summary>
    public interface ISerialDevice
    {
        /// <summary>
        /// Counterpart for devices built from a serial port description.
        /// </summary>
        Valvorix.UsbLibrary.Win32ComPortUtils.SerialDeviceInfo SerialDevInfo { get; }
    }

    /// <summary>
    /// IDeviceUpdate 
    /// </summary>
    public interface IDeviceUpdate
    {
        /// <summary>
        /// Progress, status text and completion are raised separately; the bool on Completed
        /// carries the outcome.
        /// </summary>
        event EventHandler<UpdateProgressEventArgs> ProgressChanged;
        event EventHandler<string> StatusChanged;
        event EventHandler<bool> Completed;

        /// <summary>
        /// Device (underlined by IDevice instance)
        /// </summary>
        IDevice Device { get; }

        /// <summary>
        /// Update in Progress 
        /// </summary>
        bool UpdateInProgress { get; }

        /// <summary>
        /// Firmware version 
        /// </summary>
        Version FirmwareVersion { get; }

        /// <summary>
        /// Get additional firmware version state by checking the Firmware Version bundled 
        /// inside the update bundle
        /// </summary>
        /// <returns>FirmwareVersionState</returns>
        FirmwareVersionState GetFirmwareVersionState();

        /// <summary>
        /// Start update process
        /// </summary>
        /// <param name="forceFullUpdate">Force the update procedure to reupdate all programmable chips 
        /// even if the current firmware version is up to date</param>
        /// <param name="ctk">CancellationToken instance</param>
        /// <returns>Task</returns>
        Task StartUpdate(bool forceFullUpdate, CancellationToken ctk);
    }
}
