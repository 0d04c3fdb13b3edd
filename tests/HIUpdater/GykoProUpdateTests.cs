using System.Collections.Generic;
using System.Linq;
using global::HIUpdater;
using global::HIUpdater.Devices;
using Valvorix.UsbLibrary;
using Xunit;

namespace Tests.HIUpdater
{
    public class GykoProUpdateTests
    {
        private static IDevice FindBootloaderPort()
        {
            // Ports the factory does not recognise give null, and Single throws unless exactly one
            // port gives a device, so a second attached serial GykoPro would break these tests.
            return Win32ComPortUtils.GetAllCOMPorts().Select(new GykoProDeviceFactory().Create).Single(d => d != null);
        }

        [Fact]
        public void ApplicationIsUpdatedOverHid()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("gyko", "kind=gykopro", "mode=app", "app=1.5.0", "boot=1.0.2", "serial=321");
                IDevice device = Updates.Find(new GykoProDeviceFactory());
                // Versions and serial number are read from the running application before any
                // update.
                Assert.Equal(new System.Version(1, 5, 0), device.DeviceInfo.InstalledAppVersion);
                Assert.Equal(new System.Version(1, 0, 2), device.DeviceInfo.InstalledBootVersion);
                Assert.Equal(321u, device.DeviceInfo.SerialNo);
                Assert.True(Updates.Run(device));
                // 2.0.0 is the image the update installs, replacing the installed 1.5.0.
                Assert.Equal("2.0.0", standIn.Read("gyko")["app"]);
            }
        }

        [Fact]
        public void ImageTheDeviceReceivesDamagedFailsTheUpdate()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("gyko", "kind=gykopro", "mode=app", "app=1.5.0", "fault=md5");
                Assert.False(Updates.Run(Updates.Find(new GykoProDeviceFactory())));
                Assert.Equal("1.5.0", standIn.Read("gyko")["app"]);
            }
        }

        [Fact]
        public void SerialBootloaderIsUpdatedWithMcumgrAndReset()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("gyko", "kind=gykopro", "mode=boot", "port=COM9");
                IDevice device = FindBootloaderPort();
                // A serial device has no HID path to hash.
                Assert.Single(new HashSet<IDevice> { device });
                var progress = new List<int>();
                // The progress list collects the integer percentages reported during the run.
                Assert.True(Updates.Run(device, progress: progress));
                // "62.5%" from mcumgr's output
                Assert.Contains(62, progress);
                var file = standIn.Read("gyko");
                // The device ends in application mode, not in the bootloader it started in,
                // running 2.0.0.
                Assert.Equal(new[] { "app", "2.0.0" }, new[] { file["mode"], file["app"] });
            }
        }

        [Fact]
        public void FailingMcumgrFailsTheUpdate()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("gyko", "kind=gykopro", "mode=boot", "port=COM9", "fault=upload");
                Assert.False(Updates.Run(FindBootloaderPort()));
                // With the upload failing, the device is left in its bootloader.
                Assert.Equal("boot", standIn.Read("gyko")["mode"]);
            }
        }
    }
}
