/*
 * Starts a firmware update with START_FIRMWARE_UPDATE. The payload is the image length as four
 * bytes, followed by the MD5 bytes exactly as given.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ReqStartFwUpdate : Request
    {
        public UInt32 Length { get; set; }
        public byte [] MD5 { get; set; }
        
        public ReqStartFwUpdate(UInt32 len, Byte[] md5hash) : base((ushort)CommandEnum.START_FIRMWARE_UPDATE)
        {
            this.Length = len;
            this.MD5 = md5hash;
        }

        protected override IDataPacket BuildDataPacket()
        {
            DataPacketBuilder.Reset();
            // The cast to int keeps all 32 bits, so a length above int.MaxValue is still sent
            // unchanged even though it reads as negative here.
            DataPacketBuilder.AddInt32((int)Length);
            DataPacketBuilder.AddBytes(MD5);
            return base.BuildDataPacket();
        }
    }
}
