/*
 * Command codes and setting enums for the GykoPro sensor protocol. The high nibble of each 16-bit
 * command groups it: 0x2xxx battery supply, 0x3xxx sensor settings and output, 0x4xxx firmware
 * update, and 0x5xxx sensor test. The Flags enums combine with bitwise OR. The frequency and range
 * enums carry the number in their name as their value.
 */
using System;

namespace Valvorix.HIDProtocol.GykoPro
{
    /// <summary>
    /// Battery codes 0x2006 and 0x2007 match the HiLink, HiSens and HiSmart enums, while the other
    /// codes are GykoPro-specific.
    /// </summary>
    public enum CommandEnum : ushort
    {
        START_FIRMWARE_UPDATE = 0x4001,
        SEND_FIRMWARE_DATA = 0x4003,
        CONFIRM_FIRMWARE_UPDATE = 0x4005,

        RESET_SENSOR_SETTINGS = 0x3003,
        GET_OUTPUT_MODE = 0x3004,
        SET_OUTPUT_MODE = 0x3005,
        START_SENSOR_OUTPUT = 0x3006,
        STOP_SENSOR_OUTPUT = 0x3007,
        GET_SENSOR_SETTINGS = 0x3000,
        SET_SENSOR_SETTINGS = 0x3001,
        GET_BATT_SUPPLY_INFO = 0x2006,
        SET_BATT_SUPPLY_INFO = 0x2007,

        START_SENSORTEST = 0x5000,
        SENSORTEST_RESULT = 0x5001
    }

    /// <summary>
    /// The codes count up from 1, so STATE_ERROR is 6.
    /// </summary>
    public enum ErrorCodes
    {
        COMMAND_ERROR = 1,
        LENGTH_ERROR,
        CHECKSUM_ERROR,
        PARAMETER_ERROR,
        ASCIIHEX_FORMAT_ERROR,
        STATE_ERROR
    }

    [Flags]
    public enum OutputModeFlagsEnum
    {
        /// <summary>
        /// Bits 0 to 2 select data kinds and bit 7 selects raw values; for example, ACCELERATION |
        /// GYRO is 0x03.
        /// </summary>
        ACCELERATION = 1 << 0,
        GYRO = 1 << 1,
        QUATERNIONS = 1 << 2,
        RAW_VALUES = 1 << 7
    }

    [Flags]
    public enum OutputDestinationFlagsEnum
    {
        /// <summary>
        /// BLUETOOTH is zero, meaning the USB bit is clear; HasFlag(BLUETOOTH) is true for every
        /// value.
        /// </summary>
        BLUETOOTH = 0,
        USB = 1
    }

    public enum StartSensorOutputModeEnum
    {
        START_IMMEDIATELY = 0,
        GET_READY,
        SYNCHRONIZED_START
    }

    public enum FwUpdateSendDataStatusEnum
    {
        FWUPDATE_DATA_CONTINUE = 1,
        FWUPDATE_DATA_SUCCESS = 2,
        FWUPDATE_DATA_FAILED = 3
    }

    /// <summary>
    /// Casting a member to int gives the rate in Hz directly; for example, FREQ_400_HZ gives 400.
    /// </summary>
    public enum SamplingFrequencyEnum
    {
        FREQ_25_HZ = 25,
        FREQ_50_HZ = 50,
        FREQ_100_HZ = 100,
        FREQ_200_HZ = 200,
        FREQ_400_HZ = 400,
        FREQ_800_HZ = 800,
        FREQ_1600_HZ = 1600

    }

    /// <summary>
    /// The value equals the g range in the name; for example, ACC_RES_8G is 8.
    /// </summary>
    public enum AccResolutionEnum
    {
        ACC_RES_2G = 2,
        ACC_RES_4G = 4,
        ACC_RES_8G = 8,
        ACC_RES_16G = 16
    }

    public enum GyroResolutionEnum
    {
        GYR_RES_125 = 125,
        GYR_RES_250 = 250,
        GYR_RES_500 = 500,
        GYR_RES_1000 = 1000,
        GYR_RES_2000 = 2000
    }

    [Flags]
    public enum GetSetSensorSettingsFlagsEnum : uint
    {
        /// <summary>
        /// Each member masks a 2-bit field, with sampling frequency at bits 31–30. The u suffix is
        /// needed because 3 &lt;&lt; 30 as an int is negative and would not convert to the uint
        /// base type.
        /// </summary>
        SAMPLING_FREQUENCY = 0x00000003u << 30, // Sampling frequency
        DOWNSAMPLING = 0x00000003 << 28, // Downsampling

        ACCELEROMETER_RANGE = 0x00000003 << 26, // Accelerometer range
        GYRO_RANGE = 0x00000003 << 24, // Gyroscope range
        LOWPASS_CUTOFF_FREQ = 0x00000003 << 22, // CUT OFF FREQ
        STATIC_POS_THRESHOLD = 0x00000003 << 20,
    }

    [Flags]
    public enum SensorTestResultFlags
    {
        /// <summary>
        /// Both self-tests passing gives the value 3.
        /// </summary>
        SENSORTEST_RESULT_ACC_SELFTEST_OK = 1 << 0,
        SENSORTEST_RESULT_GYRO_SELFTEST_OK = 1 << 1
    }
}
