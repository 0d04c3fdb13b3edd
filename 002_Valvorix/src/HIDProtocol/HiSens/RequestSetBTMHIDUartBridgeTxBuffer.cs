/*
 * Request carrying up to 56 bytes for the bridge transmit buffer: byte 0 of the 59-byte payload
 * gives the count, and the data follows from byte 1.
 */
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Base;

namespace Valvorix.HIDProtocol.HiSens
{
	public class RequestSetBTMHIDUartBridgeTxBuffer : Request
	{
		public RequestSetBTMHIDUartBridgeTxBuffer() : base((ushort)CommandEnum.SET_BTM_HID_UART_BRIDGE_TX)
		{
			_data = new byte[59];
		}
		public byte[] Data
		{
			set
			{
				if (value.Length > 56)
				{
					throw new System.Exception("Max data length of 56 bytes exceeded");
				}
				// Bytes past the new length keep earlier contents; only the count byte bounds the
				// data.
				_data[0x00] = (byte)value.Length;
				System.Array.Copy(value, 0, _data, 1, value.Length);
			}
		}
	}
}
