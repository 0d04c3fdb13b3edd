/*
 * Boot loader command codes 1 to 6, plus the packet direction.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.MicrochipHarmony
{
    public enum CommandEnum : ushort
    {
        GET_BOOT_VERSION_INFO = 1,
        ERASE_FLASH,
        PROGRAM_FLASH,
        READ_CRC,
        JUMP_TO_APPLICATION,
        GET_APP_VERSION_INFO
    }

    public enum MCBLDataPacketType
    {
        REQUEST,
        RESPONSE
    }
}
