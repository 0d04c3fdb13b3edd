using System;

namespace Valvorix.UsbLibrary
{
    /// <summary>
    /// HID device opened by path, passing every input report to DataReceived.
    /// </summary>
    public class SpecifiedDevice : HIDDevice
    {
        public event DataReceivedEventHandler DataReceived;

        public event EventHandler OnDeviceRemoved;

        /// <summary>
        /// Returns null when the device cannot be opened.
        /// </summary>
        public static SpecifiedDevice OpenSpecifiedDevice(string devicePath)
        {
            SpecifiedDevice device = new SpecifiedDevice();
            try
            {
                device.Initialise(devicePath);
                return device;
            }
            catch (HIDDeviceException)
            {
                return null;
            }
        }

        public override InputReport CreateInputReport()
        {
            return new SpecifiedInputReport(this);
        }

        /// <summary>
        /// Writes data as one output report; with dummyReportId it goes after a report ID of 0.
        /// </summary>
        public void SendData(byte[] data, bool dummyReportId)
        {
            SpecifiedOutputReport report = new SpecifiedOutputReport(this);
            report.SendData(data, dummyReportId);
            Write(report);
        }

        protected override void HandleDataReceived(InputReport report)
        {
            DataReceived?.Invoke(this, new DataReceivedEventArgs(((SpecifiedInputReport)report).Data));
        }

        protected override void HandleDeviceRemoved()
        {
            OnDeviceRemoved?.Invoke(this, EventArgs.Empty);
        }
    }
}
