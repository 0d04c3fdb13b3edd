/*
 * Updates a HISMART device by switching it from application mode into its serial bootloader,
 * flashing the firmware archive with the external nrfutil tool, and waiting for the device to come
 * back as a USB HID application. HandleUpdate runs the steps in order, and each one replaces or
 * reads the shared _device field: the reset uses it as an HID device, the bootloader wait swaps in
 * a serial HiSmartDevice, nrfutil reads that serial port name, and the final wait swaps in an HID
 * HiSmartDevice again. Any exception along the way is logged and reported through
 * HandleCompleted(false) instead of being thrown.
 */
using HIUpdater.Utils;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.MicrochipHarmony;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Allows to update HISMART device.
    /// </summary>
    public class HiSmartUpdater : DeviceUpdate
    {
        /// <summary>
        /// Archive passed to nrfutil, exposed through FirmwareFileName.
        /// </summary>
        private const string FW_NRFUTIL_FILENAME = "NrfUtil_HISmartApp.zip";
        /// <summary>
        /// The application-mode VID/PID pair that must reappear after flashing for the update to
        /// count as successful.
        /// </summary>
        private const int HISMART_APP_VID = Valvorix.HIDProtocol.HiSmart.USBIDs.APP_VID;
        private const int HISMART_APP_PID = Valvorix.HIDProtocol.HiSmart.USBIDs.APP_PID;

        /// <summary>
        /// Initialize a new instance of this class.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="baseDirectoryPath">Update directory path</param>
        public HiSmartUpdater(IDevice device, string baseDirectoryPath)
            : base(device, baseDirectoryPath)
        {
        }

        /// <summary>
        /// Returns the HISMART version file name.
        /// </summary>
        protected override string FirmwareFileName => FW_NRFUTIL_FILENAME;

        /// <summary>
        /// Handles the update process.
        /// </summary>
        protected override async Task HandleUpdate(bool forceFullUpdate, CancellationToken ctk)
        {
            try
            {
                UpdateStatusText("Updating device...");
                DoProgressChanged(0);

                // Only an application-mode device needs the reset. Otherwise the original _device
                // is used as is, and DoFwUpdate needs it to be an ISerialDevice, or the cast fails
                // and the update ends as failed.
                if (_device.DeviceInfo.DeviceState == DeviceState.APPLICATION)
                {
                    await DoActivateBootloader(ctk);
                    await DoFindBootloaderDevice(ctk);
                }

                await DoFwUpdate(ctk);

                DoProgressChanged(100);
                // After nrfutil finishes, the device restarts into its application, so it is
                // looked up again by VID/PID for up to 20 seconds.
                var hidInfo = await WaitForHidDevice(TimeSpan.FromSeconds(20), ctk, hInfo =>
                    hInfo.VID == HISMART_APP_VID &&
                    hInfo.PID == HISMART_APP_PID);
                // Replaces the serial bootloader device with the HID application device so later
                // callers see the current interface.
                _device = new HiSmartDevice(hidInfo);

                DoProgressChanged(100);
                Trace.WriteLine("Update successful");
                HandleCompleted(true);
            }
            catch (Exception e)
            {
                Trace.TraceError("Update exception: " + e.ToString());
                HandleCompleted(false);
            }
        }

        /// <summary>
        /// nrfutil.exe is expected next to the firmware, directly in the base directory.
        /// </summary>
        private string GetNrfutilExe()
        {
            return Path.Combine(_baseDirectoryPath, "nrfutil.exe");
        }

        private Task DoActivateBootloader(CancellationToken ctk)
        {
            return Task.Factory.StartNew(() =>
            {
                // Requires _device to be an IUsbHidDevice at this point. The result of SendAndWait
                // is not checked, so whether the reset worked shows only in the following wait for
                // the serial port.
                using (var handler = new RequestResponseHandler(new HIDTransport(((IUsbHidDevice)_device).HidDevInfo), true))
                {
                    var request = new Request(CommandEnum.RESET_AND_ACTIVE_BOOTLOADER);
                    var response = new ResponseNoData();
                    handler.SendAndWait(request, response);
                }
            }, ctk);
        }

        private Task DoFwUpdate(CancellationToken ctk)
        {
            Trace.WriteLine("Starting HISMART firmware update");
            return Task.Factory.StartNew(() =>
            {
                // The serial port name from this info is the port that nrfutil is told to use.
                var sInfo = ((ISerialDevice)_device).SerialDevInfo;
                // This separate token source lets the nrfutil run be stopped on timeout as well as
                // on outer cancellation.
                using (var ctks = new CancellationTokenSource())
                {
                    var wrapper = new nrfutilWrapper(GetNrfutilExe());
                    var task = wrapper.ExecDfuSerialUsbUpdateAsync(sInfo.name, GetFirmwareFilePath(), ctks.Token);

                    var timeout = TimeSpan.FromMinutes(2);
                    // Converts 2 minutes into Stopwatch ticks, e.g. 120 * Stopwatch.Frequency, so
                    // the deadline and progress use the same high-resolution clock.
                    var timeoutTicks = (long)(timeout.TotalSeconds * Stopwatch.Frequency);
                    var end = Stopwatch.GetTimestamp() + timeoutTicks;
                    // Passing ctk to StartNew only keeps the delegate from starting if
                    // cancellation was already requested, so this loop is where later cancellation
                    // is noticed.
                    while (!task.IsCompleted && Stopwatch.GetTimestamp() < end && !ctk.IsCancellationRequested)
                    {
                        // Progress shows elapsed time against the timeout, not nrfutil's real
                        // progress. With 90 of 120 seconds left, (90/120)*100 = 75, so prog = 25.
                        var prog = 100 - (int)((double)(end - Stopwatch.GetTimestamp()) / timeoutTicks * 100.0);
                        DoProgressChanged(prog);
                        Thread.Sleep(500);
                    }

                    // Reached on timeout or outer cancellation. The nrfutil task is cancelled and
                    // awaited first so the tool is not left running.
                    if (!task.IsCompleted)
                    {
                        ctks.Cancel();
                        task.Wait(); // wait safely

                        // Outer cancellation is reported as an OperationCanceledException;
                        // otherwise the stop is reported as a timeout.
                        ctk.ThrowIfCancellationRequested();
                        throw new Exception("Timeout waiting for nrfutil");
                    }

                    // A non-zero nrfutil exit code is treated as a failed flash.
                    if (task.Result != 0)
                    {
                        throw new Exception("nrfutil exited with code " + task.Result);
                    }
                }
            }, ctk);
        }

        private async Task DoFindBootloaderDevice(CancellationToken ctk)
        {
            Trace.WriteLine("Waiting for bootloader mode");
            // The bootloader shows up as a serial port, matched only by its bus description,
            // within 30 seconds.
            var portInfo = await WaitForSerialDevice(TimeSpan.FromSeconds(30), ctk, sInfo =>
                sInfo.bus_description == HiSmartDevice.HISMART_COM_BUS_DESCRIPTION);
            _device = new HiSmartDevice(portInfo);
        }
    }
}
