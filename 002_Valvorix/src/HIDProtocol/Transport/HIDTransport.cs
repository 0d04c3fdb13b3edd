namespace Valvorix.HIDProtocol.Transport
{
    using Valvorix.HIDProtocol.Core;
    using Valvorix.UsbLibrary;
    using System;

    /// <summary>
    /// Wraps one HID device as an ITransport. It opens in the constructor and drops the leading
    /// byte of each incoming report.
    /// </summary>
    public class HIDTransport : ITransport, IDisposable
    {
        /// <summary>
        /// The device that was opened
        /// </summary>
        private SpecifiedDevice _hidDevice = null;
        private HIDDeviceInfo _devInfo = null;

        /// <summary>
        /// The USB HID informations, PID, VID, etc
        /// </summary>
        public SpecifiedDevice HidDevice
        {
            get { return this._hidDevice; }
        }
        /// <summary>
        /// Relies on the product string naming the mode. It throws if device info or the product
        /// string is null.
        /// </summary>
        public bool BootloaderActive
        {
            get { return _devInfo.ProductString.EndsWith("Bootloader"); }
        }

        public bool IsOpen
        {
            get { return _hidDevice != null; }
        }

        /// <summary>
        /// Gets the name of the device (removes trailing " Application" and " Bootloader" from product_string)
        /// </summary>
        public string DeviceName
        {
            get {
                // Takes the text before the first space. If the first character is a space, the
                // whole string is returned.
                int idx = _devInfo.ProductString.IndexOf(' ');
                if (idx > 0)
                    return _devInfo.ProductString.Substring(0, idx);
                return _devInfo.ProductString;
            }
        }

        /// <summary>
        /// Raised when a HID device is unplugged
        /// </summary>
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Raised when data from HID device is received
        /// </summary>
        public event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Must run after _hidDevice is set, because it subscribes to that instance's events.
        /// </summary>
        private void AttachDeviceHandlers() {
            this._hidDevice.OnDeviceRemoved += new EventHandler(this._hidDevice_OnDeviceRemoved);
            this._hidDevice.DataReceived += new DataReceivedEventHandler(this._hidDevice_DataReceived);
        }

        /// <summary>
        ///  Returns a HID communication-based object
        /// </summary>
        public HIDTransport(HIDDeviceInfo devInfo)
        {
            // Open opens the device, throws when it is not found, and attaches the handlers.
            this._devInfo = devInfo;
            Open();
        }

        /// <summary>
        ///  Returns a HID communication-based object
        /// </summary>
        public HIDTransport(Int16 vid, Int16 pid)
        {
            // Picks the first matching device that actually opens. Later matches are ignored.
            foreach (HIDDeviceInfo deviceInfo in HIDDevice.GetDevices())
            {
                if (deviceInfo.VID == vid && deviceInfo.PID == pid)
                {
                    this._hidDevice = SpecifiedDevice.OpenSpecifiedDevice(deviceInfo.DevicePath);
                    if (this._hidDevice != null) {
                        this._devInfo = deviceInfo;
                        break;
                    }
                }
            }

            if (this._hidDevice == null)
            {
                throw new HIDProtocolException(String.Format("HID Device vid={0:X4}/pid={1:X4} not found", vid, pid) );
            }

            AttachDeviceHandlers();
        }

        /// <summary>
        /// Closes the device
        /// </summary>
        private void _hidDevice_OnDeviceRemoved(object sender, EventArgs e)
        {
            // Close runs before subscribers are notified, so IsOpen is already false in their
            // handlers.
            this.Close();
            if (this.DeviceRemoved != null)
            {
                DeviceRemoved(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// The first byte of each report is removed before passing it on, so an incoming report of
        /// 65 bytes is forwarded as 64.
        /// </summary>
        private void _hidDevice_DataReceived(object sender, DataReceivedEventArgs args)
        {

            if (args.data.Length == 0) {
                return;
            }

            byte[] data = new byte[args.data.Length - 1];
            Array.Copy(args.data, 1, data, 0, args.data.Length - 1);
            DataReceived?.Invoke(this, new TransportDataReceivedEventArgs(data));
        }


        #region ITransport Members

        /// <summary>
        /// Opens the device, if it's not already open
        /// </summary>
        public void Open()
        {
            if (IsOpen)
            {
                throw new HIDProtocolException("Device already open");
            }

            this._hidDevice = SpecifiedDevice.OpenSpecifiedDevice(this._devInfo.DevicePath);

            if (this._hidDevice == null)
            {
                throw new HIDProtocolException("Device " + this._devInfo?.ToString() + " not found");
            }
            // The newly opened instance needs the handlers of AttachDeviceHandlers too.
            AttachDeviceHandlers();

        }

        /// <summary>
        /// Closes the device
        /// </summary>
        public void Close()
        {
            // Can be called repeatedly; after the first call it does nothing.
            if (this._hidDevice != null)
            {
                this._hidDevice.Dispose();
                this._hidDevice = null;
            }
        }

        public void Flush()
        {
        }

        public UInt32 Write(Byte[] data)
        {
            if (this._hidDevice == null)
            {
                throw new HIDProtocolException("Device was removed");
            }

            // The whole buffer is handed over, and its full length is reported as written.
            this._hidDevice.SendData(data, true);

            return (UInt32)data.Length;
        }

        #endregion
    }
}
