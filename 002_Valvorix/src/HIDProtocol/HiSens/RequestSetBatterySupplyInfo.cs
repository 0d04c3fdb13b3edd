using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiSens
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
            SET_BATT_CHARGE_CYCLE_COUNTER   = (3U << 30),
            SET_BATT_COMPLETE_DISCHARGE     = (1 << 29),
        }
        private FlagsEnum flags;

        public UInt16 ChargeCycles     {
            set
            {
                // The 32767 cap keeps the value non-negative if it is read back as Int16. A value
                // of 32768 throws before the flags or data change.
                if (value > 0x7FFF)
                {
                    throw new ArgumentOutOfRangeException("ChargeCycles exceeds max value of " + 0x7FFF);
                }
                
                flags |= FlagsEnum.SET_BATT_CHARGE_CYCLE_COUNTER;
                Utility.ConvertToBytes(value, _data, 4); 
            }
        } 
        public bool   CompleteDischarge     { set { flags |= FlagsEnum.SET_BATT_COMPLETE_DISCHARGE;   _data[6] = (byte)(value == true ? 1 : 0); } }

        public RequestSetBatterySupplyInfo() : base((ushort)CommandEnum.SET_BATT_SUPPLY_INFO)
        {
            // 36-byte payload: charge cycles in bytes 4-5, discharge flag in byte 6, other bytes
            // zero.
            _data = new byte[36];
        }       

        protected override IDataPacket BuildDataPacket()
        {
            // The flag word is rewritten into bytes 0-3 on every build, so it covers every setter
            // called before sending.
            Utility.ConvertToBytes((UInt32)flags, _data, 0);

            return base.BuildDataPacket();
        }
    }
}
