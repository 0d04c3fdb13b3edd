/*
 * Sends START_SENSOR_OUTPUT with a two-byte payload: the output mode and a sync counter byte. Both
 * values come from the constructor, but their public setters allow changes until the packet is
 * built.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ReqStartSensorOutput : Request
    {
        public StartSensorOutputModeEnum StartSensorOutputMode { get; set; }
        public Byte SyncCounter { get; set; }

        public ReqStartSensorOutput(StartSensorOutputModeEnum mode, Byte counter) : base((ushort)CommandEnum.START_SENSOR_OUTPUT)
        {
            StartSensorOutputMode = mode;
            SyncCounter = counter;
        }

        protected override IDataPacket BuildDataPacket()
        {
            DataPacketBuilder.Reset();
            // The mode enum is narrowed to one byte and must precede the counter byte.
            DataPacketBuilder.AddByte((byte)StartSensorOutputMode);
            DataPacketBuilder.AddByte(SyncCounter);

            return base.BuildDataPacket();
        }
    }
}
