/*
 * Adds SerialBreak, which takes a bool state, to the ITransport contract.
 */
namespace Valvorix.HIDProtocol.Core
{
    public interface ISerialTransport : ITransport
    {
        void SerialBreak(bool state);
    }
}
