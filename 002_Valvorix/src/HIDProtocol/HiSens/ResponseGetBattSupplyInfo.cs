/*
 * Decodes a battery and power-supply report. It returns early on error responses, on a command
 * other than GET_BATT_SUPPLY_INFO, or on fewer than 36 payload bytes. Bytes 0 to 3 hold a flag
 * word in which each field owns a bit mask. A field is read from its fixed offset only when some
 * bit of its mask is set, so absent fields keep their defaults.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiSens
{
	public class ResponseGetBattSupplyInfo : Response
    {
        [Flags]
        public enum FlagsEnum : uint
        {
			/// <summary>
			/// Most fields own two adjacent bits; the full-discharge flag owns a single bit.
			/// </summary>
			BATT_VOLTAGE				= 0xC0000000,
			BATT_CURRENT				= 0x30000000,
			BATT_CAPACITY_NOMINAL		= 0x0C000000,
			BATT_CAPACITY_REMAIN		= 0x03000000,
			BATT_CAPACITY_REMAIN_PERC	= 0x00C00000,
			BATT_TEMP					= 0x00300000,
			BATT_CHARGE_CYCLES			= 0x000C0000,
			PWRSUPPLY_VCC1V8			= 0x00030000,
			PWRSUPPLY_VCC3V3			= 0x0000C000,
			PWRSUPPLY_VCC5V0			= 0x00003000,
			BATT_FULL_DISCHARGE			= 0x00000800
        }

        public FlagsEnum Flags { get; private set; }
		public Int16 Voltage { get; private set; }
		public Int16 Current { get; private set; }
		public Int16 CapacityNominal { get; private set; }
		public Int16 CapacityRemaining { get; private set; }
		public Int16 CapacityPerc { get; private set;}
		public double Temperature { get; private set; }
		public UInt16 ChargeCycles { get; private set;}
		public Int16 PowerSupplyVCC1V8 { get; private set; }
		public Int16 PowerSupplyVCC3V3 { get; private set; }
		public Int16 PowerSupplyVCC5V0 { get; private set; }
		public bool FullDischarge { get; private set; }

		public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);
            DataPacket dp = packet as DataPacket;

			if (IsErrorResponse) return;

			// A packet for any other command is flagged invalid before the payload is read.
			if ((CommandEnum)dp.Command != CommandEnum.GET_BATT_SUPPLY_INFO)
			{
				FlagInvalid("Command code does not match response type");
				return;
			}

			if (dp.Payload.Length < 36)
			{
                FlagInvalid("Response too short");
                return;
			}

			// Readings are 16-bit values at even offsets 4 to 22, and the full-discharge byte sits
			// at offset 25.
			Flags				=	(FlagsEnum)Utility.ConvertToInt32(dp.Payload, 0);
			if((Flags & FlagsEnum.BATT_VOLTAGE) != 0)					Voltage					=	Utility.ConvertToInt16(dp.Payload,  4);
			if((Flags & FlagsEnum.BATT_CURRENT) != 0)					Current					=	Utility.ConvertToInt16(dp.Payload,  6);
			if((Flags & FlagsEnum.BATT_CAPACITY_NOMINAL) != 0)			CapacityNominal			=	Utility.ConvertToInt16(dp.Payload,  8);
			if((Flags & FlagsEnum.BATT_CAPACITY_REMAIN) != 0)			CapacityRemaining		=	Utility.ConvertToInt16(dp.Payload, 10);
			if((Flags & FlagsEnum.BATT_CAPACITY_REMAIN_PERC) != 0)		CapacityPerc			=	Utility.ConvertToInt16(dp.Payload, 12);
			// The raw value is in tenths, so 253 becomes 25.3.
			if((Flags & FlagsEnum.BATT_TEMP) != 0)						Temperature				=	Utility.ConvertToInt16(dp.Payload, 14) / 10.0 ;
			// The value is reinterpreted as unsigned, so a raw -1 becomes 65535.
			if((Flags & FlagsEnum.BATT_CHARGE_CYCLES) != 0)				ChargeCycles			=	(UInt16)Utility.ConvertToInt16(dp.Payload, 16);
			if((Flags & FlagsEnum.PWRSUPPLY_VCC1V8) != 0)				PowerSupplyVCC1V8		=	Utility.ConvertToInt16(dp.Payload, 18);
			if((Flags & FlagsEnum.PWRSUPPLY_VCC3V3) != 0)				PowerSupplyVCC3V3		=	Utility.ConvertToInt16(dp.Payload, 20);
			if((Flags & FlagsEnum.PWRSUPPLY_VCC5V0) != 0)				PowerSupplyVCC5V0		=	Utility.ConvertToInt16(dp.Payload, 22);
			// Only a byte of exactly 1 counts as true.
			if((Flags & FlagsEnum.BATT_FULL_DISCHARGE) != 0)			FullDischarge			=	dp.Payload[25] == 1;
		}
	}
}
