/*
 * Holds one device's type, state, installed boot and app versions and serial number; both versions
 * start at 0.0.0 and SerialNo at uint.MaxValue until set.
 */
using System;

namespace HIUpdater.Devices
{
    public class DeviceInfo
    {
        private static readonly Version VersionZero = new Version(0, 0, 0);

        public SupportedDeviceTypes DeviceType { get; set; }
        public Version InstalledBootVersion { get; set; } = VersionZero;
        public Version InstalledAppVersion { get; set; } = VersionZero;
        public uint SerialNo { get; set; } = uint.MaxValue;
        public DeviceState DeviceState { get; set; }

    }
}
