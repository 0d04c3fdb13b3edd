/*
 * Holds the USB vendor and product IDs for the bootloader and application modes and tests an ID
 * pair against them.
 */
namespace Valvorix.HIDProtocol.GykoPro
{
    using System;

    public static class USBIDs
    {
        public const Int16 BOOT_VID = 0x16d0;
        public const Int16 BOOT_PID = 0x1346;

        public const Int16 APP_VID = 0x16d0;
        public const Int16 APP_PID = 0x1347;

        /// <summary>
        /// Both IDs must match; the two modes share a vendor ID and differ only by product ID.
        /// </summary>
        public static Boolean IsMatchBootloader(Int16 vid, Int16 pid)
        {
            return vid == USBIDs.BOOT_VID && pid == USBIDs.BOOT_PID;
        }

        public static Boolean IsMatchApplication(Int16 vid, Int16 pid)
        {
            return vid == USBIDs.APP_VID && pid == USBIDs.APP_PID;
        }
    }
}
