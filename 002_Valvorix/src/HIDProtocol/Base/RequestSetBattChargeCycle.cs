/*
 * Request that carries a charge-cycle count as one little-endian 16-bit value.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class RequestSetBattChargeCycle : Request 
    {
        private ushort chargeCycles;

        public RequestSetBattChargeCycle(ushort count) : base(CommandEnum.SET_BATTERY_CHARGECYCLE)
        {
            chargeCycles = count;
        }

        protected override IDataPacket BuildDataPacket()
        {
            // Reset first, so reading DataPacket several times does not pile up copies of the
            // count.
            DataPacketBuilder.Reset();
            DataPacketBuilder.AddInt16((short)chargeCycles);
            return base.BuildDataPacket();
        }
    }
}
