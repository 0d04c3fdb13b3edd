/*
 * Sets or reads the le and cb TX power values; each call returns bool.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.UsbLibrary
{
    public interface IBTDonglePower
    {
        bool SetTXPower(int le, int cb);

        bool GetTXPower(out int le, out int cb);
    }
}
