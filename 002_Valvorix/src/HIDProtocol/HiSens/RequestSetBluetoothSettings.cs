/*
 * Request that sets the Bluetooth mode. The Mode setter puts the value in byte 4 and marks it with
 * the top flag bit. BuildDataPacket writes the flag word into bytes 0 to 3 right before the base
 * builds.
 */
using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiSens
{
	/// <summary>
	/// Request to set TLINK_TYPE_CMD_SETTING_BT_MODE
	/// </summary>
	public class RequestSetBluetoothSettings : Base.Request
	{
		public enum ModeEnum
		{
			BTM_MODE_DISABLE = 0,
			BTM_MODE_ENABLE = 1,					// Bluetooth enabled
			BTM_MODE_HID_UART_BRIDGE = 2			// Bluetooth enabled + HID UART Bridge settings applied
		}

		[Flags]
		public enum FlagsEnum : uint
		{
			SET_BTM_MODE = 0x80000000
		}

		public RequestSetBluetoothSettings() : base((ushort)CommandEnum.SET_BLUETOOTH_SETTINGS)
		{
			_data = new byte[36];
		}

		public ModeEnum Mode
		{
			set
			{
				flags |= FlagsEnum.SET_BTM_MODE; _data[4] = (byte)value;
			}
		}

		protected override IDataPacket BuildDataPacket()
		{
			// Writing flags at build time means a request whose Mode was never set sends a zero
			// flag word.
			Utility.ConvertToBytes((UInt32)flags, _data, 0x00);
			return base.BuildDataPacket();
		}

		private FlagsEnum flags;
	}
}
