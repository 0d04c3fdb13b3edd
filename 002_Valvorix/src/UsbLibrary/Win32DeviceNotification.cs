using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valvorix.UsbLibrary
{
    // Adapetd from source code from http://msdn.microsoft.com/en-us/library/aa363480(v=vs.85).aspx 
    public class Win32DeviceNotification : NativeWindow, IDisposable
    {
        /// <summary>
        /// Set once Dispose has run, so later calls do nothing, including the one from the
        /// finalizer.
        /// </summary>
        private bool disposed;
        private IntPtr notificationHandle = IntPtr.Zero;

        #region DLL Import for Device Notifications

        [StructLayout(LayoutKind.Sequential)]
        internal struct DEV_BROADCAST_DEVICEINTERFACE
        {
            internal uint dbcc_size;
            internal uint dbcc_devicetype;
            internal uint dbcc_reserved;
            internal Guid dbcc_classguid;
            /// <summary>
            /// A fixed 255-element array keeps the struct a flat block for Marshal.SizeOf and
            /// StructureToPtr. Only the header fields are filled in for registration.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal char[] dbcc_name;
        }

        /// <summary>
        /// Win32 constants for filtering messages
        /// </summary>
        internal const uint WM_DEVICECHANGE = 0x0219;
        internal const uint DBT_DEVICEARRIVAL = 0x8000;
        internal const uint DBT_DEVICEREMOVEPENDING = 0x8003;
        internal const uint DBT_DEVICEREMOVECOMPLETE = 0x8004;
        internal const uint DBT_CONFIGCHANGED = 0x0018;
        internal const uint DBT_DEVTYP_DEVICEINTERFACE = 5;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,
            IntPtr NotificationFilter,
            uint Flags
        );

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool UnregisterDeviceNotification(
            IntPtr hRecipient
        );

        internal const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        /// <summary>
        /// Register a window to receive notifications for device events.
        /// </summary>
        /// <param name="classGuid">Specifies the device inteface class. Windows only delivers device notifications for device interfaces within that class.</param>
        private void DoRegisterDeviceNotification(Guid classGuid)
        {
            DEV_BROADCAST_DEVICEINTERFACE dbd = new DEV_BROADCAST_DEVICEINTERFACE();

            dbd.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            // dbcc_size is taken from the marshalled size, name array included, so it matches the
            // block written to buffer.
            dbd.dbcc_size = (uint)Marshal.SizeOf(dbd);
            dbd.dbcc_reserved = 0;
            dbd.dbcc_classguid = classGuid;
            IntPtr buffer = IntPtr.Zero;
            // An unmanaged copy is needed because the API takes a raw pointer. It is freed in
            // finally whether registration succeeds or throws.
            buffer = Marshal.AllocHGlobal(Marshal.SizeOf(dbd));
            Marshal.StructureToPtr(dbd, buffer, false);

            uint flags = DEVICE_NOTIFY_WINDOW_HANDLE;   //Using the window handle

            try
            {
                // Register for notifications
                notificationHandle = RegisterDeviceNotification(this.Handle, buffer, flags);
                if (notificationHandle == IntPtr.Zero)
                {
                    throw new Exception("Registering device notification failed with error " + Marshal.GetLastWin32Error().ToString());
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Events raised by underlying win API
        /// </summary>
        public event EventHandler DeviceArrival;
        public event EventHandler DeviceRemoval;
        public event EventHandler DeviceChange;

        #endregion

        /// <summary>
        /// Constructor, securing resources and configurate them 
        /// </summary>
        /// <param name="deviceInterfaceClass">Class guid of the device interfaces to get notified about</param>
        public Win32DeviceNotification(Guid deviceInterfaceClass)
        {
            //http://msdn.microsoft.com/en-us/library/system.windows.forms.createparams.aspx
            CreateParams cps = new CreateParams() { Caption = string.Empty };

            //Set the handle on the windows level window
            CreateHandle(cps);

            // Register for device notifications
            DoRegisterDeviceNotification(deviceInterfaceClass); 
        }

       /// <summary>
        /// Implement IDisposable
        /// </summary>
        public virtual void Dispose()
        {
            if (!disposed)
            {
                // Unregisters before DestroyHandle, while the window that the registration refers
                // to still exists.
                UnregisterDeviceNotification(notificationHandle);
                //Free the underlying handle
                DestroyHandle();
                disposed = true;
            }
        }

        /// <summary>
        /// Implement finalizer
        /// </summary>
        ~Win32DeviceNotification()
        {
            // Routes through Dispose so the registration and window are released even when Dispose
            // was never called.
            Dispose();
        }

        /// <summary>
        /// Override WndProc to get messages from the message queue
        /// </summary>
        /// <param name="m">Message from the message queue</param>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Only WM_DEVICECHANGE is inspected, and WParam carries the event code. base.WndProc
            // runs for every message, so default handling still happens.
            if (m.Msg == WM_DEVICECHANGE)
            {
                switch ((uint)m.WParam)     //what type of event do we have
                {
                    // Events carry EventArgs.Empty, so handlers learn that something changed but
                    // not which device. They run on the thread that created this object, and only
                    // while that thread pumps messages.
                    case DBT_DEVICEARRIVAL:
                        OnDeviceArrival();
                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        OnDeviceRemoval();
                        break;
                    case DBT_CONFIGCHANGED:
                        {
                            OnDeviceChange();
                            break;
                        }
                    default:
                        break;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Raise the device arrival event
        /// </summary>
        private void OnDeviceArrival()
        {
            if (DeviceArrival != null)
                DeviceArrival(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the device removal event
        /// </summary>
        private void OnDeviceRemoval()
        {
            if (DeviceRemoval != null)
                DeviceRemoval(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the configuration change event
        /// </summary>
        private void OnDeviceChange()
        {
            if (DeviceChange != null)
                DeviceChange(this, EventArgs.Empty);
        }
    }
}
