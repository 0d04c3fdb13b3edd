using System;

namespace Valvorix.UsbLibrary
{
	public class SpecifiedOutputReport : OutputReport
	{
				
		public SpecifiedOutputReport(HIDDevice oDev) : base(oDev)
		{
		}

		public override bool SendData(byte[] data, bool dummyReportId)
		{
			byte[] dataToSend = new byte[Buffer.Length];
			// Copies into a zeroed array of Buffer's length, starting at byte 1 when dummyReportId
			// reserves byte 0, and cuts off longer input. Returns false only when data is longer
			// than the room left in Buffer.
			if (dummyReportId)
                Array.Copy(data, 0, dataToSend, 1, (data.Length < dataToSend.Length - 1 ? data.Length : dataToSend.Length - 1));
            else
                Array.Copy(data, dataToSend, (data.Length < dataToSend.Length ? data.Length : dataToSend.Length));
            Buffer = dataToSend;
            // WriteFile invoke user's data process 
            if (dataToSend.Length - (dummyReportId ? 1 : 0) < data.Length)
                return false;
            else
                return true;
		}
	
	}
}
