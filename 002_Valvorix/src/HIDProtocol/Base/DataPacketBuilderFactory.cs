/*
 * Produces a new, empty DataPacketBuilder on each call.
 */
namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketBuilderFactory
    {
        public virtual DataPacketBuilder Create()
        {
            return new DataPacketBuilder();
        }
    }
}
