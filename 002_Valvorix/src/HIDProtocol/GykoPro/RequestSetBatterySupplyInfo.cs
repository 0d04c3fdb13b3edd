using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using System;

namespace Valvorix.HIDProtocol.GykoPro
{
    /// <summary>
    /// Update battery supply infos.
    /// Flags specify the fields to be set, all other fields will be ignored and remain unchanged.
    /// E.g. #flags=SET_BATT_CHARGE_CYCLE_COUNTER means update only the ChargeCycleCounter field, all other fields are ignored
    ///   #flags=SET_BATT_COMPLETE_DISCHARGE means update only the CompleteDischarge field, all other fields are ignored
    /// </summary>
    public class RequestSetBatterySupplyInfo : Request
    {
        [Flags]
        public enum FlagsEnum : uint
        {
            SET_BATT_CHARGE_CYCLE_COUNTER   = 3U << 30,
            SET_BATT_COMPLETE_DISCHARGE     = 1 << 29,
        }
        private FlagsEnum flags;
        
        public ushort? ChargeCycles { get; set; }
        public bool?   CompleteDischarge { get; set; }

        public RequestSetBatterySupplyInfo() : base((ushort)CommandEnum.SET_BATT_SUPPLY_INFO)
        {
        }

        /// <summary>
        /// Payload layout: 4-byte flag word, 2-byte charge cycles, 1 discharge byte and 18 zero
        /// bytes, 25 bytes in all.
        /// </summary>
        protected override IDataPacket BuildDataPacket()
        {
            // A property left null keeps its flag bit clear, so the device leaves that field
            // unchanged.
            FlagsEnum flags = 0;

            if (ChargeCycles.HasValue)
            {
                flags |= FlagsEnum.SET_BATT_CHARGE_CYCLE_COUNTER;
            }

            if (CompleteDischarge.HasValue)
            {
                flags |= FlagsEnum.SET_BATT_COMPLETE_DISCHARGE;
            }

            DataPacketBuilder.Reset();
            DataPacketBuilder.AddInt32((int)flags);
            // Unset fields go out as zero. The flag word, not the value, tells the device to
            // ignore them.
            DataPacketBuilder.AddInt16((short)(ChargeCycles ?? 0));
            DataPacketBuilder.AddByte((byte)(CompleteDischarge == true ? 1:0));
            // Zero padding keeps the payload at a fixed length.
            DataPacketBuilder.AddBytes(new byte[18]);

            return base.BuildDataPacket();
        }
    }
}
