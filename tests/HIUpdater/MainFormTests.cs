/*
 * Drives MainForm on the shared Ui thread against StandIn devices and checks what its labels and
 * update button show as devices arrive, are switched to their bootloader, are updated or are
 * removed. Scanning runs asynchronously, so each test polls label text with Ui.WaitFor and reads
 * controls through Ui.Text, which gives null for a hidden or missing control. Every test opens its
 * form through Open and must end with Close, so that a finished form stops reacting to device
 * changes. Private fields and key handlers are reached by reflection where no public entry exists.
 */
using System.Reflection;
using System.Windows.Forms;
using global::HIUpdater;
using Xunit;

namespace Tests.HIUpdater
{
    public class MainFormTests
    {
        private static MainForm Open()
        {
            // The form is created and shown on the UI thread, which owns it from then on; every
            // later access goes through Ui.Invoke.
            return Ui.Invoke(() =>
            {
                var form = new MainForm();
                form.Show();
                return form;
            });
        }

        /// <summary>
        /// MainForm keeps its device notification for the life of the process; a test ends it
        /// so that a closed window no longer rescans.
        /// </summary>
        private static void Close(MainForm form)
        {
            // Reflection on the private field ties every test here to its name and type: GetField
            // gives null if the field is renamed, and the cast throws if its type changes.
            var notification = (global::Valvorix.UsbLibrary.Win32DeviceNotification)typeof(MainForm)
                .GetField("hidDeviceNotification", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Ui.Invoke(() =>
            {
                try
                {
                    notification.Dispose();
                }
                catch (System.InvalidCastException)
                {
                    // Mono destroys only a Control's window; the registration is already gone.
                }
                form.Close();
            });
        }

        private static void WaitForDevice(MainForm form, string type, int timeoutMs = 15000)
        {
            // Find searches nested controls; [0] throws while the label is missing, and WaitFor
            // does not catch that, so the test fails at once. The expected text is e.g. "Device
            // connected:\r\nHILINK".
            Ui.WaitFor(() => form.Controls.Find("lbBottom1", true)[0].Text == "Device connected:\r\n" + type, timeoutMs, type);
        }

        [Fact]
        public void StartShowsVersionConnectPromptAndSupportedDevices()
        {
            using (new StandIn())
            {
                MainForm form = Open();
                Ui.WaitFor(() => form.Controls.Find("lbSupportedDevs", true)[0].Visible, 5000, "connect view");
                Assert.Equal("HIUpdater v1.0.0", Ui.Invoke(() => form.Text));
                Assert.Equal("Please connect the device to the USB", Ui.Text(form, "lbConnectInfo"));
                // The supported types are listed in this order, joined by " | ".
                Assert.Equal("HILINK | HILINK_LIGHT | HISMART | HISENS | HISENS_LIGHT | LINKPOD_RADIO | GYKOPRO", Ui.Text(form, "lbSupportedDevs"));
                Close(form);
            }
        }

        [Fact]
        public void BootloaderDeviceIsShownWithVersionsAndAvailableUpdate()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hilink", "kind=hilink", "mode=boot", "app=1.2.0", "boot=1.0.0", "serial=42");
                MainForm form = Open();
                WaitForDevice(form, "HILINK");
                // The two Replace calls make \n and \r\n endings both read as \r\n: "a\nb" becomes
                // "a\r\nb", and "a\r\nb" becomes "a\r\r\nb" and then "a\r\nb". Serial 42 shows as
                // SN000042.
                Assert.Equal("SN000042\r\nApplication v1.2.0\r\nBootloader v1.0.0\r\n", Ui.Text(form, "lbBottom2").Replace("\n", "\r\n").Replace("\r\r", "\r"));
                // 1.3.0 is newer than the installed 1.2.0, so an update is offered with a Start
                // button.
                Assert.Equal("Available version: 1.3.0", Ui.Text(form, "lbFwVer"));
                Assert.StartsWith("A new firmware version is available", Ui.Text(form, "lbUpdateStatus"));
                Assert.Equal("Start", Ui.Text(form, "btnUpdate"));
                Close(form);
            }
        }

        [Fact]
        public void ApplicationIsSwitchedToBootloaderAndOfferedOnArrival()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hilink", "kind=hilink", "mode=app", "app=1.3.0", "boot=1.0.0", "serial=7");
                MainForm form = Open();
                // The longer timeout covers the switch to the bootloader and the re-enumeration
                // that follows.
                WaitForDevice(form, "HILINK", 20000);
                // The form switched the device to its bootloader without any click.
                Assert.Equal("boot", standIn.Read("hilink")["mode"]);
                // The removal and the arrival of the re-enumerated device each rescan, so the
                // view may pass through the disconnected view before it settles.
                Ui.WaitFor(() => form.Controls.Find("lbUpdateStatus", true) is Control[] found && found.Length > 0
                    && found[0].Text.StartsWith("The device has already installed the latest"), 5000, "up-to-date view");
                // The installed 1.3.0 is current, so the button is hidden and Text returns null.
                Assert.Null(Ui.Text(form, "btnUpdate"));
                Close(form);
            }
        }

        [Fact]
        public void HiSmartApplicationAndSerialGykoProAreFoundHidFirst()
        {
            using (var standIn = new StandIn())
            {
                // The serial GykoPro is attached first, yet the HID HiSmart is the device shown.
                standIn.Attach("a-gykopro", "kind=gykopro", "mode=boot", "port=COM9");
                standIn.Attach("b-hismart", "kind=hismart", "mode=app", "app=3.1.0", "boot=1.1.0", "serial=1234");
                MainForm form = Open();
                WaitForDevice(form, "HISMART");
                Assert.StartsWith("SN001234\r\nApplication v3.1.0", Ui.Text(form, "lbBottom2").Replace("\n", "\r\n").Replace("\r\r", "\r"));
                // The installed 3.1.0 is newer than the 3.0.0 the update would install.
                Assert.StartsWith("The device has already installed a newer", Ui.Text(form, "lbUpdateStatus"));

                // Unplugging the shown device falls back to the serial GykoPro bootloader.
                standIn.Detach("b-hismart");
                WaitForDevice(form, "GYKOPRO");
                Assert.Equal("Available version: 2.0.0", Ui.Text(form, "lbFwVer"));
                Close(form);
            }
        }

        [Fact]
        public void CtrlShowsStartInEveryStateUntilReleased()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("hisens", "kind=hisens", "mode=boot", "app=1.3.0", "boot=1.0.0", "serial=5");
                MainForm form = Open();
                WaitForDevice(form, "HISENS");
                // The application 1.3.0 is current, so no button is shown before Ctrl is pressed.
                Assert.Null(Ui.Text(form, "btnUpdate"));
                // The key handlers are private, so they are invoked by reflection on the UI thread
                // with hand-built KeyEventArgs.
                MethodInfo keyDown = typeof(MainForm).GetMethod("MainForm_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo keyUp = typeof(MainForm).GetMethod("MainForm_KeyUp", BindingFlags.NonPublic | BindingFlags.Instance);
                // Key down carries the Control modifier; the key up below carries only ControlKey,
                // the modifier being released.
                Ui.Invoke(() => keyDown.Invoke(form, new object[] { form, new KeyEventArgs(Keys.ControlKey | Keys.Control) }));
                Assert.Equal("Start", Ui.Text(form, "btnUpdate"));
                Ui.Invoke(() => keyUp.Invoke(form, new object[] { form, new KeyEventArgs(Keys.ControlKey) }));
                Assert.Null(Ui.Text(form, "btnUpdate"));
                Close(form);
            }
        }

        [Fact]
        public void ArrivalRescansAndRemovalShowsTheConnectView()
        {
            using (var standIn = new StandIn())
            {
                MainForm form = Open();
                // The form starts with no device attached, so the connect view is shown first.
                Ui.WaitFor(() => form.Controls.Find("lbSupportedDevs", true)[0].Visible, 5000, "connect view");
                standIn.Attach("lpr", "kind=linkpodradio", "mode=boot", "app=2.0.0", "boot=1.0.0");
                WaitForDevice(form, "LINKPOD_RADIO");
                // Unlike devices attached with a serial number, no SN line precedes the
                // application line here.
                Assert.Equal("Application v2.0.0\r\nBootloader v1.0.0\r\n", Ui.Text(form, "lbBottom2").Replace("\n", "\r\n").Replace("\r\r", "\r"));
                standIn.Detach("lpr");
                // The && checks that lbConnectInfo exists before lbSupportedDevs is indexed, so
                // polling while the view is being rebuilt returns false instead of throwing.
                Ui.WaitFor(() => form.Controls.Find("lbConnectInfo", true).Length > 0 && form.Controls.Find("lbSupportedDevs", true)[0].Visible, 5000, "connect view");
                Close(form);
            }
        }

        private static void Click(MainForm form, string button)
        {
            // PerformClick runs on the UI thread and raises the button's Click as a user's click
            // would.
            Ui.Invoke(() => ((Button)form.Controls.Find(button, true)[0]).PerformClick());
        }

        [Fact]
        public void UpdateViewRunsToSuccessAndSkipsTheUpdatedDevice()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("lpr", "kind=linkpodradio", "mode=boot", "app=2.0.0", "boot=1.0.0");
                MainForm form = Open();
                WaitForDevice(form, "LINKPOD_RADIO");
                Click(form, "btnUpdate");
                Ui.WaitFor(() => form.Controls.Find("lbUpdateStatus", true)[0].Text.EndsWith("Do not disconnect the device!"), 5000, "running view");
                // The update may take up to a minute before the success text appears.
                Ui.WaitFor(() => form.Controls.Find("lbUpdateStatus", true)[0].Text == "The device has been updated successfully!", 60000, "success");
                // After success the button reads OK, and clicking it returns to the connect view.
                Assert.Equal("OK", Ui.Text(form, "btnUpdate"));
                Click(form, "btnUpdate");
                Ui.WaitFor(() => form.Controls.Find("lbSupportedDevs", true)[0].Visible, 5000, "connect view");

                // A rescan while the updated device stays connected leaves it alone: it is not
                // switched to its bootloader again, and the other device is shown.
                standIn.Attach("other", "kind=hismart", "mode=app", "app=3.0.0");
                WaitForDevice(form, "HISMART");
                var file = standIn.Read("lpr");
                // The LinkpodRadio is still in application mode at 2.1.0, so the rescan did not
                // switch it back to its bootloader.
                Assert.Equal(new[] { "app", "2.1.0" }, new[] { file["mode"], file["app"] });
                Close(form);
            }
        }

        [Fact]
        public void DeviceThatDoesNotComeBackEndsInTheErrorMessage()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("lpr", "kind=linkpodradio", "mode=boot", "app=2.0.0", "fault=noreturn");
                MainForm form = Open();
                WaitForDevice(form, "LINKPOD_RADIO");
                Click(form, "btnUpdate");
                Ui.WaitFor(() => form.Controls.Find("lbUpdateStatus", true)[0].Text.StartsWith("An error occurred while updating the device."), 60000, "failure");
                Assert.Equal("off", standIn.Read("lpr")["mode"]);
                Close(form);
            }
        }

        [Fact]
        public void ScanAfterASerialBootloaderUpdateStillFindsHidDevices()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("gyko", "kind=gykopro", "mode=boot", "port=COM9");
                MainForm form = Open();
                WaitForDevice(form, "GYKOPRO");
                Click(form, "btnUpdate");
                Ui.WaitFor(() => form.Controls.Find("lbUpdateStatus", true)[0].Text == "The device has been updated successfully!", 30000, "success");
                Click(form, "btnUpdate");
                // The kept device is the serial one; the HID devices are compared with it.
                standIn.Attach("a-hilink", "kind=hilink", "mode=boot", "app=1.2.0");
                // A HID HiLink is still found and shown after the serial update.
                WaitForDevice(form, "HILINK");
                Close(form);
            }
        }
    }
}
