/*
 * Sends a block of firmware bytes in a SEND_FIRMWARE_DATA request. The builder is reset and filled
 * with Data only when BuildDataPacket runs, so Data can still be replaced until the packet is
 * built.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ReqSendFwData : Request
    {
        public byte [] Data { get; set; }

        public ReqSendFwData(Byte[] data) : base((ushort)CommandEnum.SEND_FIRMWARE_DATA)
        {
            this.Data = data;
        }

        protected override IDataPacket BuildDataPacket()
        {
            DataPacketBuilder.Reset();
            DataPacketBuilder.AddBytes(Data);
            return base.BuildDataPacket();
        }
    }
}
