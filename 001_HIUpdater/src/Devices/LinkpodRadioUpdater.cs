/*
 * Flashes a Linkpod Radio over a single HID request/response connection, then sends it a
 * jump-to-application command and waits for it to reappear under its application USB IDs.
 * HandleUpdate does not switch the device into bootloader mode itself; it runs flash, jump and
 * wait strictly in sequence. FwUpdate progress events are forwarded to the shared progress
 * reporting, and the final step replaces _device with the re-enumerated application device.
 * Failures are logged and reported through HandleCompleted(false).
 */
using System;
using Valvorix.HIDProtocol.Core;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.LinkpodRadio;
using Valvorix.HIDProtocol.Transport;
using Valvorix.MicrochipHarmony;
using Valvorix.HIDProtocol.LinkpodRadio;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Allows to update a Linkpod Radio device.
    /// </summary>
    public class LinkpodRadioUpdater : DeviceUpdate
    {
        private const string LINKPOD_RADIO_FIRMWARE_FILE = "fw_lpr.hex";

        /// <summary>
        /// Initialize a new instance of this class.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="baseDirectoryPath">Update directory path</param>
        public LinkpodRadioUpdater(IDevice device, string baseDirectoryPath) : base(device, baseDirectoryPath)
        {
        }

        /// <summary>
        /// Returns the firmware file name.
        /// </summary>
        protected override string FirmwareFileName => LINKPOD_RADIO_FIRMWARE_FILE;

        /// <summary>
        /// Handles the update process.
        /// </summary>
        protected override async Task HandleUpdate(bool forceFullUpdate, CancellationToken ctk)
        {
            // The installed version comes from the DeviceInfo gathered earlier; nothing is queried
            // here.
            Trace.WriteLine($"{_device.DeviceInfo.DeviceType}: Starting update, installed fw version {_device.DeviceInfo.InstalledAppVersion}, upgrading to {GetFirmwareVersion()}");

            try
            {
                // One handler serves both the flash and the jump command, and it stays open until
                // the application has been found again.
                using (var handler = new RequestResponseHandler(new HIDTransport(((IUsbHidDevice)_device).HidDevInfo), true))
                {
                    await DoFwUpdate(handler, ctk);
                    await DoStartApplication(handler, ctk);
                    await DoWaitForApplication(ctk);
                }

                HandleCompleted(true);
            }
            catch (Exception e)
            {
                Trace.TraceError("Update exception: " + e.ToString());
                HandleCompleted(false);
            }
        }

        private async Task DoFwUpdate(RequestResponseHandler handler, CancellationToken token) 
        {
            Trace.WriteLine("Starting LinkpodRadio firmware update");
            // The firmware hex file is read by FwUpdate from GetFirmwareFilePath.
            var fwUpdate = new FwUpdate(handler, GetFirmwareFilePath());
            fwUpdate.SetCancellationToken(token);
            // Subscribed before Update starts, so progress from the first block is reported too.
            fwUpdate.ReportProgress += FwUpdate_ReportProgress;

            await Task.Run(() =>
            {
                fwUpdate.Update();
            }, token);
        }

        private Task DoStartApplication(RequestResponseHandler handler, CancellationToken token)
        {
            return Task.Run(() =>
            {
                // Cancellation after flashing stops the jump, and the update ends as failed.
                token.ThrowIfCancellationRequested();

                Trace.WriteLine("Starting LinkpodRadio application");
                UpdateStatusText("Waiting for device...");
                var rq = new RequestJumpToApplication();
                // Send is used instead of SendAndWait, so no reply is awaited. The restart is
                // detected only by the following wait for the application IDs.
                handler.Send(rq);
            });
        }

        private async Task DoWaitForApplication(CancellationToken ctk)
        {
            // Any device matching the application IDs within 20 seconds is taken as the updated
            // one.
            var hidInfo = await WaitForHidDevice(TimeSpan.FromSeconds(20), ctk, hInfo => USBIDs.IsMatchApplication(hInfo.VID, hInfo.PID));
            _device = new LinkpodRadioDevice(hidInfo);
            DoProgressChanged(100);
        }

        private void FwUpdate_ReportProgress(object sender, ReportProgressEventArgs e)
        {
            // FwUpdate's percent is passed on unchanged.
            DoProgressChanged(e.Percent);
        }
    }
}
