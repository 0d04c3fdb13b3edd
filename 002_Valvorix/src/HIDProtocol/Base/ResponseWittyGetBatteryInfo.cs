/*
 * Decodes a battery status payload led by a 32-bit little-endian flag mask. Eight 16-bit slots and
 * one final byte follow in a fixed order, 21 bytes in all. Every slot is read whether or not its
 * flag is set, so each value stays at the same position; the flag only decides whether the value
 * is stored. A property whose flag is clear keeps its earlier value, which is zero on a new
 * instance. A short payload is flagged invalid instead of throwing.
 */
using Valvorix.HIDProtocol.Core;
using System;

namespace Valvorix.HIDProtocol.Base
{
    public class ResponseWittyGetBatteryInfo : Response
    {
        [Flags]
        public enum FlagsEnum : uint
        {
            /// <summary>
            /// Most fields own two bits, and since the checks below test for != 0, either bit is
            /// enough to accept the value.
            /// </summary>
            BATT_VOLTAGE =        0b1100_0000_0000_0000_0000_0000_0000_0000,
            BATT_CURRENT =        0b0011_0000_0000_0000_0000_0000_0000_0000,
            BATT_CAPACITY_NOMINAL=0b0000_1100_0000_0000_0000_0000_0000_0000,
            BATT_CAPACITY_REMAIN =0b0000_0011_0000_0000_0000_0000_0000_0000,
            BATT_CAPACITY_REMAIN_PERC =
                                  0b0000_0000_1100_0000_0000_0000_0000_0000,
            BATT_TEMP =           0b0000_0000_0011_0000_0000_0000_0000_0000,
            BATT_CHARGE_CYCLES =  0b0000_0000_0000_1100_0000_0000_0000_0000,
            PWRSUPPLY_VOLTAGE = 0b0000_0000_0000_0011_0000_0000_0000_0000,
            /// <summary>
            /// The only single-bit flag: bit 15.
            /// </summary>
            BATT_FULL_DISCHARGE = 0b0000_0000_0000_0000_1000_0000_0000_0000,

        }

        public FlagsEnum Flags { get; private set; }

        public short Voltage { get; private set; }

        public short Current { get; private set; }

        public short CapacityNominal { get; private set; }

        public short CapacityRemaining { get; private set; }

        public short CapacityPerc { get; private set; }

        public double Temperature { get; private set; }

        public ushort ChargeCycles { get; private set; }

        public short PowerSupplyVoltage { get; private set; }

        public bool FullDischarge { get; private set; }

        public ResponseWittyGetBatteryInfo()
        {
        }

        public override void SetDataPacket(IDataPacket frame)
        {
            base.SetDataPacket(frame);
            var packet = frame as DataPacket;
            var reader = packet.Reader;

            if (IsErrorResponse) return;

            try
            {
                // The bytes 00 00 00 C0 give 0xC0000000, which sets only BATT_VOLTAGE.
                Flags = (FlagsEnum)reader.ReadInt32();

                short rawValue;
                //  1st bit (from right)
                rawValue = reader.ReadInt16();
                if ((Flags & FlagsEnum.BATT_VOLTAGE) != 0)
                    Voltage = rawValue;
                //  2nd bit
                rawValue = reader.ReadInt16();
                if ((Flags & FlagsEnum.BATT_CURRENT) != 0)
                    Current = rawValue;
                //  3rd bit
                rawValue = reader.ReadInt16();
                if ((Flags & FlagsEnum.BATT_CAPACITY_NOMINAL) != 0)
                    CapacityNominal = rawValue;
                //  4th bit
                rawValue = reader.ReadInt16();
                if ((Flags & FlagsEnum.BATT_CAPACITY_REMAIN) != 0)
                    CapacityRemaining = rawValue;
                //  5th bit
                rawValue = reader.ReadInt16();
                if ((Flags & FlagsEnum.BATT_CAPACITY_REMAIN_PERC) != 0)
                    CapacityPerc = rawValue;
                //  6th and 7th bit
                rawValue = reader.ReadInt16();
                // Tenths of a degree as a signed value: a raw -25 becomes -2.5.
                if ((Flags & FlagsEnum.BATT_TEMP) != 0)
                    Temperature = rawValue / 10.0;   //  Value from returned packet is signed: example, 90 = 9.0°C

                rawValue = reader.ReadInt16();
                // The cast back to ushort restores the unsigned count: a raw -1 becomes 65535.
                if ((Flags & FlagsEnum.BATT_CHARGE_CYCLES) != 0)
                    ChargeCycles = (ushort)rawValue;

                rawValue = reader.ReadInt16();
                if ((Flags & FlagsEnum.PWRSUPPLY_VOLTAGE) != 0)
                    PowerSupplyVoltage = rawValue;

                // Only a byte value of exactly 1 counts as true; 0, 2 or any other value gives
                // false.
                var fullDischargeByte = reader.ReadByte();
                if ((Flags & FlagsEnum.BATT_FULL_DISCHARGE) != 0)
                    FullDischarge = fullDischargeByte == 1;
            }
            catch (IndexOutOfRangeException)
            {
                // Values decoded before the payload ran out stay set.
                FlagInvalid("Response too short");
            }
        }
    }
}
