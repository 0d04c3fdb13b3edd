/*
 * Updates HiLink or HiSens devices in two stages over the HID request/response protocol. The first
 * handler writes the firmware hex file and then requests a jump to the application. The device
 * then reappears with application IDs and _device is replaced. A second handler, built from that
 * new device, compares the device's smartbasic script version with the version file beside the
 * script. It reloads the script through a bridge transport when the versions differ or a full
 * update is forced. Any exception ends in one failed completion.
 */
using Valvorix.UsbLibrary.HiFamily;
using Valvorix.HIDProtocol.Core;
using Valvorix.UsbLibrary.HiLink;
using Valvorix.UsbLibrary;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using HIUpdater.Utils;
using System.Runtime;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.HiLink;

namespace HIUpdater.Devices
{
    /// <summary>
    /// A class to handle firmware update of HiLink.
    /// It also updates the bluetooth smartbasic script.
    /// </summary>
    public class HiLinkUpdater : DeviceUpdate
    {
        const string HILINK_FIRMWARE_FILE = "fw_hilink.hex";
        const string HILINK_BT_SCRIPT_FILE = "$autorun$.hilink.uwc";
        const string HISENS_FIRMWARE_FILE = "fw_hisens.hex";
        const string HISENS_BT_SCRIPT_FILE = "$autorun$.hisens.uwc";
        /// <summary>
        /// Pause after the application device is found again, before the script stage talks to it.
        /// </summary>
        const int WAIT_TIME_AFTER_APP_STARTUP_SECS = 5;
        const ushort HILINK_GET_BLUETOOTH_SETTINGS = (ushort)Valvorix.HIDProtocol.HiLink.CommandEnum.GET_BLUETOOTH_SETTINGS;

        public HiLinkUpdater(IDevice device, string baseDirectoryPath) : base(device, baseDirectoryPath)
        {
        }

        /// <summary>
        /// Version of the device firmware update. 
        /// </summary> 
        public override Version FirmwareVersion => GetFirmwareVersion();
        
        protected override string FirmwareFileName
        {
            get => _device.DeviceInfo.DeviceType == SupportedDeviceTypes.HILINK 
                ? HILINK_FIRMWARE_FILE : HISENS_FIRMWARE_FILE;
        }

        /// <summary>
        /// Reads _device on every call, so a handler created after DoStartApplication talks to the
        /// re-enumerated application device.
        /// </summary>
        private RequestResponseHandler CreateHandler()
        {
            return new RequestResponseHandler(new Valvorix.HIDProtocol.Transport.HIDTransport(
                (_device as IUsbHidDevice).HidDevInfo), true);
        }

        protected async override Task HandleUpdate(bool forceFullUpdate, CancellationToken ctk)
        {
            try
            {
                // Firmware must be written before the jump to the application, and the script
                // stage needs the device found after that jump, hence two handlers in this order.
                using (var handler = CreateHandler())
                {
                    await DoFwUpdate(handler, ctk);
                    // DoStartApplication disposes this handler itself before waiting for the
                    // device to come back.
                    await DoStartApplication(handler, ctk);
                }

                // create new handler after device has started
                using (var handler = CreateHandler())
                {
                    await DoUpdateScript(handler, forceFullUpdate, ctk);
                }

                HandleCompleted(true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Update exception: " + ex.ToString());
                HandleCompleted(false);
            }
        }

        // Return path to BT Script
        private string GetBTScriptFilePath()
        {
            var scriptfilename = string.Empty;
            // Any other device type leaves the name empty, so the result is just the base
            // directory.
            if (_device.DeviceInfo.DeviceType == SupportedDeviceTypes.HILINK)
                scriptfilename = HILINK_BT_SCRIPT_FILE;
            else if (_device.DeviceInfo.DeviceType == SupportedDeviceTypes.HISENS)
                scriptfilename = HISENS_BT_SCRIPT_FILE;
            return Path.Combine(_baseDirectoryPath, scriptfilename);
        }

        // Read BT Script version from file
        private Version GetBTScriptVersion()
        {
            // For example, "$autorun$.hilink.uwc" becomes "$autorun$.hilink.txt", since only the
            // last extension is replaced.
            var versionFile = Path.ChangeExtension(GetBTScriptFilePath(), "txt");
            return Utils.Utils.ReadVersionFile(versionFile);
        }

        private Version GetDeviceBTScriptVersion(RequestResponseHandler handler)
        {
            var request = new Request(HILINK_GET_BLUETOOTH_SETTINGS);
            var response = new ResponseGetBluetoothSettings();
            // Throws rather than returning a default, which fails the whole update through
            // HandleUpdate's catch.
            if (!handler.SendAndWait(request, response) || !response.IsValid)
                throw new Exception("Failed getting bluetooth settings");

            // The device's revision goes into Version.Build and Version.Revision stays undefined,
            // so the file's version must also have exactly three parts to compare equal.
            return new Version(response.ScriptVersionMajor, response.ScriptVersionMinor, response.ScriptVersionRevision);
        }

        private void UpdateBTScript(RequestResponseHandler handler)
        {
            // The bridge carries smartbasic traffic over the existing HID handler and is disposed
            // when the download ends or throws.
            using (var transport = new BtmBridgeTransport(new BtmBridgeImplHiLink(handler)))
            {
                transport.Open();
                var bt = new SmartBasicUpdate(transport);
                // Communication is tested before and after the restart, and the filesystem is
                // erased only after both tests, so the download lands on an emptied filesystem.
                bt.TestComm(repeat: 5, enterSBmode: true);
                bt.Restart();
                bt.TestComm(repeat: 5, enterSBmode: true);
                bt.EraseFilesystem();
                bt.DownloadFileProgress += FwUpdate_ReportProgress;
                bt.DownloadFile(GetBTScriptFilePath());
            }
        }

        /// <summary>
        /// Perform the firmware update of the device
        /// </summary>
        private Task DoFwUpdate(RequestResponseHandler handler, CancellationToken token)
        {
            Trace.WriteLine("Writing firmware");
            var fwupd = new FwUpdate(handler, GetFirmwareFilePath());
            fwupd.SetCancellationToken(token);
            fwupd.ReportProgress += FwUpdate_ReportProgress;
            // The token goes to FwUpdate for cancellation during writing and to StartNew, which
            // only skips starting the work if cancellation was already requested.
            return Task.Factory.StartNew(() => fwupd.Update(), token);
        }

        /// <summary>
        /// Starts the application by sending a cmd_start_app_code
        /// </summary>
        private Task DoStartApplication(RequestResponseHandler handler, CancellationToken token)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(20);
            Trace.WriteLine("Starting application");
            return Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();
                UpdateStatusText("Waiting for device...");
                var request = new Valvorix.MicrochipHarmony.RequestJumpToApplication();
                var response = new Valvorix.MicrochipHarmony.ResponseNoData();
                // One-second reply timeout; no reply or an invalid one aborts the update.
                bool ret = handler.SendAndWait(request, response, timeoutMilliSec: 1000); 
                if (!ret || !response.IsValid)
                    throw new Exception("Failed starting application");

                // Released before waiting, because the device is then looked for again under its
                // application IDs.
                handler.Dispose();
                var hidDevInfo = await WaitForHidDevice(timeout, token, MatchHidVidPid);
                _device = new HiLinkDevice(hidDevInfo);
                // Progress is fixed at 95 here; the script stage later restarts it from 0.
                DoProgressChanged(95);
                await Task.Delay(TimeSpan.FromSeconds(WAIT_TIME_AFTER_APP_STARTUP_SECS));
            });
        }

        /// <summary>
        /// This function should return true if the hid device identified by the parameter is the device
        /// we want to update.
        /// </summary>
        private bool MatchHidVidPid(HIDDeviceInfo devInfo)
        {
            // Any type other than HILINK is matched against the HiSens application IDs.
            var appVidPid = _device.DeviceInfo.DeviceType == SupportedDeviceTypes.HILINK 
                ? new Tuple<short, short>(USBIDs.APP_VID, USBIDs.APP_PID)
                : new Tuple<short, short>(Valvorix.HIDProtocol.HiSens.USBIDs.APP_VID, Valvorix.HIDProtocol.HiSens.USBIDs.APP_PID);
            return devInfo.VID == appVidPid.Item1 && devInfo.PID == appVidPid.Item2;
        }

        private Task DoUpdateScript(RequestResponseHandler handler, bool forceFullUpdate, CancellationToken token)
        {
            return Task.Factory.StartNew(() =>
            {
                FwUpdate_ReportProgress(this, new ReportProgressEventArgs(0));
                Trace.WriteLine("Checking smartbasic script...");
                UpdateStatusText("Checking bluetooth version...");
                var devScriptVer = GetDeviceBTScriptVersion(handler);
                var newScriptVer = GetBTScriptVersion();
                Trace.WriteLine("Installed version: " + devScriptVer.ToString());
                Trace.WriteLine("Updater version: " + newScriptVer.ToString());
                // Any difference triggers the reload, including a device script newer than the
                // file; forceFullUpdate reloads even when versions are equal.
                if (forceFullUpdate || (newScriptVer != devScriptVer))
                {
                    Trace.WriteLine("Updating smartbasic script...");
                    UpdateStatusText("Updating bluetooth module...");
                    UpdateBTScript(handler);
                }
            });
        }

        private void FwUpdate_ReportProgress(object sender, ReportProgressEventArgs e)
        {
            // Shared by firmware writing and script download, so both feed the same percent
            // stream.
            DoProgressChanged(e.Percent);
        }
    }
}
