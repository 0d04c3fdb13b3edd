/*
 * Request that carries a 16-bit serial number as its only payload.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class RequestSetSerialNo : Request
    {
        private ushort serialno;

        public RequestSetSerialNo(ushort serialno) : base(CommandEnum.SET_SERIALNO)
        {
            this.serialno = serialno;
        }

        protected override IDataPacket BuildDataPacket()
        {
            // Reset before adding, so each build holds exactly two bytes.
            DataPacketBuilder.Reset();
            DataPacketBuilder.AddInt16((short)this.serialno);
            return base.BuildDataPacket();
        }
    }
}
