/*
 * Recognises the bootloader and the application by USB vendor and product ID. Both share one
 * vendor ID and differ only in product ID, and a match requires both values to be equal.
 */
using System;

namespace Valvorix.HIDProtocol.HiSens
{
    public static class USBIDs
    {
        public const Int16 BOOT_VID = 0x16D0;
        public const Int16 BOOT_PID = 0x1159;

        public const Int16 APP_VID = 0x16D0;
        public const Int16 APP_PID = 0x115A;

        public static bool IsMatchBootloader(Int16 vid, Int16 pid)
        {            
            return (vid == BOOT_VID) && (pid == BOOT_PID);
        }

        public static bool IsMatchApplication(Int16 vid, Int16 pid)
        {            
            return (vid == APP_VID) && (pid == APP_PID);
        }
    }
}
