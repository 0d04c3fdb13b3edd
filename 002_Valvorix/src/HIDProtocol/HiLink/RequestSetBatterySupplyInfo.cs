/*
 * Request that sets battery values selectively. Each setter writes its field and ORs in its flag
 * bits. BuildDataPacket writes the accumulated flags into bytes 0 to 3 before the base builds the
 * packet.
 */
using Valvorix.HIDProtocol.Core;
using System;

namespace Valvorix.HIDProtocol.HiLink
{
	public class RequestSetBatterySupplyInfo : Base.Request
	{
		[Flags]
		public enum FlagsEnum : uint
		{
			SET_BATT_CHARGE_CYCLE_COUNTER = 0xC0000000,
			SET_BATT_COMPLETE_DISCHARGE = 0x20000000
		}

		public ushort ChargeCycles
		{
			set
			{
				// Values above 32767 are rejected before any flag or byte changes.
				if(value > 32767)
					throw new ArgumentOutOfRangeException("ChargeCycles exceeds max value of 32767");
				flags |= FlagsEnum.SET_BATT_CHARGE_CYCLE_COUNTER;
				Utility.ConvertToBytes(value, _data, 4);
			}
		}
		public bool CompleteDischarge
		{
			set
			{
				flags |= FlagsEnum.SET_BATT_COMPLETE_DISCHARGE;
				// Any true value is sent as 1 and false as 0, at offset 6.
				_data[6] = (byte)(value ? 1 : 0);
			}
		}
		public RequestSetBatterySupplyInfo() : base((ushort)CommandEnum.SET_BATT_SUPPLY_INFO)
		{
			_data = new byte[36];
		}
		protected override IDataPacket BuildDataPacket()
		{
			Utility.ConvertToBytes((UInt32)flags, _data, 0x00);
			return base.BuildDataPacket();
		}

		/// <summary>
		/// Bits are only ever added, so a value set once stays selected for every later build.
		/// </summary>
		private FlagsEnum flags;
	}
}
