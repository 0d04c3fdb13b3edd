/*
 * Request that sets the Bluetooth mode. Setting Mode stores it in byte 4 and marks it with the top
 * flag bit. BuildDataPacket writes the flags into bytes 0 to 3 just before building.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiLink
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

		[System.Flags]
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
			// Flags are written here rather than in the setter, so a request whose Mode was never
			// set sends a zero flag word.
			Utility.ConvertToBytes((uint)flags, _data, 0x00);
			return base.BuildDataPacket();
		}

		private FlagsEnum flags;
	}
}
