/*
 * Builds a SET_SENSOR_SETTINGS request that changes only the settings the caller assigns. Each
 * property setter stores the value and ORs its bit into flags. BuildDataPacket then writes a fixed
 * layout: the flag word, each setting slot, and ten zero bytes. Slots whose flag is clear are sent
 * as zero, so the flag word tells the receiver which slots hold real values.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ReqSetSensorSettings : Request
    {
        /// <summary>
        /// Collects one bit per assigned property. Bits are only ever added, so a setting stays
        /// marked for sending once it has been assigned, even if it is later assigned zero.
        /// </summary>
        private GetSetSensorSettingsFlagsEnum flags;

        private SamplingFrequencyEnum _samplingFrequency;
        private AccResolutionEnum     _accRes;
        private GyroResolutionEnum    _gyroRes;
        private uint                  _downsampling;
        private uint                  _lowpassCutOff;
        private uint                  _staticThreshold;

        
        /// <summary>
        /// Request the set of configuration settings for a GykoPro device
        /// </summary>
        public ReqSetSensorSettings() : base((ushort)CommandEnum.SET_SENSOR_SETTINGS)
        {
        }

        public SamplingFrequencyEnum SamplingFrequency
        {
            get
            {
                return _samplingFrequency;
            }
            set
            {
                // Setting the flag together with the value is what makes BuildDataPacket emit this
                // value instead of a zero placeholder.
                flags           |= GetSetSensorSettingsFlagsEnum.SAMPLING_FREQUENCY;
                _samplingFrequency = value;
            }
        }
        public uint Downsampling
        {
            get
            {
                return _downsampling;
            }
            set
            {
                flags           |= GetSetSensorSettingsFlagsEnum.DOWNSAMPLING;
                _downsampling = value;
            }
        }
        public AccResolutionEnum AccelResolution
        {
            get
            {
                return _accRes;
            }
            set
            {
                flags |= GetSetSensorSettingsFlagsEnum.ACCELEROMETER_RANGE;

                _accRes = value;
            }
        }
        public GyroResolutionEnum GyroResolution
        {
            get
            {
                return _gyroRes;
            }
            set
            {
                flags |= GetSetSensorSettingsFlagsEnum.GYRO_RANGE;
                _gyroRes = value;
            }
        }
        public uint LowPassCutOffFrequency
        {
            get
            {
                return _lowpassCutOff;
            }
            set
            {
                flags |= GetSetSensorSettingsFlagsEnum.LOWPASS_CUTOFF_FREQ;
                _lowpassCutOff = value;
            }
        }
        public uint StaticPosThreshold
        {
            get
            {
                return _staticThreshold;
            }
            set
            {
                flags |= GetSetSensorSettingsFlagsEnum.STATIC_POS_THRESHOLD;
                _staticThreshold = value;
            }
        }


        /// <summary>
        /// Payload layout is flags (4 bytes), sampling frequency (2), downsampling (2),
        /// accelerometer range (1), gyro range (2), low-pass cutoff (2), static threshold (2),
        /// padding (10), for 25 bytes in total.
        /// </summary>
        protected override IDataPacket BuildDataPacket()
        {
            DataPacketBuilder.Reset();
            DataPacketBuilder.AddInt32((int)flags);
            // Example: if only Downsampling = 4 was set, flags holds just DOWNSAMPLING, this slot
            // is 0 and the next slot is 4. The uint values are narrowed by plain casts, so 40000
            // keeps its low 16 bits and is written as -25536.
            DataPacketBuilder.AddInt16((flags & GetSetSensorSettingsFlagsEnum.SAMPLING_FREQUENCY) == 0 ? (short)0 : (short)_samplingFrequency);
            DataPacketBuilder.AddInt16((flags & GetSetSensorSettingsFlagsEnum.DOWNSAMPLING) == 0 ? (short)0 : (short)_downsampling);
            DataPacketBuilder.AddByte((flags & GetSetSensorSettingsFlagsEnum.ACCELEROMETER_RANGE) == 0 ? (byte)0 : (byte)_accRes);
            DataPacketBuilder.AddInt16((flags & GetSetSensorSettingsFlagsEnum.GYRO_RANGE) == 0 ? (short)0 : (short)_gyroRes);
            DataPacketBuilder.AddInt16((flags & GetSetSensorSettingsFlagsEnum.LOWPASS_CUTOFF_FREQ) == 0 ? (short)0 : (short)_lowpassCutOff);
            DataPacketBuilder.AddInt16((flags & GetSetSensorSettingsFlagsEnum.STATIC_POS_THRESHOLD) == 0 ? (short)0 : (short)_staticThreshold);
            // The ten zero bytes pad the payload after the last setting slot.
            DataPacketBuilder.AddBytes(new byte[10]);

            return base.BuildDataPacket();
        }
        
    }
}
