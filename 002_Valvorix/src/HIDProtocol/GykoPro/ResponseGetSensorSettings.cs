/*
 * Reads the sensor configuration reply in the same order and widths that ReqSetSensorSettings
 * writes: 4, 2, 2, 1, 2, 2 and 2 bytes. Unlike the request, every slot is stored whatever the
 * flags say, so callers must check Flags to know which values are meaningful.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ResponseGetSensorSettings : GykoProResponse
    {        
        public GetSetSensorSettingsFlagsEnum Flags { get; private set; }

        public SamplingFrequencyEnum SamplingFrequency { get; private set; }
        public uint                  Downsampling { get; private set; }
        public AccResolutionEnum     AccelResolution { get; private set; }
        public GyroResolutionEnum    GyroResolution { get; private set; }
        public uint                  LowPassCutOff { get; private set; }
        public uint                  StaticPosThreshold { get; private set; }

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
                Flags               = (GetSetSensorSettingsFlagsEnum)reader.ReadInt32();
                SamplingFrequency   = (SamplingFrequencyEnum)reader.ReadInt16();
                // The signed 16-bit value is widened to uint, so a raw -1 becomes 4294967295, not
                // 65535. LowPassCutOff and StaticPosThreshold below behave the same way.
                Downsampling        = (uint)reader.ReadInt16();
                AccelResolution     = (AccResolutionEnum)reader.ReadByte();
                GyroResolution      = (GyroResolutionEnum)reader.ReadInt16();
                LowPassCutOff       = (uint)reader.ReadInt16();
                StaticPosThreshold  = (uint)reader.ReadInt16();
            }
            catch
            {
                FlagInvalid("Invalid payload data");
                return;
            }
        }
    }
}
