/*
 * Runs HiLink, HiSens and LinkpodRadio updates against StandIn and checks the mode, application
 * and script versions, and a script_downloads counter that appears once a script is written.
 * Devices start either in their bootloader or in their application. In the application case,
 * PrepareForFirmwareUpdate switches the device and Find is called again to get the bootloader.
 * Further cases cover a forced full update, an error reply to the script version query, a missing
 * version file and a bad first flash page, each expected to make the run fail.
 */
using System;
using System.IO;
using System.Threading;
using global::HIUpdater.Devices;
using Xunit;

namespace Tests.HIUpdater
{
    public class HarmonyUpdateTests
    {
        [Fact]
        public void HiLinkIsFlashedStartedAndGetsTheNewScript()
        {
            using (var standIn = new StandIn())
            {
                // The bootloader leaves its first flash page alone: HiLink's verify skips it.
                standIn.Attach("hilink", "kind=hilink", "mode=boot", "app=1.2.0", "serial=42", "script=1.0.0", "fault=page0");
                IDevice device = Updates.Find(new HiLinkDeviceFactory());
                Assert.True(Updates.Run(device));
                var file = standIn.Read("hilink");
                // The installed script 1.0.0 is older than 1.4.0, so it is written once (counter
                // "1"), and the application goes from 1.2.0 to 1.3.0.
                Assert.Equal(new[] { "app", "1.3.0", "1.4.0", "1" }, new[] { file["mode"], file["app"], file["script"], file["script_downloads"] });
            }
        }

        [Fact]
        public void HiSensStartingInApplicationKeepsAnEqualScript()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hisens", "kind=hisens", "mode=app", "app=1.2.0", "serial=5", "script=1.4.0");
                IDevice application = Updates.Find(new HiSensDeviceFactory());
                // Wait blocks until the switch is done; the device then enumerates as its
                // bootloader, so it has to be found again as a new IDevice.
                application.PrepareForFirmwareUpdate().Wait();
                IDevice bootloader = Updates.Find(new HiSensDeviceFactory());
                Assert.True(bootloader.IsReady);
                // The bootloader still reports HISENS as its type.
                Assert.Equal(SupportedDeviceTypes.HISENS, bootloader.DeviceInfo.DeviceType);
                Assert.True(Updates.Run(bootloader));
                var file = standIn.Read("hisens");
                Assert.Equal(new[] { "app", "1.3.0", "1.4.0" }, new[] { file["mode"], file["app"], file["script"] });
                Assert.False(file.ContainsKey("script_downloads"));
            }
        }

        [Fact]
        public void ForcedUpdateRewritesAnUpToDateScript()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hilink", "kind=hilink", "mode=boot", "app=1.3.0", "script=1.4.0");
                IDevice device = Updates.Find(new HiLinkDeviceFactory());
                // The firmware files are read from the test output directory; with application
                // 1.3.0 and script 1.4.0 already installed, nothing is due.
                Assert.Equal(FirmwareVersionState.UP_TO_DATE, device.GetUpdater(System.AppDomain.CurrentDomain.BaseDirectory).GetFirmwareVersionState());
                // forceFullUpdate writes the script even though its version is equal.
                Assert.True(Updates.Run(device, forceFullUpdate: true));
                Assert.Equal("1", standIn.Read("hilink")["script_downloads"]);
            }
        }

        [Fact]
        public void ErrorReplyToTheScriptVersionFailsTheUpdate()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hilink", "kind=hilink", "mode=boot", "app=1.2.0", "script=1.0.0", "fault=btsettings");
                Assert.False(Updates.Run(Updates.Find(new HiLinkDeviceFactory())));
                Assert.Equal("1.0.0", standIn.Read("hilink")["script"]);
            }
        }

        [Fact]
        public void MissingVersionFileStillCompletesTheUpdateAsFailed()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("lpr", "kind=linkpodradio", "mode=boot", "app=2.0.0");
                // The updater is created while the version file is still in place, so only
                // StartUpdate sees it missing.
                IDeviceUpdate updater = Updates.Find(new LinkpodRadioDeviceFactory()).GetUpdater(AppDomain.CurrentDomain.BaseDirectory);
                string versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fw_lpr.txt");
                // The file is moved aside rather than deleted, so the finally block can put it
                // back for the other tests that share the output directory.
                File.Move(versionFile, versionFile + ".away");
                try
                {
                    // A nullable flag tells "Completed never raised" (null) apart from "raised
                    // with failure" (false).
                    bool? completed = null;
                    updater.Completed += (s, success) => completed = success;
                    updater.StartUpdate(false, CancellationToken.None).Wait();
                    // This holds only if Completed was raised and reported failure; a run that
                    // throws or never raises the event fails the test.
                    Assert.Equal(false, completed);
                }
                finally
                {
                    File.Move(versionFile + ".away", versionFile);
                }
            }
        }

        [Fact]
        public void FullFlashVerifyCatchesAWrongFirstPage()
        {
            using (var standIn = new StandIn())
            {
                // LinkpodRadio's verify covers the whole flash, so the page0 fault that HiLink
                // tolerates fails the run here.
                standIn.Attach("lpr", "kind=linkpodradio", "mode=boot", "app=2.0.0", "fault=page0");
                Assert.False(Updates.Run(Updates.Find(new LinkpodRadioDeviceFactory())));
                var file = standIn.Read("lpr");
                // The device stays in its bootloader with the application version unchanged.
                Assert.Equal(new[] { "boot", "2.0.0" }, new[] { file["mode"], file["app"] });
            }
        }
    }
}
