/*
 * Parser fed one byte per Parse call; Reset clears its state.
 */
namespace Valvorix.HIDProtocol.Core
{
    public interface IDataPacketParser
    {
        void Reset();
        IDataPacket Parse(byte data);
    }
}
