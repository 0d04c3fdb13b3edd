/*
 * Holds the vendor and product ids for the bootloader and the application. Both share one vendor
 * id, and a device matches only when both of its ids agree.
 */
using System;

namespace Valvorix.HIDProtocol.HiLink
{
    public static class USBIDs
    {
		public const Int16 BOOT_VID = 0x16d0;
		public const Int16 BOOT_PID = 0x100b;
		public const Int16 APP_VID = 0x16d0;
		public const Int16 APP_PID = 0x100c;

		public static bool IsMatchBootloader(Int16 vid, Int16 pid)
		{
			return vid == BOOT_VID && pid == BOOT_PID;
		}

		public static bool IsMatchApplication(Int16 vid, Int16 pid)
		{
			return vid == APP_VID && pid == APP_PID;
		}
	}
}
