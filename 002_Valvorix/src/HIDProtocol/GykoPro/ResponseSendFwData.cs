/*
 * Reads the single status byte the device returns after a firmware data block. Parsing runs only
 * on a response the base class has left valid.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ResponseSendFwData : GykoProResponse
    {
        public FwUpdateSendDataStatusEnum Status { get; private set; }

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
                // The byte is cast straight to the enum, so values outside its members pass
                // through unchecked.
                this.Status = (FwUpdateSendDataStatusEnum)reader.ReadByte();
            }
            catch
            {
                FlagInvalid("Invalid payload data");
                return;
            }
        }
    }
}
