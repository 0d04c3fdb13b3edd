using System;
using System.Linq;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    /// <summary>
    /// Payload is 16 flag bits followed by seven int16 fields in a fixed order. Each field is
    /// always read, but kept only if its flag is set.
    /// </summary>
    public class ResponseBatteryInfo : Response
    {
        public BatteryInfoFlags Flags { get; private set; }

        public short Voltage { get; private set; }

        public short Current { get; private set; }

        public short CapacityNominal { get; private set; }

        public short CapacityRemaining { get; private set; }

        public short CapacityPerc { get; private set; }

        public double Temperature { get; private set; }

        public ushort ChargeCycles { get; private set; }

        public ResponseBatteryInfo()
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
                var flagValue = (ushort)reader.ReadInt16();
                Flags = (BatteryInfoFlags)flagValue;

                //  Check if the response reports the correct length
                //  We need 2   bytes for the flags field
                //              2   bytes for each flag set
                //  Actively ignore extra bytes
                var requestedSize = 2;
                for (var i = 0; i < 16; i++)
                    if ((flagValue & (1 << i)) != 0)
                        requestedSize += 2;

                if (packet.Payload.Length < requestedSize)
                {
                    FlagInvalid("Response contains less data than flags indicate");
                    return;
                }

                //  Read values in the same order of the bits flags, not as they appear on the data
                //  Obviously following the 16-bit flags
                short rawValue;
                //  1st bit (from right)
                rawValue = reader.ReadInt16();
                if ((Flags & BatteryInfoFlags.BATT_VOLTAGE) == BatteryInfoFlags.BATT_VOLTAGE)
                    Voltage = rawValue;
                //  2nd bit
                rawValue = reader.ReadInt16();
                if ((Flags & BatteryInfoFlags.BATT_CURRENT) == BatteryInfoFlags.BATT_CURRENT)
                    Current = rawValue;
                //  3rd bit
                rawValue = reader.ReadInt16();
                if ((Flags & BatteryInfoFlags.BATT_CAPACITY_NOMINAL) == BatteryInfoFlags.BATT_CAPACITY_NOMINAL)
                    CapacityNominal = rawValue;
                //  4th bit
                rawValue = reader.ReadInt16();
                if ((Flags & BatteryInfoFlags.BATT_CAPACITY_REMAIN) == BatteryInfoFlags.BATT_CAPACITY_REMAIN)
                    CapacityRemaining = rawValue;
                //  5th bit
                rawValue = reader.ReadInt16();
                if ((Flags & BatteryInfoFlags.BATT_CAPACITY_REMAIN_PERC) == BatteryInfoFlags.BATT_CAPACITY_REMAIN_PERC)
                    CapacityPerc = rawValue;
                //  6th and 7th bit
                rawValue = reader.ReadInt16();
                if ((Flags & BatteryInfoFlags.BATT_TEMP) == BatteryInfoFlags.BATT_TEMP)
                    Temperature = rawValue / 10.0;   //  Value from returned packet is signed: example, 90 = 9.0°C

                rawValue = reader.ReadInt16();
                if ((Flags & BatteryInfoFlags.BATT_CHARGE_CYCLES) == BatteryInfoFlags.BATT_CHARGE_CYCLES)
                    ChargeCycles = (ushort)rawValue;
            }
            catch (IndexOutOfRangeException)
            {
                FlagInvalid("Response too short");
            }
        }
    }
}
