/*
 * Exercises the library's dongle classes against device descriptions written with StandIn. The
 * cases cover lookup, discovery through a chained RSSI filter, connecting, echoing data, and
 * noticing a disconnect. They also cover settings, file download and SPP endpoints. Other tests
 * feed the shared parsers directly: discovery response lines, disconnect text split across chunks,
 * BGAPI framing, and LairdDongle connect retries over a FakeTransport. Helpers subscribe to events
 * before starting the operation they wait for. They wait with timeouts, so a missing event fails
 * the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.FTD2XX_NET;
using Xunit;

namespace Tests.Valvorix
{
    public class DongleTests
    {
        /// <summary>
        /// Passes a device whose RSSI is at least min. The next filter goes to the base class, and
        /// the discovery-line test expects a device to be dropped when a later link rejects it.
        /// </summary>
        private class MinRssi : BTDiscoveryFilter
        {
            private readonly int min;

            public MinRssi(int min, IBTDiscoveryFilter next = null) : base(next) { this.min = min; }

            protected override bool FilterImpl(BTDiscoveryInfo deviceInfo) { return deviceInfo.RSSI >= min; }
        }

        private static void AttachRemotes(StandIn standIn)
        {
            // remote1 has a comma in its name and RSSI -50. remote2 sits at -85, so a -70 filter
            // keeps only remote1.
            standIn.Attach("remote1", "kind=bt_remote", "address=0016A4000001", "name=Sensor, one", "rssi=-50");
            standIn.Attach("remote2", "kind=bt_remote", "address=0016A4000002", "name=Sensor two", "rssi=-85");
        }

        private static List<BTDiscoveryInfo> Discover(IBTHostDevice host, IBTDiscoveryFilter filter)
        {
            var found = new List<BTDiscoveryInfo>();
            var finished = new ManualResetEventSlim();
            host.DeviceDiscovered += (s, e) => found.Add(e.DeviceInfo);
            host.DiscoveryFinished += (s, e) => finished.Set();
            // Discovery runs for one second. DiscoveryFinished must then arrive within 5 seconds,
            // and found holds what was reported before it.
            host.Discovery(TimeSpan.FromSeconds(1), filter).Wait();
            Assert.True(finished.Wait(5000));
            return found;
        }

        private static string Echo(IBTHostDevice host, string line)
        {
            var text = new StringBuilder();
            var done = new ManualResetEventSlim();
            host.RemoteDeviceTransport.DataReceived += (s, e) =>
            {
                // Chunks may split the echoed line, so text is accumulated and the wait ends once
                // it ends with LF. After a 3 second timeout, whatever arrived is returned, and the
                // caller's equality check fails.
                lock (text)
                    if (text.Append(Encoding.ASCII.GetString(e.Data)).ToString().EndsWith("\n"))
                        done.Set();
            };
            host.RemoteDeviceTransport.Write(Encoding.ASCII.GetBytes(line));
            done.Wait(3000);
            return text.ToString();
        }

        [Fact]
        public void LairdDongleDiscoversConnectsEchoesAndNoticesTheRemoteLeaving()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("laird", "kind=laird_dongle", "serial=MG010010000A", "address=0016A4F00001");
                AttachRemotes(standIn);
                // Single fails the test unless lookup finds exactly the one attached dongle.
                using (IBTHostDevice dongle = BTDongleCreator.Lookup().Single())
                {
                    dongle.Open().Wait();
                    Assert.Equal("0016A4F00001", dongle.MacAddress);
                    // remote2 at -85 is below -70, so only remote1 should be reported, with the
                    // comma in its name intact.
                    var found = Discover(dongle, new MinRssi(-70));
                    Assert.Equal("0016A4000001", found.Single().BTAddress.Address);
                    Assert.Equal("Sensor, one", found.Single().DeviceIdent);

                    var disconnected = new ManualResetEventSlim();
                    dongle.Disconnected += (s, e) => disconnected.Set();
                    Assert.True(dongle.Connect("0016A4000001").Result);
                    Assert.Equal("hello\r\n", Echo(dongle, "hello\r\n"));
                    // Deleting remote1's file must make the dongle raise Disconnected within 3
                    // seconds and then report itself not connected.
                    standIn.Detach("remote1");
                    Assert.True(disconnected.Wait(3000));
                    Assert.False(dongle.IsConnected);
                }
            }
        }

        [Fact]
        public void BlueradioDongleConnectsOverBleAndDisconnects()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("laird", "kind=laird_dongle", "serial=MG010010000A");
                standIn.Attach("radio", "kind=blueradio_dongle", "serial=MG0000100014");
                AttachRemotes(standIn);
                // Both a laird and a blueradio dongle are attached. Restricting lookup to
                // ValvorixProducts.BlueradioDongle lets Single pick the radio.
                using (var dongle = (BlueradioDongle)BTDongleCreator.Lookup(new[] { ValvorixProducts.BlueradioDongle }).Single())
                {
                    // UseBLE is set before Open. The test then expects Open to have written sfc=0
                    // back into the radio's file.
                    dongle.UseBLE = true;
                    dongle.Open().Wait();
                    Assert.Equal("0", standIn.Read("radio")["sfc"]);
                    Assert.Equal(2, Discover(dongle, null).Count);

                    var connected = new ManualResetEventSlim();
                    var disconnected = new ManualResetEventSlim();
                    dongle.Connected += (s, e) => connected.Set();
                    dongle.Disconnected += (s, e) => disconnected.Set();
                    Assert.True(dongle.Connect("0016A4000002").Result);
                    // Checked with IsSet, not Wait, so Connected must already have been raised
                    // when Connect's task finishes; the same holds for Disconnected below.
                    Assert.True(connected.IsSet);
                    Assert.Equal(1, dongle.LastBLEConnID);
                    Assert.Equal("ping\r\n", Echo(dongle, "ping\r\n"));
                    dongle.Disconnect().Wait();
                    Assert.True(disconnected.IsSet);
                }
            }
        }

        [Fact]
        public void BlueradioDongleSettingsAndRemoteCommandMode()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("polar", "kind=polarh7_dongle", "serial=MGH70010000B", "fw=3.2.1");
                AttachRemotes(standIn);
                // The only attached dongle has kind polarh7_dongle, and the cast expects lookup to
                // return it as a BlueradioDongle.
                using (var dongle = (BlueradioDongle)BTDongleCreator.Lookup().Single())
                {
                    dongle.Open().Wait();
                    Assert.True(dongle.SetTXPower(-4, 2));
                    Assert.True(dongle.GetTXPower(out int le, out int cb));
                    Assert.Equal(new[] { -4, 2 }, new[] { le, cb });
                    // 230400 must be accepted and 1234 refused, with false rather than an
                    // exception.
                    Assert.True(dongle.SetBaudrate(230400));
                    Assert.False(dongle.SetBaudrate(1234));
                    Assert.Contains("FW: 3.2.1", dongle.GetHwAndFirmwareInfo());
                    Assert.True(dongle.Connect("0016A4000001").Result);
                    // Remote command mode is expected to succeed and to leave the dongle reporting
                    // not connected.
                    Assert.True(dongle.BTRemoteCommandMode());
                    Assert.False(dongle.IsConnected);
                }
            }
        }

        [Fact]
        public void LairdDongleDownloadsAFileInInteractiveMode()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("laird", "kind=laird_dongle", "serial=MG010010000A");
                string file = Path.Combine(Path.GetTempPath(), "app.v2.sb");
                // Writes 45 bytes, 0x00 to 0x2C. The laird's file must end up holding them as one
                // hex string under file.app.
                File.WriteAllBytes(file, Enumerable.Range(0, 45).Select(i => (byte)i).ToArray());
                using (var dongle = (LairdDongle)BTDongleCreator.Lookup().Single())
                {
                    dongle.Open().Wait();
                    dongle.ResetToInteractiveMode();
                    Assert.True(dongle.TestComm());
                    dongle.DownloadFile(file);
                    // Downloading the same file twice must still leave exactly its bytes, so the
                    // test expects the second download to replace the first.
                    dongle.DownloadFile(file);
                }
                // BitConverter.ToString gives 00-01-...-2C, and removing the dashes gives the
                // 90-character string 000102...2C.
                Assert.Equal(BitConverter.ToString(File.ReadAllBytes(file)).Replace("-", ""), standIn.Read("laird")["file.app"]);
            }
        }

        [Fact]
        public void Bt121OpensAndClosesAnSppEndpoint()
        {
            using (var standIn = new StandIn())
            {
                standIn.Attach("bt121", "kind=bt121_dongle", "serial=BT121A01");
                AttachRemotes(standIn);
                using (BT121Dongle dongle = BT121Dongle.LookupDongle())
                {
                    var booted = new ManualResetEventSlim();
                    // Subscribed before Open, so the first event after opening, awaited below, is
                    // not missed.
                    dongle.EventMsg += (s, e) => booted.Set();
                    Assert.True(dongle.Open());
                    Assert.True(booted.Wait(2000));
                    // Address ending 09 has no attached remote, so connecting returns false. The
                    // one ending 02 is remote2 and connects.
                    Assert.False(dongle.BTConnectSPP(new byte[] { 0x00, 0x16, 0xA4, 0, 0, 0x09 }));
                    Assert.True(dongle.BTConnectSPP(new byte[] { 0x00, 0x16, 0xA4, 0, 0, 0x02 }));
                    // A second connect while remote2's endpoint is open must throw exactly
                    // Exception, because Assert.Throws rejects subclasses. After BTDisconnect the
                    // same call succeeds.
                    Assert.Throws<Exception>(() => dongle.BTConnectSPP(new byte[] { 0x00, 0x16, 0xA4, 0, 0, 0x01 }));
                    dongle.BTDisconnect();
                    Assert.True(dongle.BTConnectSPP(new byte[] { 0x00, 0x16, 0xA4, 0, 0, 0x01 }));

                    dongle.StartDiscovery(1, null);
                    // StopDiscovery runs on a pool task, so a hang fails after 2 seconds instead
                    // of blocking the test.
                    Assert.True(System.Threading.Tasks.Task.Run(() => dongle.StopDiscovery()).Wait(2000));
                    Assert.False(dongle.DiscoveryInProgress);
                }
            }
        }

        [Theory]
        [InlineData(0x04036001u, "MG010010000A", "$ACC294", 10u)]
        [InlineData(0x16D008A6u, "MG00001FFFFF", "$ACC194", 0xFFFFFu)]
        [InlineData(0x04036015u, "MGH70010000B", "$ACC233", 11u)]
        [InlineData(0x04036015u, "MG010010000A", null, 0u)]
        [InlineData(0x04036001u, "MG01001", null, 0u)]
        [InlineData(0x04036001u, "MG010010000G", null, 0u)]
        public void TryCreateDecodesTheFtdiSerialNumber(uint id, string serial, string article, uint serialNo)
        {
            // Article and serial number come from the ID and serial pair. The last three rows
            // expect no dongle: row three's ID with row one's serial, a short serial, and a serial
            // ending in G.
            var dongle = BTDongleCreator.TryCreate(new FTDI.FT_DEVICE_INFO_NODE { ID = id, SerialNumber = serial });
            // When TryCreate returns null, the as-cast and ?. give null, matching the rows with a
            // null article.
            Assert.Equal(article, (dongle as IHasProductInfo)?.ProductInfo.Article);
            if (dongle != null)
            {
                // The set check below needs equal hash codes as well as Equals, so the serial-0
                // ProductInfo must hash like the one carrying a serial.
                Assert.Equal(serialNo, ((IHasProductInfo)dongle).ProductInfo.SerialNo);
                // Serial 0 matches any serial, in a set too.
                Assert.Contains(new ProductInfo(article), new HashSet<ProductInfo> { ((IHasProductInfo)dongle).ProductInfo });
            }
            else
                Assert.Throws<BTDongleCreatorException>(() => BTDongleCreator.Create(new FTDI.FT_DEVICE_INFO_NODE { ID = id, SerialNumber = serial }));
        }

        [Fact]
        public void DiscoveryLinesAreParsedAfterOkAndFilteredThroughTheChain()
        {
            var found = new List<BTDiscoveryInfo>();
            int finished = 0;
            // The handler takes one response line at a time and returns true only on the DONE
            // line. The chain keeps a device only if its RSSI passes both -90 and -70.
            var handler = ValvorixDongleShared.GetDiscoveryResponseHandler(new MinRssi(-90, new MinRssi(-70)),
                (s, e) => found.Add(e.DeviceInfo), (s, e) => finished++);
            // Lines before OK are ignored, so this early device is never reported.
            Assert.False(handler("DISCOVERY,1,0016A4000009,0,-40,0,Early"));
            Assert.False(handler("OK"));
            // A 14-character address is expected to give a STATIC type and the last 12 characters
            // as the address. Everything after the sixth field, commas included, forms the name.
            Assert.False(handler("DISCOVERY,1,030016A4000001,0,-50,0,Name, with, commas"));
            // -80 passes -90 but fails -70, so the chain drops this device.
            Assert.False(handler("DISCOVERY,2,0016A4000002,0,-80,0,Far"));
            // A line with five fields and no name field is not reported.
            Assert.False(handler("DISCOVERY,3,0016A4000003,0,-50"));
            // A non-numeric RSSI is still reported with RSSI 0, which passes both filters.
            Assert.False(handler("DISCOVERY,4,0016A4000004,0,strong,0,NoRssi"));
            Assert.True(handler("DONE,2"));
            Assert.Equal(new[] { "Name, with, commas", "NoRssi" }, found.Select(f => f.DeviceIdent));
            Assert.Equal(BTAddress.BTAddressType.STATIC, found[0].BTAddress.AddressType);
            Assert.Equal("0016A4000001", found[0].BTAddress.DeviceAddress);
            Assert.Equal(0, found[1].RSSI);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void DisconnectIsFoundAcrossChunks()
        {
            // idx carries how much of the disconnect text has matched so far from one call to the
            // next.
            int idx = 0;
            // This chunk ends in a partial match and the next completes it, so the text is found
            // across the boundary.
            Assert.False(ValvorixDongleShared.CheckDisconnectString(ref idx, Encoding.ASCII.GetBytes("data\r\nDISCON")));
            Assert.True(ValvorixDongleShared.CheckDisconnectString(ref idx, Encoding.ASCII.GetBytes("NECT\r\n")));
            Assert.False(ValvorixDongleShared.CheckDisconnectString(ref idx, Encoding.ASCII.GetBytes("DISCO")));
            // The x breaks the partial match left by DISCO, so NECT alone is not taken as a
            // disconnect.
            Assert.False(ValvorixDongleShared.CheckDisconnectString(ref idx, Encoding.ASCII.GetBytes("xNECT")));
        }

        [Fact]
        public void LairdConnectRetriesUntilTheLinkIsUp()
        {
            int attempts = 0;
            var transport = new FakeTransport();
            // Only the third ATDM write is answered, with OK, CONNECT and SPP lines. Every other
            // write gets no reply.
            transport.Reply = data => Encoding.ASCII.GetString(data) == "ATDM,0016A4000001\r\n" && ++attempts == 3
                ? Encoding.ASCII.GetBytes("OK\r\nCONNECT,0016A4000001\r\nSPP,0016A4000001,1\r\n") : null;
            // With ConnectRetries = 2, the third attempt is the last one allowed, and it is the
            // one that gets the answer.
            var dongle = new LairdDongle(transport, false) { ConnectRetries = 2, ConnectTimeout = 200 };
            Assert.True(dongle.Connect("0016A4000001").Result);
            Assert.Equal("0016A4000001", dongle.RemoteMacAddress);
            // A disposed data-mode wrapper no longer forwards; one made after it still does.
            var disposed = new BTDongleDataModeTransport(dongle);
            var kept = new BTDongleDataModeTransport(dongle);
            int forwarded = 0;
            var received = new ManualResetEventSlim();
            disposed.DataReceived += (s, e) => forwarded++;
            kept.DataReceived += (s, e) => received.Set();
            // Disposing one wrapper before data arrives must stop only that wrapper from
            // forwarding.
            disposed.Dispose();
            transport.Receive(Encoding.ASCII.GetBytes("data"));
            Assert.True(received.Wait(2000));
            Assert.Equal(0, forwarded);

            var silent = new FakeTransport();
            var other = new LairdDongle(silent, false) { ConnectRetries = 1, ConnectTimeout = 100 };
            // With no replies and ConnectRetries = 1, Connect must fail after exactly two writes:
            // the first attempt and one retry.
            Assert.False(other.Connect("0016A4000001").Result);
            Assert.Equal(2, silent.Written.Count);
        }

        [Fact]
        public void BgapiParserSkipsNoiseAndSplitsFrames()
        {
            var parser = new BGAPIParser();
            byte[] bytes = { 0x55, 0x20, 0x00, 0x01, 0x02, 0xA0, 0x02, 0x04, 0x05, 0xAA, 0xBB };
            // Add takes one byte at a time and returns a frame only when one is complete, null
            // otherwise.
            var frames = bytes.Select(parser.Add).Where(f => f != null).ToList();
            // The leading 0x55 is skipped. Each frame is expected as a type byte, a length byte,
            // two more bytes, then that many payload bytes. So 20 00 01 02 has no payload, and A0
            // 02 04 05 has AA BB.
            Assert.Equal(new[] { "20000102", "A0020405AABB" }, frames.Select(f => f.ToString()));
            Assert.Equal(new byte[] { 0xAA, 0xBB }, frames[1].Payload);
            // Frames with the same first byte and the same two bytes after the length compare
            // equal whatever the payload. A different first byte makes them unequal.
            Assert.Equal(new BGAPIFrame(0xA0, 4, 5, new byte[0]), frames[1]);
            Assert.NotEqual(new BGAPIFrame(0x20, 4, 5, new byte[0]), frames[1]);
        }
    }
}
