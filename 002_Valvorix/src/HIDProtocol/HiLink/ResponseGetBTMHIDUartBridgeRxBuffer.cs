/*
 * Decodes a receive-buffer response of at least 59 payload bytes. Byte 57 equal to 1 marks data as
 * present, byte 0 gives its length of up to 56, and the data starts at byte 1.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiLink
{
	public class ResponseGetBTMHIDUartBridgeRxBuffer : Response
	{
		public bool RxDataValid { get; private set; }
		public byte[] RxData { get; private set; }

		public override void SetDataPacket(IDataPacket packet)
		{
			base.SetDataPacket(packet);
			DataPacket dp = packet as DataPacket;

			if (dp.Payload.Length < 59)
			{
				FlagInvalid("Response too short");
				return;
			}

			RxDataValid = dp.Payload[57] == 1;
			if(RxDataValid)
			{
				int bufferLength = dp.Payload[0x00];
				if(bufferLength > 56)
				{
					// RxData keeps its earlier value on this path.
					FlagInvalid("Invalid buffer length");
					return;
				}
				RxData = new byte[bufferLength];
				System.Array.Copy(dp.Payload, 0x01, RxData, 0, bufferLength);
			}
			else
			{
				// Any value other than 1 in byte 57 yields an empty array rather than null.
				RxData = new byte[0];
			}
		}
	}
}
