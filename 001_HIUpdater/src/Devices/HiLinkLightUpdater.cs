/*
 * Updates HiLink Light or HiSens Light firmware through the external PIC24 bootloader programmer
 * named by the device object. It programs the hex file, resets the device, then waits for the
 * device to reappear with its application IDs and replaces _device with a fresh instance.
 * Programmer progress is forwarded to the base class, and the outcome is reported once through
 * HandleCompleted.
 */
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using System;
using System.Threading.Tasks;
using System.Threading;
using Valvorix.UsbLibrary.MicrochipHarmony;
using System.Diagnostics;
using HIUpdater.Utils;

namespace HIUpdater.Devices
{
    /// <summary>
    /// A class to handle firmware update of HiLink Light or HiSens Light.
    /// </summary>
    public class HiLinkLightUpdater : DeviceUpdate
    {
        const string HILINK_LIGHT_FW_FILE = "fw_hilink_light.hex";
        const string HISENS_LIGHT_FW_FILE = "fw_hisens_light.hex";

        protected override string FirmwareFileName 
        {
            // Any type other than HILINK_LIGHT, including an unassigned one, gets the HiSens Light
            // file.
            get => _device.DeviceInfo.DeviceType == SupportedDeviceTypes.HILINK_LIGHT
                ? HILINK_LIGHT_FW_FILE : HISENS_LIGHT_FW_FILE;
        }

        public HiLinkLightUpdater(IDevice device, string baseDirectoryPath) : base(device, baseDirectoryPath)
        {
        }

        protected override async Task HandleUpdate(bool forceFullUpdate, CancellationToken ctk)
        {
            try
            {
                // If _device is not a HiLinkLightDevice, device is null and the next line throws,
                // which the catch turns into a failed completion.
                var device = _device as HiLinkLightDevice;
                var prog = new PIC24HIDBootLdrProg(
                    device.PIC24HIDBootLdrProgExePath,
                    device.HidDevInfo.VID, device.HidDevInfo.PID);
                // Programming is bounded by its own 60-second token, separate from ctk; ctk only
                // governs the later wait for the device.
                var maxTime = TimeSpan.FromSeconds(60);
                var ctkSource = new CancellationTokenSource();
                var ctkFw = ctkSource.Token;
                ctkSource.CancelAfter(maxTime);
                prog.ProgressUpdated += Prog_ProgressUpdated;
                await prog.ProgramFirmware(GetFirmwareFilePath(), ctkFw);
                await prog.ResetDevice();
                // Waits up to 20 seconds. MatchHidVidPid still reads the old _device here, so the
                // expected IDs follow the type found before the update.
                var hidDevInfo = await WaitForHidDevice(TimeSpan.FromSeconds(20), ctk, MatchHidVidPid);
                // The replacement is classified afresh from the IDs of the device that reappeared.
                _device = new HiLinkLightDevice(hidDevInfo, device.PIC24HIDBootLdrProgExePath); 
                HandleCompleted(true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Update exception: " + ex.ToString());
                HandleCompleted(false);
            }
        }

        /// <summary>
        /// This function should return true if the hid device identified by the parameter is the device
        /// we want to update.
        /// </summary>
        private bool MatchHidVidPid(HIDDeviceInfo devInfo)
        {
            // For example, a HISENS_LIGHT device, or any type other than HILINK_LIGHT, is matched
            // against the HiSens Light application VID and PID.
            var appVidPid = _device.DeviceInfo.DeviceType == SupportedDeviceTypes.HILINK_LIGHT
                ? new Tuple<short, short>(Valvorix.HIDProtocol.HiLinkLight.USBIDs.APP_VID, Valvorix.HIDProtocol.HiLinkLight.USBIDs.APP_PID)
                : new Tuple<short, short>(Valvorix.HIDProtocol.HiSensLight.USBIDs.APP_VID, Valvorix.HIDProtocol.HiSensLight.USBIDs.APP_PID);
            return devInfo.VID == appVidPid.Item1 && devInfo.PID == appVidPid.Item2;
        }

        private void Prog_ProgressUpdated(object sender, int e)
        {
            // Forwards the programmer's integer percent unchanged.
            DoProgressChanged(e);
        }
    }
}
