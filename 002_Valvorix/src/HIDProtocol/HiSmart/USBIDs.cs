/*
 * Matches the application's USB vendor and product ID. Both values must be equal for a match.
 */
using System;

namespace Valvorix.HIDProtocol.HiSmart
{
    public static class USBIDs
    {
        public const Int16 APP_VID = 0x16D0;
        public const Int16 APP_PID = 0x0F00;

        public static bool IsMatchApplication(Int16 vid, Int16 pid)
        {            
            return (vid == APP_VID) && (pid == APP_PID);
        }
    }
}
