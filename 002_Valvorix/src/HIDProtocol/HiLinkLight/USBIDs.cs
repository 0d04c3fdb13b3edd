/*
 * USB vendor and product ids for this device, one pair for the bootloader and one for the
 * application. The two pairs share a vendor id and differ only in the product id, and each match
 * helper requires both ids to be equal.
 */
using System;

namespace Valvorix.HIDProtocol.HiLinkLight
{
    public static class USBIDs
    {
        public const Int16 BOOT_VID = 0x16D0;
        public const Int16 BOOT_PID = 0x125e;

        public const Int16 APP_VID = 0x16D0;
        public const Int16 APP_PID = 0x125f;

                              
        /// <summary>
        /// Only the bootloader pair matches; the application product id does not.
        /// </summary>
        public static bool IsMatchBootloader(Int16 vid, Int16 pid) { return vid == BOOT_VID && pid == BOOT_PID; }
        public static bool IsMatchApplication(Int16 vid, Int16 pid) { return vid == APP_VID && pid == APP_PID; }
    }
}
