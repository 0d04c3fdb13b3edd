/*
 * USB vendor and product ids for this device in bootloader and in application mode. Each helper
 * returns true only when both the vendor id and the product id match its pair.
 */
using System;

namespace Valvorix.HIDProtocol.HiSensLight
{
    public static class USBIDs
    {
        public const Int16 BOOT_VID = 0x16d0;
        public const Int16 BOOT_PID = 0x12F4;

        public const Int16 APP_VID = 0x16d0;
        public const Int16 APP_PID = 0x12F5;

        /// <summary>
        /// Both ids are compared, so a matching vendor id alone is not enough.
        /// </summary>
        public static bool IsMatchBootloader(Int16 vid, Int16 pid) { return vid == BOOT_VID && pid== BOOT_PID; }
        public static bool IsMatchApplication(Int16 vid, Int16 pid) { return vid == APP_VID && pid == APP_PID; }
    } 
}
