/*
 * Exercises WinRTBluetooth and BTHostDeviceFactory against a StandIn that emulates a BLE adapter,
 * peripherals and USB dongles. WithPeripherals sets up one adapter and two peripherals with
 * different address types, names and signal strengths. The tests cover support detection, filtered
 * discovery and stopping it early, connecting, echoed data and disconnecting. They also cover a
 * peripheral leaving while connected and which host the factory returns under each lookup
 * priority.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.Bluetooth;
using Valvorix.UsbLibrary.BluetoothWindows;
using Xunit;

namespace Tests.Valvorix
{
    public class WinRTBluetoothTests
    {
        /// <summary>
        /// Discovery filter that passes only devices whose DeviceIdent begins with the given
        /// prefix.
        /// </summary>
        private class NamePrefix : BTDiscoveryFilter
        {
            private readonly string prefix;

            public NamePrefix(string prefix) { this.prefix = prefix; }

            protected override bool FilterImpl(BTDiscoveryInfo deviceInfo) { return deviceInfo.DeviceIdent.StartsWith(prefix); }
        }

        private static StandIn WithPeripherals()
        {
            var standIn = new StandIn();
            // Only peripheral1 has a name with the VSP prefix; its random address type and -45
            // RSSI are what the discovery test expects back.
            standIn.Attach("adapter", "kind=ble_adapter", "address=0016A4F0000A");
            standIn.Attach("peripheral1", "kind=ble_peripheral", "address=C0FFEE000001", "address_type=random", "name=VSP one", "rssi=-45");
            standIn.Attach("peripheral2", "kind=ble_peripheral", "address=00A050000002", "address_type=public", "name=Other", "rssi=-70");
            return standIn;
        }

        [Fact]
        public void SupportNeedsAnAdapterWithLowEnergy()
        {
            using (var standIn = new StandIn())
            {
                Assert.False(WinRTBluetooth.IsSupported().Result);
                standIn.Attach("adapter", "kind=ble_adapter", "le=0");
                // An adapter alone is not enough: with le=0, support is still reported false, Open
                // throws NotSupportedException and the Windows lookup yields null.
                Assert.False(WinRTBluetooth.IsSupported().Result);
                Assert.Throws<NotSupportedException>(() => new WinRTBluetooth().Open().GetAwaiter().GetResult());
                Assert.Null(BTHostDeviceFactory.LookupWindowsBT().Result);
            }
        }

        [Fact]
        public void DiscoveryReportsThePeripheralsThatPassTheFilter()
        {
            using (WithPeripherals())
            using (var host = new WinRTBluetooth())
            {
                var found = new List<BTDiscoveryInfo>();
                int finished = 0;
                host.DeviceDiscovered += (s, e) => { lock (found) found.Add(e.DeviceInfo); };
                host.DiscoveryFinished += (s, e) => finished++;
                // Runs for 1.2 seconds; the NamePrefix filter keeps peripheral2, named Other, out
                // of the results.
                host.Discovery(TimeSpan.FromSeconds(1.2), new NamePrefix("VSP")).Wait();
                Assert.Equal(1, finished);
                Assert.False(host.IsDiscoveryRunning);
                BTDiscoveryInfo info = found.First();
                // A peripheral may be reported more than once, so every report is checked; the
                // address comes back as the configured C0FFEE000001 with 01 in front.
                Assert.All(found, f => Assert.Equal("01C0FFEE000001", f.BTAddress.Address));
                Assert.Equal(BTAddress.BTAddressType.RANDOM_PRIVATE_RESOLVABLE, info.BTAddress.AddressType);
                Assert.Equal(new object[] { "VSP one", -45 }, new object[] { info.DeviceIdent, info.RSSI });
            }
        }

        [Fact]
        public void DiscoveryStopsEarly()
        {
            using (WithPeripherals())
            using (var host = new WinRTBluetooth())
            {
                int finished = 0;
                host.DiscoveryFinished += (s, e) => finished++;
                var watch = Stopwatch.StartNew();
                var running = host.Discovery(TimeSpan.FromSeconds(30));
                Thread.Sleep(300);
                Assert.True(host.IsDiscoveryRunning);
                // StopDiscovery must end the 30-second run well inside the 2-second wait.
                host.StopDiscovery();
                Assert.True(running.Wait(2000));

                // Setting StopDiscovery on the event arguments ends the second run at the first
                // device found.
                host.DeviceDiscovered += (s, e) => e.StopDiscovery = true;
                Assert.True(host.Discovery(TimeSpan.FromSeconds(30)).Wait(2000));
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
                // DiscoveryFinished fires for both runs, although each was stopped early.
                Assert.Equal(2, finished);
            }
        }

        [Fact]
        public void ConnectsSendsAndReceivesAndDisconnects()
        {
            using (WithPeripherals())
            using (var host = new WinRTBluetooth())
            {
                int connected = 0;
                host.Connected += (s, e) => connected++;
                Assert.True(host.Connect("01C0FFEE000001").Result);
                Assert.Equal(1, connected);
                Assert.Equal("01C0FFEE000001", host.RemoteMacAddress);
                // The host's own address is the adapter's.
                Assert.Equal("16A4F0000A", host.MacAddress);
                var received = new StringBuilder();
                host.RemoteDeviceTransport.DataReceived += (s, e) => received.Append(Encoding.ASCII.GetString(e.Data));
                Assert.Equal(6u, host.RemoteDeviceTransport.Write(Encoding.ASCII.GetBytes("hello\n")));
                Assert.Equal("hello\n", received.ToString());
                host.Disconnect().Wait();
                Assert.False(host.IsConnected);
                Assert.Null(host.RemoteDeviceTransport);
            }
        }

        [Theory]
        [InlineData("0000000000FF")]
        [InlineData("00A05000000Z")]
        public void ConnectRefusesAnUnknownOrMalformedAddress(string address)
        {
            using (WithPeripherals())
            using (var host = new WinRTBluetooth())
            {
                // 0000000000FF matches no peripheral and 00A05000000Z is not hex; either way
                // Connect returns false rather than throwing.
                Assert.False(host.Connect(address).Result);
                Assert.False(host.IsConnected);
                // Disconnect without a connection completes, and a later Connect with the
                // unprefixed address still succeeds.
                host.Disconnect().Wait();
                Assert.True(host.Connect("C0FFEE000001").Result);
            }
        }

        [Fact]
        public void PeripheralLeavingRaisesDisconnected()
        {
            using (var standIn = WithPeripherals())
            using (var host = new WinRTBluetooth())
            {
                var disconnected = new ManualResetEventSlim();
                host.Disconnected += (s, e) => disconnected.Set();
                Assert.True(host.Connect("C0FFEE000001").Result);
                standIn.Detach("peripheral1");
                // Detaching the connected peripheral must raise Disconnected within three seconds.
                Assert.True(disconnected.Wait(3000));
                Assert.False(host.IsConnected);
            }
        }

        [Fact]
        public void LookupTakesThePriorityAndFallsBack()
        {
            using (var standIn = new StandIn())
            {
                // With nothing attached, the lookup returns null.
                Assert.Null(BTHostDeviceFactory.Lookup(BTHostDeviceFactory.LookupPriority.WINDOWS_BT_FIRST).Result);
                standIn.Attach("polar", "kind=polarh7_dongle", "serial=MGH70010000B");
                standIn.Attach("radio", "kind=blueradio_dongle", "serial=MG0000100014");
                // With only dongles attached, WINDOWS_BT_FIRST falls back to a dongle; the one
                // returned is the BlueradioDongle, already open.
                using (var host = BTHostDeviceFactory.Lookup(BTHostDeviceFactory.LookupPriority.WINDOWS_BT_FIRST).Result)
                {
                    Assert.Equal(ValvorixProducts.BlueradioDongle, ((IHasProductInfo)host).ProductInfo);
                    Assert.True(host.IsOpen);
                }
                standIn.Attach("adapter", "kind=ble_adapter");
                // Once an adapter exists, WINDOWS_BT_FIRST picks it, while DONGLE_FIRST still
                // prefers the BlueradioDongle.
                Assert.IsType<WinRTBluetooth>(BTHostDeviceFactory.Lookup(BTHostDeviceFactory.LookupPriority.WINDOWS_BT_FIRST).Result);
                using (var host = BTHostDeviceFactory.Lookup(BTHostDeviceFactory.LookupPriority.DONGLE_FIRST).Result)
                    Assert.IsType<BlueradioDongle>(host);
                standIn.Detach("radio");
                // After the radio dongle leaves, DONGLE_FIRST falls back to WinRTBluetooth even
                // though the other dongle remains attached.
                Assert.IsType<WinRTBluetooth>(BTHostDeviceFactory.Lookup(BTHostDeviceFactory.LookupPriority.DONGLE_FIRST).Result);
            }
        }
    }
}
