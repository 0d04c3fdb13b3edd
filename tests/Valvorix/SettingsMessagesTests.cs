/*
 * Checks settings messages of several device families in two ways: end to end against a StandIn
 * that emulates one attached HID device, and offline by building requests or parsing hand-made
 * payloads. Attach configures the StandIn and opens a RequestResponseHandler over the device it
 * presents. Get sends a request holding only a command number and insists on a valid reply. The
 * end-to-end tests set a value and read it back, while the offline tests pin down flag words,
 * field offsets, payload lengths and range checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using Xunit;
using HiLink = Valvorix.HIDProtocol.HiLink;
using HiSens = Valvorix.HIDProtocol.HiSens;
using HiSmart = Valvorix.HIDProtocol.HiSmart;

namespace Tests.Valvorix
{
    public class SettingsMessagesTests
    {
        /// <summary>
        /// Every device gets kind= and mode=app lines ahead of the test's own lines. The handler is
        /// built on the one HID device enumerated afterwards, and Single throws if there is none or
        /// more than one.
        /// </summary>
        private static RequestResponseHandler Attach(StandIn standIn, string kind, params string[] lines)
        {
            standIn.Attach(kind, new[] { "kind=" + kind, "mode=app" }.Concat(lines).ToArray());
            return new RequestResponseHandler(new HIDTransport(HIDDevice.GetDevices().Single()));
        }

        /// <summary>
        /// GetProperty returns null for an unknown name, so a misspelt name fails the test with a
        /// NullReferenceException.
        /// </summary>
        private static object Prop(object o, string name)
        {
            return o.GetType().GetProperty(name).GetValue(o);
        }

        /// <summary>
        /// Reflection wraps exceptions from the setter in TargetInvocationException, which is why
        /// the range test unwraps InnerException.
        /// </summary>
        private static void Set(object o, string name, object value)
        {
            o.GetType().GetProperty(name).SetValue(o, value);
        }

        /// <summary>
        /// Sends a Request carrying nothing but the command number, with SendAndWait's default
        /// timeout and retries. It asserts both success and validity, then returns the filled
        /// response so callers can chain on it.
        /// </summary>
        private static T Get<T>(RequestResponseHandler handler, ushort command, T response) where T : Response
        {
            Assert.True(handler.SendAndWait(new Request(command), response));
            Assert.True(response.IsValid);
            return response;
        }

        /// <summary>
        /// Wraps a payload in a RESPONSE packet for the command, so a Response can be parsed
        /// through SetDataPacket without any transport.
        /// </summary>
        private static IDataPacket Packet(ushort command, byte[] payload)
        {
            var builder = new DataPacketBuilder();
            builder.AddBytes(payload);
            return builder.ToDataPacket(DataPacketType.RESPONSE, command);
        }

        public static IEnumerable<object[]> BatterySupplyPairs()
        {
            yield return new object[] { "hilink", (Func<Request>)(() => new HiLink.RequestSetBatterySupplyInfo { ChargeCycles = 321, CompleteDischarge = true }), (Func<Response>)(() => new HiLink.ResponseGetBattSupplyInfo()) };
            yield return new object[] { "hisens", (Func<Request>)(() => new HiSens.RequestSetBatterySupplyInfo { ChargeCycles = 321, CompleteDischarge = true }), (Func<Response>)(() => new HiSens.ResponseGetBattSupplyInfo()) };
            yield return new object[] { "hismart", (Func<Request>)(() => new HiSmart.RequestSetBatterySupplyInfo { ChargeCycles = 321, CompleteDischarge = true }), (Func<Response>)(() => new HiSmart.ResponseGetBattSupplyInfo()) };
            yield return new object[] { "hilink_light", (Func<Request>)(() => new RequestWittySetBatteryInfo(0x2007) { ChargeCycles = 321, FullDischarge = true }), (Func<Response>)(() => new ResponseWittyGetBatteryInfo()) };
        }

        [Theory]
        [MemberData(nameof(BatterySupplyPairs))]
        public void BatterySupplySetIsSeenByTheNextGet(string kind, Func<Request> set, Func<Response> get)
        {
            using (var standIn = new StandIn())
            using (var handler = Attach(standIn, kind, "voltage=3800", "cycles=5"))
            {
                Assert.True(handler.SendAndWait(set(), new ResponseNoData()));
                Response response = Get(handler, 0x2006, get());
                Assert.Equal((short)3800, Prop(response, "Voltage"));
                Assert.Equal((ushort)321, Prop(response, "ChargeCycles"));
                Assert.Equal(true, Prop(response, "FullDischarge"));
            }
        }

        [Fact]
        public void BluetoothModeSetIsSeenByTheNextGet()
        {
            using (var standIn = new StandIn())
            using (var handler = Attach(standIn, "hisens", "btmode=1", "script=1.4.2"))
            {
                var set = new HiSens.RequestSetBluetoothSettings { Mode = HiSens.RequestSetBluetoothSettings.ModeEnum.BTM_MODE_DISABLE };
                Assert.True(handler.SendAndWait(set, new ResponseNoData()));
                var response = Get(handler, 0x200A, new HiSens.ResponseGetBluetoothSettings());
                Assert.Equal(HiSens.ResponseGetBluetoothSettings.ModeEnum.BTM_MODE_DISABLE, response.Mode);
                Assert.Equal(new Version(1, 4, 2), response.ScriptVersion);
            }
        }

        [Fact]
        public void BeaconInfoSetIsSeenByTheNextGetAndUnflaggedFieldsKept()
        {
            using (var standIn = new StandIn())
            using (var handler = Attach(standIn, "hismart", "round=5"))
            {
                var set = new HiSmart.RequestSetBeaconInfo { BleRadioPower = HiSmart.BLERadioPowerEnum.BLE_RAD_POWER_4DBM, DeviceGroupId = 3, BibNumber = 777 };
                Assert.True(handler.SendAndWait(set, new ResponseNoData()));
                var response = Get(handler, 0x2004, new HiSmart.ResponseGetBeaconInfo());
                Assert.Equal(HiSmart.BLERadioPowerEnum.BLE_RAD_POWER_4DBM, response.BleRadioPower);
                Assert.Equal(3, response.DeviceGroupId);
                Assert.Equal(777, response.BibNumber);
                // RoundCounter was not part of the set request, so the starting round=5 must
                // survive it.
                Assert.Equal(5, response.RoundCounter);
            }
        }

        [Fact]
        public void SerialNumberSetIsSeenInHwSwInfo()
        {
            using (var standIn = new StandIn())
            using (var handler = Attach(standIn, "linkpodradio", "serial=12", "app=2.3.4"))
            {
                Assert.True(handler.SendAndWait(new RequestSetSerialNo(40000), new ResponseNoData()));
                var response = Get(handler, (ushort)CommandEnum.GET_INFO_HW_SW, new ResponseInfoHwAndSw());
                Assert.Equal(40000, response.SerialNo);
                // The three version bytes are cast to int so they compare with the int array 2, 3,
                // 4.
                Assert.Equal(new[] { 2, 3, 4 }, new[] { response.VersionAppMajor, response.VersionAppMinor, response.VersionAppRev }.Select(b => (int)b));
            }
        }

        [Fact]
        public void ReopenedTransportStillGetsReplies()
        {
            using (var standIn = new StandIn())
            using (var handler = Attach(standIn, "linkpodradio", "serial=12"))
            {
                // Closing and reopening the transport under a live handler must still route the
                // reply, here serial 12, back to SendAndWait.
                handler.Transport.Close();
                handler.Transport.Open();
                Assert.Equal(12, Get(handler, (ushort)CommandEnum.GET_INFO_HW_SW, new ResponseInfoHwAndSw()).SerialNo);
            }
        }

        [Fact]
        public void PayloadAddedToARequestOutlivesTheNextRequest()
        {
            var first = new Request(CommandEnum.GET_INFO_HW_SW);
            first.DataPacketBuilder.AddBytes(new byte[] { 1, 2 });
            // Constructing another Request must not disturb the first one's builder, so the first
            // packet's payload is still 1, 2.
            new Request(CommandEnum.GET_INFO_BATTERY);
            Assert.Equal(new byte[] { 1, 2 }, ((DataPacket)first.DataPacket).Payload);
        }

        [Fact]
        public void ChargeCycleSetIsSeenInBatteryInfo()
        {
            using (var standIn = new StandIn())
            using (var handler = Attach(standIn, "hilink", "voltage=3700"))
            {
                Assert.True(handler.SendAndWait(new RequestSetBattChargeCycle(99), new ResponseNoData()));
                var response = Get(handler, (ushort)CommandEnum.GET_INFO_BATTERY, new ResponseBatteryInfo());
                Assert.Equal(99, response.ChargeCycles);
                Assert.Equal(3700, response.Voltage);
            }
        }

        /// <summary>
        /// Each row is a request factory, the payload bytes it must start with and its full payload
        /// length; the first four bytes are the flag word, and every byte after the prefix must be
        /// zero. ChargeCycles alone gives 0xC0 in byte 3, CompleteDischarge alone gives 0x20, and
        /// both together give 0xE0. 0x1234 cycles appear as 0x34 0x12, and 40000, which is 0x9C40,
        /// appears as 0x40 0x9C.
        /// </summary>
        public static IEnumerable<object[]> SetLayouts()
        {
            yield return new object[] { (Func<Request>)(() => new HiLink.RequestSetBatterySupplyInfo { ChargeCycles = 0x1234 }), new byte[] { 0, 0, 0, 0xC0, 0x34, 0x12, 0 }, 36 };
            yield return new object[] { (Func<Request>)(() => new HiSens.RequestSetBatterySupplyInfo { CompleteDischarge = true }), new byte[] { 0, 0, 0, 0x20, 0, 0, 1 }, 36 };
            yield return new object[] { (Func<Request>)(() => new HiSmart.RequestSetBatterySupplyInfo { ChargeCycles = 40000, CompleteDischarge = true }), new byte[] { 0, 0, 0, 0xE0, 0x40, 0x9C, 1 }, 36 };
            yield return new object[] { (Func<Request>)(() => new RequestWittySetBatteryInfo(0x2007) { ChargeCycles = 0x1234 }), new byte[] { 0, 0, 0, 0xC0, 0x34, 0x12, 0 }, 7 };
            // BibNumber 0x0102 lands in bytes 6 and 7, low byte first, behind flag 0x30 in a
            // 24-byte payload.
            yield return new object[] { (Func<Request>)(() => new HiSmart.RequestSetBeaconInfo { BibNumber = 0x0102 }), new byte[] { 0, 0, 0, 0x30, 0, 0, 2, 1, 0, 0 }, 24 };
            yield return new object[] { (Func<Request>)(() => new HiLink.RequestSetBluetoothSettings { Mode = HiLink.RequestSetBluetoothSettings.ModeEnum.BTM_MODE_HID_UART_BRIDGE }), new byte[] { 0, 0, 0, 0x80, 2 }, 36 };
        }

        [Theory]
        [MemberData(nameof(SetLayouts))]
        public void SetRequestCarriesTheFlagsOfTheFieldsSet(Func<Request> create, byte[] start, int length)
        {
            // The payload is read straight from the request's packet, so these rows need no
            // device.
            byte[] payload = ((DataPacket)create().DataPacket).Payload;
            Assert.Equal(length, payload.Length);
            Assert.Equal(start, payload.Take(start.Length));
            Assert.All(payload.Skip(start.Length), b => Assert.Equal(0, b));
        }

        [Theory]
        [InlineData(typeof(HiLink.RequestSetBatterySupplyInfo))]
        [InlineData(typeof(HiSens.RequestSetBatterySupplyInfo))]
        public void ChargeCyclesAbove32767AreRefusedBeforeSending(Type type)
        {
            // 32767 is accepted; the next value, 32768, must throw ArgumentOutOfRangeException
            // from the setter itself.
            object request = Activator.CreateInstance(type);
            Set(request, "ChargeCycles", (ushort)32767);
            var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => Set(request, "ChargeCycles", (ushort)32768));
            Assert.IsType<ArgumentOutOfRangeException>(e.InnerException);
        }

        /// <summary>Voltage and full discharge flagged; byte i of the payload holds i.</summary>
        public static IEnumerable<object[]> SupplyGetLayouts()
        {
            // Each row is a response factory, its flag word, its payload length and the offset of
            // the full-discharge byte. The flag words of HiSmart and Witty differ from those of
            // HiLink and HiSens.
            yield return new object[] { (Func<Response>)(() => new HiLink.ResponseGetBattSupplyInfo()), 0xC0000800u, 36, 25 };
            yield return new object[] { (Func<Response>)(() => new HiSens.ResponseGetBattSupplyInfo()), 0xC0000800u, 36, 25 };
            yield return new object[] { (Func<Response>)(() => new HiSmart.ResponseGetBattSupplyInfo()), 0xC0008000u, 36, 25 };
            yield return new object[] { (Func<Response>)(() => new ResponseWittyGetBatteryInfo()), 0xC0008000u, 21, 20 };
        }

        [Theory]
        [MemberData(nameof(SupplyGetLayouts))]
        public void SupplyGetTakesOnlyFlaggedFields(Func<Response> create, uint flags, int length, int dischargeAt)
        {
            byte[] payload = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
            BitConverter.GetBytes(flags).CopyTo(payload, 0);
            payload[dischargeAt] = 1;
            Response response = create();
            response.SetDataPacket(Packet(0x2006, payload));
            Assert.True(response.IsValid);
            // Voltage is taken from bytes 4 and 5, which hold 4 and 5, giving 0x0504.
            Assert.Equal((short)0x0504, Prop(response, "Voltage"));
            // ChargeCycles stays 0 although its bytes hold nonzero values, since its flag is not
            // set.
            Assert.Equal((ushort)0, Prop(response, "ChargeCycles"));
            Assert.Equal(true, Prop(response, "FullDischarge"));
        }

        [Fact]
        public void BeaconAndBatteryInfoGetsTakeOnlyFlaggedFields()
        {
            byte[] payload = Enumerable.Range(0, 36).Select(i => (byte)i).ToArray();
            BitConverter.GetBytes(0x00600000u).CopyTo(payload, 0);
            var beacon = new HiSmart.ResponseGetBeaconInfo();
            beacon.SetDataPacket(Packet(0x2004, payload));
            // Under flag word 0x00600000, BibNumber is read from bytes 13 and 14, which hold 0x0D
            // and 0x0E, while the unflagged address and group id stay zero.
            Assert.Equal(0x0E0D, beacon.BibNumber);
            Assert.Equal(new byte[6], beacon.BleGapAddress);
            Assert.Equal(0, beacon.DeviceGroupId);

            var battery = new ResponseBatteryInfo();
            // This payload starts with the flag bytes 0x00 0x82. Voltage 3800 is 0x0ED8 in bytes 2
            // and 3, and 99 cycles are 0x63 in bytes 14 and 15. Current stays 0 although the bytes
            // between hold 1 to 5.
            battery.SetDataPacket(Packet(0x0006, new byte[] { 0x00, 0x82, 0xD8, 0x0E, 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 0x63, 0 }));
            Assert.Equal(3800, battery.Voltage);
            Assert.Equal(99, battery.ChargeCycles);
            Assert.Equal(0, battery.Current);
        }

        /// <summary>
        /// Each row is a response factory, the command it is parsed under and the full payload
        /// length it expects.
        /// </summary>
        public static IEnumerable<object[]> FullLengths()
        {
            yield return new object[] { (Func<Response>)(() => new HiLink.ResponseGetBattSupplyInfo()), 0x2006, 36 };
            yield return new object[] { (Func<Response>)(() => new HiSens.ResponseGetBattSupplyInfo()), 0x2006, 36 };
            yield return new object[] { (Func<Response>)(() => new HiSmart.ResponseGetBattSupplyInfo()), 0x2006, 36 };
            yield return new object[] { (Func<Response>)(() => new HiSens.ResponseGetBluetoothSettings()), 0x200A, 36 };
            yield return new object[] { (Func<Response>)(() => new HiSmart.ResponseGetBeaconInfo()), 0x2004, 36 };
            yield return new object[] { (Func<Response>)(() => new ResponseWittyGetBatteryInfo()), 0x2006, 21 };
            yield return new object[] { (Func<Response>)(() => new ResponseBatteryInfo()), 0x0006, 16 };
            yield return new object[] { (Func<Response>)(() => new ResponseInfoHwAndSw()), 0x0002, 14 };
        }

        [Theory]
        [MemberData(nameof(FullLengths))]
        public void PayloadOneByteShortIsFlaggedInvalid(Func<Response> create, ushort command, int length)
        {
            Response whole = create(), cut = create();
            // Only the payload length differs between the two parses, so one byte fewer than the
            // full length must by itself mark the response invalid.
            whole.SetDataPacket(Packet(command, new byte[length]));
            cut.SetDataPacket(Packet(command, new byte[length - 1]));
            Assert.True(whole.IsValid);
            Assert.False(cut.IsValid);
        }

        [Theory]
        [InlineData(typeof(HiSens.ResponseGetBattSupplyInfo), 0x2007)]
        [InlineData(typeof(HiSens.ResponseGetBluetoothSettings), 0x2006)]
        public void HiSensResponseOfAnotherCommandIsFlaggedInvalid(Type type, int command)
        {
            var response = (Response)Activator.CreateInstance(type);
            // A full 36-byte payload still fails when it arrives under another HiSens command, so
            // these responses check the command number as well as the length.
            response.SetDataPacket(Packet((ushort)command, new byte[36]));
            Assert.False(response.IsValid);
        }
    }
}
