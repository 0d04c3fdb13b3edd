namespace Valvorix.UsbLibrary
{
    /// <summary>
    /// A report buffer of the device it belongs to.
    /// </summary>
    public abstract class Report
    {
        public byte[] Buffer { get; protected set; }
    }

    /// <summary>
    /// A report read from the device; ProcessData runs once its bytes are set.
    /// </summary>
    public abstract class InputReport : Report
    {
        protected InputReport(HIDDevice oDev)
        {
        }

        public void SetData(byte[] data)
        {
            Buffer = data;
            ProcessData();
        }

        public abstract void ProcessData();
    }

    /// <summary>
    /// A report to write, sized to the device's output report length.
    /// </summary>
    public abstract class OutputReport : Report
    {
        protected OutputReport(HIDDevice oDev)
        {
            Buffer = new byte[oDev.OutputReportLength];
        }

        public abstract bool SendData(byte[] data, bool dummyReportId);
    }
}
