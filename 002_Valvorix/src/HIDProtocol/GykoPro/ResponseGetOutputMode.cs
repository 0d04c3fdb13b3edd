/*
 * Reads the current output mode and destination from a reply as two bytes, in that order. Parsing
 * runs only when the base class has left the response valid.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ResponseGetOutputMode : GykoProResponse
    {
        public OutputModeFlagsEnum Mode { get; private set; }
        public OutputDestinationFlagsEnum Destination { get; private set; }

        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);

            if (!IsValid)
            {
                return;
            }

            IDataPacketReader reader = (packet as DataPacket).Reader;
            try
            {
                Mode        = (OutputModeFlagsEnum)reader.ReadByte();
                Destination = (OutputDestinationFlagsEnum)reader.ReadByte();
            }
            catch
            {
                // A payload shorter than two bytes ends here, and Mode may already be set while
                // Destination is not.
                FlagInvalid("Invalid payload data");
                return;
            }
        }
    }
}
