/*
 * Tests the GykoPro command handler in two setups. One is a device file written through StandIn
 * and opened over HID. The other is a FakeTransport that answers each written request with a hex
 * response frame. Requests and responses are paired through SendAndWait, and sensor samples arrive
 * through NewSensorData and are queued for the test thread. The parser tests check three things:
 * replies mixed into a sample stream are found, sample layout follows the current output mode, and
 * short payloads or limit values set the response flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Valvorix.GykoPro;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.GykoPro;
using Valvorix.HIDProtocol.Transport;
using Xunit;
using CommandEnum = Valvorix.HIDProtocol.GykoPro.CommandEnum;

namespace Tests.Valvorix
{
    public class GykoProTests
    {
        private static CommHandler Attach(StandIn standIn, params string[] lines)
        {
            // The file is written before the HID transport is created. Extra lines such as
            // voltage=... follow kind and mode.
            standIn.Attach("gykopro", new[] { "kind=gykopro", "mode=app" }.Concat(lines).ToArray());
            return new CommHandler(new HIDTransport(USBIDs.APP_VID, USBIDs.APP_PID));
        }

        private static BlockingCollection<SensorDataDynamic> Samples(CommHandler comm)
        {
            // A BlockingCollection hands samples from the handler's event to the test thread,
            // which takes them with timeouts.
            var samples = new BlockingCollection<SensorDataDynamic>();
            comm.NewSensorData += (s, e) => samples.Add((SensorDataDynamic)e.SensorData);
            return samples;
        }

        private static byte[] Payload(int length, params byte[] start)
        {
            // Pads with zeros or cuts to exactly length. Payload(25, six bytes) gives those six
            // plus 19 zeros, and Payload(2, 1, 2, 3) gives 1, 2.
            return start.Concat(new byte[Math.Max(0, length - start.Length)]).Take(length).ToArray();
        }

        private static IDataPacket HexPacket(ushort command, byte[] payload)
        {
            var builder = new DataPacketBuilderHex();
            builder.AddBytes(payload);
            return builder.ToDataPacket(DataPacketType.RESPONSE, command);
        }

        private static byte[] Sample(uint timestamp, params float[] values)
        {
            // Writes two fixed bytes, a 24-bit timestamp low byte first, then each float as
            // BitConverter writes it. Sample(10, 1, 2, 3) is 5 + 3 × 4 = 17 bytes. Timestamps
            // above 0xFFFFFF lose their top byte.
            return new byte[] { 0x00, 0x80, (byte)timestamp, (byte)(timestamp >> 8), (byte)(timestamp >> 16) }
                .Concat(values.SelectMany(BitConverter.GetBytes)).ToArray();
        }

        [Fact]
        public void OutputModeSetIsReadBack()
        {
            using (var standIn = new StandIn())
            using (var comm = Attach(standIn))
            {
                var mode = OutputModeFlagsEnum.GYRO | OutputModeFlagsEnum.RAW_VALUES;
                Assert.True(comm.SendAndWait(new ReqSetOutputMode(mode, OutputDestinationFlagsEnum.USB), new GykoProResponse()));
                var response = new ResponseGetOutputMode();
                Assert.True(comm.SendAndWait(new Request((ushort)CommandEnum.GET_OUTPUT_MODE), response));
                Assert.Equal(mode, response.Mode);
                Assert.Equal(OutputDestinationFlagsEnum.USB, response.Destination);
            }
        }

        [Fact]
        public void SensorSettingsSetAreReadBack()
        {
            using (var standIn = new StandIn())
            using (var comm = Attach(standIn))
            {
                var set = new ReqSetSensorSettings { SamplingFrequency = SamplingFrequencyEnum.FREQ_400_HZ, GyroResolution = GyroResolutionEnum.GYR_RES_2000, StaticPosThreshold = 12 };
                Assert.True(comm.SendAndWait(set, new GykoProResponse()));
                var response = new ResponseGetSensorSettings();
                Assert.True(comm.SendAndWait(new Request((ushort)CommandEnum.GET_SENSOR_SETTINGS), response));
                Assert.Equal(SamplingFrequencyEnum.FREQ_400_HZ, response.SamplingFrequency);
                Assert.Equal(GyroResolutionEnum.GYR_RES_2000, response.GyroResolution);
                Assert.Equal(12u, response.StaticPosThreshold);
            }
        }

        [Fact]
        public void SelfTestResultIsReadOnceTheTestHasRun()
        {
            using (var standIn = new StandIn())
            using (var comm = Attach(standIn))
            {
                Assert.True(comm.SendAndWait(new Request((ushort)CommandEnum.START_SENSORTEST), new GykoProResponse()));
                var result = new ResponseSenorTestResult();
                // SendAndWait is evaluated before the counter check, so up to 21 requests go out,
                // 100 ms apart, before the assertions run.
                for (int i = 0; !comm.SendAndWait(new Request((ushort)CommandEnum.SENSORTEST_RESULT), result) && i < 20; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(result.IsValid);
                Assert.True(result.AccelerationSelfTestOk && result.GyroSelfTestOk);
                Assert.Equal(1.0, result.AccelerationOffsetZ);
                Assert.True(result.AccelerationOffsetOk && result.GyroOffsetOk && result.AccelerationRmsOk && result.GyroRmsOk);
            }
        }

        [Fact]
        public void BatteryJustAboveTheLimitIsNotLow()
        {
            using (var standIn = new StandIn())
            using (var comm = Attach(standIn, "voltage=3301"))
            {
                // The device file reports 3301, and CheckLowBattery must return false for it.
                Assert.False(comm.CheckLowBattery());
            }
        }

        [Fact]
        public void StreamGivesSamplesOfTheModeAndRepliesUntilStop()
        {
            using (var standIn = new StandIn())
            using (var comm = Attach(standIn, "voltage=3700"))
            {
                var samples = Samples(comm);
                Assert.True(comm.SendAndWait(new ReqSetOutputMode(OutputModeFlagsEnum.ACCELERATION | OutputModeFlagsEnum.QUATERNIONS, OutputDestinationFlagsEnum.USB), new GykoProResponse()));
                Assert.True(comm.SendAndWait(new ReqStartSensorOutput(StartSensorOutputModeEnum.START_IMMEDIATELY, 0), new GykoProResponse()));
                Assert.True(samples.TryTake(out SensorDataDynamic first, 2000));
                Assert.Equal(1f, first.Accel.Value.z);
                // Gyro was not in the output mode, so the sample must carry no gyro value.
                Assert.Null(first.Gyro);
                Assert.Equal(1f, first.Quaternion.Value.w);
                Assert.True(comm.InAcquisition);

                var battery = new ResponseGetBattSupplyInfo();
                // Commands must still be answered while the stream runs.
                Assert.True(comm.SendAndWait(new Request((ushort)CommandEnum.GET_BATT_SUPPLY_INFO), battery));
                Assert.Equal(3700, battery.Voltage);

                var stop = new ResponseStopSensorOutput();
                Assert.True(comm.SendAndWait(new Request((ushort)CommandEnum.STOP_SENSOR_OUTPUT), stop));
                Assert.True(stop.IsValid);
                Assert.False(comm.InAcquisition);
                SensorDataDynamic last = first;
                // TryTake without a timeout returns false at once when the queue is empty. This
                // drains only samples already delivered by the time the stop reply came.
                while (samples.TryTake(out SensorDataDynamic s))
                {
                    // Timestamps must rise strictly. The last one must equal the stop reply's last
                    // transmitted timestamp read as milliseconds.
                    Assert.True(s.Timestamp > last.Timestamp);
                    last = s;
                }
                Assert.Equal((double)last.Timestamp, stop.LastTxTimestamp.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Stream mode through a recording transport: the GykoPro answers with hex frames, behind a
        /// zero byte once the stream runs.
        /// </summary>
        private static FakeTransport StreamingDevice(Func<ushort, byte[]> extra = null)
        {
            var transport = new FakeTransport();
            transport.Reply = data =>
            {
                // Characters 5 to 8 of a request frame hold its command as four hex digits. That
                // is the field that holds -001 in the frame parsed by
                // HexFrameWithAMinusSignIsDropped. Convert.ToUInt16 throws on anything that is not
                // hex.
                ushort command = Convert.ToUInt16(Encoding.ASCII.GetString(data, 5, 4), 16);
                byte[] reply = HexPacket(command, new byte[0]).Data;
                // START_SENSOR_OUTPUT gets the bare reply. Every other command gets extra's bytes
                // when extra returns some. Otherwise it gets the reply behind one zero byte,
                // including commands sent before the stream starts.
                return command == (ushort)CommandEnum.START_SENSOR_OUTPUT ? reply : extra?.Invoke(command) ?? new byte[] { 0 }.Concat(reply).ToArray();
            };
            return transport;
        }

        [Fact]
        public void ReplyBetweenSamplesOfOneReportIsFoundAndBothSamplesDecoded()
        {
            // Builds a 25-byte battery payload starting with the given bytes. The test expects
            // this reply to make CheckLowBattery return true.
            byte[] battery = HexPacket((ushort)CommandEnum.GET_BATT_SUPPLY_INFO, Payload(25, 0x80, 0, 0, 0, 0x0C, 0xE4)).Data;
            // The battery request is answered with a sample, a zero byte, the battery frame and a
            // second sample, all in one chunk. The parser must pull out the reply and still decode
            // both samples.
            var transport = StreamingDevice(command => command == (ushort)CommandEnum.GET_BATT_SUPPLY_INFO
                ? Sample(10, 1, 2, 3).Concat(new byte[] { 0 }).Concat(battery).Concat(Sample(20, 4, 5, 6)).ToArray() : null);
            using (var comm = new CommHandler(transport))
            {
                var samples = Samples(comm);
                Assert.True(comm.SendAndWait(new ReqSetOutputMode(OutputModeFlagsEnum.ACCELERATION, OutputDestinationFlagsEnum.USB), new GykoProResponse()));
                Assert.True(comm.SendAndWait(new ReqStartSensorOutput(StartSensorOutputModeEnum.START_IMMEDIATELY, 0), new GykoProResponse()));

                Assert.True(comm.CheckLowBattery());
                Assert.True(samples.TryTake(out SensorDataDynamic a, 1000));
                Assert.True(samples.TryTake(out SensorDataDynamic b, 1000));
                Assert.Equal(new[] { 10u, 20u }, new[] { a.Timestamp, b.Timestamp });
                // 6 is the third float of the second sample, so the sample after the reply was
                // decoded in full.
                Assert.Equal(6f, b.Accel.Value.z);
            }
        }

        [Fact]
        public void ParserFollowsAnOutputModeChangeInTheStream()
        {
            var transport = StreamingDevice();
            using (var comm = new CommHandler(transport))
            {
                var samples = Samples(comm);
                Assert.True(comm.SendAndWait(new ReqSetOutputMode(OutputModeFlagsEnum.ACCELERATION, OutputDestinationFlagsEnum.USB), new GykoProResponse()));
                Assert.True(comm.SendAndWait(new ReqStartSensorOutput(StartSensorOutputModeEnum.START_IMMEDIATELY, 0), new GykoProResponse()));
                // Receive pushes bytes as if the device had sent them. With ACCELERATION alone, a
                // sample carries three floats.
                transport.Receive(Sample(10, 1, 2, 3));
                Assert.True(samples.TryTake(out SensorDataDynamic a, 1000));

                Assert.True(comm.SendAndWait(new ReqSetOutputMode(OutputModeFlagsEnum.GYRO | OutputModeFlagsEnum.QUATERNIONS, OutputDestinationFlagsEnum.USB), new GykoProResponse()));
                // After the mode change a sample carries seven floats: gyro 4, 5, 6, then
                // quaternion 0, 0, 0, 1. The test expects w to be the fourth quaternion value.
                transport.Receive(Sample(20, 4, 5, 6, 0, 0, 0, 1));
                Assert.True(samples.TryTake(out SensorDataDynamic b, 1000));

                Assert.Equal(3f, a.Accel.Value.z);
                Assert.Null(b.Accel);
                Assert.Equal(6f, b.Gyro.Value.z);
                Assert.Equal(1f, b.Quaternion.Value.w);
            }
        }

        /// <summary>
        /// Parse must return null rather than throw when the command field holds a minus sign.
        /// </summary>
        [Fact]
        public void HexFrameWithAMinusSignIsDropped()
        {
            // Length 12 as declared, command field "-001".
            Assert.Null(DataPacketHex.Parse("!000C-00100\r"));
        }

        /// <summary>
        /// Rows pair values just inside and just outside the checks: accZ 1100 against 1151, gyroX
        /// 2999 against 3000 and -3000, and RMS 3 and 139 against 4 and 141. Rows with accX 150 or
        /// accZ 500 are expected to fail only the acceleration offset check.
        /// </summary>
        [Theory]
        [InlineData(0, 1100, 2999, 3, 139, true, true, true, true)]
        [InlineData(0, 1151, 3000, 4, 141, false, false, false, false)]
        [InlineData(150, 1000, -3000, 0, 0, false, false, true, true)]
        [InlineData(0, 500, 0, 0, 0, false, true, true, true)]
        public void SelfTestLimits(int accX, int accZ, int gyroX, int accRms, int gyroRms, bool accOffsetOk, bool gyroOffsetOk, bool accRmsOk, bool gyroRmsOk)
        {
            // Values go in the order accX, 0, accZ, gyroX, 0, 0, then accRms three times and
            // gyroRms three times.
            var raw = new[] { accX, 0, accZ, gyroX, 0, 0, accRms, accRms, accRms, gyroRms, gyroRms, gyroRms };
            // Each value becomes two bytes, high byte first, behind a leading 3. That gives 1 + 24
            // = 25 bytes, the length listed for this response below. -3000 is written as F4 48,
            // its 16-bit two's complement.
            byte[] payload = new byte[] { 3 }.Concat(raw.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })).ToArray();
            var result = new ResponseSenorTestResult();
            result.SetDataPacket(HexPacket((ushort)CommandEnum.SENSORTEST_RESULT, payload));

            Assert.True(result.IsValid);
            Assert.Equal(new[] { accOffsetOk, gyroOffsetOk, accRmsOk, gyroRmsOk },
                new[] { result.AccelerationOffsetOk, result.GyroOffsetOk, result.AccelerationRmsOk, result.GyroRmsOk });
        }

        /// <summary>
        /// Factories rather than instances, so each theory case builds fresh responses. Each length
        /// is the payload the response accepts as complete.
        /// </summary>
        public static IEnumerable<object[]> PayloadLengths()
        {
            yield return new object[] { (Func<Response>)(() => new ResponseGetBattSupplyInfo()), 25 };
            yield return new object[] { (Func<Response>)(() => new ResponseSenorTestResult()), 25 };
            yield return new object[] { (Func<Response>)(() => new ResponseGetSensorSettings()), 15 };
            yield return new object[] { (Func<Response>)(() => new ResponseGetOutputMode()), 2 };
            yield return new object[] { (Func<Response>)(() => new ResponseStopSensorOutput()), 4 };
        }

        [Theory]
        [MemberData(nameof(PayloadLengths))]
        public void PayloadOneByteShortIsFlaggedInvalid(Func<Response> create, int length)
        {
            Response whole = create(), cut = create();
            // 0x3000 only fills the command field. The test expects validity to depend on payload
            // length alone, with one byte fewer turning IsValid false.
            whole.SetDataPacket(HexPacket(0x3000, new byte[length]));
            cut.SetDataPacket(HexPacket(0x3000, new byte[length - 1]));
            Assert.True(whole.IsValid);
            Assert.False(cut.IsValid);
        }
    }
}
