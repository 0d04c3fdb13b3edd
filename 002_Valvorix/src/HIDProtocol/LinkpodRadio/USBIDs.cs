/*
 * USB vendor and product ids for this device in bootloader and in application mode. The vendor id
 * is the same for both; only the product id tells the two modes apart.
 */
using System;

namespace Valvorix.HIDProtocol.LinkpodRadio
{
    public static class USBIDs
    {
        public const Int16 BOOT_VID = 0x16D0;
        public const Int16 BOOT_PID = 0x0E81;

        public const Int16 APP_VID = 0x16D0;
        public const Int16 APP_PID = 0x0E72;

        /// <summary>
        /// Both ids must be equal for a match.
        /// </summary>
        public static bool IsMatchBootloader(Int16 vid, Int16 pid) { return vid == BOOT_VID && pid == BOOT_PID; }
        public static bool IsMatchApplication(Int16 vid, Int16 pid) { return vid == APP_VID && pid == APP_PID; }
    }
}
