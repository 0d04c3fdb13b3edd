using System;
using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.Bluetooth;
using Valvorix.UsbLibrary.BluetoothWindows;

namespace Example
{
    /// <summary>
    /// "Example.exe ble [dongle]": looks up a Bluetooth host, Windows' own LE adapter first (or a
    /// dongle first with "dongle"), each falling back to the other; discovers, connects to the
    /// first device found, sends a line and reads it back, disconnects. Windows Bluetooth then
    /// fails to connect to an unknown address.
    /// </summary>
    internal static class Ble
    {
        public static int Run(string[] args)
        {
            var priority = args.Length > 0 && args[0] == "dongle" ? BTHostDeviceFactory.LookupPriority.DONGLE_FIRST : BTHostDeviceFactory.LookupPriority.WINDOWS_BT_FIRST;
            IBTHostDevice host = BTHostDeviceFactory.Lookup(priority).Result;
            if (host == null)
            {
                Console.WriteLine("No Bluetooth host found");
                return 1;
            }
            using (host)
            {
                Console.WriteLine(priority + ": " + host.GetType().Name);
                if (Dongle.Connect(host, null) != null)
                    host.Disconnect().Wait();
                if (host is WinRTBluetooth)
                    Console.WriteLine("  connect to unknown 0000000000FF: " + host.Connect("0000000000FF").Result);
                host.Close().Wait();
            }
            return 0;
        }
    }
}
