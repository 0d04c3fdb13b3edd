/*
 * Runs a hardware walk-through of the attached Bluetooth dongles. Run opens each dongle from the
 * lookup and calls Connect, which discovers devices, connects to the first one found, echoes a
 * line and returns the address it reached. Run keeps the last address that any dongle reached and
 * later passes it to the BT121 dongle for an SPP connection, so that step runs only if some
 * earlier dongle connected. Ble.Run also uses Connect, with no filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Valvorix.UsbLibrary;

namespace Example
{
    /// <summary>
    /// "Example.exe dongle [FILE]": each Valvorix dongle attached opens, discovers the remote
    /// devices of RSSI -70 dBm or more, connects to the first, sends a line and reads it back and
    /// disconnects. A Laird dongle then fails to connect to an unknown address and downloads FILE
    /// in interactive mode; a Blueradio dongle enters remote command mode before disconnecting
    /// and shows its settings. Last, the BT121 dongle opens, waits for its module's boot event and
    /// opens and closes an SPP link to that remote.
    /// </summary>
    internal static class Dongle
    {
        /// <summary>
        /// Keeps discovery results whose RSSI is at or above min; with -70, a device at -65 dBm
        /// passes and one at -80 dBm is dropped.
        /// </summary>
        private class MinRssi : BTDiscoveryFilter
        {
            private readonly int min;

            public MinRssi(int min) { this.min = min; }

            protected override bool FilterImpl(BTDiscoveryInfo deviceInfo) { return deviceInfo.RSSI >= min; }
        }

        public static int Run(string[] args)
        {
            string remote = null;
            foreach (IBTHostDevice dongle in BTDongleCreator.Lookup())
            {
                using (dongle)
                {
                    dongle.Open().Wait();
                    Console.WriteLine(((IHasProductInfo)dongle).ProductInfo + ": open, address " + dongle.MacAddress);
                    // The ?? keeps the address from an earlier dongle when this one connects to
                    // nothing.
                    remote = Connect(dongle, new MinRssi(-70)) ?? remote;
                    // This is checked before Disconnect because remote command mode is only tried
                    // while the link is up.
                    if (dongle is BlueradioDongle radio && dongle.IsConnected)
                        Console.WriteLine("  remote command mode: " + radio.BTRemoteCommandMode());
                    dongle.Disconnect().Wait();
                    if (dongle is LairdDongle laird)
                    {
                        // No retries and a 2000 timeout keep the deliberately failing connect
                        // below short.
                        laird.ConnectRetries = 0;
                        laird.ConnectTimeout = 2000;
                        Console.WriteLine("  connect to unknown 0000000000FF: " + laird.Connect("0000000000FF").Result);
                        if (args.Length > 0)
                        {
                            laird.ResetToInteractiveMode();
                            laird.DownloadFile(args[0]);
                            Console.WriteLine("  downloaded " + args[0]);
                        }
                    }
                    else if (dongle is BlueradioDongle br)
                    {
                        br.Reset();
                        br.GetTXPower(out int le, out int cb);
                        Console.WriteLine("  TX power " + le + "," + cb + ", set to -4,2: " + br.SetTXPower(-4, 2));
                        Console.WriteLine("  baud rate 115200: " + br.SetBaudrate(115200) + ", flash configuration written: " + br.SetFlashConfiguration(false));
                        Console.WriteLine("  " + br.GetHwAndFirmwareInfo().Replace(Environment.NewLine, "; "));
                    }
                    dongle.Close().Wait();
                }
            }
            BT121Dongle bt121 = BT121Dongle.LookupDongle();
            if (bt121 != null && remote != null)
            {
                using (bt121)
                {
                    // The handler is attached before Open so that a boot event raised during Open
                    // is not missed. Any EventMsg counts as the boot event.
                    var booted = new ManualResetEventSlim();
                    bt121.EventMsg += (s, e) => booted.Set();
                    Console.WriteLine("BT121 " + bt121.SerialNumber + ": open " + bt121.Open() + ", boot event " + booted.Wait(2000));
                    // Parses the last 12 characters of the address as six hex pairs, first pair
                    // first; "0016A4001234" gives 0x00, 0x16, 0xA4, 0x00, 0x12, 0x34.
                    byte[] mac = Enumerable.Range(0, 6).Select(i => Convert.ToByte(remote.Substring(remote.Length - 12 + 2 * i, 2), 16)).ToArray();
                    Console.WriteLine("  SPP to " + remote + ": " + bt121.BTConnectSPP(mac));
                    bt121.BTDisconnect();
                    Console.WriteLine("  SPP to unknown 0000000000FF: " + bt121.BTConnectSPP(new byte[] { 0, 0, 0, 0, 0, 0xFF }));
                }
            }
            return 0;
        }

        /// <summary>
        /// Discovery, then a connection to the first device found, one line sent and read back.
        /// Returns the address connected to, or null.
        /// </summary>
        public static string Connect(IBTHostDevice host, IBTDiscoveryFilter filter)
        {
            var found = new List<BTDiscoveryInfo>();
            var finished = new ManualResetEventSlim();
            host.DeviceDiscovered += (s, e) =>
            {
                lock (found)
                {
                    // The same address can be reported more than once, so repeats are skipped and
                    // found[0] is the first distinct device. The lock guards found against
                    // handlers that run at once.
                    if (found.Any(f => f.BTAddress.Equals(e.DeviceInfo.BTAddress)))
                        return;
                    found.Add(e.DeviceInfo);
                }
                Console.WriteLine("  found " + e.DeviceInfo.BTAddress + " " + e.DeviceInfo.DeviceIdent + " " + e.DeviceInfo.RSSI + " dBm");
            };
            host.DiscoveryFinished += (s, e) => finished.Set();
            host.Disconnected += (s, e) => Console.WriteLine("  disconnected");
            // Discovery lasts 3 seconds. The code then waits up to 10 s for DiscoveryFinished, but
            // it goes on with whatever was found even if that event never comes.
            host.Discovery(TimeSpan.FromSeconds(3), filter).Wait();
            finished.Wait(10000);
            if (found.Count == 0)
                return null;
            string address = found[0].BTAddress.Address;
            if (!host.Connect(address).Result)
            {
                Console.WriteLine("  connect to " + address + " failed");
                return null;
            }
            var text = new StringBuilder();
            var line = new ManualResetEventSlim();
            // Registered before the Write so that an echo arriving at once is caught. The echo can
            // come in several pieces, so the text is accumulated and the event is set only once it
            // ends in CRLF.
            host.RemoteDeviceTransport.DataReceived += (s, e) =>
            {
                lock (text)
                    if (text.Append(Encoding.ASCII.GetString(e.Data)).ToString().EndsWith("\r\n"))
                        line.Set();
            };
            host.RemoteDeviceTransport.Write(Encoding.ASCII.GetBytes("hello " + address + "\r\n"));
            // Trim strips the trailing CRLF from the echoed line; "nothing" means no full line
            // arrived within 3 seconds.
            Console.WriteLine("  connected to " + address + ", sent a line, read back: " + (line.Wait(3000) ? text.ToString().Trim() : "nothing"));
            return address;
        }
    }
}
