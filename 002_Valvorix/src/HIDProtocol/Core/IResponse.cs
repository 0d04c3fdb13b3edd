/*
 * Reply holder: owns a parser, accepts a packet, reports validity or error, and can be cleared.
 */
namespace Valvorix.HIDProtocol.Core
{
    public interface IResponse
    {
        IDataPacketParser Parser { get; set; }

        void SetDataPacket(IDataPacket packet);

        bool IsValid { get; }

        bool IsErrorResponse { get; }

        void Clear();
    }
}
