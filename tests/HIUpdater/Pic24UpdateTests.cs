/*
 * Runs HiLink Light and HiSens Light updates that go through the external PIC24 programmer, whose
 * path comes from the PIC24HIDBootLdrProgExe setting and is passed to each factory. An
 * application-mode device is switched with PrepareForFirmwareUpdate and then found again as its
 * bootloader before Updates.Run. The tests check versions, serial number and progress values, and
 * that a programmer error fails the run while leaving the device in its bootloader.
 */
using System;
using global::HIUpdater.Devices;
using Xunit;

namespace Tests.HIUpdater
{
    public class Pic24UpdateTests
    {
        /// <summary>
        /// AppSettings gives null when the key is absent, and that null is what the factories then
        /// receive.
        /// </summary>
        private static readonly string Programmer = System.Configuration.ConfigurationManager.AppSettings["PIC24HIDBootLdrProgExe"];

        [Fact]
        public void HiLinkLightApplicationIsSwitchedReadAndUpdated()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hll", "kind=hilink_light", "mode=app", "app=1.0.0", "boot=2.0.0", "serial=99");
                // The first Find returns the application; after the switch, the second Find
                // returns the bootloader.
                Updates.Find(new HiLinkLightDeviceFactory(Programmer)).PrepareForFirmwareUpdate().Wait();
                IDevice device = Updates.Find(new HiLinkLightDeviceFactory(Programmer));
                Assert.True(device.IsReady);
                // Versions and serial number are still reported once the device is in its
                // bootloader.
                Assert.Equal(new Version(1, 0, 0), device.DeviceInfo.InstalledAppVersion);
                Assert.Equal(new Version(2, 0, 0), device.DeviceInfo.InstalledBootVersion);
                Assert.Equal(99u, device.DeviceInfo.SerialNo);
                Assert.True(Updates.Run(device));
                var file = standIn.Read("hll");
                Assert.Equal(new[] { "app", "1.1.0" }, new[] { file["mode"], file["app"] });
            }
        }

        [Fact]
        public void HiSensLightIsUpdatedFromItsBootloader()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hsl", "kind=hisens_light", "mode=boot", "app=1.0.0");
                IDevice device = Updates.Find(new HiSensLightDeviceFactory(Programmer));
                Assert.Equal(SupportedDeviceTypes.HISENS_LIGHT, device.DeviceInfo.DeviceType);
                var progress = new System.Collections.Generic.List<int>();
                // The progress list receives the percentages parsed during the run.
                Assert.True(Updates.Run(device, progress: progress));
                // "Progress:n" lines of the programmer
                Assert.Contains(50, progress);
                Assert.Equal("1.1.0", standIn.Read("hsl")["app"]);
            }
        }

        [Fact]
        public void ProgrammerErrorFailsTheUpdateAndLeavesTheBootloader()
        {
            using (var standIn = new StandIn())
            {
                // fault=deverror makes the programmer report an error; the run fails and the
                // device stays in its bootloader.
                standIn.Attach("hll", "kind=hilink_light", "mode=boot", "fault=deverror");
                Assert.False(Updates.Run(Updates.Find(new HiLinkLightDeviceFactory(Programmer))));
                Assert.Equal("boot", standIn.Read("hll")["mode"]);
            }
        }
    }
}
