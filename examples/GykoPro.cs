using System;
using System.Threading;
using Valvorix.GykoPro;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.GykoPro;
using Valvorix.HIDProtocol.Transport;
using CommandEnum = Valvorix.HIDProtocol.GykoPro.CommandEnum;

namespace Example
{
    /// <summary>
    /// "gykopro [MODE] [HZ]" with a GykoPro application attached: battery, sensor settings
    /// (sampling frequency HZ, default 100), self-test, output mode (MODE: parts joined by commas,
    /// default ACCELERATION,GYRO,QUATERNIONS), then one second of the sensor stream with a battery
    /// read inside it, and the stop.
    /// </summary>
    internal static class GykoProExample
    {
        public static int Run(string[] args)
        {
            var mode = (OutputModeFlagsEnum)Enum.Parse(typeof(OutputModeFlagsEnum), args.Length > 0 ? args[0] : "ACCELERATION,GYRO,QUATERNIONS", true);
            var freq = (SamplingFrequencyEnum)(args.Length > 1 ? int.Parse(args[1]) : 100);
            try
            {
                using (var comm = new CommHandler(new HIDTransport(USBIDs.APP_VID, USBIDs.APP_PID)))
                {
                    var batt = Ask(comm, new Request((ushort)CommandEnum.GET_BATT_SUPPLY_INFO), new ResponseGetBattSupplyInfo());
                    Console.WriteLine($"battery: {batt.Voltage} mV, {batt.CapacityPerc} %, {batt.ChargeCycles} cycles, low: {comm.CheckLowBattery()}");

                    Ask(comm, new ReqSetSensorSettings { SamplingFrequency = freq }, new GykoProResponse());
                    var set = Ask(comm, new Request((ushort)CommandEnum.GET_SENSOR_SETTINGS), new ResponseGetSensorSettings());
                    Console.WriteLine($"sensor settings: {set.SamplingFrequency}, downsampling {set.Downsampling}, {set.AccelResolution}, {set.GyroResolution}, cut-off {set.LowPassCutOff}, threshold {set.StaticPosThreshold}");

                    Ask(comm, new Request((ushort)CommandEnum.START_SENSORTEST), new GykoProResponse());
                    var test = new ResponseSenorTestResult();
                    for (int i = 0; !comm.SendAndWait(new Request((ushort)CommandEnum.SENSORTEST_RESULT), test) && i < 20; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Console.WriteLine($"self-test: acc {test.AccelerationSelfTestOk}, gyro {test.GyroSelfTestOk}; offsets acc {test.AccelerationOffsetX} {test.AccelerationOffsetY} {test.AccelerationOffsetZ} g ok {test.AccelerationOffsetOk}, gyro {test.GyroOffsetZ} °/s ok {test.GyroOffsetOk}; rms acc {test.AccelerationRmsX} g ok {test.AccelerationRmsOk}, gyro {test.GyroRmsX} °/s ok {test.GyroRmsOk}");

                    Ask(comm, new ReqSetOutputMode(mode, OutputDestinationFlagsEnum.USB), new GykoProResponse());
                    var output = Ask(comm, new Request((ushort)CommandEnum.GET_OUTPUT_MODE), new ResponseGetOutputMode());
                    Console.WriteLine($"output mode: {output.Mode} to {output.Destination}");

                    int count = 0;
                    ISensorData last = null;
                    comm.NewSensorData += (s, e) =>
                    {
                        last = e.SensorData;
                        if (count++ % 20 == 0)
                        {
                            Console.Write(e.SensorData.ToString() + e.SensorData.ToCsv() + Environment.NewLine);
                        }
                    };
                    Ask(comm, new ReqStartSensorOutput(StartSensorOutputModeEnum.START_IMMEDIATELY, 0), new GykoProResponse());
                    Thread.Sleep(500);
                    Console.WriteLine($"in the stream: low battery {comm.CheckLowBattery()}, in acquisition {comm.InAcquisition}");
                    Thread.Sleep(500);
                    var stop = Ask(comm, new Request((ushort)CommandEnum.STOP_SENSOR_OUTPUT), new ResponseStopSensorOutput());
                    Console.WriteLine($"stopped: {count} samples, last {last?.Timestamp}, last sent {stop.LastTxTimestamp.TotalMilliseconds} ms");
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static T Ask<T>(CommHandler comm, Request req, T res) where T : Response
        {
            if (!comm.SendAndWait(req, res) || !res.IsValid)
            {
                throw new Exception($"0x{req.Command:X4}: {(res.IsErrorResponse ? res.Error.ToString() : "no valid reply")}");
            }
            return res;
        }
    }
}
