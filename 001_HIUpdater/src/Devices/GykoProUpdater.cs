/*
 * Flashes GykoPro firmware over one of two paths, chosen by the device's state. A bootloader-state
 * unit is flashed by running mcumgr against its serial port, with progress parsed from the tool's
 * percentage output, and is then reset. An application-state unit receives the image over the HID
 * protocol: first a start command carrying the length and MD5, then a run of 128-byte data
 * packets, then a confirm command. The updater then waits for the unit to reappear with
 * application IDs. Progress and completion flow through the DeviceUpdate base.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.GykoPro;
using HIUpdater.Utils;
using Valvorix.GykoPro;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace HIUpdater.Devices
{
    public class GykoProUpdater : DeviceUpdate
    {
        private const string GYKOPRO_FIRMWARE_FILE = "fw_gykopro.bin";

        protected override string FirmwareFileName { get { return GYKOPRO_FIRMWARE_FILE; } }


		public GykoProUpdater(IDevice device, string baseDirectoryPath) : base(device, baseDirectoryPath)
		{
           
        }

        /// <summary>
        /// Completion is reported here, so the HandleCompleted call that follows in StartUpdate
        /// returns early. A device in neither bootloader nor application state skips both branches
        /// and is still reported as successful.
        /// </summary>
        protected override async Task HandleUpdate(bool forceFullUpdate, CancellationToken ctk)
		{
            try
            {
                if (_device.DeviceInfo.DeviceState == DeviceState.BOOTLOADER)
                {
                    await DoMcuBootImageUpdate(ctk);
                    await DoMcuBootReset(ctk);
                }
                else if (_device.DeviceInfo.DeviceState == DeviceState.APPLICATION)
                {
                    await DoFwUpdateAsync(ctk);
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    await DoWaitForApplication(ctk);
                }
                HandleCompleted(true);
            }
            catch (Exception e)
			{
                System.Diagnostics.Trace.TraceError("Update exception: " + e.ToString());
                HandleCompleted(false);
            }
		}

        /// <summary>
        /// mcumgr.exe is looked up under _baseDirectoryPath, while the firmware image comes from
        /// the application base directory.
        /// </summary>
        private string GetMcumgrExe()
        {
            return Path.Combine(_baseDirectoryPath, "mcumgr.exe");
        }

        /// <summary>
        /// Builds a client that uses the serial transport on the port named in SerialDevInfo.name.
        /// </summary>
        private mcumgr CreateMcuMgr()
        {
            return new mcumgr(GetMcumgrExe(), "serial", (_device as ISerialDevice).SerialDevInfo.name);
        }

        /// <summary>
        /// Drains the tool's output while the upload runs, appending 64-char chunks until a
        /// percentage such as 42.7% appears. That value is parsed with invariant culture and
        /// floored to 42, and the accumulated text is cleared so the next match is the newer value.
        /// </summary>
        private async Task DoMcuBootImageUpdate(CancellationToken ctk)
        {
            System.Diagnostics.Trace.WriteLine("Uploading image filed");
            mcumgr.ImageUploadResult upload = CreateMcuMgr().ImageUploadAsync(GetFirmwareFilePath(), ctk);
            
            string outputStr = string.Empty;
            while (!upload.Task.IsCompleted)
            {
                char[] buffer = new char[64];
                int len = await upload.OutputStream.ReadAsync(buffer, 0, buffer.Length);
                if (len > 0)
                {
                    outputStr += new string(buffer, 0, len);

                    Match m = Regex.Match(outputStr, @"([0-9]+\.[0-9]+)%");
                    if (m.Success)
                    {
                        float perc;
                        if (float.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out perc))
                        {
                            DoProgressChanged((int)Math.Floor(perc));
                        }
                        outputStr = string.Empty;
                    }
                }
            }
            // Output still unread when the process finishes is discarded; the exit code alone
            // decides success, and a non-zero code throws.
            upload.OutputStream.Dispose();
            int res = await upload.Task;
            if (res != 0)
            {
                throw new Exception("mcumgr execution failed. Returned with exit code " + res.ToString());
            }
        }

        private Task DoMcuBootReset(CancellationToken ctk)
        {
            System.Diagnostics.Trace.WriteLine("Reset bootloader");
            return CreateMcuMgr().ResetAsync(ctk);
        }

        private Task DoFwUpdateAsync(CancellationToken ctk)
        {
            return Task.Run(() => DoFwUpdate(ctk), ctk);
        }

        /// <summary>
        /// Runs synchronously on a thread-pool thread via DoFwUpdateAsync, and cancellation is
        /// checked before each packet and again before confirming.
        /// </summary>
        private void DoFwUpdate(CancellationToken ctk)
        {
            using (var fileStream = new FileStream(GetFirmwareFilePath(), FileMode.Open, FileAccess.Read))
            {
                using (var comm = new CommHandler(new HIDTransport((_device as IUsbHidDevice).HidDevInfo), true))
                {
                    byte[] fileHash;
                    using (var md5 = MD5.Create())
                    {
                        fileHash = md5.ComputeHash(fileStream);
                    }
                    // Hashing read the stream to its end, so it is rewound before the data is sent
                    // from the first byte.
                    fileStream.Seek(0, SeekOrigin.Begin);
                    DoProgressChanged(0);

                    ReqStartFwUpdate sfReq = new ReqStartFwUpdate((uint)fileStream.Length, fileHash);
                    ResponseNoData sfRes = new ResponseNoData();
                    // The device gets the total length and MD5 up front; a failed send, a timeout
                    // after 500 ms or an invalid response aborts before any data goes out.
                    if (!comm.SendAndWait(sfReq, sfRes, 500) || !sfRes.IsValid)
                    {
                        throw new Exception("Start firmware update command failed");
                    }

                    byte[] buffer = new byte[128];
                    int readLen = 0;
                    // Loops until the file is exhausted or the device reports success; any status
                    // other than success or failed moves on to the next packet.
                    while ((readLen = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ctk.ThrowIfCancellationRequested();
                        ReqSendFwData dsReq = new ReqSendFwData(buffer);
                        ResponseSendFwData dsRes = new ResponseSendFwData();
                        // Each packet must be acknowledged with a valid response within 1000 ms,
                        // or the update aborts.
                        if (!comm.SendAndWait(dsReq, dsRes, 1000) || !dsRes.IsValid)
                        {
                            throw new Exception("Sending firmware data failed");
                        }
                        // Progress is the file position over its length: after five packets of a
                        // 1280-byte file, 640 / 1280 gives 50.
                        DoProgressChanged((int)((float)fileStream.Position / fileStream.Length * 100f));
                        // The device may report FWUPDATE_DATA_SUCCESS before the file is exhausted, and the
                        // remaining bytes are then not sent.
                        if (dsRes.Status == FwUpdateSendDataStatusEnum.FWUPDATE_DATA_SUCCESS)
                        {
                            break;
                        }
                        else if (dsRes.Status == FwUpdateSendDataStatusEnum.FWUPDATE_DATA_FAILED)
                        {
                            throw new Exception("Failed sending firmware data");
                        }
                    }
                    DoProgressChanged(100);
                    ctk.ThrowIfCancellationRequested();

                    ReqConfirmFwUpdate cfReq = new ReqConfirmFwUpdate();
                    ResponseNoData cfRes = new ResponseNoData();
                    if (!comm.SendAndWait(cfReq, cfRes, 500) || !cfRes.IsValid)
                    {
                        throw new Exception("Confirming firmware update failed");
                    }
                }
            }
        }

        /// <summary>
        /// Polls for up to two minutes for a HID device with application IDs, reporting progress
        /// during the wait. It then replaces _device, so Device and later calls use the
        /// re-enumerated unit.
        /// </summary>
        private async Task DoWaitForApplication( CancellationToken ctk)
        {
            var timeout = TimeSpan.FromMinutes(2);
            System.Diagnostics.Trace.WriteLine("Waiting for GykoPRO flashing completed");
            HIDDeviceInfo appDevInfo = await WaitForHidDevice(timeout, ctk, (hInfo) => USBIDs.IsMatchApplication(hInfo.VID, hInfo.PID));
            _device = new GykoProDevice(appDevInfo);
            
            DoProgressChanged(95);
            await Task.Delay(TimeSpan.FromSeconds(3));

            System.Diagnostics.Trace.WriteLine("GykoPRO application started");
            DoProgressChanged(100);
        }
    }
}
