/*
 * Holds a sensor self-test result together with pass/fail checks against fixed limits.
 * SetDataPacket reads a flag byte and then twelve 16-bit values, each divided by 1000. The Ok
 * properties compare the stored values on every call, so they reflect whatever SetDataPacket last
 * parsed.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ResponseSenorTestResult : GykoProResponse
    {
        /// <summary>
        /// Only the *_LIMIT constants feed the checks. The typical RMS values matter only through
        /// the doubled RMS limits.
        /// </summary>
        public const double OFFSET_ACC_TYPICAL = 0.15;

        /// <summary>
        /// 3 °/s
        /// </summary>
        public const double OFFSET_GYR_TYPICAL = 3;

        /// <summary>
        /// 1,8 mg
        /// </summary>
        public const double RMS_ACC_TYPICAL = 0.0018;

        /// <summary>
        /// 0,07 °/s
        /// </summary>
        public const double RMS_GYR_TYPICAL = 0.07;
        
        /// <summary>
        /// The offset limits equal the typical offsets, while the RMS limits are twice the typical
        /// values.
        /// </summary>
        public const double OFFSET_ACC_LIMIT = 0.15;

        /// <summary>
        /// 3 °/s
        /// </summary>
        public const double OFFSET_GYR_LIMIT = 3;

        /// <summary>
        /// 2 * 1,8 mg
        /// </summary>
        public const double RMS_ACC_LIMIT = RMS_ACC_TYPICAL*2;

        /// <summary>
        /// 2 * 0,07 °/s
        /// </summary>
        public const double RMS_GYR_LIMIT = RMS_GYR_TYPICAL*2;


        public SensorTestResultFlags Flags { get; private set; }

        /// <summary>
        /// Each self-test result is a single bit of the flag byte.
        /// </summary>
        public bool AccelerationSelfTestOk { get { return (Flags & SensorTestResultFlags.SENSORTEST_RESULT_ACC_SELFTEST_OK) != 0; } }
        public bool GyroSelfTestOk { get { return (Flags & SensorTestResultFlags.SENSORTEST_RESULT_GYRO_SELFTEST_OK) != 0; } }
        /// <summary>
        /// Z subtracts 1 to remove gravity on a level sensor. A raw 1050 gives 1.05, and 0.05 &lt;
        /// 0.15 passes; a raw 500 is 0.5 away from 1 g and fails.
        /// </summary>
        public bool AccelerationOffsetOk { get { return Math.Abs(AccelerationOffsetX) < OFFSET_ACC_LIMIT && Math.Abs(AccelerationOffsetY) < OFFSET_ACC_LIMIT && Math.Abs(Math.Abs(AccelerationOffsetZ)-1) < OFFSET_ACC_LIMIT; } }
        /// <summary>
        /// The limit works out to 0.0036. Values have 0.001 resolution, so a raw 3 (0.003) passes
        /// and a raw 4 (0.004) fails.
        /// </summary>
        public bool AccelerationRmsOk { get { return Math.Abs(AccelerationRmsX) < RMS_ACC_LIMIT && Math.Abs(AccelerationRmsY) < RMS_ACC_LIMIT && Math.Abs(AccelerationRmsZ) < RMS_ACC_LIMIT; } }
        /// <summary>
        /// A raw 2999 gives 2.999 and passes, while 3000 gives exactly 3 and fails because the test
        /// is strict.
        /// </summary>
        public bool GyroOffsetOk { get { return Math.Abs(GyroOffsetX) < OFFSET_GYR_LIMIT && Math.Abs(GyroOffsetY) < OFFSET_GYR_LIMIT && Math.Abs(GyroOffsetZ) < OFFSET_GYR_LIMIT; } }
        /// <summary>
        /// The limit is 0.14, so a raw 139 passes and 140 fails.
        /// </summary>
        public bool GyroRmsOk { get { return Math.Abs(GyroRmsX) < RMS_GYR_LIMIT && Math.Abs(GyroRmsY) < RMS_GYR_LIMIT && Math.Abs(GyroRmsZ) < RMS_GYR_LIMIT; } }

        public double AccelerationOffsetX { get; private set; }
        public double AccelerationOffsetY { get; private set; }
        public double AccelerationOffsetZ { get; private set; }
        public double AccelerationRmsX    { get; private set; }
        public double AccelerationRmsY    { get; private set; }
        public double AccelerationRmsZ    { get; private set; }
        public double GyroOffsetX         { get; private set; }
        public double GyroOffsetY         { get; private set; }
        public double GyroOffsetZ         { get; private set; }
        public double GyroRmsX            { get; private set; }
        public double GyroRmsY            { get; private set; }
        public double GyroRmsZ            { get; private set; }
        
        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);

            if (!IsValid)
            {
                return;
            }

            IDataPacketReader reader = (packet as DataPacket).Reader;
            try
            {
                // The wire order is flags, accelerometer offsets, gyro offsets, accelerometer RMS,
                // then gyro RMS, for 25 bytes in total. This differs from the property declaration
                // order.
                Flags = (SensorTestResultFlags)reader.ReadByte();

                // Dividing by 1000.0 turns the signed raw counts into doubles with three decimals,
                // so 1050 becomes 1.05.
                AccelerationOffsetX = reader.ReadInt16() / 1000.0;
                AccelerationOffsetY = reader.ReadInt16() / 1000.0;
                AccelerationOffsetZ = reader.ReadInt16() / 1000.0;

                GyroOffsetX = reader.ReadInt16() / 1000.0;
                GyroOffsetY = reader.ReadInt16() / 1000.0;
                GyroOffsetZ = reader.ReadInt16() / 1000.0;

                AccelerationRmsX = reader.ReadInt16() / 1000.0;
                AccelerationRmsY = reader.ReadInt16() / 1000.0;
                AccelerationRmsZ = reader.ReadInt16() / 1000.0;

                GyroRmsX = reader.ReadInt16() / 1000.0;
                GyroRmsY = reader.ReadInt16() / 1000.0;
                GyroRmsZ = reader.ReadInt16() / 1000.0;
                
            }
            catch
            {                
                FlagInvalid("Invalid payload data");
                return;
            }
        }
    }
}
