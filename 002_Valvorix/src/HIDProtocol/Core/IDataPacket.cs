/*
 * Packet contract: raw bytes in Data, filled by ParsePacket, read through Reader.
 */
namespace Valvorix.HIDProtocol.Core
{
    public interface IDataPacket
    {
        byte[] Data { get; }

        bool ParsePacket(byte[] data);

        IDataPacketReader Reader { get; }
    }
}
