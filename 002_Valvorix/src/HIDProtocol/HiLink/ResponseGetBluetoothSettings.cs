/*
 * Decodes a Bluetooth settings report of at least 36 payload bytes. A 32-bit flag word in bytes 0
 * to 3 selects which fields are present: the mode byte at 4, four 16-bit firmware parts at odd
 * offsets 5 to 11, and three script version bytes at 13 to 15. Fields whose flag bits are clear
 * keep their defaults. The two Version properties assemble the stored parts on every read.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiLink
{
    public class ResponseGetBluetoothSettings : Response
    {
        public enum ModeEnum
        {
			BTM_MODE_DISABLE = 0,
			BTM_MODE_ENABLE = 1,					// Bluetooth enabled
			BTM_MODE_HID_UART_BRIDGE = 2			// Bluetooth enabled + HID UART Bridge settings applied
        }

        [System.Flags]
        public enum FlagsEnum : uint
        {
			/// <summary>
			/// The mode and each script part own one bit; each firmware part owns two adjacent
			/// bits.
			/// </summary>
			CURRENT_BT_MODE						= 0x80000000,
			FW_VERS_PLATFORM					= 0x60000000,
			FW_VERS_LIBRARY						= 0x18000000,
			FW_VERS_BUILDNO						= 0x06000000,
			FW_VERS_SUBBUILDNO					= 0x01800000,
			SCRIPT_VER_MAJOR					= 0x00400000,
			SCRIPT_VER_MINOR					= 0x00200000,
			SCRIPT_VER_REVISION					= 0x00100000
        }
	
		public FlagsEnum Flags { get; private set; }
		public ModeEnum Mode { get; private set; }
		public UInt16 FirmwareVersionPlatform { get; private set; }
		public UInt16 FirmwareVersionLibrary { get; private set; }
		public UInt16 FirmwareVersionBuildno { get; private set; }
		public UInt16 FirmwareVersionSubBuildno { get; private set; }
		public byte ScriptVersionMajor { get; private set; }
		public byte ScriptVersionMinor { get; private set; }
		public byte ScriptVersionRevision { get; private set; }

		public Version FirmwareVersion
		{
			get
			{
				// Parts never read stay 0, so an absent field shows as 0 in the resulting Version.
				return new Version(FirmwareVersionPlatform, FirmwareVersionLibrary, FirmwareVersionBuildno, FirmwareVersionSubBuildno);
			}
		}

		public Version ScriptVersion
		{
			get
			{
				return new Version(ScriptVersionMajor, ScriptVersionMinor, ScriptVersionRevision);
			}
		}

		public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);
            DataPacket dp = packet as DataPacket;

            // An error response leaves every property at its default.
            if (IsErrorResponse) return;

			if (dp.Payload.Length < 36)
			{
                FlagInvalid("Response too short");
                return;
			}

			Flags			=	(FlagsEnum)Utility.ConvertToInt32(dp.Payload, 0);
			// A byte outside 0 to 2 still casts, giving an unnamed enum value; with the bit clear,
			// Mode stays BTM_MODE_DISABLE.
			if((Flags & FlagsEnum.CURRENT_BT_MODE) != 0)				Mode					=	(ModeEnum)dp.Payload[4];
			// The unsigned cast maps a raw -1 to 65535.
			if((Flags & FlagsEnum.FW_VERS_PLATFORM) != 0)				FirmwareVersionPlatform =	(UInt16)Utility.ConvertToInt16(dp.Payload, 5);
			if((Flags & FlagsEnum.FW_VERS_LIBRARY) != 0)				FirmwareVersionLibrary	=	(UInt16)Utility.ConvertToInt16(dp.Payload, 7);
			if((Flags & FlagsEnum.FW_VERS_BUILDNO) != 0)				FirmwareVersionBuildno	=	(UInt16)Utility.ConvertToInt16(dp.Payload, 9);
			if((Flags & FlagsEnum.FW_VERS_SUBBUILDNO) != 0)				FirmwareVersionSubBuildno =	(UInt16)Utility.ConvertToInt16(dp.Payload, 11);
			if((Flags & FlagsEnum.SCRIPT_VER_MAJOR) != 0)				ScriptVersionMajor		=	dp.Payload[13];
			if((Flags & FlagsEnum.SCRIPT_VER_MINOR) != 0)				ScriptVersionMinor		= 	dp.Payload[14];
			if((Flags & FlagsEnum.SCRIPT_VER_REVISION) != 0)			ScriptVersionRevision	=	dp.Payload[15];
		}
 	}
}
