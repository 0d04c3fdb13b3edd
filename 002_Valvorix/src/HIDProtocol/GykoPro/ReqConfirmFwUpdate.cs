/*
 * Builds a CONFIRM_FIRMWARE_UPDATE request with no payload. It resets DataPacketBuilder and adds
 * nothing before the base class builds the packet.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ReqConfirmFwUpdate : Request
    {
        public ReqConfirmFwUpdate() : base((ushort)CommandEnum.CONFIRM_FIRMWARE_UPDATE)
        {
        }

        protected override IDataPacket BuildDataPacket()
        {
            DataPacketBuilder.Reset();
            return base.BuildDataPacket();
        }
    }
}
