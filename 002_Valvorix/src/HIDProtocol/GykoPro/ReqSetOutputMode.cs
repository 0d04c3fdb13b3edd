/*
 * Sends SET_OUTPUT_MODE with a two-byte payload: the mode flags, then the destination flags. Both
 * values are fixed at construction because their setters are private.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ReqSetOutputMode : Request
    {
        public OutputModeFlagsEnum Mode { get; private set; }
        public OutputDestinationFlagsEnum Destination { get; private set; }

        public ReqSetOutputMode(OutputModeFlagsEnum mode, OutputDestinationFlagsEnum dest) : base((ushort)CommandEnum.SET_OUTPUT_MODE)
        {
            this.Mode = mode;
            this.Destination = dest;
        }

        protected override IDataPacket BuildDataPacket()
        {
            DataPacketBuilder.Reset();
            // Mode goes first and destination second, and each cast keeps only the low eight bits
            // of its enum.
            DataPacketBuilder.AddByte((byte)Mode);
            DataPacketBuilder.AddByte((byte)Destination);

            return base.BuildDataPacket();
        }
    }
}
