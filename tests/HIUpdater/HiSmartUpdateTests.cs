using System.Linq;
using global::HIUpdater.Devices;
using Valvorix.UsbLibrary;
using Xunit;

namespace Tests.HIUpdater
{
    public class HiSmartUpdateTests
    {
        private static IDevice FindBootloaderPort()
        {
            // Single throws unless exactly one COM port is recognised as a HiSmart bootloader.
            return Win32ComPortUtils.GetAllCOMPorts().Select(new HiSmartDeviceFactory().Create).Single(d => d != null);
        }

        [Fact]
        public void ApplicationIsResetIntoDfuAndUpdatedWithNrfutil()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hismart", "kind=hismart", "mode=app", "app=2.0.0", "boot=1.1.0", "serial=1234", "port=COM5");
                IDevice device = Updates.Find(new HiSmartDeviceFactory());
                // The serial number is read from the running application before the reset.
                Assert.Equal(1234u, device.DeviceInfo.SerialNo);
                Assert.True(Updates.Run(device));
                var file = standIn.Read("hismart");
                // After the DFU update the device is back in application mode at 3.0.0.
                Assert.Equal(new[] { "app", "3.0.0" }, new[] { file["mode"], file["app"] });
            }
        }

        [Fact]
        public void BootloaderPortIsUpdatedWithTheSerialNumberOfItsParent()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hismart", "kind=hismart", "mode=boot", "serial=77", "port=COM12");
                IDevice device = FindBootloaderPort();
                // The device found on COM12 reports 77, the serial number attached to the
                // simulated device, not one read from the port itself.
                Assert.Equal(77u, device.DeviceInfo.SerialNo);
                Assert.True(Updates.Run(device));
                Assert.Equal("3.0.0", standIn.Read("hismart")["app"]);
            }
        }

        [Fact]
        public void FailingNrfutilFailsTheUpdate()
        {
            using (var standIn = new StandIn())
            {
                // fault=dfu makes the DFU step fail; the device stays in its bootloader.
                standIn.Attach("hismart", "kind=hismart", "mode=boot", "port=COM5", "fault=dfu");
                Assert.False(Updates.Run(FindBootloaderPort()));
                Assert.Equal("boot", standIn.Read("hismart")["mode"]);
            }
        }

        [Fact]
        public void BootloaderPortThatNeverAppearsFailsTheUpdate()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hismart", "kind=hismart", "mode=app", "fault=noboot");
                Assert.False(Updates.Run(Updates.Find(new HiSmartDeviceFactory())));
                Assert.Equal("off", standIn.Read("hismart")["mode"]);
            }
        }
    }
}
