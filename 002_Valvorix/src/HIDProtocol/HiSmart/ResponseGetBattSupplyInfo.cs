/*
 * Decodes the HiSmart battery report straight from fixed payload offsets. It requires 36 bytes,
 * then reads the flag word and copies only the fields whose flags are set. Each field has its own
 * offset, so fields whose flag is clear are skipped without being read.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiSmart
{
    public class ResponseGetBattSupplyInfo : Response
    {
        [Flags]
        public enum FlagsEnum : uint
        {
            BATT_VOLTAGE                 = (3U << 30),
            BATT_CURRENT                 = (3 << 28),
            BATT_CAPACITY_NOMINAL        = (3 << 26),
            BATT_CAPACITY_REMAIN         = (3 << 24),
            BATT_CAPACITY_REMAIN_PERC    = (3 << 22),
            BATT_TEMP                    = (3 << 20),
            BATT_CHARGE_CYCLES           = (3 << 18),
            PWRSUPPLY_VCC3V1             = (3 << 16),
            
            BATT_FULL_DISCHARGE          = (1 << 15),
        }
        public FlagsEnum Flags { get; private set; }
        public Int16 Voltage { get; private set; }
        public Int16 Current { get; private set; }
        public Int16 CapacityNominal { get; private set; }
        public Int16 CapacityRemaining { get; private set; }
        public Int16 CapacityPerc { get; private set; }
        public Double Temperature { get; private set; }
        public UInt16 ChargeCycles { get; private set; }
        public Int16 PowerSupplyVCC3V1 { get; private set; }
        public bool FullDischarge { get; private set; }
        

        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);
            DataPacket p = packet as DataPacket;

            if (IsErrorResponse)
            {
                return;
            }
 
            // Thirty-six bytes covers every offset read below, the highest being byte 25.
            if (p.Payload.Length < 36)
            {
                this.FlagInvalid("Response too short");
            }
            else
            {
                // The flag masks match the GykoPro battery response, with two bits per 16-bit
                // field.
                this.Flags = (FlagsEnum)Utility.ConvertToInt32(p.Payload, 0);

                if ((this.Flags & FlagsEnum.BATT_VOLTAGE) != 0)
                {
                    Voltage = Utility.ConvertToInt16(p.Payload, 4);
                }

                if ((this.Flags & FlagsEnum.BATT_CURRENT) != 0)
                {
                    Current = Utility.ConvertToInt16(p.Payload, 6);
                }

                if ((this.Flags & FlagsEnum.BATT_CAPACITY_NOMINAL) != 0)
                {
                    CapacityNominal = Utility.ConvertToInt16(p.Payload, 8);
                }

                if ((this.Flags & FlagsEnum.BATT_CAPACITY_REMAIN) != 0)
                {
                    CapacityRemaining = Utility.ConvertToInt16(p.Payload, 10);
                }

                if ((this.Flags & FlagsEnum.BATT_CAPACITY_REMAIN_PERC) != 0)
                {
                    CapacityPerc = Utility.ConvertToInt16(p.Payload, 12);
                }

                if ((this.Flags & FlagsEnum.BATT_TEMP) != 0)
                {
                    // The value is in tenths, so a raw 253 becomes 25.3.
                    Temperature = Utility.ConvertToInt16(p.Payload, 14) / 10.0;
                }

                if ((this.Flags & FlagsEnum.BATT_CHARGE_CYCLES) != 0)
                {
                    // The raw bits are reinterpreted as unsigned, so -1 becomes 65535.
                    ChargeCycles = (ushort)Utility.ConvertToInt16(p.Payload, 16);
                }

                if ((this.Flags & FlagsEnum.PWRSUPPLY_VCC3V1) != 0)
                {
                    PowerSupplyVCC3V1 = Utility.ConvertToInt16(p.Payload, 18);
                }

                if ((this.Flags & FlagsEnum.BATT_FULL_DISCHARGE) != 0)
                {
                    // The full-discharge byte is read from offset 25, and only the value 1 counts
                    // as true.
                    FullDischarge = p.Payload[25] == 1;
                }
            }
        }
    }
}
