using System.Linq;
using Valvorix.UsbLibrary;
using Xunit;

namespace Tests.HIUpdater
{
    public class ScanTests
    {
        [Fact]
        public void HidDeviceOfAFileIsEnumerated()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hilink", "kind=hilink", "mode=boot");
                var devices = HIDDevice.GetDevices();
                Assert.Equal(new short[] { 0x16D0, 0x100B }, new[] { devices.Single().VID, devices.Single().PID });
                Assert.Equal("HiLink Bootloader", devices.Single().ProductString);
            }
        }
    }
}
