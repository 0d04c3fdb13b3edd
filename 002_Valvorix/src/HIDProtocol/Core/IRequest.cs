/*
 * Request contract whose only content is the packet to send.
 */
namespace Valvorix.HIDProtocol.Core
{
    public interface IRequest
    {
        IDataPacket DataPacket { get; }
    }
}
