/*
 * Decodes a battery and power supply report. Once the base class has accepted the packet, it
 * checks the payload length and reads a flag word followed by eight 16-bit values and one byte in
 * a fixed order. A value is kept only when its flag bits are set. Read failures mark the response
 * invalid through FlagInvalid.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ResponseGetBattSupplyInfo : GykoProResponse
    {
        /// <summary>
        /// Each 16-bit field has a two-bit mask, such as voltage on bits 31-30 and supply voltage
        /// on bits 17-16. The tests check for nonzero, so either bit of a pair turns the field on.
        /// Full discharge uses the single bit 15.
        /// </summary>
        [Flags]
        public enum FlagsEnum : uint
        {
            BATT_VOLTAGE                 = 3U << 30,
            BATT_CURRENT                 = 3 << 28,
            BATT_CAPACITY_NOMINAL        = 3 << 26,
            BATT_CAPACITY_REMAIN         = 3 << 24,
            BATT_CAPACITY_REMAIN_PERC    = 3 << 22,
            BATT_TEMP                    = 3 << 20,
            BATT_CHARGE_CYCLES           = 3 << 18,
            PWRSUPPLY_VCC3V1             = 3 << 16,
            
            BATT_FULL_DISCHARGE          = 1 << 15,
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
        /// <summary>
        /// The limit is compared directly with the raw Voltage value.
        /// </summary>
        public const int LOW_VOLTAGE_LIMIT_mV = 3300;

        /// <summary>
        /// A Voltage of exactly 3300 counts as low. On a fresh response whose voltage flag is
        /// clear, Voltage stays 0, so this reports true.
        /// </summary>
        public bool IsLowVoltage { get { return Voltage <= LOW_VOLTAGE_LIMIT_mV; } }

        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);
            DataPacket p = packet as DataPacket;

            // Error replies skip all parsing and leave every field at its default.
            if (IsErrorResponse)
            {
                return;
            }

            // At least 50 payload bytes are required, although the reads below consume only 21 (4
            // + 8 × 2 + 1).
            if (p.Payload.Length < 50)
            {
                FlagInvalid("Response too short");
            }
            else
            {
                // Every value is read whether or not its flag is set, so the reader stays aligned
                // with the fixed layout. The flag only decides whether the value is stored.
                IDataPacketReader reader = p.Reader;
                try
                {
                    Flags = (FlagsEnum)reader.ReadInt32();
                    Int16 rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.BATT_VOLTAGE) != 0)
                    {
                        Voltage = rawValue;
                    }

                    rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.BATT_CURRENT) != 0)
                    {
                        Current = rawValue;
                    }

                    rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.BATT_CAPACITY_NOMINAL) != 0)
                    {
                        CapacityNominal = rawValue;
                    }

                    rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.BATT_CAPACITY_REMAIN) != 0)
                    {
                        CapacityRemaining = rawValue;
                    }

                    rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.BATT_CAPACITY_REMAIN_PERC) != 0)
                    {
                        CapacityPerc = rawValue;
                    }

                    rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.BATT_TEMP) != 0)
                    {
                        // The raw value is in tenths, so 253 becomes 25.3.
                        Temperature = rawValue / 10.0;
                    }

                    rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.BATT_CHARGE_CYCLES) != 0)
                    {
                        // The cast reinterprets the raw bits as unsigned, so -1 becomes 65535.
                        ChargeCycles = (ushort)rawValue;
                    }

                    rawValue = reader.ReadInt16();
                    if ((Flags & FlagsEnum.PWRSUPPLY_VCC3V1) != 0)
                    {
                        PowerSupplyVCC3V1 = rawValue;
                    }
                    byte fullDischargeByte = reader.ReadByte();
                    if ((Flags & FlagsEnum.BATT_FULL_DISCHARGE) != 0)
                    {
                        // Only a byte of exactly 1 counts as true, so 2 gives false.
                        FullDischarge = fullDischargeByte == 1;
                    }
                }
                catch 
                {
                    // Properties assigned before the failing read keep their values.
                    FlagInvalid("Invalid payload data");
                    return;
                }
            }
        }
    }
}
